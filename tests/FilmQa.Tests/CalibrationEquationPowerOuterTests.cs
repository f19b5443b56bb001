/*
 * Fits CalibrationEquation_PowerOuter to exact points of X(D) = (A + B D)^C and checks that each
 * channel's forward function recovers its own A, B and C to within 1e-5. It also checks that the
 * colour-to-dose slots invert those functions. Fit failures are not thrown: with too few points,
 * the equation raises its ExceptionOccurred event and leaves the calibration function's slots
 * null.
 */
using System;
using System.Linq;
using Basics;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    // The power-outer calibration equation's fit. The recalibration point set of the single scan
    // dose map (TreatmentObject_DoseFromFilm02.Worker UpdateData_Worker) is reachable only through an
    // instance of that object, whose constructor validates the licence, so it has no test here.
    public class CalibrationEquationPowerOuterTests
    {
        static readonly double[] Doses = { 0, 0.5, 1, 2, 3, 4, 6, 8 };

        /// <summary>X(D) = (A + B D)^C.</summary>
        static double Power(double A, double B, double C, double D) => Math.Pow(A + B * D, C);

        /// <summary>
        /// The dose column goes under Target and one column goes under each colour channel; the
        /// arrays are passed as they are, so the falling case can hand the same array to all three.
        /// </summary>
        static ArrayOfAnyType<CalibrationPointIndices, double[]> Points(double[] D, double[] Red, double[] Green, double[] Blue) =>
            new ArrayOfAnyType<CalibrationPointIndices, double[]>(
                new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
                new[] { D, Red, Green, Blue });

        [Fact]
        public void PowerOuterCorrelateRecoversTheCoefficientsOfEachChannel()
        {
            var Equation = new CalibrationEquation_PowerOuter();
            // Each channel gets different coefficients, so swapped channels would fail the checks.
            // For example, red at 2 Gy is (0.2 + 0.1)^0.8, about 0.382.
            Equation.Correlate(Points(Doses,
                Doses.Select(d => Power(0.2, 0.05, 0.8, d)).ToArray(),
                Doses.Select(d => Power(0.3, 0.06, 1.3, d)).ToArray(),
                Doses.Select(d => Power(0.1, 0.1, 0.6, d)).ToArray()));

            CalibrationFunction cf = Equation.CalibrationFunction;
            var Red = Assert.IsType<DifferentiableScalarFunction_CompositePowerOuter>(cf.ToRed);
            var Green = Assert.IsType<DifferentiableScalarFunction_CompositePowerOuter>(cf.ToGreen);
            var Blue = Assert.IsType<DifferentiableScalarFunction_CompositePowerOuter>(cf.ToBlue);
            // The Close comparer compares the two arrays element by element within the tolerance.
            Assert.Equal(new[] { 0.2, 0.05, 0.8 }, new[] { Red.A, Red.B, Red.C }, new Close(1e-5));
            Assert.Equal(new[] { 0.3, 0.06, 1.3 }, new[] { Green.A, Green.B, Green.C }, new Close(1e-5));
            Assert.Equal(new[] { 0.1, 0.1, 0.6 }, new[] { Blue.A, Blue.B, Blue.C }, new Close(1e-5));

            // the colour-to-dose slots invert each channel, also between the calibration doses
            Assert.Equal(2.5, cf.FromRed.Fct(Power(0.2, 0.05, 0.8, 2.5)), 5);
            // The doses 2.5, 5 and 7 lie between the calibration doses, so the inverse is checked
            // away from the fitted points.
            Assert.Equal(5.0, cf.FromGreen.Fct(Power(0.3, 0.06, 1.3, 5.0)), 5);
            Assert.Equal(7.0, cf.FromBlue.Fct(Power(0.1, 0.1, 0.6, 7.0)), 5);

            // a falling curve (C < 0), as film darkening with dose, is found from the falling start
            double[] Falling = Doses.Select(d => Power(1.4, 0.6, -0.7, d)).ToArray();
            // The same instance is refitted. This curve falls from 1.4^-0.7, about 0.79 at 0 Gy,
            // to 6.2^-0.7, about 0.28 at 8 Gy.
            Equation.Correlate(Points(Doses, Falling, Falling, Falling));
            var Fit = Assert.IsType<DifferentiableScalarFunction_CompositePowerOuter>(Equation.CalibrationFunction.ToGreen);
            Assert.Equal(new[] { 1.4, 0.6, -0.7 }, new[] { Fit.A, Fit.B, Fit.C }, new Close(1e-5));
        }

        [Fact]
        public void PowerOuterCorrelateWithFewerThanThreePointsReportsAndLeavesAnEmptyCalibration()
        {
            var Equation = new CalibrationEquation_PowerOuter();
            Exception Reported = null;
            Equation.ExceptionOccurred += (s, ex) => Reported = ex;
            double[] D = { 1, 2 };
            double[] X = D.Select(d => Power(0.2, 0.05, 0.8, d)).ToArray();

            // Two points are fewer than the three the message asks for, and no exception escapes
            // Correlate.
            Equation.Correlate(Points(D, X, X, X));

            Assert.NotNull(Reported);
            Assert.Contains("minimum number = 3", Reported.Message);
            // One forward slot and one inverse slot are both checked to be left empty.
            Assert.Null(Equation.CalibrationFunction.ToRed);
            Assert.Null(Equation.CalibrationFunction.FromBlue);
        }

        class Close : System.Collections.Generic.IEqualityComparer<double>
        {
            readonly double Tolerance;
            public Close(double Tolerance) { this.Tolerance = Tolerance; }
            public bool Equals(double x, double y) => Math.Abs(x - y) <= Tolerance;
            /// <summary>
            /// A constant hash keeps values that lie within the tolerance of each other from being
            /// told apart by their hash.
            /// </summary>
            public int GetHashCode(double x) => 0;
        }
    }
}
