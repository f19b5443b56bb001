using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A rectangle (pixels) picked with two two-thumb track bars: left and right over the width,
    /// top and bottom over the height of ValueEnvelope, each pair also shown in the AxisUnitMode.
    /// With Value2x2Alignment the thumbs of a pair move symmetrically about the envelope's
    /// centre.
    /// </summary>
    public class RectangleSliderWinCtrl : BaseControl, IAxisUnitMode, IRecurSerializable
    {
        #region RangeSlider
        /// <summary>
        /// One axis: a two-thumb track bar with the minimum and maximum in number fields.
        /// </summary>
        private class RangeSlider : BaseControl
        {
            public RangeSlider(RectangleSliderWinCtrl Owner, string Text)
            {
                Owner_ = Owner;
                TrackBar = new TrackBarWinCtrl() { Text = Text, Values = new[] { 0.0, 100.0 }, Range = new RangeScalar(0, 100) };
                aun_Min = new AxisUnitNumberWinCtrl() { LabelText = "min" };
                aun_Max = new AxisUnitNumberWinCtrl() { LabelText = "max" };
                TrackBar.ValuesChanged += (s, e) => { if (!UpdateActive) Owner_.OnRangeChanged(this, -1); };
                TrackBar.SliderValueChangeFinalized += (s, e) => Owner_.OnRangeEntered(this, e.Index);
                aun_Min.ValueEntered += (s, e) => { SetRange(aun_Min.Value, Max); Owner_.OnRangeEntered(this, 0); };
                aun_Max.ValueEntered += (s, e) => { SetRange(Min, aun_Max.Value); Owner_.OnRangeEntered(this, 1); };
                Controls.Add(TrackBar);
                Controls.Add(aun_Min);
                Controls.Add(aun_Max);
                SizeChanged += (s, e) => UpdateLayout();
            }
            private readonly RectangleSliderWinCtrl Owner_;
            public readonly TrackBarWinCtrl TrackBar;
            public readonly AxisUnitNumberWinCtrl aun_Min, aun_Max;
            private bool UpdateActive = false;
            public double Min => Math.Min(TrackBar.Values[0], TrackBar.Values[1]);
            public double Max => Math.Max(TrackBar.Values[0], TrackBar.Values[1]);
            public void SetRange(double Min, double Max)
            {
                UpdateActive = true;
                try { TrackBar.Values = new[] { Min, Max }; }
                finally { UpdateActive = false; }
                aun_Min.Value = this.Min;
                aun_Max.Value = this.Max;
            }
            public void SetEnvelope(IRangeScalar Envelope)
            {
                TrackBar.Range = Envelope;
                aun_Min.ValueReferenceRange = Envelope;
                aun_Max.ValueReferenceRange = Envelope;
                SetRange(Min, Max);
            }
            public override Size GetPreferredSize(Size proposedSize)
            {
                Size t = TrackBar.GetPreferredSize(Size.Empty), n = aun_Min.GetPreferredSize(Size.Empty);
                return new Size(Math.Max(t.Width, 2 * n.Width + dX), t.Height + n.Height);
            }
            private void UpdateLayout()
            {
                Rectangle r = ClientRectangle;
                int hN = aun_Min.GetPreferredSize(Size.Empty).Height;
                TrackBar.Bounds = new Rectangle(r.Left, r.Top, r.Width, Math.Max(0, r.Height - hN));
                int w = Math.Max(0, (r.Width - dX) / 2);
                aun_Min.Bounds = new Rectangle(r.Left, TrackBar.Bottom, w, hN);
                aun_Max.Bounds = new Rectangle(r.Left + w + dX, TrackBar.Bottom, w, hN);
            }
        }
        #endregion RangeSlider

        public RectangleSliderWinCtrl()
        {
            rs_X = new RangeSlider(this, "horizontal");
            rs_Y = new RangeSlider(this, "vertical");
            sc_Sliders = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Horizontal, rs_X, rs_Y) { Dock = DockStyle.Fill };
            Controls.Add(sc_Sliders);
            Size = new Size(200, 160);
        }

        private readonly RangeSlider rs_X, rs_Y;
        private readonly SplitContainerWinCtrl sc_Sliders;
        public TrackBarWinCtrl TrackBarWinCtrlX => rs_X.TrackBar;
        public TrackBarWinCtrl TrackBarWinCtrlY => rs_Y.TrackBar;

        #region Value
        public RectangleF Value
        {
            get => RectangleF.FromLTRB((float)rs_X.Min, (float)rs_Y.Min, (float)rs_X.Max, (float)rs_Y.Max);
            set
            {
                rs_X.SetRange(value.Left, value.Right);
                rs_Y.SetRange(value.Top, value.Bottom);
            }
        }
        public event EventHandler ValueEntered;

        public RectangleF ValueEnvelope
        {
            get => RectangleF.FromLTRB((float)rs_X.TrackBar.Range.Min, (float)rs_Y.TrackBar.Range.Min, (float)rs_X.TrackBar.Range.Max, (float)rs_Y.TrackBar.Range.Max);
            set
            {
                rs_X.SetEnvelope(new RangeScalar(value.Left, value.Right));
                rs_Y.SetEnvelope(new RangeScalar(value.Top, value.Bottom));
            }
        }
        public bool Value2x2Alignment { get; set; } = false;

        private bool AlignActive = false;
        private void OnRangeChanged(RangeSlider Slider, int Index)
        {
            if (!Value2x2Alignment || AlignActive) return;
            AlignActive = true;
            try
            {
                // The thumb moved last sets the half width; the pair is mirrored about the centre.
                IRangeScalar env = Slider.TrackBar.Range;
                double c = (env.Min + env.Max) / 2;
                double[] v = Slider.TrackBar.Values;
                double half = Index == 1 ? Math.Abs(v[1] - c) : Math.Abs(v[0] - c);
                Slider.SetRange(c - half, c + half);
            }
            finally { AlignActive = false; }
        }
        private void OnRangeEntered(RangeSlider Slider, int Index)
        {
            OnRangeChanged(Slider, Index);
            Slider.aun_Min.Value = Slider.Min;
            Slider.aun_Max.Value = Slider.Max;
            ValueEntered?.Invoke(this, EventArgs.Empty);
        }

        public PointF ResolutionDpi
        {
            get => new PointF(rs_X.aun_Min.ResolutionDpi, rs_Y.aun_Min.ResolutionDpi);
            set
            {
                rs_X.aun_Min.ResolutionDpi = rs_X.aun_Max.ResolutionDpi = value.X;
                rs_Y.aun_Min.ResolutionDpi = rs_Y.aun_Max.ResolutionDpi = value.Y;
            }
        }
        public AxisUnitModes AxisUnitMode
        {
            get => rs_X.aun_Min.AxisUnitMode;
            set
            {
                if (AxisUnitMode == value) return;
                foreach (AxisUnitNumberWinCtrl a in new[] { rs_X.aun_Min, rs_X.aun_Max, rs_Y.aun_Min, rs_Y.aun_Max }) a.AxisUnitMode = value;
                AxisUnitModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler AxisUnitModeChanged;
        #endregion Value

        #region Layout
        public SplitContainerWinCtrl.PanelOrientation PanelOrientation
        {
            get => sc_Sliders.Orientation;
            set => sc_Sliders.Orientation = value;
        }
        public float SplitRatioHorizontal
        {
            get => sc_Sliders.SplitRatio;
            set => sc_Sliders.SplitRatio = value;
        }
        public bool IsSplitterFixed
        {
            get => sc_Sliders.SplitContainer.IsSplitterFixed;
            set => sc_Sliders.SplitContainer.IsSplitterFixed = value;
        }
        public Size SizeUsed => sc_Sliders.GetPreferredSize(Size.Empty);
        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            set { SizeAutoAdapt_ = value; if (value) Size = SizeUsed; }
        }
        private bool SizeAutoAdapt_ = false;
        public override string ToolTip_Caption
        {
            get => base.ToolTip_Caption;
            set { base.ToolTip_Caption = value; rs_X.TrackBar.ToolTip_Caption = value; rs_Y.TrackBar.ToolTip_Caption = value; }
        }
        #endregion Layout

        #region IRecurSerializable
        private const int ClassVersion = 0;
        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, (int)AxisUnitMode);
            info.AddValue(prefix + 2, Value2x2Alignment);
        }
        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.GetInt32(prefix + 0);
            AxisUnitMode = (AxisUnitModes)info.GetInt32(prefix + 1);
            Value2x2Alignment = info.GetBoolean(prefix + 2);
        }
        #endregion IRecurSerializable
    }
}
