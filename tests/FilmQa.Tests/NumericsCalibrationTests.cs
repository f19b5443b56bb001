using System;
using System.Linq;
using Basics;
using FilmQaWinCtrl;
using Numerics;
using Xunit;

namespace FilmQa.Tests
{
    // Film calibration runs through CalibrationEquation.Correlate, which fits the numerics
    // functions to the calibration points. Exact points of a known curve must give that curve back,
    // and the colour-to-dose function must invert it.
    public class NumericsCalibrationTests
    {
        static readonly double[] Doses = { 0, 0.25, 0.5, 1, 2, 3, 4.5, 6, 8 };

        // Calibration points with the same curve X(D) in the red, green and blue channel.
        static ArrayOfAnyType<CalibrationPointIndices, double[]> Points(double[] Dose, Func<double, double> X)
        {
            double[] x = Dose.Select(X).ToArray();
            return new ArrayOfAnyType<CalibrationPointIndices, double[]>(
                new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
                new[] { Dose, x, (double[])x.Clone(), (double[])x.Clone() });
        }

        [Fact]
        public void RationalLinearFitRecoversTheCoefficients()
        {
            // X(D) = (A + B D) / (D + C), the default EBT3 red curve of the quick scan
            var eq = new CalibrationEquation_RationalLinear();
            eq.Correlate(Points(Doses, d => (2.1735831052098 + 0.0523165074008581 * d) / (d + 3.11247758111068)));

            var to = Assert.IsType<DifferentiableScalarFunction_RationalLinear>(eq.CalibrationFunction.ToRed);
            Assert.Equal(2.1735831052098, to.A, 6);
            Assert.Equal(0.0523165074008581, to.B, 6);
            Assert.Equal(3.11247758111068, to.C, 6);
            foreach (double d in Doses) Assert.Equal(d, eq.CalibrationFunction.FromRed.Fct(to.Fct(d)), 6);
        }

        [Fact]
        public void EachCalibrationEquationInvertsItsOwnFit()
        {
            // equation, X(D) from which exact points are made
            var cases = new Tuple<CalibrationEquation, Func<double, double>>[]
            {
                Tuple.Create<CalibrationEquation, Func<double, double>>(new CalibrationEquation_Linear(), d => 0.7 - 0.05 * d),
                Tuple.Create<CalibrationEquation, Func<double, double>>(new CalibrationEquation_ExpLinear_ColorVsDose(), d => 0.3 + 0.4 * Math.Exp(-0.35 * d)),
                // the quadratic's inverse takes the root through the points: sqrt branch for c > 0 ...
                Tuple.Create<CalibrationEquation, Func<double, double>>(new CalibrationEquation_Quadratic_ColorVsDose(), d => 0.7 - 0.08 * d + 0.003 * d * d),
                // ... and the flipped root for c < 0
                Tuple.Create<CalibrationEquation, Func<double, double>>(new CalibrationEquation_Quadratic_ColorVsDose(), d => 0.7 - 0.04 * d - 0.002 * d * d),
                Tuple.Create<CalibrationEquation, Func<double, double>>(new CalibrationEquation_RationalQuadratic(), d => (2.17 + 0.052 * d + 0.002 * d * d) / (d + 3.11)),
                // the cubic's inverse picks one of three roots of a cubic equation
                Tuple.Create<CalibrationEquation, Func<double, double>>(new CalibrationEquation_RationalCubic(), d => (2.17 + 0.052 * d + 0.001 * d * d + 0.0001 * d * d * d) / (d + 3.11)),
                Tuple.Create<CalibrationEquation, Func<double, double>>(new CalibrationEquation_ReciprocalLinear(), d => 0.1 + 2 / (d + 3)),
                Tuple.Create<CalibrationEquation, Func<double, double>>(new CalibrationEquation_Atan(), d => 0.7 - 0.3 * Math.Atan(0.6 * d)),
            };
            foreach (var c in cases)
            {
                c.Item1.Correlate(Points(Doses, c.Item2));
                CalibrationFunction cf = c.Item1.CalibrationFunction;
                foreach (double d in new[] { 0.1, 1.5, 5, 7.5 })
                {
                    Assert.Equal(c.Item2(d), cf.ToRed.Fct(d), 6);
                    Assert.Equal(d, cf.FromRed.Fct(c.Item2(d)), 5);
                    Assert.Equal(d, cf.FromBlue.Fct(c.Item2(d)), 5);
                }
            }
        }

        [Fact]
        public void QuadraticDoseVsColorFitsDoseAsAFunctionOfColour()
        {
            // D(X) = 30 - 55 X + 20 X^2 on the colours 0.3 to 0.7; the inverse gives the colour back
            double[] colours = { 0.3, 0.35, 0.4, 0.45, 0.5, 0.55, 0.6, 0.65, 0.7 };
            Func<double, double> dose = x => 30 - 55 * x + 20 * x * x;
            var points = new ArrayOfAnyType<CalibrationPointIndices, double[]>(
                new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
                new[] { colours.Select(dose).ToArray(), colours, colours, colours });
            var eq = new CalibrationEquation_Quadratic_DoseVsColor();
            eq.Correlate(points);

            var from = Assert.IsType<Polynomial>(eq.CalibrationFunction.FromRed);
            Assert.Equal(new[] { 30.0, -55.0, 20.0 }, from.Coeff.Select(cx => Math.Round(cx, 6)).ToArray());
            foreach (double x in new[] { 0.32, 0.5, 0.68 }) Assert.Equal(x, eq.CalibrationFunction.ToRed.Fct(dose(x)), 6);
        }
    }
}
