using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Basics;
using Numerics;
using Xunit;

namespace FilmQa.Tests
{
    // Numerics: the root finder of the dose maps, the statistics and the extremum detection of the
    // picket fence and star shot profiles, and the beam line fit.
    public class NumericsTests
    {
        [Fact]
        public void NewtonScalarFindsARootAndStopsWhereThereIsNone()
        {
            var solver = new NewtonScalar { F = x => x * x - 2, dF = x => 2 * x };
            Assert.Equal(Math.Sqrt(2), solver.solve(1), 12);

            // x^2 + 1 has no real root: the search must end with an exception (the dose map
            // callers catch it and fall back), not run forever or return a number.
            var none = new NewtonScalar { F = x => x * x + 1, dF = x => 2 * x };
            Assert.Throws<ArithmeticException>(() => none.solve(0.5));
        }

        [Fact]
        public void ArrayStatisticsOfASmallArray()
        {
            var s = new ArrayStatistics(new double[] { 1, 2, 3, 4, -10 });
            Assert.Equal(5, s.Length);
            Assert.Equal(-10, s.Min);
            Assert.Equal(4, s.Max);
            Assert.Equal(0, s.Ave, 12);
            Assert.Equal(4, s.AbsAve, 12);
            // sample standard deviation: sqrt((1 + 4 + 9 + 16 + 100) / 4)
            Assert.Equal(Math.Sqrt(32.5), s.StdDev, 12);
            Assert.Equal(-10, s.Range.Min);
            Assert.Equal(4, s.Range.Max);

            // statistics of parts (the channels or regions of a bitmap) merge into those of all values
            var merged = new[] { new ArrayStatistics(new double[] { 1, 2 }), new ArrayStatistics(new double[] { 3, 4, -10 }) }.Merge();
            Assert.Equal(5, merged.Length);
            Assert.Equal(-10, merged.Min);
            Assert.Equal(4, merged.Max);
            Assert.Equal(0, merged.Ave, 12);
            Assert.Equal(4, merged.AbsAve, 12);
            Assert.Equal(Math.Sqrt(32.5), merged.StdDev, 12);

            // no values: no mean, no spread
            var empty = new ArrayStatistics(new double[0]);
            Assert.Equal(0, empty.Length);
            Assert.True(double.IsNaN(empty.Ave) && double.IsNaN(empty.StdDev) && double.IsNaN(empty.Min));
        }

        // Picket fence profile: bright film with three dark beam lines at known positions between
        // samples, and a shallow ripple that must not count as a line.
        static double Profile(double t)
        {
            return 1 - 0.6 * Math.Exp(-Math.Pow((t - 50.3) / 4, 2)) - 0.6 * Math.Exp(-Math.Pow((t - 150.7) / 4, 2))
                     - 0.5 * Math.Exp(-Math.Pow((t - 250.2) / 4, 2)) + 0.01 * Math.Sin(1.7 * t);
        }

        [Fact]
        public void ArrayLocalMinMaxFindsTheBeamLinesOfAProfile()
        {
            double[] x = Enumerable.Range(0, 300).Select(i => (double)i).ToArray();
            double[] y = x.Select(Profile).ToArray();
            var mm = new ArrayLocalMinMax(x, y, 6, 6, ArrayLocalMinMax.ConsolidationModes.CutoffOnly, null, 0.2);

            // the three lines, located between the samples by the parabola fit
            Assert.Equal(3, mm.MinData.Length);
            Assert.InRange(mm.MinData[0].x, 50.15, 50.45);
            Assert.InRange(mm.MinData[1].x, 150.55, 150.85);
            Assert.InRange(mm.MinData[2].x, 250.05, 250.35);
            Assert.InRange(mm.MinData[2].y, 0.48, 0.52);
            // only the two maxima between the lines rise above the ripple by the cutoff
            Assert.Equal(2, mm.MaxData.Length);
            Assert.InRange(mm.MaxData[0].x, 51, 150);
            Assert.InRange(mm.MaxData[1].x, 151, 250);

            // equalized profile: every line at 0, every maximum at 1
            double[] eq = mm.y_equalized;
            foreach (var m in mm.MinData) Assert.Equal(0, eq[m.Index], 1);
            foreach (var m in mm.MaxData) Assert.Equal(1, eq[m.Index], 1);

            // without a cutoff the ripple on the bright film shows up as further minima
            var all = new ArrayLocalMinMax(x, y, 6, 6, ArrayLocalMinMax.ConsolidationModes.CutoffOnly, null, 0);
            Assert.True(all.MinData.Length > 3);
        }

