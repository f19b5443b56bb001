/*
 * Builds a point picker from two dimension sliders in a split container, ds_X for x and ds_Y for
 * y. Value, ValueEnvelope and ResolutionDpi split a PointF or RectangleF into the two sliders'
 * scalars and join them back. Each slider's ValueEntered is re-raised, tagged with its coordinate.
 * A unit mode change on either slider is copied to the other, so both read in one unit.
 * Serialization writes a version and then each slider's data under its own sub-prefix.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A point (pixels) picked with two dimension sliders, X over the width and Y over the height
    /// of ValueEnvelope. ValueEntered tells which coordinate the user entered.
    /// </summary>
    public class PointSliderWinCtrl : BaseControl, IAxisUnitMode, IRecurSerializable
    {
        public PointSliderWinCtrl()
        {
            ds_X = new DimensionSliderWinCtrl() { TextX = "x" };
            ds_Y = new DimensionSliderWinCtrl() { TextX = "y" };
            // The sender becomes this control and the argument names the coordinate, so listeners
            // need not know the inner sliders.
            ds_X.ValueEntered += (s, e) => ValueEntered?.Invoke(this, new EventArgsWithObj<CoordinateTypes>(CoordinateTypes.ContentX));
            ds_Y.ValueEntered += (s, e) => ValueEntered?.Invoke(this, new EventArgsWithObj<CoordinateTypes>(CoordinateTypes.ContentY));
            // A mode picked on one slider is pushed to the other, then re-raised with this control
            // as sender.
            ds_X.AxisUnitModeChanged += (s, e) => { ds_Y.AxisUnitMode = ds_X.AxisUnitMode; AxisUnitModeChanged?.Invoke(this, EventArgs.Empty); };
            ds_Y.AxisUnitModeChanged += (s, e) => { ds_X.AxisUnitMode = ds_Y.AxisUnitMode; AxisUnitModeChanged?.Invoke(this, EventArgs.Empty); };
            SplitContainerWinCtrl_ = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Horizontal, ds_X, ds_Y) { Dock = DockStyle.Fill };
            Controls.Add(SplitContainerWinCtrl_);
            Size = new Size(200, 120);
        }

        private readonly DimensionSliderWinCtrl ds_X, ds_Y;
        private readonly SplitContainerWinCtrl SplitContainerWinCtrl_;
        public SplitContainerWinCtrl SplitContainerWinCtrl => SplitContainerWinCtrl_;
        public TrackBarWinCtrl TrackBarWinCtrlX => ds_X.TrackBarWinCtrlX;
        /// <summary>
        /// Each slider offers its bar as TrackBarWinCtrlX, so the y slider's bar is exposed here as
        /// the Y bar.
        /// </summary>
        public TrackBarWinCtrl TrackBarWinCtrlY => ds_Y.TrackBarWinCtrlX;

        public PointF Value
        {
            // The slider values are narrowed to float.
            get => new PointF((float)ds_X.Value, (float)ds_Y.Value);
            set { ds_X.Value = value.X; ds_Y.Value = value.Y; }
        }
        public event EventHandler<EventArgsWithObj<CoordinateTypes>> ValueEntered;

        /// <summary>
        /// X takes the horizontal, Y the vertical extent of the rectangle (pixels).
        /// </summary>
        public RectangleF ValueEnvelope
        {
            // The x range maps to Left..Right and the y range to Top..Bottom. For example, an
            // envelope (0, 0, 640, 480) gives x over 0..640 and y over 0..480.
            get => RectangleF.FromLTRB((float)ds_X.ValueEnvelope.Min, (float)ds_Y.ValueEnvelope.Min, (float)ds_X.ValueEnvelope.Max, (float)ds_Y.ValueEnvelope.Max);
            set
            {
                ds_X.ValueEnvelope = new RangeScalar(value.Left, value.Right);
                ds_Y.ValueEnvelope = new RangeScalar(value.Top, value.Bottom);
            }
        }
        public PointF ResolutionDpi
        {
            get => new PointF(ds_X.ResolutionDpi, ds_Y.ResolutionDpi);
            set { ds_X.ResolutionDpi = value.X; ds_Y.ResolutionDpi = value.Y; }
        }
        public AxisUnitModes AxisUnitMode
        {
            get => ds_X.AxisUnitMode;
            set { ds_X.AxisUnitMode = value; ds_Y.AxisUnitMode = value; }
        }
        public event EventHandler AxisUnitModeChanged;

        /// <summary>
        /// Layout of the two sliders; Horizontal stacks them.
        /// </summary>
        public SplitContainerWinCtrl.PanelOrientation PanelOrientation
        {
            get => SplitContainerWinCtrl_.Orientation;
            set => SplitContainerWinCtrl_.Orientation = value;
        }
        public float SplitRatioHorizontal
        {
            get => SplitContainerWinCtrl_.SplitRatio;
            set => SplitContainerWinCtrl_.SplitRatio = value;
        }
        /// <summary>
        /// The size the two sliders need.
        /// </summary>
        public Size SizeUsed => SplitContainerWinCtrl_.GetPreferredSize(Size.Empty);
        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            // The flag is stored here and passed to both sliders; the getter returns the stored
            // flag.
            set { SizeAutoAdapt_ = value; ds_X.SizeAutoAdapt = value; ds_Y.SizeAutoAdapt = value; }
        }
        private bool SizeAutoAdapt_ = false;
        public override string ToolTip_Caption
        {
            get => base.ToolTip_Caption;
            set { base.ToolTip_Caption = value; ds_X.ToolTip_Caption = value; ds_Y.ToolTip_Caption = value; }
        }

        private const int ClassVersion = 0;
        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // With prefix "P", the keys are "P_0" for the version, and "P_1" and "P_2" as
            // sub-prefixes under which the x and y sliders add their own keys.
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            ds_X.GetObjectData(prefix + 1, info, context);
            ds_Y.GetObjectData(prefix + 2, info, context);
        }
        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // The sub-prefixes must match GetObjectData, otherwise each slider would read the
            // other's data.
            prefix += "_";
            info.GetInt32(prefix + 0);
            ds_X.SetObjectData(prefix + 1, info, context);
            ds_Y.SetObjectData(prefix + 2, info, context);
        }
    }
}
