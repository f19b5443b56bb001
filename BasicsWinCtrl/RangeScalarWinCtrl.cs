using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Edits a range (minimum and maximum, SI) of one quantity in two unit number fields.
    /// </summary>
    public class RangeScalarWinCtrl : BaseControl
    {
        public RangeScalarWinCtrl()
        {
            un_Min = new UnitNumberWinCtrl() { LabelText = "minimum" };
            un_Max = new UnitNumberWinCtrl() { LabelText = "maximum" };
            un_Min.ValueEntered += (s, e) => ValueEntered?.Invoke(this, EventArgs.Empty);
            un_Max.ValueEntered += (s, e) => ValueEntered?.Invoke(this, EventArgs.Empty);
            lb_Label = new Label() { AutoSize = false, TextAlign = ContentAlignment.BottomLeft };
            Controls.Add(lb_Label);
            Controls.Add(un_Min);
            Controls.Add(un_Max);
            SizeChanged += (s, e) => UpdateLayout();
            Size = new Size(220, GetPreferredSize(Size.Empty).Height);
        }

        private readonly UnitNumberWinCtrl un_Min, un_Max;
        private readonly Label lb_Label;

        public string LabelText
        {
            get => lb_Label.Text;
            set { lb_Label.Text = value ?? string.Empty; UpdateLayout(); }
        }
        public IUnitId UnitId
        {
            get => un_Min.UnitId;
            set { un_Min.UnitId = value; un_Max.UnitId = value; }
        }

        /// <summary>
        /// The range; the minimum is the smaller of the two fields.
        /// </summary>
        public IRangeScalar Value
        {
            get => new RangeScalar(Math.Min(un_Min.Value, un_Max.Value), Math.Max(un_Min.Value, un_Max.Value));
            set
            {
                un_Min.Value = value?.Min ?? double.NaN;
                un_Max.Value = value?.Max ?? double.NaN;
            }
        }
        public event EventHandler ValueEntered;

        public bool HeightAutoAdapt
        {
            get => HeightAutoAdapt_;
            set { HeightAutoAdapt_ = value; UpdateLayout(); }
        }
        private bool HeightAutoAdapt_ = false;

        public override Size GetPreferredSize(Size proposedSize)
        {
            int hLabel = lb_Label.Text.Length > 0 ? TextRenderer.MeasureText(lb_Label.Text, lb_Label.Font).Height : 0;
            Size s = un_Min.GetPreferredSize(Size.Empty);
            return new Size(2 * s.Width + dX, hLabel + s.Height);
        }
        private bool UpdateLayoutActive = false;
        private void UpdateLayout()
        {
            if (UpdateLayoutActive) return;
            UpdateLayoutActive = true;
            try
            {
                if (HeightAutoAdapt_) Height = GetPreferredSize(Size.Empty).Height;
                int hLabel = lb_Label.Text.Length > 0 ? TextRenderer.MeasureText(lb_Label.Text, lb_Label.Font).Height : 0;
                Rectangle r = ClientRectangle;
                lb_Label.Bounds = new Rectangle(r.Left, r.Top, r.Width, hLabel);
                int w = Math.Max(0, (r.Width - dX) / 2);
                un_Min.Bounds = new Rectangle(r.Left, r.Top + hLabel, w, Math.Max(0, r.Height - hLabel));
                un_Max.Bounds = new Rectangle(r.Left + w + dX, r.Top + hLabel, w, Math.Max(0, r.Height - hLabel));
            }
            finally { UpdateLayoutActive = false; }
        }
    }
}