        [Fact]
        public void ArrayLocalMinMaxWrapsAroundAClosedProfile()
        {
            // star shot circle: 360 samples of angle, one beam across the 0/360 seam at 359.6 degrees
            double[] x = Enumerable.Range(0, 360).Select(i => (double)i).ToArray();
            double[] y = x.Select(t =>
            {
                double d1 = ((t - 359.6) % 360 + 540) % 360 - 180, d2 = t - 180.4;
                return 0.2 + 0.7 * Math.Exp(-d1 * d1 / 18) + 0.7 * Math.Exp(-d2 * d2 / 18);
            }).ToArray();
            var mm = new ArrayLocalMinMax(x, y, 5, 5, ArrayLocalMinMax.ConsolidationModes.CutoffOnly, new RangeScalar(0, 360), 0.2);

            Assert.Equal(2, mm.MaxData.Length);
            Assert.InRange(mm.MaxData[0].x, 180.3, 180.5);
            // the peak at the seam is found and reported inside the period
            Assert.InRange(mm.MaxData[1].x, 359.5, 359.7);
        }

        [Fact]
        public void FittedFunctionsAndProfilesSurviveASaveAndLoad()
        {
            // calibration functions are saved in case and *.Calib files, extremum profiles in *.pfd/*.ssd files
            double[] d = { 0, 0.5, 1, 2, 4, 6, 8 };
            var quadratic = new DifferentiableScalarFunction_RationalFirstOrderQuadratic(null, d, d.Select(dx => (1.1 + 0.2 * dx + 0.03 * dx * dx) / (dx + 1.6)).ToArray())
            {
                Range = new RangeScalar(0, 8.4)
            };
            var loaded = (DifferentiableScalarFunction_RationalFirstOrderQuadratic)RecurSerializable.DeserializeFromMem(RecurSerializable.SerializeToMem(quadratic));
            Assert.Equal(quadratic.Fct(3.3), loaded.Fct(3.3), 12);
            Assert.Equal(8.4, loaded.Range.Max);
            // the chosen root of the inverse is kept
            Assert.Equal(3.3, loaded.Inverse.Fct(quadratic.Fct(3.3)), 9);

            double[] x = Enumerable.Range(0, 300).Select(i => (double)i).ToArray();
            var mm = new ArrayLocalMinMax(x, x.Select(Profile).ToArray(), 6, 6, ArrayLocalMinMax.ConsolidationModes.CutoffOnly, null, 0.2);
            var mmLoaded = (ArrayLocalMinMax)RecurSerializable.DeserializeFromMem(RecurSerializable.SerializeToMem(mm));
            Assert.Equal(mm.MinData.Select(m => m.x), mmLoaded.MinData.Select(m => m.x));
            Assert.Equal(mm.MaxData.Select(m => m.Index), mmLoaded.MaxData.Select(m => m.Index));
            Assert.Equal(mm.y, mmLoaded.y);
            Assert.Equal(0.2, mmLoaded.MinMaxHeightCutoffRelative);
        }

        [Fact]
        public void LineFFitsBeamLinePointsAroundTheIsocenter()
        {
            // detected points of a nearly vertical beam line x = 100 + 0.02 y
            PointF[] points = new[] { 0f, 100f, 200f, 300f, 400f }.Select(yy => new PointF(100 + 0.02f * yy, yy)).ToArray();
            var line = new LineF(new PointF(110, 250), 600, HorizontalAlignment.Center, points);

            Assert.Equal(105, line.XfromY(250), 3);
            Assert.Equal(100, line.XfromY(0), 3);
            // the segment is 600 long and centred at the isocenter's foot on the line
            double length = Math.Sqrt(Math.Pow(line.p2.X - line.p1.X, 2) + Math.Pow(line.p2.Y - line.p1.Y, 2));
            Assert.Equal(600, length, 2);
            Assert.Equal(250, 0.5 * (line.p1.Y + line.p2.Y), 0);
            // direction follows the points, from the first to the last
            Assert.True(line.p2.Y > line.p1.Y);
        }
    }
}
