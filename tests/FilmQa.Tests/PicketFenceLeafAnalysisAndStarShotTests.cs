using System;
using System.Drawing;
using System.Linq;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Numerics;
using Xunit;

namespace FilmQa.Tests
{
    // Picket fence leaf analysis, star shot analysis results and the star shot report's parameter
    // panel, on data made in memory.
    public class PicketFenceLeafAnalysisAndStarShotTests
    {
        [Fact]
        public void PicketFenceLeafAnalysisKeepsTheLeftEdgeOfABeamBeyondTheProfileEnd()
        {
            // 300 x 240 px at 254 dpi: dark pickets 9 px wide at x = 60, 150, 240; ten 2 mm leaves
            // around the isocentre (150, 120). The reference frame ends at x = 238, inside the last
            // picket, so its beam line (x = 240) lies beyond the end of every leaf profile.
            float[] X = { 60, 150, 240 };
            var Film = new BitmapManaged(new Size(300, 240), new PointF(254, 254));
            for (int y = 0; y < 240; y++)
                for (int x = 0; x < 300; x++)
                {
                    int v = X.Min(cx => Math.Abs(x - cx)) < 5 ? 8000 : 60000;
                    Film.Bitmap64[x, y] = Color64.FromArgb(v, v, v);
                }
            double[] px = Enumerable.Range(0, 239).Select(i => (double)i).ToArray();
            var Fence = new PicketFenceData
            {
                IsoCenterMachine = new PointF(150, 120),
                Lines = X.Select(cx => new LineF(cx, 0, cx, 240)).ToArray(),
                Profiles = new[] { new ArrayLocalMinMax(px, px.Select(i => (double)Film.Bitmap64[(int)i, 120].R).ToArray(), 2, 2, ArrayLocalMinMax.ConsolidationModes.CutoffOnly, null, 0.2) },
                BitmapReferenceFrame = new RectangleF(0, 0, 238, 240),
                CoordinateSystem = new CoordinateSystemF(),
                Color = ColorChannel.I,
                UseDarkColor = true,
                BitmapManagedResolutionDpi = Film.Resolution,
                MlcData = new MlcData { LeafWidth_m = Enumerable.Repeat(0.002, 10).ToArray() },
            };
            var Parameter = new PicketFenceLeafAnalysisDataParameter { PicketFenceLineIndex = new[] { 0, 1, 2 }, LeafIndex = Enumerable.Range(0, 10).ToArray(), LeafWidthThreshold = 0.5f };

            var Analysis = new PicketFenceLeafAnalysisData(Film, Fence, Parameter);

            for (int Leaf = 0; Leaf < 10; Leaf++)
            {
                IRangeScalar[] Opening = Analysis.LeafOpeningRange[Leaf];
                // the picket's left edge lies as far left of its line as at the other beams
                Assert.Equal(Opening[1].Min, Opening[2].Min, 1);
                Assert.True(double.IsNaN(Opening[2].Max), "leaf " + Leaf + ": right edge " + Opening[2].Max + " beyond the profile end");
            }
        }

        [Fact]
        public void StarShotAngleRestrictedIsoCenterIsVoidWhenAHigherLimitLeavesNoCrossing()
        {
            var Star = new StarShotData
            {
                LineIntersections = new[] { new PointF(100, 100), new PointF(104, 100), new PointF(102, 103) },
                AnglesOfIntersectingLines = new float[] { 60, 60, 60 },
            };
            Star.UpdateAngleRestrictedData(30);
            Assert.Equal(102, Star.AngleRestrictedIsoCenter.X, 3);

            // no crossing is steeper than 70°: every restricted result is void, the isocentre too
            Star.UpdateAngleRestrictedData(70);
            Assert.Empty(Star.AngleRestrictedLineIntersections);
            Assert.True(float.IsNaN(Star.AngleRestrictedIsoCenter.X) && float.IsNaN(Star.AngleRestrictedIsoCenter.Y), "stale angle restricted isocentre " + Star.AngleRestrictedIsoCenter);
        }

        [Fact]
        public void StarShotReportParameterPanelKeepsTheCustomerLogo()
        {
            // the report's parameter panel is opened on a documentor that holds the user's logo
            var Documentor = new StarShotDocumentor { CustomerLogo = new Bitmap(7, 5) };
            using (var Panel = new StarShotDocumentorParameterWinCtrl(Documentor))
                Assert.True(Documentor.CustomerLogo.Size == new Size(7, 5), "logo replaced by a " + Documentor.CustomerLogo.Size + " image");
        }
    }
}
