using System;
using System.Drawing;
using System.Linq;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    // The dose maps with a reference channel of the dose-from-film objects and their blank film
    // backgrounds. The objects validate their licence, so the tests run the dose maps and the blank
    // background they hand the films to.
    public class ReferenceChannelDoseMapAndBlankBackgroundTests
    {
        // Colour of each channel at dose D (Gy), X(D) = (A + B D) / (D + C), as in DoseMapLateralCorrectionAndCalibrationFileTests.
        static readonly Func<double, double>[] X = { d => (2.17 + 0.05 * d) / (d + 3.11), d => (2.6 + 0.08 * d) / (d + 3.6), d => (3.1 + 0.2 * d) / (d + 5.2) };

        static CalibrationFunction Calibration()
        {
            double[] D = { 0, 0.5, 1, 2, 3, 4, 6, 8 };
            var eq = new CalibrationEquation_RationalLinear();
            eq.Correlate(new ArrayOfAnyType<CalibrationPointIndices, double[]>(
                new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
                new[] { D, D.Select(X[0]).ToArray(), D.Select(X[1]).ToArray(), D.Select(X[2]).ToArray() }));
            return eq.CalibrationFunction;
        }

        // The dose maps with a reference channel are made from the calibration by
        // the dose object's worker and cloned with the object; both must map film colours.
        [Fact]
        public void ReferenceChannelDoseMapsMapFromTheirCalibrationAndAsClones()
        {
            CalibrationFunction cf = Calibration();
            var maps = new BitmapColorMapFromCalibrationFunction[]
            {
                new BitmapColorMapFromCalibrationFunction_RefChannelDoseIndependent(cf, ColorChannel.ColorChannel_B),
                new BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentLinearized(cf, ColorChannel.ColorChannel_B),
                new BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentDensity(cf, ColorChannel.ColorChannel_B),
            };
            // red and green at 2 Gy, the reference channel at its unexposed value
            ColorF film = ColorF.FromArgb((float)X[0](2), (float)X[1](2), (float)X[2](0));
            foreach (var map in maps)
            {
                Assert.True(map.IsValid(), map.GetType().Name + " made from a calibration is not valid");
                var clone = map.Clone() as BitmapColorMapFromCalibrationFunction;
                Assert.True(clone.IsValid(), map.GetType().Name + " clone is not valid");
                ColorF dose = map.ColorFMap(film), doseClone = clone.ColorFMap(film);
                Assert.Equal(dose.R, doseClone.R, 5);
                Assert.Equal(dose.G, doseClone.G, 5);
                Assert.Equal(dose.B, doseClone.B, 5);
            }
            // With the reference channel at its unexposed value the film is of nominal thickness,
            // so the dose-independent map gives the calibration's dose.
            Assert.Equal(2, maps[0].Range[ColorChannel.ColorChannel_R].ScaleFrom01(maps[0].ColorFMap(film).R), 2);
        }

        // The blank background: a cloned background equilibrates films like the
        // original, on the channel chosen there.
        [Fact]
        public void ClonedBlankBackgroundEquilibratesOnTheChosenChannel()
        {
            var background = new TreatmentObject_FilmBackgroundBlank();
            var info = new RecurSerializable_BinaryFormatter();
            background.GetObjectData("b", info, info);
            info.AddValue("b_9", (int)ColorChannel.blue);
            background.SetObjectData("b", info, info);
            var clone = background.Clone() as TreatmentObject_FilmBackgroundBlank;

            BitmapManaged Film()
            {
                var bm = new BitmapManaged(new Size(1, 1), new PointF(72, 72));
                IBitmap64 b = bm.Bitmap64;
                b[0, 0] = Color64.FromArgb(10000, 20000, 40000);
                bm.Bitmap64 = b;
                return bm;
            }
            BitmapManaged film = Film(), filmClone = Film();
            background.CorrectBackground(film);
            clone.CorrectBackground(filmClone);

            // the default factor 0.5 brings the blue channel to half the channel maximum
            Assert.Equal(Color64.ColorChannelMax / 2.0, (double)film.Bitmap64[0, 0].B, 0);
            Assert.True(film.Bitmap64[0, 0].B == filmClone.Bitmap64[0, 0].B, "the cloned background did not equilibrate the film");
            Assert.Equal(film.Bitmap64[0, 0].R, filmClone.Bitmap64[0, 0].R);
        }

        // A blank background saved with the factor 0.25 is loaded with it and equilibrates with it.
        [Fact]
        public void BlankBackgroundKeepsItsEquilibrationFactorThroughSaveAndLoad()
        {
            var background = new TreatmentObject_FilmBackgroundBlank();
            var info = new RecurSerializable_BinaryFormatter();
            background.GetObjectData("b", info, info);
            info.AddValue("b_9", (int)ColorChannel.blue);
            info.AddValue("b_11", 0.25f);
            background.SetObjectData("b", info, info);

            var saved = new RecurSerializable_BinaryFormatter();
            background.GetObjectData("b", saved, saved);
            var loaded = new TreatmentObject_FilmBackgroundBlank();
            loaded.SetObjectData("b", saved, saved);

            var film = new BitmapManaged(new Size(1, 1), new PointF(72, 72));
            IBitmap64 b = film.Bitmap64;
            b[0, 0] = Color64.FromArgb(10000, 20000, 40000);
            film.Bitmap64 = b;
            loaded.CorrectBackground(film);
            Assert.Equal(Color64.ColorChannelMax / 4.0, (double)film.Bitmap64[0, 0].B, 0);
        }
    }
}
