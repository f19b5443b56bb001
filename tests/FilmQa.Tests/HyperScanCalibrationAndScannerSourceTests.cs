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
    // The hyper-scan calibration stored with a film calibration, and the
    // scanner stand-in's source labels as the quick scan reads them. The rest lies in panels
    // whose parts validate a licence in their constructors.
    public class HyperScanCalibrationAndScannerSourceTests
    {
        static string TempFile(string ext)
        {
            return Path.Combine(Path.GetTempPath(), "film-calibration-" + Guid.NewGuid().ToString("N") + ext);
        }

        // The hyper-scan tool stores its result in a film calibration as a hyper-scan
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

        // Each scan of the scanner stand-in names its source, so the scanner header the
        // quick scan takes from a scan matches that of a calibration made from an earlier scan (the
        // quick scan's own comparison), and the source's full frame is the scanned image.
        [Fact]
        public void StandInScansMatchTheScannerOfTheirCalibration()
        {
            // the bitmap reader the case tree registers; other formats go through the imaging SDK's licence
            FileHandlerColl.AddToKnown(new BitmapManagedFileHandlerBmp());
            string file = TempFile(".bmp");
            string variable = Environment.GetEnvironmentVariable(TwainScannerFromFile.SourceVariable);
            using (var image = new Bitmap(40, 30, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) image.Save(file, ImageFormat.Bmp);
            Environment.SetEnvironmentVariable(TwainScannerFromFile.SourceVariable, file);
            try
            {
                var twain = new TwainScannerFromFile() { ImageInfoTarget = new ImageInfo() { Resolution = new PointF(50, 50) } };
                BitmapManaged scan = null;
                twain.AcquiredImage += (s, e) => scan = e.BitmapManaged;
                Func<BitmapManaged> Scan = () => { Assert.True(twain.OpenSource()); twain.Acquire(); twain.CloseSource(); return scan; };
                // the calibration takes its scanner from the calibration scan, as the quick scan does
                var calibration = new CalibrationFunction() { ScannerHeader = Scan().ImageContext.SourceInfo.ToScannerHeader() };
                BitmapManaged film = Scan();
                Assert.True(film.ImageContext.SourceInfo.IsNotNullAndValid());
                Assert.Equal(0, film.ImageContext.SourceInfo.ToScannerHeader().CompareTo(calibration.ScannerHeader));
                Assert.Equal(new Rectangle(0, 0, 40, 30), film.ImageContext.SourceFullFrame);
            }
            finally
            {
                Environment.SetEnvironmentVariable(TwainScannerFromFile.SourceVariable, variable);
                File.Delete(file);
            }
        }
    }
}
