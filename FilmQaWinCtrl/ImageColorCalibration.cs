using System;
using System.Drawing;
using System.Linq;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Colour calibration of images over a grid of calibrators at scanner positions (pixels of a full
    /// scan at the scanner resolution). A pixel's colour is calibrated by the calibrators of the grid
    /// positions around it, interpolated linearly along X and Y; beyond the outermost calibrators
    /// the nearest ones apply. Pixels outside <see cref="BitmapRegionCompensatable"/> are left as
    /// they are. Built by <see cref="ScannerColorCalibration"/>.
    /// </summary>
    public class ImageColorCalibration
    {
        private readonly int[] GridX;
        private readonly int[] GridY;
        private readonly ColorCalibrator01_RationalLinear[,] Calibrators;
        private readonly PointF Resolution;

        /// <param name="GridX">Lateral grid positions</param>
        /// <param name="GridY">Longitudinal grid positions</param>
        /// <param name="Calibrators">Calibrator of each grid position [ix, iy], null where there are no data</param>
        /// <param name="Resolution">Scanner resolution of the grid positions</param>
        /// <param name="BitmapRegionCompensatable">Region that is calibrated</param>
        public ImageColorCalibration(int[] GridX, int[] GridY, ColorCalibrator01_RationalLinear[,] Calibrators, PointF Resolution, Rectangle BitmapRegionCompensatable)
        {
            this.GridX = GridX;
            this.GridY = GridY;
            this.Calibrators = Calibrators;
            this.Resolution = Resolution;
            this.BitmapRegionCompensatable = BitmapRegionCompensatable;
        }

        /// <summary>An empty calibration that compensates nothing.</summary>
        public static ImageColorCalibration Empty => new ImageColorCalibration(new int[0], new int[0], new ColorCalibrator01_RationalLinear[0, 0], PointF.Empty, Rectangle.Empty);

        /// <summary>
        /// The region (full scan pixels at the scanner resolution) whose pixels are calibrated.
        /// </summary>
        public Rectangle BitmapRegionCompensatable { get; }

        /// <summary>The calibrator of grid position (ix, iy); null where there are no data.</summary>
        public ColorCalibrator01_RationalLinear Calibrator(int ix, int iy) => Calibrators[ix, iy];

        /// <summary>True when at least one grid position has a calibrator.</summary>
        public bool IsValid => Calibrators.Cast<ColorCalibrator01_RationalLinear>().Any(cx => cx != null);

        /// <summary>
        /// Calibrates the colours of the image in place. The image's frame places it in the full
        /// scan; its resolution is taken to the scanner resolution.
        /// </summary>
        public void Apply(BitmapManaged Bitmap, IExceptionRequester ExceptionRequester)
        {
            if (Bitmap.IsNullOrEmpty()) return;
            if (!IsValid)
            {
                if (ExceptionRequester != null) ExceptionRequester.ExceptionRequest(nameof(ImageColorCalibration) + ".Apply: No calibrator with data, '" + Bitmap.Name + "' is not corrected.");
                return;
            }
            IBitmap64 bitmap64 = Bitmap.Bitmap64;
            Point offset = (Bitmap.ImageContext != null && Bitmap.ImageContext.ImageInfo != null) ? Bitmap.ImageContext.ImageInfo.Frame.Location : Point.Empty;
            double scaleX = (Resolution.X > 0 && bitmap64.Resolution.X > 0) ? Resolution.X / bitmap64.Resolution.X : 1;
            double scaleY = (Resolution.Y > 0 && bitmap64.Resolution.Y > 0) ? Resolution.Y / bitmap64.Resolution.Y : 1;
            Size size = bitmap64.Size;
            Rectangle region = BitmapRegionCompensatable;

            // Rows with calibrators, and for each of them the calibrated grid positions along X.
            int[] rows = Enumerable.Range(0, GridY.Length).Where(iy => Enumerable.Range(0, GridX.Length).Any(ix => Calibrators[ix, iy] != null)).ToArray();
            int[][] columnsOfRow = rows.Select(iy => Enumerable.Range(0, GridX.Length).Where(ix => Calibrators[ix, iy] != null).ToArray()).ToArray();
            // Bracketing grid positions and weight of every image column, for every row.
            int[][] x0 = new int[rows.Length][], x1 = new int[rows.Length][];
            double[][] wx = new double[rows.Length][];
            for (int r = 0; r < rows.Length; r++)
            {
                x0[r] = new int[size.Width]; x1[r] = new int[size.Width]; wx[r] = new double[size.Width];
                for (int x = 0; x < size.Width; x++)
                {
                    Bracket(columnsOfRow[r].Select(ix => (double)GridX[ix]).ToArray(), (x + offset.X) * scaleX, out int k0, out int k1, out double w);
                    x0[r][x] = columnsOfRow[r][k0]; x1[r][x] = columnsOfRow[r][k1]; wx[r][x] = w;
                }
            }
            double[] rowPositions = rows.Select(iy => (double)GridY[iy]).ToArray();
            for (int y = 0; y < size.Height; y++)
            {
                double ys = (y + offset.Y) * scaleY;
                if (ys < region.Top || ys >= region.Bottom) continue;
                Bracket(rowPositions, ys, out int r0, out int r1, out double wy);
                for (int x = 0; x < size.Width; x++)
                {
                    double xs = (x + offset.X) * scaleX;
                    if (xs < region.Left || xs >= region.Right) continue;
                    Color64 c64 = bitmap64[x, y];
                    ColorF c = ColorF.FromColor64(c64);
                    ColorF cr0 = Blend(Calibrators[x0[r0][x], rows[r0]].Map(c), Calibrators[x1[r0][x], rows[r0]].Map(c), wx[r0][x]);
                    ColorF cr1 = Blend(Calibrators[x0[r1][x], rows[r1]].Map(c), Calibrators[x1[r1][x], rows[r1]].Map(c), wx[r1][x]);
                    ColorF cc = Blend(cr0, cr1, wy);
                    const double m = Color64.ColorChannelMax;
                    bitmap64[x, y] = new Color64 { A = c64.A, R = Color64.Clip(cc.R * m), G = Color64.Clip(cc.G * m), B = Color64.Clip(cc.B * m) };
                }
            }
            // The image may be read-only for the user; the calibration is written anyway.
            bool readOnly = Bitmap.ReadOnly;
            Bitmap.ReadOnly = false;
            Bitmap.Bitmap64 = bitmap64;
            Bitmap.ReadOnly = readOnly;
        }

        /// <summary>
        /// The positions k0 ≤ k1 around Value in the ascending Positions and the weight of k1;
        /// beyond the ends both are the outermost position.
        /// </summary>
        private static void Bracket(double[] Positions, double Value, out int k0, out int k1, out double w1)
        {
            int n = Positions.Length;
            k0 = k1 = 0; w1 = 0;
            if (Value <= Positions[0]) return;
            if (Value >= Positions[n - 1]) { k0 = k1 = n - 1; return; }
            while (k1 < n - 1 && Positions[k1] < Value) k1++;
            k0 = k1 - 1;
            double span = Positions[k1] - Positions[k0];
            w1 = span > 0 ? (Value - Positions[k0]) / span : 0;
        }

        private static ColorF Blend(ColorF c0, ColorF c1, double w1)
        {
            if (w1 == 0) return c0;
            double w0 = 1 - w1;
            return ColorF.FromArgb(c0.A, (float)(w0 * c0.R + w1 * c1.R), (float)(w0 * c0.G + w1 * c1.G), (float)(w0 * c0.B + w1 * c1.B));
        }
    }
}
