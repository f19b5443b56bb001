/*
 * Checks ToCalibrationStatistics and two dose plan readers. ToCalibrationStatistics takes a film
 * bitmap, one frame per patch and a colour map, and gives colour and dose statistics for each
 * frame. The reader tests write small files to the temp folder, read each one back as a single
 * DosePlanFloat and delete the files in finally blocks. One reader test runs under a decimal-comma
 * culture and restores the thread's culture afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    public class CalibrationStatisticsAndDosePlanReaderTests
    {
        const double M = Color64.ColorChannelMax;

        // A 4 x 4 film with a 2 x 2 patch inside and one at the bottom right corner; the pixels
        // around the patches are 0.9, the patch pixels 0.5, 0.4, 0.3, 0.2 in reading order.
        [Fact]
        public void CalibrationStatisticsCoverTheFramePixelsOnly()
        {
            var Film = new BitmapManaged(new Size(4, 4), new PointF(72, 72));
            // Every pixel starts at 0.9, so a surrounding pixel inside a frame would lift the
            // maximum above 0.5.
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) Film.Bitmap64[x, y] = Color64.FromArgb((int)(0.9 * M), (int)(0.9 * M), (int)(0.9 * M));
            // Index ix runs across and then down: ix 2 lands at (x0, y0 + 1) and ix 3 at (x0 + 1,
            // y0 + 1).
            Action<int, int> Patch = (x0, y0) => new[] { 0.5, 0.4, 0.3, 0.2 }.Select((v, ix) => new { v, ix }).ToList()
                .ForEach(p => Film.Bitmap64[x0 + p.ix % 2, y0 + p.ix / 2] = Color64.FromArgb((int)(p.v * M), (int)(p.v * M), (int)(p.v * M)));
            Patch(0, 0);
            Patch(2, 2);
            // Each frame covers exactly one patch, so its four pixels are all patch values.
            var Frames = new[] { new BitmapRegionSelector { Frame = new RectangleF(0, 0, 2, 2) }, new BitmapRegionSelector { Frame = new RectangleF(2, 2, 2, 2) } };
            // With the identity map the dose statistics equal the colour statistics, as the D_R
            // checks expect.
            BitmapColorMap Map = new BitmapColorMapFromColorMatrix(BitmapColorMatrix.Identity);

            var Statistics = CalibrationQualityTableWinCtrl.ToCalibrationStatistics(Film, Frames, Map, new[] { 1.0, 1.0 });

            foreach (var s in Statistics)
            {
                Assert.Equal(4, s.Length);
                // (0.5 + 0.4 + 0.3 + 0.2) / 4 = 0.35; the tolerance of three places absorbs the
                // truncation in (int)(v * M).
                Assert.Equal(0.35, s.R_Ave, 3);
                Assert.Equal(0.2, s.R_Min, 3);
                Assert.Equal(0.5, s.R_Max, 3);
                Assert.Equal(0.2, s.D_R_Min, 3);
                Assert.Equal(0.5, s.D_R_Max, 3);
            }
        }

        // A Pinnacle .header with a blank line between its entries.
        [Fact]
        public void PinnacleHeaderWithBlankLineIsRead()
        {
            string Root = Path.Combine(Path.GetTempPath(), "DosePlanReader-" + Guid.NewGuid());
            // The empty line after bytes_pix must be skipped, not end the header, or x_dim and the
            // entries after it would be lost.
            File.WriteAllText(Root + ".header", "byte_order = 0;\nbytes_pix = 4;\n\nx_dim = 2;\ny_dim = 1;\nx_pixdim = 0.2;\ny_pixdim = 0.2;\n"
                + "x_start = -0.2;\ny_start = 0;\n");
            // These are two 4-byte floats in BitConverter's byte order, matching bytes_pix = 4.
            File.WriteAllBytes(Root + ".img", new float[] { 10, 20 }.SelectMany(BitConverter.GetBytes).ToArray());
            try
            {
                DosePlanFloat Plan = new DosePlanReaderPinnacle().Read(Root + ".header").Single();
                Assert.Equal(new[] { new[] { 10f, 20f } }, Plan.DosePlan);
                // An x_start of -0.2 with 0.2 per pixel puts zero one pixel in, hence the
                // isocentre at (1, 0).
                Assert.Equal(new PointF(1, 0), Plan.IsoCenter);
            }
            finally { File.Delete(Root + ".header"); File.Delete(Root + ".img"); }
        }

        // A BrainLab export that ends with blank lines after its table, as editors often leave.
        [Fact]
        public void BrainLabFileEndingWithBlankLinesIsRead()
        {
            string FileName = Path.Combine(Path.GetTempPath(), "DosePlanReader-" + Guid.NewGuid() + ".dat");
            // The first table line holds the column coordinates, and each later line holds a row
            // coordinate and its doses; three empty lines end the file.
            File.WriteAllText(FileName, "BrainLAB Dose Export Version: 1.0\nGeometry: 9 - Fluence Maps\n"
                + "Number of Planes: 1\nNumber of Rows: 2\nNumber of Columns: 2\nTable Entries in Gy\nPlane 1\n"
                + "-1\t1\n-1\t1.1\t1.2\n1\t2.1\t2.2\n\n\n\n");
            try
            {
                DosePlanFloat Plan = new DosePlanReaderBrainLab().Read(FileName).Single();
                // The row at coordinate 1 comes first, so rows come out in reverse file order.
                Assert.Equal(new[] { new[] { 2.1f, 2.2f }, new[] { 1.1f, 1.2f } }, Plan.DosePlan);
            }
            finally { File.Delete(FileName); }
        }

        // The same export read on a system whose culture writes a decimal comma: the file's
        // decimal points still give the doses and the grid step.
        [Fact]
        public void BrainLabFileIsReadUnderDecimalCommaCulture()
        {
            string FileName = Path.Combine(Path.GetTempPath(), "DosePlanReader-" + Guid.NewGuid() + ".dat");
            File.WriteAllText(FileName, "BrainLAB Dose Export Version: 1.0\nGeometry: 9 - Fluence Maps\n"
                + "Number of Planes: 1\nNumber of Rows: 2\nNumber of Columns: 2\nTable Entries in Gy\nPlane 1\n"
                + "-0.1\t0.1\n-0.1\t1.1\t1.2\n0.1\t2.1\t2.2\n");
            // CurrentCulture belongs to the thread, so the previous value is saved and put back in
            // finally.
            CultureInfo Culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE writes decimals with a comma.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                DosePlanFloat Plan = new DosePlanReaderBrainLab().Read(FileName).Single();
                Assert.Equal(new[] { new[] { 2.1f, 2.2f }, new[] { 1.1f, 1.2f } }, Plan.DosePlan);
                // The grid step 0.1 - (-0.1) = 0.2 gives 25.4 / 0.2 = 127 dpi.
                Assert.Equal(127f, Plan.ResolutionDpi.X, 3);
            }
            finally { Thread.CurrentThread.CurrentCulture = Culture; File.Delete(FileName); }
        }
    }
}
