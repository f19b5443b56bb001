using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A unit number (SI) with a track bar over ValueEnvelope; both show the same value.
    /// </summary>
    public class UnitNumberTrackBarWinCtrl : BaseControl, IRecurSerializable
    {
        public UnitNumberTrackBarWinCtrl()
        {
            TrackBarWinCtrlX_ = new TrackBarWinCtrl() { TickLabelStyle = TickStyle.None, AxisTextStyle = TickStyle.None };
            un_Value = new UnitNumberWinCtrl();
            // UpdateActive blocks the echo when SetValue pushes a value into the track bar. While
            // the slider is dragged, the track bar is not written back. ValueEntered is raised
            // only when the drag is finalized.
            TrackBarWinCtrlX_.ValuesChanged += (s, e) => { if (!UpdateActive) SetValue(TrackBarWinCtrlX_.Values[0], false); };
            TrackBarWinCtrlX_.SliderValueChangeFinalized += (s, e) => ValueEntered?.Invoke(this, EventArgs.Empty);
            un_Value.ValueEntered += (s, e) => { SetValue(un_Value.Value, true); ValueEntered?.Invoke(this, EventArgs.Empty); };
            TrackBarWinCtrlX_.ContextMenuStrip = ContextMenuStripNew((s, e) => ContextMenuStrip_Slider_Opening?.Invoke(s, e));
            un_Value.TextBox.ContextMenuStrip = ContextMenuStripNew((s, e) => ContextMenuStrip_UnitNumber_Opening?.Invoke(s, e));
            Controls.Add(TrackBarWinCtrlX_);
            Controls.Add(un_Value);
            SizeChanged += (s, e) => UpdateLayout();
            // This is set last so that the first SizeChanged lays out both child controls.
            Size = new Size(200, 60);
        }

        private readonly TrackBarWinCtrl TrackBarWinCtrlX_;
        private readonly UnitNumberWinCtrl un_Value;
        public TrackBarWinCtrl TrackBarWinCtrlX => TrackBarWinCtrlX_;

        public event CancelEventHandler ContextMenuStrip_Slider_Opening;
        public event CancelEventHandler ContextMenuStrip_UnitNumber_Opening;

        #region Value
        private double Value_ = 0.0;
        public double Value
        {
            get => Value_;
            set => SetValue(value, true);
        }
        public event EventHandler ValueEntered;
        private bool UpdateActive = false;
        private void SetValue(double v, bool UpdateTrackBar)
        {
            IRangeScalar env = ValueEnvelope_;
            // The value is clamped to the envelope; for example, 1.5 in 0..1 becomes 1. NaN is
            // passed through unclamped.
            if (env != null && !double.IsNaN(v)) v = Math.Max(env.Min, Math.Min(env.Max, v));
            Value_ = v;
            UpdateActive = true;
            try
            {
                if (UpdateTrackBar) TrackBarWinCtrlX_.Values = new[] { v };
                un_Value.Value = v;
            }
            finally { UpdateActive = false; }
        }
        private IRangeScalar ValueEnvelope_ = RangeScalar.Zero2One;
        public IRangeScalar ValueEnvelope
        {
            get => ValueEnvelope_;
            // Null means 0..1. The ranges are set first, then the current value is clamped into
            // the new envelope; for example, 5 becomes 2 for a range of 0..2.
            set { ValueEnvelope_ = value ?? RangeScalar.Zero2One; TrackBarWinCtrlX_.Range = ValueEnvelope_; un_Value.ValueRange = ValueEnvelope_; SetValue(Value_, true); }
        }
        public IUnitId UnitId { get => un_Value.UnitId; set => un_Value.UnitId = value; }
        #endregion Value

        #region Appearance
        /// <summary>
        /// The label of the number.
        /// </summary>
        public override string Text { get => un_Value.LabelText; set => un_Value.LabelText = value; }
        public bool ShowTickLabel
        {
            get => TrackBarWinCtrlX_.TickLabelStyle != TickStyle.None;
            set => TrackBarWinCtrlX_.TickLabelStyle = value ? TickStyle.BottomRight : TickStyle.None;
        }
        private SplitContainerWinCtrl.PanelOrientation PanelOrientation_ = SplitContainerWinCtrl.PanelOrientation.Horizontal;
        /// <summary>
        /// Horizontal puts the number below the track bar; Panel2 and the side by side
        /// orientations put it beside the track bar.
        /// </summary>
        public SplitContainerWinCtrl.PanelOrientation PanelOrientation
        {
            get => PanelOrientation_;
            set { PanelOrientation_ = value; UpdateLayout(); }
        }
        public override string ToolTip_Caption
        {
            get => base.ToolTip_Caption;
            set { base.ToolTip_Caption = value; TrackBarWinCtrlX_.ToolTip_Caption = value; un_Value.ToolTip_Caption = value; }
        }
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size t = TrackBarWinCtrlX_.GetPreferredSize(Size.Empty), n = un_Value.GetPreferredSize(Size.Empty);
            // Stacked layout sums the heights and takes the wider width. For example, a track bar
            // of 200x40 and a number of 120x20 give 200x60.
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
            // Setting Height raises SizeChanged, which calls back here; this guard stops the
            // recursion.
            if (UpdateLayoutActive) return;
            UpdateLayoutActive = true;
            try
            {
                if (SizeAutoAdapt_) Height = GetPreferredSize(Size.Empty).Height;
                Rectangle r = ClientRectangle;
                Size n = un_Value.GetPreferredSize(Size.Empty);
                if (PanelOrientation_.ToOrientation() == Orientation.Horizontal)
                {
                    // The track bar gets the height left over after the number and never goes
                    // negative.
                    TrackBarWinCtrlX_.Bounds = new Rectangle(r.Left, r.Top, r.Width, Math.Max(0, r.Height - n.Height));
                    un_Value.Bounds = new Rectangle(r.Left, TrackBarWinCtrlX_.Bottom, r.Width, n.Height);
                }
                else
                {
                    TrackBarWinCtrlX_.Bounds = new Rectangle(r.Left, r.Top, Math.Max(0, r.Width - n.Width), r.Height);
                    un_Value.Bounds = new Rectangle(TrackBarWinCtrlX_.Right, r.Top, n.Width, r.Height);
                }
            }
            finally { UpdateLayoutActive = false; }
        }
        #endregion Appearance

        private const int ClassVersion = 0;
        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys are prefix_0 for the version and prefix_1 as the prefix for the number control.
            // Only the number control's data is stored; the envelope and layout are not.
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            un_Value.GetObjectData(prefix + 1, info, context);
        }
        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys must match those written by GetObjectData.
            prefix += "_";
            info.GetInt32(prefix + 0);
            un_Value.SetObjectData(prefix + 1, info, context);
        }
    }
}
