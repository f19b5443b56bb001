using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Selects a plane through a 3D image cube (a stack of slices), perpendicular to one of the
    /// cube's axes, and interpolates the image in that plane (trilinear, at
    /// <see cref="BitmapInterpolationResolutionDpi"/>). Cube coordinates are metres along the slice
    /// rows (BasisX), the slice columns (BasisY) and the slice normal, from the first voxel.
    /// </summary>
    public class Plane3DPerpendicularSelectorWinCtrl : BaseControl
    {
        #region Types
        /// <summary>The cube axis the plane is perpendicular to.</summary>
        public enum PlaneNormals { Normal, BasisX, BasisY }
        #endregion Types

        #region Internal vars
        private IBitmapF[] Slices_ = new IBitmapF[0];
        private double[] Z_m_ = new double[0];
        private PointDbl3D BasisX_ = PointDbl3D.Ex, BasisY_ = PointDbl3D.Ey, IsoCenter_;
        private IUnitId UnitId_;
        private PointF BitmapInterpolationResolutionDpi_ = new PointF(25.4f, 25.4f);
        private PlaneNormals PlaneNormal_ = PlaneNormals.Normal;
        private double Position_m_;
        private AxisUnitModes AxisUnitMode_;

        private readonly ComboBox cb_PlaneNormal = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        private readonly TrackBar tb_Position = new TrackBar() { Minimum = 0, Maximum = 1000, TickStyle = TickStyle.None, Dock = DockStyle.Top };
        private readonly Label lb_Position = new Label() { Dock = DockStyle.Top, Height = 20 };
        private readonly PictureBox pb_Plane = new PictureBox() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        #endregion Internal vars

        #region Constructors
        public Plane3DPerpendicularSelectorWinCtrl()
        {
            cb_PlaneNormal.Items.AddRange(new object[] { "Plane of the slices", "Plane perpendicular to the rows", "Plane perpendicular to the columns" });
            cb_PlaneNormal.SelectedIndex = 0;
            Controls.Add(pb_Plane);
            Controls.Add(lb_Position);
            Controls.Add(tb_Position);
            Controls.Add(cb_PlaneNormal);
            Size = new Size(400, 400);
            cb_PlaneNormal.SelectedIndexChanged += (s, e) => PlaneNormal = (PlaneNormals)cb_PlaneNormal.SelectedIndex;
            tb_Position.Scroll += (s, e) =>
            {
                double Min, Max;
                Extent(PlaneNormal_, out Min, out Max);
                Position_m = Min + (Max - Min) * tb_Position.Value / tb_Position.Maximum;
            };
        }
        #endregion Constructors

        #region Properties
        /// <summary>Resolution of the interpolated image.</summary>
        public PointF BitmapInterpolationResolutionDpi
        {
            get { return BitmapInterpolationResolutionDpi_; }
            set { BitmapInterpolationResolutionDpi_ = value; UpdatePlane(); }
        }

        /// <summary>Unit mode in which the plane position is shown.</summary>
        public AxisUnitModes AxisUnitMode
        {
            get { return AxisUnitMode_; }
            set { AxisUnitMode_ = value; UpdatePlane(); }
        }

        public PlaneNormals PlaneNormal
        {
            get { return PlaneNormal_; }
            set
            {
                PlaneNormal_ = value;
                if (cb_PlaneNormal.SelectedIndex != (int)value) cb_PlaneNormal.SelectedIndex = (int)value;
                Position_m = Coordinate(IsoCenter_, value);
            }
        }

        /// <summary>Position of the plane along its normal axis, kept inside the cube.</summary>
        public double Position_m
        {
            get { return Position_m_; }
            set
            {
                double Min, Max;
                Extent(PlaneNormal_, out Min, out Max);
                Position_m_ = Math.Max(Min, Math.Min(Max, value));
                tb_Position.Value = Max > Min ? (int)Math.Round(tb_Position.Maximum * (Position_m_ - Min) / (Max - Min)) : 0;
                UpdatePlane();
            }
        }

        /// <summary>The image in the selected plane, or null without a cube.</summary>
        public BitmapManaged BitmapInterpolated
        {
            get { return Slices_.Length == 0 ? null : Interpolate(); }
        }
        #endregion Properties

        #region Public Methods
        /// <summary>
        /// Takes the cube: its slices, their offsets along the normal (m), the in-plane axes, the
        /// resolution for the interpolated image, the isocentre in cube coordinates (the plane is
        /// placed through it) and the unit of the slice values.
        /// </summary>
        public void Assign(IBitmapF[] Bitmaps, double[] BitmapCube3D_Z_m, PointDbl3D BasisX, PointDbl3D BasisY, PointF ResolutionDpi, PointDbl3D IsoCenter, IUnitId UnitId)
        {
            // Slices are kept in ascending order along the normal.
            int[] Order = Enumerable.Range(0, Bitmaps.Length).OrderBy(ix => BitmapCube3D_Z_m[ix]).ToArray();
            Slices_ = Order.Select(ix => Bitmaps[ix]).ToArray();
            Z_m_ = Order.Select(ix => BitmapCube3D_Z_m[ix]).ToArray();
            BasisX_ = BasisX;
            BasisY_ = BasisY;
            IsoCenter_ = IsoCenter;
            UnitId_ = UnitId;
            BitmapInterpolationResolutionDpi_ = ResolutionDpi;
            PlaneNormal = PlaneNormal_;
        }

        public void Clear()
        {
            Slices_ = new IBitmapF[0];
            Z_m_ = new double[0];
            IsoCenter_ = PointDbl3D.Empty;
            Position_m_ = 0;
            UpdatePlane();
        }

        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            info.AddValue(prefix + "_0", new float[] { BitmapInterpolationResolutionDpi_.X, BitmapInterpolationResolutionDpi_.Y });
            info.AddValue(prefix + "_1", (int)PlaneNormal_);
        }

        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            float[] r = (float[])info.GetValue(prefix + "_0", typeof(float[]));
            if (r != null) BitmapInterpolationResolutionDpi_ = new PointF(r[0], r[1]);
            PlaneNormal = (PlaneNormals)info.GetInt32(prefix + "_1");
        }
        #endregion Public Methods

        #region Interpolation
        private double PixelX_m { get { return Slices_.Length == 0 ? 0 : 0.0254 / Slices_[0].Resolution.X; } }
        private double PixelY_m { get { return Slices_.Length == 0 ? 0 : 0.0254 / Slices_[0].Resolution.Y; } }

        private static double Coordinate(PointDbl3D p, PlaneNormals Axis)
        {
            return Axis == PlaneNormals.BasisX ? p.X : Axis == PlaneNormals.BasisY ? p.Y : p.Z;
        }

        /// <summary>First and last voxel position of the cube along an axis (m).</summary>
        private void Extent(PlaneNormals Axis, out double Min, out double Max)
        {
            Min = 0;
            Max = 0;
            if (Slices_.Length == 0) return;
            switch (Axis)
            {
                case PlaneNormals.BasisX: Max = (Slices_[0].Size.Width - 1) * PixelX_m; break;
                case PlaneNormals.BasisY: Max = (Slices_[0].Size.Height - 1) * PixelY_m; break;
                default: Min = Z_m_[0]; Max = Z_m_[Z_m_.Length - 1]; break;
            }
        }

        /// <summary>Trilinear value at cube coordinates (m); positions outside take the nearest voxel.</summary>
        private float Sample(double u, double v, double w)
        {
            double fi = u / PixelX_m, fj = v / PixelY_m;
            int k = 0;
            while (k < Z_m_.Length - 2 && w > Z_m_[k + 1]) k++;
            if (Z_m_.Length == 1) return Bilinear(Slices_[0], fi, fj);
            double t = Z_m_[k + 1] > Z_m_[k] ? Math.Max(0, Math.Min(1, (w - Z_m_[k]) / (Z_m_[k + 1] - Z_m_[k]))) : 0;
            return (float)((1 - t) * Bilinear(Slices_[k], fi, fj) + t * Bilinear(Slices_[k + 1], fi, fj));
        }

        private static float Bilinear(IBitmapF Slice, double fi, double fj)
        {
            int W = Slice.Size.Width, H = Slice.Size.Height;
            fi = Math.Max(0, Math.Min(W - 1, fi));
            fj = Math.Max(0, Math.Min(H - 1, fj));
            int i0 = Math.Min((int)fi, Math.Max(0, W - 2)), j0 = Math.Min((int)fj, Math.Max(0, H - 2));
            int i1 = Math.Min(i0 + 1, W - 1), j1 = Math.Min(j0 + 1, H - 1);
            double a = fi - i0, b = fj - j0;
            return (float)((1 - a) * (1 - b) * Slice[i0, j0].R + a * (1 - b) * Slice[i1, j0].R + (1 - a) * b * Slice[i0, j1].R + a * b * Slice[i1, j1].R);
        }

        /// <summary>
        /// The plane's image: slices plane as the slices (x right, y down), perpendicular to the
        /// rows with the normal to the right, perpendicular to the columns with the normal down.
        /// </summary>
        private BitmapManaged Interpolate()
        {
            PointF Res = BitmapInterpolationResolutionDpi_;
            double du = 0.0254 / Res.X, dv = 0.0254 / Res.Y;
            double uMin, uMax, vMin, vMax;
            PlaneNormals AxisU = PlaneNormal_ == PlaneNormals.BasisX ? PlaneNormals.Normal : PlaneNormals.BasisX;
            PlaneNormals AxisV = PlaneNormal_ == PlaneNormals.BasisY ? PlaneNormals.Normal : PlaneNormals.BasisY;
            Extent(AxisU, out uMin, out uMax);
            Extent(AxisV, out vMin, out vMax);
            // The resolution is single precision: the step count is taken to a relative tolerance.
            int Width = (int)Math.Floor((uMax - uMin) / du * (1 + 1e-6)) + 1, Height = (int)Math.Floor((vMax - vMin) / dv * (1 + 1e-6)) + 1;

            float[][] Rows = new float[Height][];
            float Min = float.MaxValue, Max = float.MinValue;
            for (int y = 0; y < Height; y++)
            {
                Rows[y] = new float[Width];
                for (int x = 0; x < Width; x++)
                {
                    double a = uMin + x * du, b = vMin + y * dv;
                    float Value;
                    switch (PlaneNormal_)
                    {
                        case PlaneNormals.BasisX: Value = Sample(Position_m_, b, a); break;
                        case PlaneNormals.BasisY: Value = Sample(a, Position_m_, b); break;
                        default: Value = Sample(a, b, Position_m_); break;
                    }
                    Rows[y][x] = Value;
                    Min = Math.Min(Min, Value);
                    Max = Math.Max(Max, Value);
                }
            }

            RangeScalar Range = new RangeScalar(Min, Max > Min ? Max : Min + 1);
            ColorChannel[] Channels = { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue };
            IBitmapF Plane = new BitmapFloatGray(Rows, Res, false);
            BitmapManaged Result = BitmapManaged.New(Plane.Size, Res);
            Result.Bitmap64 = Plane.ToBitmap48RGB(new ArrayOfAnyType<ColorChannel, IRangeScalar>(Channels, Channels.Select(cx => (IRangeScalar)Range.Clone()).ToArray()));
            Result.Name = PlaneText;
            ImageInfo Info = Result.ImageContext.ImageInfo;
            foreach (ColorChannel cx in Channels)
            {
                Info.Name[cx] = PlaneText;
                Info.Range[cx] = (IRangeScalar)Range.Clone();
                if (UnitId_ != null) Info.UnitId[cx] = UnitId_;
            }
            return Result;
        }

        private string PlaneText
        {
            get
            {
                string Axis = PlaneNormal_ == PlaneNormals.BasisX ? "rows" : PlaneNormal_ == PlaneNormals.BasisY ? "columns" : "slices";
                // The position is shown in the axis unit mode: pixels at the interpolation
                // resolution, length from the first voxel, or position from the cube centre.
                double Min, Max;
                Extent(PlaneNormal_, out Min, out Max);
                float Dpi = PlaneNormal_ == PlaneNormals.BasisY ? BitmapInterpolationResolutionDpi_.Y : BitmapInterpolationResolutionDpi_.X;
                double MetrePerPixel = 0.0254 / Dpi;
                double Position = AxisUnitMode_.ToAxisUnitValue((Position_m_ - Min) / MetrePerPixel, Dpi, new RangeScalar(0, (Max - Min) / MetrePerPixel));
                string Text = AxisUnitMode_ == AxisUnitModes.Pixel ? Position.ToString("0.#") + " pix" : (1000 * Position).ToString("0.##") + " mm";
                return (PlaneNormal_ == PlaneNormals.Normal ? "Slices plane" : "Plane across the " + Axis) + " at " + Text;
            }
        }

        private void UpdatePlane()
        {
            lb_Position.Text = Slices_.Length == 0 ? "No image cube" : PlaneText;
            Image Old = pb_Plane.Image;
            pb_Plane.Image = Slices_.Length == 0 ? null : BitmapInterpolated.Bitmap;
            if (Old != null) Old.Dispose();
        }
        #endregion Interpolation
    }
}
