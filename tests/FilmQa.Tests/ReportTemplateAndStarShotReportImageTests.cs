/*
 * Checks two report paths: a dose-to-plan documentor with chosen and available difference mappings
 * is saved to a temporary file through RecurSerializable and read back, and its mapping types,
 * Absolute flags and their order must survive. A star shot documentor gets a synthetic film and a
 * hand-filled star shot result, paints them into a bitmap page through DocumentWriterBmp, and the
 * page's pixels are counted by the colours the film and the beam lines are drawn in.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Numerics;
using Xunit;

namespace FilmQa.Tests
{
    // The comparison mapping in saved data, and the
    // registration image views drawn off screen for the reports.
    public class ReportTemplateAndStarShotReportImageTests
    {
        [Fact]
        public void ReportTemplateKeepsItsComparisonMappings()
        {
            // The dose-to-plan report template is saved as its documentor object (the documentor
            // control's "Save template"); the treatment object writes its mapping the same way.
            var Documentor = new DoseToPlanComparisonDocumentor();
            // The two available mappings differ only in Absolute, so reading back false then true
            // shows that the array kept its order.
            Documentor.BitmapComparerMappingsAvailable = new IBitmapComparerMapping[] { new BitmapComparerMapping_Difference(), new BitmapComparerMapping_Difference { Absolute = true } };
            // The selected mapping is its own instance, not an element of the available array, so
            // it is checked on its own after loading.
            Documentor.BitmapComparerMapping = new BitmapComparerMapping_Difference { Absolute = true };
            string FileName = Path.GetTempFileName();
            try
            {
                RecurSerializable.SerializeToFile(FileName, Documentor);
                var Loaded = RecurSerializable.DeserializeFromFile(FileName) as DoseToPlanComparisonDocumentor;

                Assert.True(Assert.IsType<BitmapComparerMapping_Difference>(Loaded.BitmapComparerMapping).Absolute);
                Assert.Equal(new[] { false, true }, Loaded.BitmapComparerMappingsAvailable.Select(mx => ((BitmapComparerMapping_Difference)mx).Absolute).ToArray());
            }
            finally
            {
                // Runs even when an assertion fails, so the file made by GetTempFileName never
                // stays behind.
                File.Delete(FileName);
            }
        }

        [Fact]
        public void StarShotReportImageShowsTheFilmWithTheBeamLinesOverIt()
        {
            // a 200 x 160 film: dark, with a bright cross through its centre
            var Film = new BitmapManaged(new Size(200, 160), new PointF(72, 72));
            for (int y = 0; y < 160; y++)
                for (int x = 0; x < 200; x++)
                {
                    // Pixels within 3 of column 100 or row 80 are bright, which gives two 7 px
                    // wide bands, x 97 to 103 and y 77 to 83, crossing at the film's centre.
                    int v = Math.Abs(x - 100) < 4 || Math.Abs(y - 80) < 4 ? 60000 : 8000;
                    Film.Bitmap64[x, y] = Color64.FromArgb(v, v, v);
                }
            var Analysis = new StarShotData();
            Analysis.BitmapManagedResolutionDpi = new PointF(72, 72);
            Analysis.IsoCenterMachine = Analysis.IsoCenter = new PointF(100, 80);
            // Both lines pass through (100, 80) at their midpoints, e.g. (0 + 200) / 2 = 100 and
            // (20 + 140) / 2 = 80, the point also given as isocentre and sole intersection.
            Analysis.Lines = new[] { new LineF(0, 20, 200, 140), new LineF(30, 0, 170, 160) };
            Analysis.LineIntersections = new[] { new PointF(100, 80) };
            Analysis.AnglesOfIntersectingLines = new float[] { 60 };
            var Documentor = new StarShotDocumentor();
            Documentor.BitmapManaged = Film;
            Documentor.StarShotData = Analysis;
            // Only the star shot image is requested, so the first page holds that image.
            Documentor.DocumentImages = new EnumSet<StarShotDocumentImages>(new[] { StarShotDocumentImages.StarShotImage });

            var Writer = new DocumentWriterBmp();
            Documentor.Create(Writer, null);

            Bitmap Page = (~Writer.Pages)[0];
            int Film_ = 0, Beams = 0;
            for (int y = 0; y < Page.Height; y++)
                for (int x = 0; x < Page.Width; x++)
                {
                    Color c = Page.GetPixel(x, y);
                    if (c.G > 200 && c.R < 50 && c.B < 50) Film_++;            // the cross, shown in green
                    if (c.R > 100 && c.B > 150 && c.B >= c.R + 10) Beams++;  // the light cyan beam lines
                }
            // The thresholds only ask for enough pixels of each colour, not for exact counts.
            Assert.True(Film_ > 400, "film pixels: " + Film_);
            Assert.True(Beams > 150, "beam line pixels: " + Beams);
        }
    }
}
