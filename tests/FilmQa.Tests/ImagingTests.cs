/*
 * Tests image handling on BitmapManaged and its 64-bit pixel array: statistics over a rectangle or
 * a shaped region, rotation and flipping of pixels with their fiducials, mean and median filters,
 * colour maps with ranges and matrices, and reading a TIFF that ends in a licence exception. Each
 * test builds its input with Image, sets a few pixels, then checks exact values computed by hand.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using Basics;
using BasicsWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    public class ImagingTests
    {
        /// <summary>
        /// Divides raw channel values into fractions of full scale, the form that statistics
        /// averages and map ranges use.
        /// </summary>
        const double M = Color64.ColorChannelMax;

        // Image of the size whose pixels all have the grey value v (0..65535).
        static BitmapManaged Image(int w, int h, int v)
        {
            var b = new BitmapManaged(new Size(w, h), new PointF(72, 72));
            var p = b.Bitmap64;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) p[x, y] = Color64.FromArgb(v, v, v);
            return b;
        }

        [Fact]
        public void RegionStatisticsCountOnlyThePixelsOfTheRegion()
        {
            var b = Image(20, 20, 10000);
            // Fills the 10 x 10 square at 30000 on a 10000 background, so any background pixel
            // counted in the square would pull the average below 30000 / M.
            for (int y = 5; y < 15; y++) for (int x = 5; x < 15; x++) b.Bitmap64[x, y] = Color64.FromArgb(30000, 30000, 30000);

            var square = b.Bitmap64.Statistics(new Rectangle(5, 5, 10, 10));
            Assert.Equal(30000 / M, square[ColorChannel.R].Ave, 6);
            Assert.Equal(100, square[ColorChannel.R].Length);

            // an ellipse drawn in the whole image: its corners (outside) are left out
            var ellipse = new BitmapRegionSelector { Frame = new RectangleF(0, 0, 20, 20), Shape = BitmapRegionSelector.Shapes.Ellipse };
            // The predicate gets each pixel's coordinates; the ellipse inscribed in the 20 x 20
            // frame covers about pi x 10 x 10 = 314 of the 400 pixels, hence the bounds 300 and
            // 400.
            var inside = b.Bitmap64.Statistics(new Rectangle(0, 0, 20, 20), (x, y) => ellipse.InSelector(new PointF(x, y)));
            Assert.True(inside[ColorChannel.G].Length < 400 && inside[ColorChannel.G].Length > 300);
            Assert.False(ellipse.InSelector(new PointF(0, 0)));
        }

        [Fact]
        public void RotateFlipMovesPixelAndFiducialTogether()
        {
            var b = Image(4, 3, 0);
            b.Bitmap64[1, 0] = Color64.FromArgb(65535, 0, 0);
            b.Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(new BitmapPointSelector { Point = new PointF(1, 0) });

            // A quarter turn makes the 4 x 3 image 3 x 4 and sends (x, y) to (3 - 1 - y, x), so
            // the red pixel at (1, 0) lands at (2, 1), and the fiducial must land there too.
            var r = b.BitmapManagedRotateFlip(RotateFlipType.Rotate90FlipNone);
            Assert.Equal(new Size(3, 4), r.Size);
            Assert.Equal(65535, r.Bitmap64[2, 1].R);
            Assert.Equal(new PointF(2, 1), (~r.Fiducials)[0].Point);

            // Flipping on the 4-pixel width sends x to 3 - x: (1, 0) goes to (2, 0) and its old
            // place reads 0.
            var f = b.BitmapManagedRotateFlip(RotateFlipType.RotateNoneFlipX);
            Assert.Equal(65535, f.Bitmap64[2, 0].R);
            Assert.Equal(0, f.Bitmap64[1, 0].R);
        }

        [Fact]
        public void FiltersGiveTheComputedPixels()
        {
            var b = Image(5, 5, 0);
            b.Bitmap64[2, 2] = Color64.FromArgb(9000, 9000, 9000);

            // A 3 x 3 mean spreads the single 9000 pixel as 9000 / 9 = 1000 over its
            // neighbourhood; (1, 1) and (2, 2) lie inside it, (0, 0) is two pixels away and stays
            // 0.
            BitmapManagedTool_BitmapFilter.Filter(b, new BitmapFConvolution_BitmapFilter(BitmapFilter.Mean(3)));
            Assert.Equal(1000, b.Bitmap64[1, 1].G);
            Assert.Equal(1000, b.Bitmap64[2, 2].G);
            Assert.Equal(0, b.Bitmap64[0, 0].G);

            // a single outlier is removed by the median
            var c = Image(5, 5, 2000);
            c.Bitmap64[2, 2] = Color64.FromArgb(60000, 60000, 60000);
            // Eight of the nine neighbours are 2000, so the median of the 3 x 3 window is 2000 and
            // the 60000 outlier disappears.
            BitmapManagedTool_BitmapFilter.Filter(c, new BitmapFConvolution_Median(BitmapFConvolution_Median.MedianModes.MedianPixel3));
            Assert.Equal(2000, c.Bitmap64[2, 2].B);

            // the in-place filter of a 64 bit bitmap (used by the dose maps) gives the same mean
            var d = Image(5, 5, 0).Bitmap64;
            d[new Point(2, 2)] = Color64.FromArgb(9000, 9000, 9000);
            // (3, 3) is within one pixel of (2, 2) and gets 1000; (4, 4) is two away and stays 0.
            BitmapFiltering.Filter(d, BitmapFilter.Mean(3));
            Assert.Equal(1000, d[3, 3].R);
            Assert.Equal(0, d[4, 4].R);
        }

        [Fact]
        public void ColorMapsTurnValuesIntoExpectedColours()
        {
            var b = Image(2, 1, 0);
            b.Bitmap64[0, 0] = Color64.FromArgb((int)(0.25 * M), (int)(0.25 * M), (int)(0.25 * M));
            b.Bitmap64[1, 0] = Color64.FromArgb((int)(0.5 * M), 0, (int)(0.1 * M));

            // the channel range [0, 0.5] is spread over the full channel range
            BitmapColorMap map = new BitmapColorMapFromColorMatrix(BitmapColorMatrix.Identity);
            // With the range [0, 0.5] stretched to full scale, 0.25 becomes 0.5, 0.5 becomes 1.0
            // and 0.1 becomes 0.2.
            foreach (var cc in new[] { ColorChannel.R, ColorChannel.G, ColorChannel.B }) map.Range[cc] = new RangeScalar(0, 0.5);
            Assert.False(map.Map(b));
            Assert.Equal(0.5, b.Bitmap64[0, 0].R / M, 3);
            Assert.Equal(1.0, b.Bitmap64[1, 0].R / M, 3);
            Assert.Equal(0.2, b.Bitmap64[1, 0].B / M, 3);
            Assert.Equal(0.5, b.ImageContext.ImageInfo.Range[ColorChannel.R].Max, 6);

            // a colour matrix swapping red and blue, its range fitted to the data
            var swap = new BitmapColorMapFromColorMatrix(new BitmapColorMatrix(new double[,] { { 0, 0, 1 }, { 0, 1, 0 }, { 1, 0, 0 } }, null));
            var c = Image(2, 1, 0);
            c.Bitmap64[0, 0] = Color64.FromArgb(65535, 0, 0);
            c.Bitmap64[1, 0] = Color64.FromArgb(0, 0, 65535);
            // The matrix moves red into blue and blue into red, so full red at (0, 0) turns into
            // full blue and the reverse at (1, 0).
            Assert.False(swap.Map(c, true, null));
            Assert.Equal(0, c.Bitmap64[0, 0].R);
            Assert.Equal(65535, c.Bitmap64[0, 0].B);
            Assert.Equal(65535, c.Bitmap64[1, 0].R);

            // a map keeps its name, ranges and units through serialization
            map.Name = "Half scale";
            map.UnitIdSet(UnitId.ColorChannel);
            // Round trip through memory; CompareTo returning 0 afterwards shows the copy matches
            // the original.
            var back = (BitmapColorMap)RecurSerializable.DeserializeFromMem(RecurSerializable.SerializeToMem(map));
            Assert.Equal("Half scale", back.Name);
            Assert.Equal(0.5, back.Range[ColorChannel.G].Max, 6);
            Assert.Equal(0, back.CompareTo(map));
        }

        // TIFF and the other formats of the imaging SDK are read through BitmapManagedAtala,
        // whose licence check refuses an unlicensed run.
        [Fact]
        public void ReadingATiffEndsInTheAtalaLicenceRefusal()
        {
            string file = Path.Combine(Path.GetTempPath(), "imaging-" + Guid.NewGuid() + ".tif");
            // Writes only the four-byte little-endian TIFF header, enough for the file to count as
            // a TIFF.
            File.WriteAllBytes(file, new byte[] { (byte)'I', (byte)'I', 42, 0 });
            try
            {
                var handler = BitmapManagedFileHandlerColl.FileExtensionToFileHandler(".tif", true, false);
                Assert.IsType<BitmapManagedFileHandlerAtala>(handler);
                var b = BitmapManaged.New("film");
                // The read must fail with the licence exception and leave the bitmap empty.
                Assert.Throws<LicenseException>(() => b.BitmapFromFile(file));
                Assert.True(b.IsEmpty);
            }
            finally { File.Delete(file); }
        }
    }
}
