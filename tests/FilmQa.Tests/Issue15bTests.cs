using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using TwainStandIn;
using Xunit;

namespace FilmQa.Tests
{
    // Issue 15, items 9 and 11: the hyper-scan calibration stored with a film calibration, and the
    // scanner stand-in's source labels as the quick scan reads them. Items 7, 8 and 10 lie in panels
    // whose parts validate a licence in their constructors.
    public class Issue15bTests
    {
        static string TempFile(string ext)
        {
            return Path.Combine(Path.GetTempPath(), "i15b-" + Guid.NewGuid().ToString("N") + ext);
        }

        // Item 9 (O2): the hyper-scan tool stores its result in a film calibration as a hyper-scan
        // calibration, and the calibration comes back with the object from the case file.
        [Fact]
        public void FilmCalibrationKeepsItsHyperScanCalibrationInTheCaseFile()
        {
            var calibration = new TreatmentObject_FilmCalibration() as ITreatmentObject_FilmCalibrationHyperScan;
            Assert.NotNull(calibration);
            calibration.CalibrationFromHyperScan = new CalibrationFromHyperScan_ReciprocalLinear() { Name = "Patches 0-8 Gy" };
            var tc = new TreatmentCase();
            tc.TObjAdd(calibration);
            string file = TempFile(".Case");
            try
            {
                tc.Serialize(file);
                var loaded = new TreatmentCase(file).TObj[0] as ITreatmentObject_FilmCalibrationHyperScan;
                Assert.IsType<CalibrationFromHyperScan_ReciprocalLinear>(loaded.CalibrationFromHyperScan);
                Assert.Equal("Patches 0-8 Gy", loaded.CalibrationFromHyperScan.Name);
            }
            finally { File.Delete(file); }
        }
    }
}
