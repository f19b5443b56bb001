/*
 * Drives the star shot and picket fence report documentors straight into a bitmap document writer,
 * then checks the page count, the page size and which bands of a page carry ink. It also
 * round-trips a documentor template through RecurSerializable and counts DataModified events. The
 * second half fits two composite calibration functions that rescale an inner rational linear
 * curve, and checks the recovered coefficients, the inverse and the bound on a fitted exponent.
 * StarShot builds the shared analysis data and DarkPixels measures what was drawn, while Inner and
 * Doses supply the curve and dose points for the composite fits.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Numerics;
using Xunit;

namespace FilmQa.Tests
{
    // FilmQaWinCtrl's own report documentors and composite calibration functions. The documentor
    // controls validate the licence, so the documentor classes are driven directly, with report
    // items that draw from the analysis data alone.
    public class OwnClassesBTests
    {
        /// <summary>Star shot of n beams through (500, 400), spread evenly over 180°, with their intersections.</summary>
        static StarShotData StarShot(int nBeams)
        {
            var Center = new PointF(500, 400);
            var ssd = new StarShotData();
            ssd.IsoCenterMachine = Center;
            ssd.BitmapManagedResolutionDpi = new PointF(72, 72);
            // Beam ix of n lies at angle π·ix/n and runs 300 to each side of Center, so with 3
            // beams the segments point at 0°, 60° and 120°.
            ssd.Lines = Enumerable.Range(0, nBeams).Select(ix =>
            {
                double a = Math.PI * ix / nBeams;
                var d = new PointF((float)(300 * Math.Cos(a)), (float)(300 * Math.Sin(a)));
                return new LineF(Center.X - d.X, Center.Y - d.Y, Center.X + d.X, Center.Y + d.Y);
            }).ToArray();
            // Intersections, angles and radii are set as fixed numbers, not derived from Lines;
            // they only give the analysis table something to print.
            ssd.LineIntersections = new[] { new PointF(501, 401), new PointF(499, 401), new PointF(500, 398) };
            ssd.AnglesOfIntersectingLines = new float[] { 60, 60, 60 };
            ssd.IsoCenter = new PointF(500, 400);
            ssd.RadiusMax = 2;
            ssd.RadiusAve = 1.5f;
            ssd.RadiusMin = 1;
            return ssd;
        }

        /// <summary>Count of dark pixels in the rows from y0 to y1 of a page.</summary>
        static int DarkPixels(Bitmap Page, int y0, int y1)
        {
            int n = 0;
            // Only every second column is read, so the count is a relative measure, compared
            // against a threshold of 500 or against 0.
            for (int y = y0; y < y1; y++)
                for (int x = 0; x < Page.Width; x += 2)
                    if (Page.GetPixel(x, y).GetBrightness() < 0.5f) n++;
            return n;
        }

        [Fact]
        public void StarShotReportLaysOutTheChosenItemsOnAPageOfTheParameterSize()
        {
            var Documentor = new StarShotDocumentor();
            Documentor.StarShotData = StarShot(3);
            Documentor.DocumentImages = new EnumSet<StarShotDocumentImages>(new[] { StarShotDocumentImages.AnalysisTable });
            Documentor.TextUserDef = new[] { "checked by QA" };

            var Writer = new DocumentWriterBmp();
            Documentor.Create(Writer, null);

            Assert.Equal(1, Writer.PageNumber);
            Bitmap Page = (~Writer.Pages)[0];
            // The formula reads PageSize as hundredths of an inch, so at 300 dpi an 850 wide page
            // would be 2550 pixels wide.
            Assert.Equal((int)Math.Round(Documentor.PageSize.Width * DocumentorBase.PageResolutionDpi / 100), Page.Width);
            Assert.Equal((int)Math.Round(Documentor.PageSize.Height * DocumentorBase.PageResolutionDpi / 100), Page.Height);
            // the analysis and beam tables fill the band below the header
            int TablesBand = DarkPixels(Page, Page.Height / 8, Page.Height / 3);
            // The band runs from one eighth to one third of the page height, and the message
            // carries the count so a failing run shows how much was drawn.
            Assert.True(TablesBand > 500, "tables drawn: " + TablesBand);

            // without report items that band stays white
            Documentor.DocumentImages = new EnumSet<StarShotDocumentImages>(new StarShotDocumentImages[0]);
            // The same Documentor is reused with only DocumentImages changed, and a fresh writer
            // keeps the pages of the two runs apart.
            var WriterEmpty = new DocumentWriterBmp();
            Documentor.Create(WriterEmpty, null);
            Assert.Equal(1, WriterEmpty.PageNumber);
            // The band is measured with the height of the first page, which relies on both pages
            // having the same size.
            Assert.Equal(0, DarkPixels((~WriterEmpty.Pages)[0], Page.Height / 8, Page.Height / 3));
        }

        [Fact]
        public void LongTablesBreakOverPagesUnlessASinglePageIsForced()
        {
            var Documentor = new StarShotDocumentor();
            // With 200 beams the table needs far more rows than one page holds, hence at least 3
            // pages.
            Documentor.StarShotData = StarShot(200);   // 200 rows of beam angles
            Documentor.DocumentImages = new EnumSet<StarShotDocumentImages>(new[] { StarShotDocumentImages.AnalysisTable });

            var Writer = new DocumentWriterBmp();
            Documentor.Create(Writer, null);
            Assert.True(Writer.PageNumber >= 3, "pages: " + Writer.PageNumber);

            // Only this switch differs from the first run, so it alone accounts for the drop to
            // one page.
            Documentor.PageForceSingle = true;
            var WriterSingle = new DocumentWriterBmp();
            Documentor.Create(WriterSingle, null);
            Assert.Equal(1, WriterSingle.PageNumber);
        }

        [Fact]
        public void DocumentTemplateSurvivesSaveAndLoad()
        {
            var Documentor = new PicketFenceDocumentor();
            Documentor.PageSize = new Size(850, 1100);
            Documentor.PageMargin = new Padding(40, 30, 20, 10);
            Documentor.PageForceSingle = true;
            Documentor.DocumentImageBlockSizePreferred = new Size(3, 1);
            Documentor.DocumentImageOriginFactor = 2;
            Documentor.TextUserDef = new[] { "line 1", "line 2" };
            Documentor.DocumentImages = new EnumSet<PicketFenceDocumentImages>(new[] { PicketFenceDocumentImages.BeamAnalysisTable, PicketFenceDocumentImages.LeafAnalysisImage });
            // These bytes are opaque here; the test only compares them byte for byte after
            // loading.
            Documentor.PicketFenceLeafAnalysisDataWinCtrlMem = new byte[] { 1, 2, 3 };
            Documentor.CustomerLogo = new Bitmap(8, 4);

            // The as cast gives null if the stream yields another type, which the NotNull check
            // below reports.
            var Loaded = RecurSerializable.DeserializeFromMem(RecurSerializable.SerializeToMem(Documentor)) as PicketFenceDocumentor;

            Assert.NotNull(Loaded);
            Assert.Equal(new Size(850, 1100), Loaded.PageSize);
            Assert.Equal(new Padding(40, 30, 20, 10), Loaded.PageMargin);
            Assert.True(Loaded.PageForceSingle);
            Assert.Equal(new Size(3, 1), Loaded.DocumentImageBlockSizePreferred);
            Assert.Equal(2f, Loaded.DocumentImageOriginFactor);
            Assert.Equal(new[] { "line 1", "line 2" }, Loaded.TextUserDef);
            Assert.Equal(new[] { PicketFenceDocumentImages.BeamAnalysisTable, PicketFenceDocumentImages.LeafAnalysisImage }, Loaded.DocumentImages.ToArray());
            Assert.Equal(new byte[] { 1, 2, 3 }, Loaded.PicketFenceLeafAnalysisDataWinCtrlMem);
            Assert.Equal(new Size(8, 4), Loaded.CustomerLogo.Size);
            // Loading a template must not mark it as changed.
            Assert.False(Loaded.DataChanged);
        }

        [Fact]
        public void CopyingTheSameSettingsAgainStartsNoRebuild()
        {
            var Documentor = new StarShotDocumentor();
            int Modified = 0;
            // Each raise of DataModified adds one, so the asserts count rebuild requests.
            Documentor.DataModified += (ss, ee) => Modified++;

            Documentor.StarShotProfileWinCtrlMem = new byte[] { 1, 2 };
            Assert.Equal(1, Modified);
            // the report control copies the chart settings on every rebuild: equal bytes are no change
            Documentor.StarShotProfileWinCtrlMem = new byte[] { 1, 2 };
            Assert.Equal(1, Modified);
            Documentor.StarShotProfileWinCtrlMem = new byte[] { 1, 3 };
            Assert.Equal(2, Modified);
            // nor is assigning the data to document
            Documentor.StarShotData = StarShot(2);
            Assert.Equal(2, Modified);
        }

        /// <summary>Inner calibration x(D) = (1.8 + 0.2 D) / (D + 2), falling from 0.9 at 0 Gy.</summary>
        static DifferentiableScalarFunction_RationalLinear Inner()
        {
            return new DifferentiableScalarFunction_RationalLinear() { A = 1.8, B = 0.2, C = 2 };
        }

        /// <summary>
        /// The doses include 0, so every fit sees the inner curve at its start value of 0.9.
        /// </summary>
        static readonly double[] Doses = { 0, 0.5, 1, 2, 4, 8 };

        [Fact]
        public void LinearCompositeRecoversTheRescalingAndInvertsIt()
        {
            var x = Inner();
            // X = A + B·x(D) with A 0.05 and B 0.8; at D 0 that gives 0.05 + 0.8·0.9 = 0.77.
            double[] X = Doses.Select(d => 0.05 + 0.8 * x.Fct(d)).ToArray();

            var f = new DifferentiableScalarFunction_CompositeLinear(x, Doses, X);

            Assert.Equal(0.05, f.A, 6);
            Assert.Equal(0.8, f.B, 6);
            // The inverse is reached through the IInvertibleScalarFunction interface.
            var Inverse = ((IInvertibleScalarFunction)f).Inverse;
            foreach (double d in new[] { 0.3, 1.7, 5.0 })
            {
                Assert.Equal(d, Inverse.Fct(f.Fct(d)), 6);
                // derivative of the inverse is the reciprocal slope
                Assert.Equal(1 / f.Fcts(d, 1)[1], Inverse.Fcts(f.Fct(d), 1)[1], 6);
            }
        }

        [Fact]
        public void PowerCompositeKeepsTheExponentInsideItsRange()
        {
            var x = Inner();
            // The points follow (0.01 + 0.95·x(D))^1.2; at D 0 the base is 0.865.
            double[] Exact = Doses.Select(d => Math.Pow(0.01 + 0.95 * x.Fct(d), 1.2)).ToArray();
            double[] Steep = Doses.Select(d => Math.Pow(0.01 + 0.95 * x.Fct(d), 2.5)).ToArray();
            // One range per coefficient: the first two are free, and the third bounds the exponent
            // C to 0.78 to 1.9.
            var Range = new IRangeScalar[] { RangeScalar.NegInf2PosInf, RangeScalar.NegInf2PosInf, new RangeScalar(0.78, 1.9) };

            // The coefficients start at 0 and are all set by the least-squares fit below.
            var f = new DifferentiableScalarFunction_CompositePowerOuter(x, 0, 0, 0) { DoubleRange = Range };
            f.AssignLeastSquareCoeff(Doses, Exact);
            Assert.Equal(1.2, f.C, 5);
            Assert.Equal(2.0, ((IInvertibleScalarFunction)f).Inverse.Fct(f.Fct(2.0)), 6);

            // an exponent outside its range is fitted at the bound
            var g = new DifferentiableScalarFunction_CompositePowerOuter(x, 0, 0, 0) { DoubleRange = Range };
            // The true exponent 2.5 lies above the bound 1.9, so the fit ends at 1.9.
            g.AssignLeastSquareCoeff(Doses, Steep);
            Assert.Equal(1.9, g.C, 6);
        }
    }
}
