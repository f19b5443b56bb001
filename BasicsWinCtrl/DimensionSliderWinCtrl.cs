/*
 * Joins a track bar and a unit number field into one value picker, with Value_ as the single
 * stored value both show. Changes from either child go through SetValue, which clamps to
 * ValueEnvelope and pushes the value back to the children under the UpdateActive flag. It raises
 * ValueChanged only when the value really changed. Layout puts the number field under or beside
 * the track bar and reruns on every size change. Serialization stores the value and lets the
 * number field store its own state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// One image dimension (pixels) picked on a track bar over ValueEnvelope, with its value shown
    /// in the AxisUnitMode in a unit number field. ValueChanged follows every change,
    /// ValueEntered the user's input (track bar released or number entered).
    /// </summary>
    public class DimensionSliderWinCtrl : BaseControl, IAxisUnitMode, IRecurSerializable
    {
        public DimensionSliderWinCtrl()
        {
            // The track bar starts on the same 0 to 100 range as the ValueEnvelope_ initializer,
            // so the two agree before ValueEnvelope is first set.
            TrackBarWinCtrlX_ = new TrackBarWinCtrl() { Range = new RangeScalar(0, 100) };
            aun_X = new AxisUnitNumberWinCtrl() { SpinArrowsCanChange = true };
            // Ignored while SetValue itself writes the track bar, so a pushed value does not loop
            // back; otherwise false keeps the track bar's own value from being written back to it.
            TrackBarWinCtrlX_.ValuesChanged += (s, e) => { if (!UpdateActive) SetValue(TrackBarWinCtrlX_.Values[0], false); };
            TrackBarWinCtrlX_.SliderValueChangeFinalized += (s, e) => ValueEntered?.Invoke(this, EventArgs.Empty);
            // A number typed in also moves the track bar and counts as user input at once, while a
            // drag counts only when the slider is released.
            aun_X.ValueEntered += (s, e) => { SetValue(aun_X.Value, true); ValueEntered?.Invoke(this, EventArgs.Empty); };
            aun_X.AxisUnitModeChanged += (s, e) => AxisUnitModeChanged?.Invoke(this, EventArgs.Empty);
            Controls.Add(TrackBarWinCtrlX_);
            Controls.Add(aun_X);
            SizeChanged += (s, e) => UpdateLayout();
            // Set after the SizeChanged handler is attached, so this first size already runs
            // UpdateLayout.
            Size = new Size(200, 60);
        }

        private readonly TrackBarWinCtrl TrackBarWinCtrlX_;
        private readonly AxisUnitNumberWinCtrl aun_X;
        public TrackBarWinCtrl TrackBarWinCtrlX => TrackBarWinCtrlX_;

        #region Value
        private double Value_ = 0.0;
        public double Value
        {
            get => Value_;
            set => SetValue(value, true);
        }
        private bool UpdateActive = false;
        /// <summary>
        /// Clamps to the envelope, e.g. 130 on 0 to 100 becomes 100; NaN passes unclamped, and
        /// since double.Equals treats NaN as equal to NaN, setting NaN twice raises no event.
        /// </summary>
        private void SetValue(double v, bool UpdateTrackBar)
        {
            IRangeScalar env = ValueEnvelope_;
            if (env != null && !double.IsNaN(v)) v = Math.Max(env.Min, Math.Min(env.Max, v));
            bool changed = !v.Equals(Value_);
            Value_ = v;
            // Cleared in finally, so a throwing child cannot leave the control ignoring later
            // track bar moves.
            UpdateActive = true;
            try
            {
                if (UpdateTrackBar) TrackBarWinCtrlX_.Values = new[] { v };
                // While the number field is hidden it is not written, so it keeps its last value
                // until a later SetValue runs with it shown.
                if (ShowUnitNumberWinCtrlX_) aun_X.Value = v;
            }
            finally { UpdateActive = false; }
            // Raised last, after both children show the new value, so handlers see a consistent
            // state.
            if (changed) ValueChanged?.Invoke(this, EventArgs.Empty);
        }
        public event EventHandler ValueChanged;
        public event EventHandler ValueEntered;

        private IRangeScalar ValueEnvelope_ = new RangeScalar(0, 100);
        /// <summary>
        /// The range (pixels) the value can take.
        /// </summary>
        public IRangeScalar ValueEnvelope
        {
            get => ValueEnvelope_;
            set
            {
                // Null falls back to 0 to 100; the current value is then clamped into the new
                // range and both children updated, so narrowing the range can raise ValueChanged.
                ValueEnvelope_ = value ?? new RangeScalar(0, 100);
                TrackBarWinCtrlX_.Range = ValueEnvelope_;
                aun_X.ValueReferenceRange = ValueEnvelope_;
                SetValue(Value_, true);
            }
        }
        private float ResolutionDpi_ = 72f;
        public float ResolutionDpi
        {
            get => ResolutionDpi_;
            set { ResolutionDpi_ = value; if (ShowUnitNumberWinCtrlX_) aun_X.ResolutionDpi = value; }
        }
        public AxisUnitModes AxisUnitMode
        {
            get => aun_X.AxisUnitMode;
            set => aun_X.AxisUnitMode = value;
        }
        public event EventHandler AxisUnitModeChanged;
        #endregion Value

        #region Appearance
        public string TextX { get => TrackBarWinCtrlX_.Text; set => TrackBarWinCtrlX_.Text = value; }
        public bool ShowAxisLabel
        {
            get => TrackBarWinCtrlX_.AxisTextStyle != TickStyle.None;
            set => TrackBarWinCtrlX_.AxisTextStyle = value ? TickStyle.TopLeft : TickStyle.None;
        }
        public bool ShowTickLabel
        {
            get => TrackBarWinCtrlX_.TickLabelStyle != TickStyle.None;
            set => TrackBarWinCtrlX_.TickLabelStyle = value ? TickStyle.BottomRight : TickStyle.None;
        }
        private bool SliderColorAutoAdjust_ = false;
        /// <summary>
        /// The thumb takes the control's fore colour.
        /// </summary>
        public bool SliderColorAutoAdjust
        {
            get => SliderColorAutoAdjust_;
            set { SliderColorAutoAdjust_ = value; if (value) TrackBarWinCtrlX_.SliderColor = ForeColor; }
        }
        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            if (SliderColorAutoAdjust_) TrackBarWinCtrlX_.SliderColor = ForeColor;
        }
        private bool ShowUnitNumberWinCtrlX_ = true;
        public bool ShowUnitNumberWinCtrlX
        {
            get => ShowUnitNumberWinCtrlX_;
            set { ShowUnitNumberWinCtrlX_ = value; aun_X.Visible = value; UpdateLayout(); }
        }
        private SplitContainerWinCtrl.PanelOrientation PanelOrientation_ = SplitContainerWinCtrl.PanelOrientation.Horizontal;
        /// <summary>
        /// Horizontal puts the number field below the track bar, the other orientations beside it.
        /// </summary>
        public SplitContainerWinCtrl.PanelOrientation PanelOrientation
        {
            get => PanelOrientation_;
            set { PanelOrientation_ = value; UpdateLayout(); }
        }
        public override string ToolTip_Caption
        {
            get => base.ToolTip_Caption;
            set { base.ToolTip_Caption = value; TrackBarWinCtrlX_.ToolTip_Caption = value; aun_X.ToolTip_Caption = value; }
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size t = TrackBarWinCtrlX_.GetPreferredSize(Size.Empty);
            Size n = ShowUnitNumberWinCtrlX_ ? aun_X.GetPreferredSize(Size.Empty) : Size.Empty;
            // Horizontal stacks the two, e.g. a 200 by 45 track bar over an 80 by 24 field asks
            // for 200 by 69; otherwise they sit side by side and the taller one sets the height.
            return PanelOrientation_.ToOrientation() == Orientation.Horizontal ? new Size(Math.Max(t.Width, n.Width), t.Height + n.Height) : new Size(t.Width + n.Width, Math.Max(t.Height, n.Height));
        }
        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            set { SizeAutoAdapt_ = value; UpdateLayout(); }
        }
        private bool SizeAutoAdapt_ = false;
        private bool UpdateLayoutActive = false;
        private void UpdateLayout()
        {
            // Setting Height below raises SizeChanged, which calls back here; the flag stops that
            // nested run.
            if (UpdateLayoutActive) return;
            UpdateLayoutActive = true;
            try
            {
                if (SizeAutoAdapt_) Height = GetPreferredSize(Size.Empty).Height;
                Rectangle r = ClientRectangle;
                Size n = ShowUnitNumberWinCtrlX_ ? aun_X.GetPreferredSize(Size.Empty) : Size.Empty;
                if (PanelOrientation_.ToOrientation() == Orientation.Horizontal)
                {
                    // The track bar gets the height the number field's preferred height leaves, at
                    // least 0, and the field takes the strip beneath it.
                    TrackBarWinCtrlX_.Bounds = new Rectangle(r.Left, r.Top, r.Width, Math.Max(0, r.Height - n.Height));
                    aun_X.Bounds = new Rectangle(r.Left, TrackBarWinCtrlX_.Bottom, r.Width, n.Height);
                }
                else
                {
                    TrackBarWinCtrlX_.Bounds = new Rectangle(r.Left, r.Top, Math.Max(0, r.Width - n.Width), r.Height);
                    aun_X.Bounds = new Rectangle(TrackBarWinCtrlX_.Right, r.Top, n.Width, r.Height);
                }
            }
            finally { UpdateLayoutActive = false; }
        }
        #endregion Appearance

        #region IRecurSerializable
        private const int ClassVersion = 0;
        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // Keys are the prefix plus _0, _1 and _2; SetObjectData reads the same layout.
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, Value_);
            aun_X.GetObjectData(prefix + 2, info, context);
        }
        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // The version is read but not used.
            info.GetInt32(prefix + 0);
            // Going through the Value property clamps to the current envelope, updates both
            // children and can raise ValueChanged.
            Value = info.GetDouble(prefix + 1);
            aun_X.SetObjectData(prefix + 2, info, context);
        }
        #endregion IRecurSerializable
    }
}
