/*
 * Makes films in memory and runs the star shot and picket fence analyses on them. The picket fence
 * test fills PicketFenceData by hand, with lines, a profile and leaf widths, then checks the leaf
 * openings that PicketFenceLeafAnalysisData measures. The star shot test draws the same three-beam
 * star at several places and lets the registration control find beams, radius and isocentre. The
 * last test only creates and disposes the MLC dialog.
 */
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
    // Star shot and picket fence analyses on films made in memory.
    public class StarShotAndPicketFenceAnalysisTests
    {
        [Fact]
        public void PicketFenceLeafAnalysisShowsTheOffsetOfAMovedLeafBand()
        {
            // 300 x 240 px at 254 dpi (0.1 mm a pixel): dark pickets 9 px wide at x = 60, 150, 240;
            // ten 2 mm leaves from y = 20 to 220 around the isocentre (150, 120); leaves 3 and 4
            // (y 80 to 120) stand 3 px to the right.
            float[] X = { 60, 150, 240 };
            // 254 dpi is 25.4 mm over 254, i.e. 0.1 mm a pixel, so a 2 mm leaf spans 20 rows.
            var Film = new BitmapManaged(new Size(300, 240), new PointF(254, 254));
            for (int y = 0; y < 240; y++)
                for (int x = 0; x < 300; x++)
                {
                    // A pixel is dark when its distance to the nearest picket, shifted 3 px right
                    // in rows 80 to 119, is under 5, which makes each picket 9 px wide.
                    int v = X.Min(cx => Math.Abs(x - cx - (y >= 80 && y < 120 ? 3 : 0))) < 5 ? 8000 : 60000;
                    Film.Bitmap64[x, y] = Color64.FromArgb(v, v, v);
                }
            double[] px = Enumerable.Range(0, 300).Select(i => (double)i).ToArray();
            // The profile runs along row 120, just below the shifted rows, so it finds the pickets
            // at their unshifted places.
            var Fence = new PicketFenceData
            {
                IsoCenterMachine = new PointF(150, 120),
                Lines = X.Select(cx => new LineF(cx, 0, cx, 240)).ToArray(),
                Profiles = new[] { new ArrayLocalMinMax(px, px.Select(i => (double)Film.Bitmap64[(int)i, 120].R).ToArray(), 2, 2, ArrayLocalMinMax.ConsolidationModes.CutoffOnly, null, 0.2) },
                BitmapReferenceFrame = new RectangleF(0, 0, 300, 240),
                CoordinateSystem = new CoordinateSystemF(),
                Color = ColorChannel.I,
                UseDarkColor = true,
                BitmapManagedResolutionDpi = Film.Resolution,
                MlcData = new MlcData { LeafWidth_m = Enumerable.Repeat(0.002, 10).ToArray() },
            };
            // All three pickets and all ten leaves are analysed.
            var Parameter = new PicketFenceLeafAnalysisDataParameter { PicketFenceLineIndex = new[] { 0, 1, 2 }, LeafIndex = Enumerable.Range(0, 10).ToArray(), LeafWidthThreshold = 0.5f };

            var Analysis = new PicketFenceLeafAnalysisData(Film, Fence, Parameter);

            // Leaf k covers rows 20 + 20k to 40 + 20k, so leaves 3 and 4 cover rows 80 to 120, the
            // shifted band. Each opening's midpoint must therefore be 3 px there and 0 elsewhere,
            // rounded to whole pixels.
            for (int Leaf = 0; Leaf < 10; Leaf++)
                foreach (IRangeScalar Opening in Analysis.LeafOpeningRange[Leaf])
                    Assert.Equal(Leaf == 3 || Leaf == 4 ? 3 : 0, (Opening.Min + Opening.Max) / 2, 0);
        }

        [Fact]
        public void StarShotFindsTheSameBeamsAndCircleWhereverTheStarLies()
        {
            // three dark beams at 0°, 120° and 240°, each 4 px from the star centre: their
            // intersections lie 8 px from it
            foreach (PointF Star in new[] { new PointF(200, 200), new PointF(210.7f, 200), new PointF(234, 200), new PointF(224, 224), new PointF(260, 170) })
            {
                // A new film is drawn for each star position, fractional ones included, so the
                // result must not hang on the pixel grid.
                var Film = new BitmapManaged(new Size(400, 400), new PointF(72, 72));
                for (int y = 0; y < 400; y++)
                    for (int x = 0; x < 400; x++)
                    {
                        // This is the pixel's distance from a beam at angle a whose centre line
                        // lies 4 px from the star centre along the beam's normal.
                        double d = new[] { 0.0, 120, 240 }.Min(a => Math.Abs(-(x - Star.X) * Math.Sin(a * Math.PI / 180) - (y - Star.Y) * Math.Cos(a * Math.PI / 180) - 4));
                        // Each beam is a Gaussian dip from 60000 to 10000 with sigma 2 px, since
                        // d² / 8 = d² / (2 · 2²).
                        int v = (int)(60000 - 50000 * Math.Exp(-d * d / 8));
                        Film.Bitmap64[x, y] = Color64.FromArgb(v, v, v);
                    }
                using (var Registration = new BitmapStarShotRegistrationWinCtrl())
                {
                    Registration.BitmapManagedStarShot = Film;
                    // The result is read only after UpdateDataNow, once the film has been set.
                    Registration.UpdateDataNow();
                    StarShotData Result = Registration.StarShotData;

                    Assert.Equal(3, Result.Lines.Length);
                    Assert.Equal(8, Result.RadiusMax, 0);
                    // The found isocentre must lie within the NormSqr bound of 0.5 of the star
                    // centre.
                    Assert.True(Result.IsoCenter.NormSqr(Star) < 0.5, Star + ": " + Result.IsoCenter);
                }
            }
        }

        /// <summary>
        /// Passes when creating and disposing the dialog throws nothing.
        /// </summary>
        [Fact]
        public void MlcEditorClosesWithoutError()
        {
            // Closing the MLC editor disposes its leaf grid; the rows it removes are no edit.
            using (var Form = new MlcDataDialog()) { }
        }
    }
}
