using System;
using System.ComponentModel;

using BasicsWinCtrl;
using FilmQa;
using Xunit;

namespace FilmQa.Tests
{
    /// <summary>
    /// The program's start (Program.FormNew, the path Main runs before it shows the window) under
    /// Xvfb, without a licence.
    /// </summary>
    public class StartTests
    {
        // The case container's tree validates its licence in its constructor, so the start ends
        // in that refusal, and Main shows the refusal's own message. The first argument has
        // set the startup mode and the scanner stand-in is registered before the refusal.
        [Fact]
        public void StartWithoutLicenceEndsInTheRefusalItShows()
        {
            StartupMode ModeBefore = BaseControl.StartupMode;
            try
            {
                Exception ex = Record.Exception(() => Program.FormNew(new[] { "StarShotAtLoad" }));

                Assert.IsType<LicenseException>(ex.GetBaseException());
                Assert.Equal(ex.GetBaseException().Message, Program.StartFailureMessage(ex));
                Assert.Equal(StartupMode.StarShotAtLoad, BaseControl.StartupMode);
                Assert.Equal(typeof(TwainStandIn.TwainScannerFromFile), TwainAcquisitionWinCtrl.TwainType);
            }
            finally { BaseControl.StartupMode = ModeBefore; }
        }

        // The quick-scan control builds its image, image stack, dose fields and charts, then its
        // calibration table, whose constructor validates its licence: without a licence the
        // quick-scan start ends in that refusal too. QuickScan is no startup mode, so the mode
        // stays as it was.
        [Fact]
        public void QuickScanStartWithoutLicenceEndsInTheRefusal()
        {
            StartupMode ModeBefore = BaseControl.StartupMode;

            Exception ex = Record.Exception(() => Program.FormNew(new[] { Program.QuickScanArgument }));

            Assert.IsType<LicenseException>(ex.GetBaseException());
            Assert.Equal(ModeBefore, BaseControl.StartupMode);
        }

        // A first argument that names no startup mode stops the start before any control is
        // made; Main shows why.
        [Fact]
        public void UnknownStartupModeStopsTheStart()
        {
            Exception ex = Record.Exception(() => Program.FormNew(new[] { "NoSuchMode" }));

            Assert.IsType<ArgumentException>(ex);
            Assert.Contains("NoSuchMode", Program.StartFailureMessage(ex));
        }
    }
}
