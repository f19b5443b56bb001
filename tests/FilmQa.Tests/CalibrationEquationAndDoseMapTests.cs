using System;
using System.Drawing;
using System.Linq;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    // The film calibration equations and the dose maps made from them.
    // The calibrator panels validate their licence, so the tests run the equations and maps they
    // hand the calibration points to.
    public class CalibrationEquationAndDoseMapTests
    {
        const double M = Color64.ColorChannelMax;
        static readonly double[] Doses = { 0, 0.5, 1, 2, 3, 4, 6, 8 };

        /// <summary>X(D) = (A + B D) / (D + C), a red EBT3 curve.</summary>
        static double Rational(double D) => (2.17 + 0.05 * D) / (D + 3.11);

        /// <summary>X(D) = A + B D + C D^2, falling over 0..8 Gy.</summary>
        static double Quadratic(double D) => 0.7 - 0.08 * D + 0.003 * D * D;

        static ArrayOfAnyType<CalibrationPointIndices, double[]> Points(double[] D, Func<double, double> X)
        {
            double[] x = D.Select(X).ToArray();
            return new ArrayOfAnyType<CalibrationPointIndices, double[]>(
                new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
                new[] { D, x, (double[])x.Clone(), (double[])x.Clone() });
        }

        // CalibrationEquations.cs: the quadratic colour-vs-dose curve takes the dose as argument, so
        // its range, and the dose range of a map made from it, span the calibrated doses.
        [Fact]
        public void QuadraticCalibrationDoseMapGivesDosesAboveOneGray()
        {
            var eq = new CalibrationEquation_Quadratic_ColorVsDose();
            eq.Correlate(Points(Doses, Quadratic));
            Assert.True(eq.CalibrationFunction.ToRed.Range.Max >= 8, "dose range of the colour-vs-dose curve ends at " + eq.CalibrationFunction.ToRed.Range.Max);

            double[] doses = { 0.5, 2, 5, 7 };
            var film = new BitmapManaged(new Size(doses.Length, 1), new PointF(72, 72));
            IBitmap64 b = film.Bitmap64;
            for (int k = 0; k < doses.Length; k++)
            {
                ushort x = Color64.Clip(Quadratic(doses[k]) * M);
                b[k, 0] = Color64.FromArgb(x, x, x);
            }
            film.Bitmap64 = b;
            var map = new BitmapColorMapFromCalibrationFunction(eq.CalibrationFunction);

            Assert.False(map.Map(film, false, null));

            for (int k = 0; k < doses.Length; k++)
                Assert.Equal(doses[k], film.ImageContext.ImageInfo.Range[ColorChannel.R].ScaleFrom01(film.Bitmap64[k, 0].R / M), 2);
        }

        // BitmapColorMapFromCalibrationFunction_RefChannelDoseDependent: a map made from a
        // calibration (or copied) maps pixels at once; the other channels give the dose.
        [Fact]
        public void ReferenceChannelMapFromACalibrationGivesTheDose()
        {
            var eq = new CalibrationEquation_RationalLinear();
            eq.Correlate(Points(Doses, Rational));
            var map = new BitmapColorMapFromCalibrationFunction_RefChannelDoseDependent(eq.CalibrationFunction, ColorChannel.Red);

            foreach (var m in new[] { map, (BitmapColorMapFromCalibrationFunction_RefChannelDoseDependent)map.Clone() })
            {
                Assert.True(m.IsValid());
                float x = (float)Rational(3);
                ColorF c = m.ColorFMap(ColorF.FromArgb(1f, x, x, x));
                Assert.Equal(3, m.Range[ColorChannel.Green].ScaleFrom01(c.G), 3);
                Assert.Equal(3, m.Range[ColorChannel.Blue].ScaleFrom01(c.B), 3);
                Assert.Equal(1, m.Range[ColorChannel.Red].ScaleFrom01(c.R), 3);
            }
        }

        // CalibrationEquation_RationalLinear: the weights of the bitmap correlation reach the fit;
        // a point of weight 0 leaves the curve through the other points.
        [Fact]
        public void RationalLinearBitmapCorrelationUsesTheWeights()
        {
            double[] d = { 0, 1, 2, 4, 6, 8 };
            double[][] X = d.Select(v => new[] { Rational(v) }).ToArray();
            X[3] = new[] { Rational(4) + 0.05 };
            double[] w = { 1, 1, 1, 0, 1, 1 };
            var eq = new CalibrationEquation_RationalLinear();

            eq.Correlate(w, X, X, X, d);

            foreach (double v in new[] { 0.5, 3, 5, 7 })
                Assert.Equal(v, eq.CalibrationFunction.FromRed.Fct(Rational(v)), 4);
        }

        // CalibrationEquation_CompositeLinear: recalibrating a recalibrated function unwraps the
        // rescaling, and the unwrapped channel's colour-to-dose function inverts its dose-to-colour
        // function; a base curve without an inverse of its own (the quadratic) is recalibrated too.
        [Fact]
        public void LinearRescalingOfARescaledCalibrationKeepsEachChannelPairInverse()
        {
            foreach (var c in new[] { Tuple.Create<CalibrationEquation, Func<double, double>>(new CalibrationEquation_RationalLinear(), Rational),
                                      Tuple.Create<CalibrationEquation, Func<double, double>>(new CalibrationEquation_Quadratic_ColorVsDose(), Quadratic) })
            {
                c.Item1.Correlate(Points(Doses, c.Item2));
                var first = new CalibrationEquation_CompositeLinear(c.Item1.CalibrationFunction);
                first.Correlate(Points(Doses, D => 0.02 + 0.9 * c.Item2(D)));

                var second = new CalibrationEquation_CompositeLinear(first.CalibrationFunction);

                CalibrationFunction inner = second.CalibrationFunction_Inner;
                foreach (double D in new[] { 0.5, 2, 5 })
                {
                    Assert.Equal(c.Item2(D), inner.ToRed.Fct(D), 6);
                    Assert.Equal(D, inner.FromRed.Fct(inner.ToRed.Fct(D)), 4);
                    Assert.Equal(D, inner.FromBlue.Fct(inner.ToBlue.Fct(D)), 4);
                }
                second.Correlate(Points(Doses, D => 0.03 + 0.85 * c.Item2(D)));
                Assert.Equal(5, second.CalibrationFunction.FromGreen.Fct(0.03 + 0.85 * c.Item2(5)), 4);
            }
        }
    }
}
