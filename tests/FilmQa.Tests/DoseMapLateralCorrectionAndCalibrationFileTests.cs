using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    // Dose maps made with a calibration, the lateral correction and calibration files.
    // The workers, menus and panels around them validate their licence, so the tests
    // run the maps, files and start mode they hand on.
    public class DoseMapLateralCorrectionAndCalibrationFileTests
    {
        const double M = Color64.ColorChannelMax;
        static readonly double[] Doses = { 0.5, 1, 2, 4, 6 };

        // A calibration over 0..8 Gy, X(D) = (A + B D) / (D + C) per channel, and a film of one
        // pixel per dose (plus one more of the first dose), each channel read at that dose.
        static CalibrationFunction Calibration(out BitmapManaged Film)
        {
            Func<double, double>[] X = { d => (2.17 + 0.05 * d) / (d + 3.11), d => (2.6 + 0.08 * d) / (d + 3.6), d => (3.1 + 0.2 * d) / (d + 5.2) };
            double[] D = { 0, 0.5, 1, 2, 3, 4, 6, 8 };
            var eq = new CalibrationEquation_RationalLinear();
            eq.Correlate(new ArrayOfAnyType<CalibrationPointIndices, double[]>(
                new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
                new[] { D, D.Select(X[0]).ToArray(), D.Select(X[1]).ToArray(), D.Select(X[2]).ToArray() }));
            Film = new BitmapManaged(new Size(Doses.Length + 1, 1), new PointF(72, 72));
            IBitmap64 b = Film.Bitmap64;
            for (int k = 0; k <= Doses.Length; k++)
            {
                double d = Doses[k % Doses.Length];
                b[k, 0] = Color64.FromArgb(Color64.Clip(X[0](d) * M), Color64.Clip(X[1](d) * M), Color64.Clip(X[2](d) * M));
            }
            Film.Bitmap64 = b;
            return eq.CalibrationFunction;
        }

        // The dose of a mapped pixel, read through the range the map wrote into the image info.
        static double Dose(BitmapManaged Map, int x) =>
            Map.ImageContext.ImageInfo.Range[ColorChannel.R].ScaleFrom01(Map.Bitmap64[x, 0].R / M);

        // The doses of the film through the map's own pixel function.
        static double[] PixelDoses(BitmapColorMapFromCalibrationFunction_TripleChannelDensity Map, BitmapManaged Film) =>
            Enumerable.Range(0, Doses.Length).Select(k =>
            {
                Color64 c = Film.Bitmap64[k, 0];
                return Map.ColorDblMap(ColorDbl.FromArgb(c.R / M, c.G / M, c.B / M)).R;
            }).ToArray();

        // The default dose map of TreatmentObject_DoseFromFilm02 (and DoseFromFilm01's with auto range) clips its scaled output to
        // [0,1]; the map must still give every dose of its pixel function, above 1 Gy too.
        [Fact]
        public void DoseMapGivesTheDosesOfItsPixelFunction()
        {
            CalibrationFunction cf = Calibration(out BitmapManaged film);
            var map = new BitmapColorMapFromCalibrationFunction_TripleChannelDensity(cf);
            double[] expected = PixelDoses(map, film);

            Assert.False(map.Map(film, true, null));

            for (int k = 0; k < Doses.Length; k++)
            {
                Assert.Equal(Doses[k], expected[k], 2);
                Assert.Equal(expected[k], Dose(film, k), 3);
            }
        }

        // DoseFromFilm02's worker sets the range (here a user range of 0..10 Gy) and scales the
        // out-of-region value on it; the mapping in the valid region keeps that range.
        [Fact]
        public void DoseMapInTheValidRegionKeepsTheCallersRange()
        {
            CalibrationFunction cf = Calibration(out BitmapManaged film);
            var map = new BitmapColorMapFromCalibrationFunction_TripleChannelDensity(cf);
            double[] expected = PixelDoses(map, film);
            map.RangeSet(new RangeScalar(0, 10));
            film.Frames = new ArrayReadOnlyScalar<BitmapRegionSelector>(new[] { new BitmapRegionSelector { Frame = new RectangleF(0, 0, Doses.Length, 1), RegionType = BitmapRegionSelector.RegionTypes.Valid } });
            float outOfRegion = (float)map.Range[ColorChannel.R].ScaleTo01Truncated(0);

            Assert.False(map.Map(film, BitmapRegionSelector.RegionTypes.Valid, ColorF.FromArgb(outOfRegion, outOfRegion, outOfRegion), true, null));

            Assert.Equal(0, film.ImageContext.ImageInfo.Range[ColorChannel.R].Min);
            Assert.Equal(10, film.ImageContext.ImageInfo.Range[ColorChannel.R].Max);
            for (int k = 0; k < Doses.Length; k++) Assert.Equal(expected[k], Dose(film, k), 3);
            Assert.Equal(0, Dose(film, Doses.Length), 3);
        }

        // With auto dose range the worker of DoseFromMultipleFilm01 sets the
        // ranges to null (EnforceSameDoseRangeRGB's enclosure of them too); the map finds the range.
        [Fact]
        public void DoseMapWithoutRangeFindsTheDosesOfTheFilm()
        {
            CalibrationFunction cf = Calibration(out BitmapManaged film);
            var map = new BitmapColorMapFromCalibrationFunction_TripleChannelDensity(cf);
            double[] expected = PixelDoses(map, film);
            map.RangeSet(null);

            Assert.False(map.Map(film, BitmapRegionSelector.RegionTypes.Rectangle, ColorF.FromArgb(0, 0, 0), true, null));

            Assert.Equal(expected.Min(), film.ImageContext.ImageInfo.Range[ColorChannel.R].Min, 3);
            Assert.Equal(expected.Max(), film.ImageContext.ImageInfo.Range[ColorChannel.R].Max, 3);
            for (int k = 0; k < Doses.Length; k++) Assert.Equal(expected[k], Dose(film, k), 3);
        }

        // A film pixel at 2 Gy, its red reading 10 % low and its blue one where the channel
        // agreement has no curvature at nominal thickness: the first Newton step leaves the
        // thickness band 0.2..5 far behind, and the dose is taken at the band's edge, the
        // calibration's dose at five times the pixel's optical density.
        [Fact]
        public void TripleChannelDoseOfAPixelWhoseThicknessLeavesTheBandIsTakenAtTheBandEdge()
        {
            CalibrationFunction cf = Calibration(out _);
            var map = new BitmapColorMapFromCalibrationFunction_TripleChannelDensity(cf);
            double r = 0.39980430528375738, g = 0.49285714285714294, b = 0.52057625545115893;

            ColorDbl dose = map.ColorDblMap(ColorDbl.FromArgb(r, g, b));

            Assert.Equal(cf.FromRed.Fct(Math.Pow(r, 5)), dose.R, 6);
            Assert.Equal(cf.FromBlue.Fct(Math.Pow(b, 5)), dose.B, 6);
        }

        // The object menus list the files of the lateral correction
        // folder, which need not exist yet; a correction file holds the Resolution of the strips
        // as the case tree read it, and a film so labelled maps column by column onto the strips.
        [Fact]
        public void LateralCorrectionFolderAndResolutionOfTheCorrectionFile()
        {
            string folder = LateralCorrectionToolForm.pathName;
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            // the listing of TreatmentObject_DoseFromFilm02.LateralCorrectionsAvailable
            Assert.Empty(new DirectoryInfo(LateralCorrectionToolForm.pathName).GetFiles("*.txt"));

            string name = "lateral-correction-" + Guid.NewGuid().ToString("N");
            string file = Path.Combine(folder, name + ".txt");
            // strips of 100 dpi at columns 0 and 100; red: 1000 + 1·v on the left, 0 + 2·v on the right
            File.WriteAllText(file, "[Info]\t1\t101\t100\r\n"
                + "[Anchor]\t0\r\n[R]\t1000\t1\r\n[G]\t0\t1\r\n[B]\t0\t1\r\n"
                + "[Anchor]\t100\r\n[R]\t0\t2\r\n[G]\t0\t1\r\n[B]\t0\t1\r\n");
            try
            {
                // a film file of 50 dpi that the scanner stand-in delivers labelled 100 dpi, as asked
                var film = new BitmapManaged(new Size(101, 1), new PointF(50, 50));
                IBitmap64 b = film.Bitmap64;
                for (int x = 0; x <= 100; x++) b[x, 0] = Color64.FromArgb(10000, 10000, 10000);
                film.Bitmap64 = b;
                film.ImageContext.ImageInfo.Resolution = new PointF(100, 100);

                IBitmap64 c = LateralCorrectionToolForm.correctImageWithLateralCorretionFactor(film, name).Bitmap64;

                Assert.Equal(15500, c[50, 0].R);
            }
            finally { File.Delete(file); }
        }

        // The start argument LateralCorrectionAtLoad, which seeds the strips object,
        // gives the mode under which the case tree adds and handles "Create Lateral Correction".
        [Fact]
        public void LateralCorrectionStartModeIsTheModeOfTheCaseTree()
        {
            Assert.Equal(StartupMode.LateralCorrection, (StartupMode)Enum.Parse(typeof(StartupMode), "LateralCorrectionAtLoad"));
        }

        // A calibration saved as the calibration panel saves it opens as the
        // quick scan opens it, valid and with its scanner.
        [Fact]
        public void CalibrationSavedByThePanelOpensInTheQuickScan()
        {
            CalibrationFunction cf = Calibration(out _);
            cf.ScannerHeader = new ScannerHeader { Manufacturer = "Epson", ProductName = "10000XL", FrameWidth = 0.3f, FrameHeight = 0.4f };
            string file = Path.Combine(Path.GetTempPath(), "calibration-" + Guid.NewGuid().ToString("N") + ".Calib");
            try
            {
                cf.Serialize(file);

                var read = Assert.IsType<CalibrationFunction>(RecurSerializable.DeserializeFromFile(file));
                Assert.True(read.IsValid);
                Assert.True(read.ScannerHeader.IsValid);
                Assert.Equal(cf.FromGreen.Fct(0.5), read.FromGreen.Fct(0.5), 9);
            }
            finally { File.Delete(file); }
        }
    }
}
