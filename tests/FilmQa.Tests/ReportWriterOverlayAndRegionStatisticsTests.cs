using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    // The report writers found by file extension, the report's overlay of the
    // unregistered film, the image editor's region statistics.
    public class ReportWriterOverlayAndRegionStatisticsTests
    {
        [Fact]
        public void ReportsAreSavedAsPdfAndBmp()
        {
            // the report control's Save picks the first writer type that declares the file's extension
            foreach (var (Ext, Magic) in new[] { ("pdf", "%PDF"), ("bmp", "BM") })
            {
                Type T = (~DoseToPlanComparisonDocumentorWinCtrl.DocumentWriterTypesDefault).First(tx => FileExtensionAttribute.GetExtensions(tx).First(sx => sx.ToLower() == Ext) != null);
                Assert.NotNull(T);
                var Writer = (DocumentWriter)T.New();
                new DoseToPlanComparisonDocumentor().Create(Writer, null);
                string FileName = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N") + "." + Ext);
                try
                {
                    using (var S = new FileStream(FileName, FileMode.Create)) Writer.Write(S);
                    Assert.StartsWith(Magic, File.ReadAllText(FileName));
                }
                finally { File.Delete(FileName); }
            }
        }

        /// <summary>A 200 x 160 image of the grey value with a bright square, without fiducials.</summary>
        static BitmapManaged Film(int Value, Rectangle Square)
        {
            var B = new BitmapManaged(new Size(200, 160), new PointF(72, 72));
            for (int y = 0; y < 160; y++)
                for (int x = 0; x < 200; x++)
                {
                    int v = Square.Contains(x, y) ? 60000 : Value;
                    B.Bitmap64[x, y] = Color64.FromArgb(v, v, v);
                }
            return B;
        }

        /// <summary>Centre of the light grey pixels (the film's bright square) in the upper left of the page, and their count.</summary>
        static (PointF Centre, int Count) Square(Bitmap Page)
        {
            double sx = 0, sy = 0; int n = 0;
            for (int y = 0; y < Page.Height / 3; y++)
                for (int x = 0; x < Page.Width / 2; x++)
                {
                    Color c = Page.GetPixel(x, y);
                    if (c.R > 165 && c.R < 190 && c.G == c.R && c.B == c.R) { sx += x; sy += y; n++; }
                }
            return (new PointF((float)(sx / n), (float)(sy / n)), n);
        }

        [Fact]
        public void ReportOverlayShowsTheFilmWhereAManualRegistrationPutsIt()
        {
            var Plan = Film(30000, Rectangle.Empty);
            var Dose = Film(8000, new Rectangle(120, 90, 20, 20));
            // the registration view with a manual registration, its settings block replicated into the documentor
            var View = new BitmapManagedRegistrationWinCtrl();
            View.Assign(Plan, Dose);
            View.ImageRegistrationWinCtrl.CoordinateSystemRegistration = new CoordinateSystemF(new System.Drawing.Drawing2D.Matrix(1, 0, 0, 1, 20, 12));
            var Registered = View.BitmapManagedRegistrantProjected;
            var Documentor = new DoseToPlanComparisonDocumentor { DocumentImages = new EnumSet<DoseToPlanComparisonDocumentImages>(new[] { DoseToPlanComparisonDocumentImages.PlanDoseMapOverlayImage }), BitmapManagedRegistrationWinCtrlMem = RecurSerializable.SerializeToMem(View) };
            Documentor.Assign(Plan, Registered, Dose, BitmapManagedRegistrationWinCtrl.CoordinateSystemFromBitmap(Plan, Registered));
            var Writer = new DocumentWriterBmp();
            Documentor.Create(Writer, null);
            var Overlay = Square((~Writer.Pages)[0]);
            // expected: the film's square 20,12 plan pixels up and left, as a film lying on the plan
            var Placed = Film(8000, new Rectangle(100, 78, 20, 20));
            Placed.Name = Registered.Name;
            var Plain = new DoseToPlanComparisonDocumentor { DocumentImages = Documentor.DocumentImages };
            Plain.Assign(Plan, Placed, null, null);
            var WriterPlaced = new DocumentWriterBmp();
            Plain.Create(WriterPlaced, null);
            var Expected = Square((~WriterPlaced.Pages)[0]);

            Assert.True(Expected.Count > 50, "square pixels: " + Expected.Count);
            Assert.Equal(Expected.Centre.X, Overlay.Centre.X, 0);
            Assert.Equal(Expected.Centre.Y, Overlay.Centre.Y, 0);
            Assert.Equal(Expected.Count, Overlay.Count);
        }

        [Fact]
        public void EditorRegionToolShowsTheRegionsPixelStatistics()
        {
            // 0-4 Gy: the left half 1 Gy, the right half 3 Gy
            var B = new BitmapManaged(new Size(100, 80), new PointF(72, 72));
            for (int y = 0; y < 80; y++)
                for (int x = 0; x < 100; x++)
                {
                    int v = x < 50 ? 16384 : 49151;
                    B.Bitmap64[x, y] = Color64.FromArgb(v, v, v);
                }
            ImageContext C = (ImageContext)B.ImageContext.Clone();
            C.ImageInfo.Range[ColorChannel.R] = new RangeScalar(0, 4);
            C.ImageInfo.UnitId[ColorChannel.R] = UnitId.RadiationAbsorbedDose;
            B.ImageContext = C;
            var Tool = new BitmapManagedTool_BitmapRegionSelector { BitmapManaged = B };

            // a 20 x 10 rectangle over the edge, half 1 Gy, half 3 Gy
            Assert.True(Tool.ImageDrag(new PointF(40, 10), new PointF(60, 20)));

            string[] Lines = Tool.Controls.OfType<TextBox>().Single().Lines;
            Assert.Contains("200 pixels", Lines[0]);
            Match m = Regex.Match(Lines[1], @"^Red: mean (\S+), SD (\S+), min (\S+), max (\S+) Gy$");
            Assert.True(m.Success, Lines[1]);
            Assert.Equal(new[] { 2, 1, 1, 3.0 }, Enumerable.Range(1, 4).Select(ix => Math.Round(double.Parse(m.Groups[ix].Value), 2)));
        }
    }
}
