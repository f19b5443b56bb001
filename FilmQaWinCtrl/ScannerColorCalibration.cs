using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Scanner linearization: a grid of colour calibrators over the scanner bed. Each grid position
    /// (GridX[ix], GridY[iy], full scan pixels at the scanner resolution) collects calibration points,
    /// pairs of the colour a film shows around that position and the colour the same film shows in
    /// the reference region; each calibrator maps the first to the second. The
    /// <see cref="ImageColorCalibration"/> built from the fitted calibrators corrects images of the
    /// scanner. Parameters (calibrator type, border modes, lateral smoothing, reference region size,
    /// averaging mode) are kept apart from the data and can be copied from a template.
    /// </summary>
    [Description("Scanner color calibration by a grid of color calibrators.")]
    public class ScannerColorCalibration : IRecurSerializable, ICloneable
    {
        #region Types

        /// <summary>How an averaging region is fitted into the region it has to lie in.</summary>
        public enum AverageRegionModes
        {
            /// <summary>The part of the averaging region inside the region.</summary>
            Minimum,
            /// <summary>The averaging region moved into the region, keeping its size where it fits.</summary>
            Maximum,
            /// <summary>The averaging region moved into the region with its size unchanged, or none when it is larger.</summary>
            Fixed_locked
        }

        /// <summary>How the lateral smoother treats the colour channels.</summary>
        public enum GridSmoothingCorrelationModes
        {
            /// <summary>Every channel is smoothed on its own.</summary>
            Independent,
            /// <summary>The channel average is smoothed and every channel shifted by the same amount.</summary>
            Joint
        }

        private const int ClassVersion = 0;

        #endregion

        #region Static

        /// <summary>
        /// Automatic averaging width of grid calibrators: the grid spacing, at least one pixel.
        /// E.g. 1004 pixels with 71 calibrators give 14.
        /// </summary>
        public static int AverageRegionDimension(int Width, int GridLength)
        {
            return Math.Max(1, Width / Math.Max(1, GridLength));
        }

        /// <summary>
        /// The region (full scan pixels) covered by the selection frames of the images: the union of
        /// their frames; empty when there are none.
        /// </summary>
        public static Rectangle BitmapRegionCompensatableSelected(params BitmapManaged[] Bitmaps)
        {
            Rectangle union = Rectangle.Empty;
            foreach (BitmapManaged bmx in (Bitmaps ?? new BitmapManaged[0]).Where(bx => bx.IsNotNullOrEmpty()))
                foreach (BitmapRegionSelector brsx in ~bmx.Frames)
                {
                    if (brsx == null) continue;
                    Rectangle rc = brsx.Frame.ToRectangle();
                    if (bmx.ImageContext != null && bmx.ImageContext.ImageInfo != null) rc = bmx.ImageContext.ImageInfo.RectangleToSource(rc);
                    if (rc.Width <= 0 || rc.Height <= 0) continue;
                    union = union.IsEmpty ? rc : Rectangle.Union(union, rc);
                }
            return union;
        }

        /// <summary>The averaging region fitted into Bounds as the mode says.</summary>
        public static Rectangle AverageRegionAdapted(Rectangle Region, Rectangle Bounds, AverageRegionModes Mode)
        {
            switch (Mode)
            {
                case AverageRegionModes.Maximum:
                case AverageRegionModes.Fixed_locked:
                    if (Mode == AverageRegionModes.Fixed_locked && (Region.Width > Bounds.Width || Region.Height > Bounds.Height)) return Rectangle.Empty;
                    Size size = new Size(Math.Min(Region.Width, Bounds.Width), Math.Min(Region.Height, Bounds.Height));
                    int x = Math.Min(Math.Max(Region.X, Bounds.Left), Bounds.Right - size.Width);
                    int y = Math.Min(Math.Max(Region.Y, Bounds.Top), Bounds.Bottom - size.Height);
                    return (size.Width > 0 && size.Height > 0) ? new Rectangle(new Point(x, y), size) : Rectangle.Empty;
                case AverageRegionModes.Minimum:
                default:
                    return Rectangle.Intersect(Region, Bounds);
            }
        }

        /// <summary>
        /// Calibrator types that can be chosen: the calibrator and the types derived from it in the
        /// loaded assemblies of this program.
        /// </summary>
        public static Type[] ColorCalibratorTypesAvailable => TypesAvailable(typeof(ColorCalibrator01_RationalLinear));

        /// <summary>Smoother types that can be chosen for the lateral smoothing.</summary>
        public static Type[] GridXSmootherTypesAvailable => TypesAvailable(typeof(IGridSmootherFunction));

        private static Type[] TypesAvailable(Type BaseType)
        {
            return new Assembly[] { typeof(ScannerColorCalibration).Assembly }
                .SelectMany(ax => ax.GetTypes())
                .Where(tx => !tx.IsAbstract && !tx.IsInterface && BaseType.IsAssignableFrom(tx) && tx.GetConstructor(Type.EmptyTypes) != null)
                .ToArray();
        }

        #endregion

        #region Construction

        public ScannerColorCalibration()
        {
        }

        public ScannerColorCalibration(ScannerColorCalibration From)
        {
            CopyParametersFrom(From);
            ScannerHeader_ = From.ScannerHeader_.CloneSmart<ScannerHeader>();
            ScannerResolution_ = From.ScannerResolution_;
            ScannerLightPathMode_ = From.ScannerLightPathMode_;
            ScannerRegionCompensatable_ = From.ScannerRegionCompensatable_;
            GridX_ = (int[])From.GridX_.Clone();
            GridY_ = (int[])From.GridY_.Clone();
            SizeAverageRegion_ = From.SizeAverageRegion_;
            IsInitialized_ = From.IsInitialized_;
            Data_ = From.Data_.Select(lx => lx.Select(px => new ColorCalibrationPoint(px)).ToList()).ToArray();
            ReadOnly_ = From.ReadOnly_;
        }

        public object Clone()
        {
            return new ScannerColorCalibration(this);
        }

        /// <summary>
        /// Copies the parameters (not the scanner, grid and data) of From.
        /// </summary>
        public void CopyParametersFrom(ScannerColorCalibration From)
        {
            if (From == null) return;
            ReadOnlyCheck();
            ColorCalibratorType_ = From.ColorCalibratorType_;
            GridBorderModeX_ = From.GridBorderModeX_;
            GridBorderModeY_ = From.GridBorderModeY_;
            GridXSmootherType_ = From.GridXSmootherType_;
            GridSmoothingCorrelationMode_ = From.GridSmoothingCorrelationMode_;
            ReferenceRegionDefaultSizeRelative_ = From.ReferenceRegionDefaultSizeRelative_;
            AverageRegionMode_ = From.AverageRegionMode_;
            ImageColorCalibration_ = null;
        }

        #endregion

        #region Parameters

        private Type ColorCalibratorType_ = typeof(ColorCalibrator01_RationalLinear);
        /// <summary>Calibrator type of the grid positions (a <see cref="ColorCalibrator01_RationalLinear"/>).</summary>
        public Type ColorCalibratorType
        {
            get { return ColorCalibratorType_; }
            set
            {
                if (value == null || !typeof(ColorCalibrator01_RationalLinear).IsAssignableFrom(value))
                    throw new Exception(nameof(ScannerColorCalibration) + ".ColorCalibratorType: Type '" + (value == null ? "null" : value.Name) + "' is not a '" + typeof(ColorCalibrator01_RationalLinear).Name + "'.");
                ReadOnlyCheck();
                ColorCalibratorType_ = value;
                ImageColorCalibration_ = null;
            }
        }

        private ImageColorCalibrationBorderModes GridBorderModeX_ = ImageColorCalibrationBorderModes.BoundaryValue;
        public ImageColorCalibrationBorderModes GridBorderModeX
        {
            get { return GridBorderModeX_; }
            set { ReadOnlyCheck(); GridBorderModeX_ = value; ImageColorCalibration_ = null; }
        }

        private ImageColorCalibrationBorderModes GridBorderModeY_ = ImageColorCalibrationBorderModes.BoundaryValue;
        public ImageColorCalibrationBorderModes GridBorderModeY
        {
            get { return GridBorderModeY_; }
            set { ReadOnlyCheck(); GridBorderModeY_ = value; ImageColorCalibration_ = null; }
        }

        private Type GridXSmootherType_ = null;
        /// <summary>
        /// Smoother (an <see cref="IGridSmootherFunction"/>) of the calibrators along X; null for
        /// none.
        /// </summary>
        public Type GridXSmootherType
        {
            get { return GridXSmootherType_; }
            set
            {
                if (value != null && !typeof(IGridSmootherFunction).IsAssignableFrom(value))
                    throw new Exception(nameof(ScannerColorCalibration) + ".GridXSmootherType: Type '" + value.Name + "' is not a '" + nameof(IGridSmootherFunction) + "'.");
                ReadOnlyCheck();
                GridXSmootherType_ = value;
                ImageColorCalibration_ = null;
            }
        }

        private GridSmoothingCorrelationModes GridSmoothingCorrelationMode_ = GridSmoothingCorrelationModes.Independent;
        public GridSmoothingCorrelationModes GridSmoothingCorrelationMode
        {
            get { return GridSmoothingCorrelationMode_; }
            set { ReadOnlyCheck(); GridSmoothingCorrelationMode_ = value; ImageColorCalibration_ = null; }
        }

        private SizeF ReferenceRegionDefaultSizeRelative_ = new SizeF(0.05f, 0.98f);
        /// <summary>Size of the reference region relative to the scanner frame.</summary>
        public SizeF ReferenceRegionDefaultSizeRelative
        {
            get { return ReferenceRegionDefaultSizeRelative_; }
            set { ReadOnlyCheck(); ReferenceRegionDefaultSizeRelative_ = value; }
        }

        private AverageRegionModes AverageRegionMode_ = AverageRegionModes.Minimum;
        public AverageRegionModes AverageRegionMode
        {
            get { return AverageRegionMode_; }
            set { ReadOnlyCheck(); AverageRegionMode_ = value; }
        }

        private bool ReadOnly_ = false;
        /// <summary>A read-only calibration refuses every change of its parameters and data.</summary>
        public bool ReadOnly
        {
            get { return ReadOnly_; }
            set { ReadOnly_ = value; }
        }

        private void ReadOnlyCheck()
        {
            if (ReadOnly_) throw new Exception(nameof(ScannerColorCalibration) + ": The scanner calibration is read-only.");
        }

        #endregion

        #region Scanner, grid and data

        private ScannerHeader ScannerHeader_ = null;
        private PointF ScannerResolution_ = PointF.Empty;
        private ImageInfo.LightPathModes ScannerLightPathMode_ = ImageInfo.LightPathModes.Reflection;
        private Rectangle ScannerRegionCompensatable_ = Rectangle.Empty;
        private int[] GridX_ = new int[0];
        private int[] GridY_ = new int[0];
        private Size SizeAverageRegion_ = Size.Empty;
        private bool IsInitialized_ = false;
        /// <summary>Calibration points of grid position (ix, iy) at ix + iy·GridX.Length.</summary>
        private List<ColorCalibrationPoint>[] Data_ = new List<ColorCalibrationPoint>[0];
        private ImageColorCalibration ImageColorCalibration_ = null;

        public ScannerHeader ScannerHeader => ScannerHeader_;
        public PointF ScannerResolution => ScannerResolution_;
        public ImageInfo.LightPathModes ScannerLightPathMode => ScannerLightPathMode_;
        /// <summary>The scanner region (full scan pixels) the calibration is made for.</summary>
        public Rectangle ScannerRegionCompensatable => ScannerRegionCompensatable_;
        public ArrayReadOnlyScalar<int> GridX => new ArrayReadOnlyScalar<int>(GridX_);
        public ArrayReadOnlyScalar<int> GridY => new ArrayReadOnlyScalar<int>(GridY_);
        public int GridLengthX => GridX_.Length;
        /// <summary>Size of the region averaged around a grid position.</summary>
        public Size SizeAverageRegion => SizeAverageRegion_;
        /// <summary>True once scanner and grid are assigned.</summary>
        public bool IsInitialized => IsInitialized_;
        /// <summary>Number of calibration points of all grid positions.</summary>
        public int GridDataPointCount => Data_.Sum(lx => lx.Count);
        /// <summary>Number of calibration points of grid position (ix, iy).</summary>
        public int GridDataPointCountAt(int ix, int iy) => Data_[ix + iy * GridX_.Length].Count;

        /// <summary>
        /// Assigns scanner and grid for the whole scanner frame; the data points are dropped.
        /// </summary>
        public void Initialize(ScannerHeader ScannerHeader, PointF Resolution, ImageInfo.LightPathModes LightPathMode, int[] GridX, int[] GridY, Size SizeAverageRegion)
        {
            Rectangle region = (ScannerHeader != null) ? ScannerHeader.FramePix(Resolution) : Rectangle.Empty;
            Initialize(ScannerHeader, region, Resolution, LightPathMode, GridX, GridY, SizeAverageRegion);
        }

        /// <summary>
        /// Assigns scanner, calibrated region and grid; the data points are dropped. The grid
        /// positions are sorted.
        /// </summary>
        public void Initialize(ScannerHeader ScannerHeader, Rectangle Region, PointF Resolution, ImageInfo.LightPathModes LightPathMode, int[] GridX, int[] GridY, Size SizeAverageRegion)
        {
            ReadOnlyCheck();
            ScannerHeader_ = ScannerHeader.CloneSmart<ScannerHeader>();
            ScannerRegionCompensatable_ = Region;
            ScannerResolution_ = Resolution;
            ScannerLightPathMode_ = LightPathMode;
            GridX_ = (GridX ?? new int[0]).OrderBy(ix => ix).ToArray();
            GridY_ = (GridY ?? new int[0]).OrderBy(iy => iy).ToArray();
            SizeAverageRegion_ = SizeAverageRegion;
            Data_ = new List<ColorCalibrationPoint>[GridX_.Length * GridY_.Length].Select(lx => new List<ColorCalibrationPoint>()).ToArray();
            ImageColorCalibration_ = null;
            IsInitialized_ = ScannerHeader_.IsNotNullAndValid() && GridX_.Length > 0 && GridY_.Length > 0;
        }

        /// <summary>
        /// Drops scanner and data points; the grid and the averaging size stay for the next
        /// Initialize.
        /// </summary>
        public void Reset()
        {
            ReadOnlyCheck();
            ScannerHeader_ = null;
            ScannerResolution_ = PointF.Empty;
            ScannerRegionCompensatable_ = Rectangle.Empty;
            Data_ = new List<ColorCalibrationPoint>[GridX_.Length * GridY_.Length].Select(lx => new List<ColorCalibrationPoint>()).ToArray();
            ImageColorCalibration_ = null;
            IsInitialized_ = false;
        }

        /// <summary>Adds calibration points to the grid position (ix, iy).</summary>
        public void AddReferenceData(int ix, int iy, ColorCalibrationPoint[] Points)
        {
            ReadOnlyCheck();
            if (!IsInitialized_) throw new Exception(nameof(ScannerColorCalibration) + ".AddReferenceData: The scanner calibration is not initialized.");
            if (ix < 0 || ix >= GridX_.Length || iy < 0 || iy >= GridY_.Length)
                throw new Exception(nameof(ScannerColorCalibration) + ".AddReferenceData: Grid position (" + ix + ", " + iy + ") outside the grid of " + GridX_.Length + " x " + GridY_.Length + ".");
            Data_[ix + iy * GridX_.Length].AddRange((Points ?? new ColorCalibrationPoint[0]).Where(px => px != null));
            ImageColorCalibration_ = null;
        }

        /// <summary>
        /// Adds one calibration point to every grid position of the scan: the average colour of the
        /// averaging region around the position and the average colour of the reference region of
        /// the same film. With RestrictToFrames each film is one of the frames (image pixels): only
        /// grid positions inside a frame get a point, the averaging region is fitted into the frame
        /// (<see cref="AverageRegionMode"/>) and the reference is the part of the reference region
        /// inside the frame. Without it the whole image is one film.
        /// </summary>
        /// <param name="ReferenceRegion">Reference region, full scan pixels</param>
        public void AddReferenceData(BitmapManaged Bitmap, Rectangle ReferenceRegion, bool RestrictToFrames, Rectangle[] Frames)
        {
            ReadOnlyCheck();
            if (!IsInitialized_) throw new Exception(nameof(ScannerColorCalibration) + ".AddReferenceData: The scanner calibration is not initialized.");
            if (Bitmap.IsNullOrEmpty()) return;
            ImageInfo imageInfo = Bitmap.ImageContext?.ImageInfo;
            Func<Rectangle, Rectangle> toSource = rc => imageInfo != null ? imageInfo.RectangleToSource(rc) : rc;
            Func<Rectangle, Rectangle> toImage = rc => imageInfo != null ? imageInfo.RectangleToImage(rc) : rc;
            IBitmap64 bitmap64 = Bitmap.Bitmap64;
            Rectangle image = toSource(bitmap64.Size.ToRectangle());
            Rectangle[] films = RestrictToFrames
                ? (Frames ?? new Rectangle[0]).Select(rcx => Rectangle.Intersect(toSource(rcx), image)).Where(rcx => rcx.Width > 0 && rcx.Height > 0).ToArray()
                : new Rectangle[] { image };
            foreach (Rectangle film in films)
            {
                Rectangle reference = Rectangle.Intersect(ReferenceRegion, film);
                if (reference.Width <= 0 || reference.Height <= 0) continue;
                ColorF colorRef = bitmap64.Statistics(toImage(reference)).ToAveColorF();
                if (colorRef.IsNaN) continue;
                for (int iy = 0; iy < GridY_.Length; iy++)
                    for (int ix = 0; ix < GridX_.Length; ix++)
                    {
                        Point position = new Point(GridX_[ix], GridY_[iy]);
                        if (!film.Contains(position)) continue;
                        Rectangle average = AverageRegionAdapted(position.ToRectangle(SizeAverageRegion_, ContentAlignment.MiddleCenter), film, AverageRegionMode_);
                        if (average.Width <= 0 || average.Height <= 0) continue;
                        ColorF color = bitmap64.Statistics(toImage(average)).ToAveColorF();
                        if (color.IsNaN) continue;
                        Data_[ix + iy * GridX_.Length].Add(new ColorCalibrationPoint() { xVal = color, yRef = colorRef });
                    }
            }
            ImageColorCalibration_ = null;
        }

        #endregion

        #region Image calibration

        /// <summary>
        /// The calibration of images: the calibrators fitted to the data of each grid position,
        /// smoothed along X when a smoother is chosen. Built on first use after a change.
        /// </summary>
        public ImageColorCalibration ImageColorCalibration
        {
            get
            {
                if (ImageColorCalibration_ == null) ImageColorCalibration_ = IsInitialized_ ? ImageColorCalibrationBuild() : ImageColorCalibration.Empty;
                return ImageColorCalibration_;
            }
        }

        private ImageColorCalibration ImageColorCalibrationBuild()
        {
            int nx = GridX_.Length, ny = GridY_.Length;
            ColorCalibrator01_RationalLinear[,] calibrators = new ColorCalibrator01_RationalLinear[nx, ny];
            for (int iy = 0; iy < ny; iy++)
                for (int ix = 0; ix < nx; ix++)
                {
                    List<ColorCalibrationPoint> points = Data_[ix + iy * nx];
                    if (points.Count == 0) continue;
                    ColorCalibrator01_RationalLinear cal = RecurType.Instantiate(ColorCalibratorType_) as ColorCalibrator01_RationalLinear;
                    cal.Correlate(points.ToArray());
                    calibrators[ix, iy] = cal;
                }
            if (GridXSmootherType_ != null)
                for (int iy = 0; iy < ny; iy++) SmoothRow(calibrators, iy);

            // The calibrated region: the scanner region, along an axis with RestrictToReferenceData
            // only the extent of the grid positions with data and their averaging regions.
            Rectangle region = ScannerRegionCompensatable_;
            int[] xs = Enumerable.Range(0, nx).Where(ix => Enumerable.Range(0, ny).Any(iy => calibrators[ix, iy] != null)).Select(ix => GridX_[ix]).ToArray();
            int[] ys = Enumerable.Range(0, ny).Where(iy => Enumerable.Range(0, nx).Any(ix => calibrators[ix, iy] != null)).Select(iy => GridY_[iy]).ToArray();
            if (xs.Length == 0) return new ImageColorCalibration(GridX_, GridY_, calibrators, ScannerResolution_, Rectangle.Empty);
            int left = region.Left, right = region.Right, top = region.Top, bottom = region.Bottom;
            if (GridBorderModeX_ == ImageColorCalibrationBorderModes.RestrictToReferenceData)
            {
                left = Math.Max(left, xs.Min() - SizeAverageRegion_.Width / 2);
                right = Math.Min(right, xs.Max() + (SizeAverageRegion_.Width + 1) / 2);
            }
            if (GridBorderModeY_ == ImageColorCalibrationBorderModes.RestrictToReferenceData)
            {
                top = Math.Max(top, ys.Min() - SizeAverageRegion_.Height / 2);
                bottom = Math.Min(bottom, ys.Max() + (SizeAverageRegion_.Height + 1) / 2);
            }
            Rectangle compensatable = (right > left && bottom > top) ? Rectangle.FromLTRB(left, top, right, bottom) : Rectangle.Empty;
            return new ImageColorCalibration(GridX_, GridY_, calibrators, ScannerResolution_, compensatable);
        }

        /// <summary>
        /// Smooths the calibrators of a row along X: each calibrator is evaluated at nine levels
        /// across the measured range, the values of every level are smoothed over the grid
        /// positions, and each calibrator is fitted again to its smoothed values.
        /// </summary>
        private void SmoothRow(ColorCalibrator01_RationalLinear[,] Calibrators, int iy)
        {
            int[] cols = Enumerable.Range(0, GridX_.Length).Where(ix => Calibrators[ix, iy] != null).ToArray();
            if (cols.Length < 3) return;
            IGridSmootherFunction smoother = RecurType.Instantiate(GridXSmootherType_) as IGridSmootherFunction;
            float[] measured = cols.SelectMany(ix => Data_[ix + iy * GridX_.Length]).SelectMany(px => new float[] { px.xVal.R, px.xVal.G, px.xVal.B }).ToArray();
            double lo = measured.Min(), hi = measured.Max();
            double[] levels = Enumerable.Range(0, 9).Select(k => hi > lo ? lo + k * (hi - lo) / 8 : lo).Distinct().ToArray();
            double[] positions = cols.Select(ix => (double)GridX_[ix]).ToArray();
            // smoothed[channel][level][column]
            double[][][] smoothed = new double[3][][];
            for (int ch = 0; ch < 3; ch++) smoothed[ch] = new double[levels.Length][];
            for (int s = 0; s < levels.Length; s++)
            {
                double[][] values = new double[3][];
                for (int ch = 0; ch < 3; ch++) values[ch] = cols.Select(ix => Calibrators[ix, iy].Map(ch, levels[s])).ToArray();
                if (GridSmoothingCorrelationMode_ == GridSmoothingCorrelationModes.Joint)
                {
                    double[] mean = Enumerable.Range(0, cols.Length).Select(k => (values[0][k] + values[1][k] + values[2][k]) / 3).ToArray();
                    double[] meanSmoothed = smoother.Smooth(positions, mean);
                    for (int ch = 0; ch < 3; ch++) smoothed[ch][s] = values[ch].Select((vx, k) => vx + meanSmoothed[k] - mean[k]).ToArray();
                }
                else
                    for (int ch = 0; ch < 3; ch++) smoothed[ch][s] = smoother.Smooth(positions, values[ch]);
            }
            for (int k = 0; k < cols.Length; k++)
            {
                ColorCalibrationPoint[] points = levels.Select((lx, s) => new ColorCalibrationPoint()
                {
                    xVal = ColorF.FromArgb((float)lx, (float)lx, (float)lx),
                    yRef = ColorF.FromArgb((float)smoothed[0][s][k], (float)smoothed[1][s][k], (float)smoothed[2][s][k])
                }).ToArray();
                Calibrators[cols[k], iy].Correlate(points);
            }
        }

        #endregion

        #region Menu

        /// <summary>Inserts the calibrator type submenu at pos (-1 appends); returns the number of items inserted.</summary>
        public int AddMenuItem_CalibratorType(ToolStripItemCollection tsic, int pos, IconSize IconSize)
        {
            if (pos < 0 || pos > tsic.Count) pos = tsic.Count;
            ToolStripMenuItem tsmi = BaseControl.ToolStripMenuItemNew("Calibrator function (" + ColorCalibratorType_.DisplayName() + ")");
            foreach (Type tx in ColorCalibratorTypesAvailable)
            {
                Type t = tx;
                tsmi.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(t.DisplayName(), (ss, ee) => ColorCalibratorType = t, ColorCalibratorType_ == t, !ReadOnly_, t.Description()));
            }
            tsic.Insert(pos, tsmi);
            return 1;
        }

        /// <summary>Inserts the lateral smoothing submenu at pos (-1 appends); returns the number of items inserted.</summary>
        public int AddMenuItem_GridXSmootherType(ToolStripItemCollection tsic, int pos, IconSize IconSize)
        {
            if (pos < 0 || pos > tsic.Count) pos = tsic.Count;
            ToolStripMenuItem tsmi = BaseControl.ToolStripMenuItemNew("Lateral smoothing (" + (GridXSmootherType_ != null ? GridXSmootherType_.DisplayName() : "none") + ")");
            tsmi.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("none", (ss, ee) => GridXSmootherType = null, GridXSmootherType_ == null, !ReadOnly_));
            foreach (Type tx in GridXSmootherTypesAvailable)
            {
                Type t = tx;
                tsmi.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(t.DisplayName(), (ss, ee) => GridXSmootherType = t, GridXSmootherType_ == t, !ReadOnly_, t.Description()));
            }
            tsmi.DropDownItems.Add(new ToolStripSeparator());
            foreach (GridSmoothingCorrelationModes mx in Enum.GetValues(typeof(GridSmoothingCorrelationModes)))
            {
                GridSmoothingCorrelationModes m = mx;
                tsmi.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Lateral correlation: " + m.DisplayName(), (ss, ee) => GridSmoothingCorrelationMode = m, GridSmoothingCorrelationMode_ == m, !ReadOnly_ && GridXSmootherType_ != null));
            }
            tsic.Insert(pos, tsmi);
            return 1;
        }

        #endregion

        #region Serialization

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys prefix + "_0" (version) .. "_18", the points of grid position k under "_20_k".
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, ColorCalibratorType_);
            info.AddValue(prefix + 2, (int)GridBorderModeX_);
            info.AddValue(prefix + 3, (int)GridBorderModeY_);
            info.AddValue(prefix + 4, GridXSmootherType_);
            info.AddValue(prefix + 5, (int)GridSmoothingCorrelationMode_);
            info.AddValue(prefix + 6, new float[] { ReferenceRegionDefaultSizeRelative_.Width, ReferenceRegionDefaultSizeRelative_.Height });
            info.AddValue(prefix + 7, (int)AverageRegionMode_);
            info.AddValue(prefix + 8, ReadOnly_);
            info.AddValue(prefix + 9, ScannerHeader_);
            info.AddValue(prefix + 10, new float[] { ScannerResolution_.X, ScannerResolution_.Y });
            info.AddValue(prefix + 11, (int)ScannerLightPathMode_);
            info.AddValue(prefix + 12, new int[] { ScannerRegionCompensatable_.X, ScannerRegionCompensatable_.Y, ScannerRegionCompensatable_.Width, ScannerRegionCompensatable_.Height });
            info.AddValue(prefix + 13, GridX_);
            info.AddValue(prefix + 14, GridY_);
            info.AddValue(prefix + 15, new int[] { SizeAverageRegion_.Width, SizeAverageRegion_.Height });
            info.AddValue(prefix + 16, IsInitialized_);
            info.AddValue(prefix + 17, Data_.Length);
            for (int k = 0; k < Data_.Length; k++) info.AddValue(prefix + 20 + "_" + k, Data_[k].ToArray());
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.GetInt32(prefix + 0); // version 0 is the only layout so far
            ColorCalibratorType_ = info.GetValue(prefix + 1, typeof(Type)) as Type ?? typeof(ColorCalibrator01_RationalLinear);
            GridBorderModeX_ = (ImageColorCalibrationBorderModes)info.GetInt32(prefix + 2);
            GridBorderModeY_ = (ImageColorCalibrationBorderModes)info.GetInt32(prefix + 3);
            GridXSmootherType_ = info.GetValue(prefix + 4, typeof(Type)) as Type;
            GridSmoothingCorrelationMode_ = (GridSmoothingCorrelationModes)info.GetInt32(prefix + 5);
            float[] rr = info.GetValue(prefix + 6, typeof(float[])) as float[];
            ReferenceRegionDefaultSizeRelative_ = new SizeF(rr[0], rr[1]);
            AverageRegionMode_ = (AverageRegionModes)info.GetInt32(prefix + 7);
            ReadOnly_ = info.GetBoolean(prefix + 8);
            ScannerHeader_ = info.GetValue(prefix + 9, typeof(ScannerHeader)) as ScannerHeader;
            float[] res = info.GetValue(prefix + 10, typeof(float[])) as float[];
            ScannerResolution_ = new PointF(res[0], res[1]);
            ScannerLightPathMode_ = (ImageInfo.LightPathModes)info.GetInt32(prefix + 11);
            int[] rc = info.GetValue(prefix + 12, typeof(int[])) as int[];
            ScannerRegionCompensatable_ = new Rectangle(rc[0], rc[1], rc[2], rc[3]);
            GridX_ = info.GetValue(prefix + 13, typeof(int[])) as int[] ?? new int[0];
            GridY_ = info.GetValue(prefix + 14, typeof(int[])) as int[] ?? new int[0];
            int[] sz = info.GetValue(prefix + 15, typeof(int[])) as int[];
            SizeAverageRegion_ = new Size(sz[0], sz[1]);
            IsInitialized_ = info.GetBoolean(prefix + 16);
            int count = info.GetInt32(prefix + 17);
            Data_ = new List<ColorCalibrationPoint>[count];
            for (int k = 0; k < count; k++)
                Data_[k] = new List<ColorCalibrationPoint>(info.GetValue(prefix + 20 + "_" + k, typeof(ColorCalibrationPoint[])) as ColorCalibrationPoint[] ?? new ColorCalibrationPoint[0]);
            ImageColorCalibration_ = null;
        }

        #endregion
    }
}
