using System;
using System.Drawing;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    // Background correction by the film background objects. The background objects
    // carry no licence check of their own, so they are used directly.
    public class FilmBackgroundCorrectionTests
    {
        // a 4 in x 4 in scanner frame at 25 dpi gives 100 x 100 pixels
        static readonly PointF Dpi = new PointF(25, 25);

        static SourceInfo Flatbed()
        {
            return new SourceInfo { Manufacturer = "Test", ProductName = "Flatbed", FrameWidth = 0.1016f, FrameHeight = 0.1016f, FullFrameWidth = 0.1016f, FullFrameHeight = 0.1016f };
        }

        // the scanner reads darker towards the left and right borders
        static double Red(int SourceX)
        {
            return 0.5 * (1 - 0.2 * Math.Abs(SourceX - 50) / 50.0);
        }

        // a scan of the region Frame (source pixels) of the scanner
        static BitmapManaged Scan(Rectangle Frame)
        {
            var bm = new BitmapManaged(Frame.Size, Dpi) { Name = "Scan" };
            IBitmap64 b = bm.Bitmap64;
            for (int y = 0; y < Frame.Height; y++)
                for (int x = 0; x < Frame.Width; x++)
                    b[x, y] = Color64.FromArgb(Color64.Clip(Red(Frame.X + x) * Color64.ColorChannelMax), Color64.Clip(0.4 * Color64.ColorChannelMax), Color64.Clip(0.4 * Color64.ColorChannelMax));
            bm.Bitmap64 = b;
            bm.ImageContext.ImageInfo.Frame = Frame;
            bm.ImageContext.SourceInfo = Flatbed();
            return bm;
        }

        // Copy of a lateral background that holds a scan: the copy calibrates the scanner
        // from its own scan.
        [Fact]
        public void CopyOfLateralBackgroundCalibratesFromItsScan()
        {
            BitmapManaged scan = Scan(new Rectangle(0, 0, 100, 100));
            scan.Frames = new ArrayReadOnlyScalar<BitmapRegionSelector>(new[] { new BitmapRegionSelector { Frame = new RectangleF(0, 0, 100, 100) } });
            var background = new TreatmentObject_FilmBackgroundLateralCorrection();
            background.FilmScan[0].AssignFrom(scan);

            var copy = (TreatmentObject_FilmBackgroundLateralCorrection)background.Clone();
            Assert.True(copy.BitmapManagedArray.Length > 0 && copy.BitmapManagedArray[0].IsNotNullOrEmpty(), "the copy's image list does not hold the copied scan");
            copy.CalibrationCreate();
            Assert.True(copy.ScannerCalibration.IsInitialized && copy.ScannerCalibration.GridDataPointCount > 0, "the copy found no scan to calibrate the scanner");

            BitmapManaged film = Scan(new Rectangle(0, 0, 100, 100));
            copy.CorrectBackground(film);
            foreach (int x in new[] { 3, 50, 96 })
                Assert.InRange(film.Bitmap64[x, 50].R / (double)Color64.ColorChannelMax, 0.49, 0.51);
        }

        // Background of several scans: a film that covers only part of the scanner is corrected
        // by the background at the same place and keeps that place in the scanner frame.
        [Fact]
        public void CorrectedPartialScanKeepsItsPlaceInTheScannerFrame()
        {
            var background = new TreatmentObject_FilmBackgroundMultipleBitmap();
            background.Background = Scan(new Rectangle(0, 0, 100, 100));
            double average = 0;
            for (int x = 0; x < 100; x++) average += Red(x) / 100;

            var place = new Rectangle(20, 10, 40, 30);
            BitmapManaged film = Scan(place);
            background.CorrectBackground(film);

            Assert.Equal(place.Size, film.Size);
            Assert.True(place == film.Frame, "corrected film is placed at " + film.Frame + " instead of " + place);
            foreach (int x in new[] { 0, 15, 39 })
                Assert.InRange(film.Bitmap64[x, 15].R / (double)Color64.ColorChannelMax, average - 0.005, average + 0.005);
        }
    }
}
