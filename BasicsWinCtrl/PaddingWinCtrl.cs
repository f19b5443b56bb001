/*
 * Shows a Padding as four NumericUpDown fields in a horizontal row, in the order left, top, right,
 * bottom, which is also the index order Value uses. A user edit raises ValueChanged once per
 * changed field. Setting Value writes all four fields with their own events suppressed and then
 * raises ValueChanged once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Edits a Padding: four labelled number fields (left, top, right, bottom); LabelPrefix goes
    /// before each label.
    /// </summary>
    public class PaddingWinCtrl : BaseControl
    {
        public PaddingWinCtrl()
        {
            string[] names = { "left", "top", "right", "bottom" };
            nud_ = new NumericUpDown[4];
            bcl_ = new BaseControlLabelled[4];
            for (int i = 0; i < 4; i++)
            {
                nud_[i] = new NumericUpDown() { Minimum = 0, Maximum = 10000, Width = 60 };
                nud_[i].ValueChanged += (s, e) => { if (!UpdateActive) ValueChanged?.Invoke(this, EventArgs.Empty); };
                bcl_[i] = new BaseControlLabelled(nud_[i], names[i]) { SizeAutoAdapt = true };
            }
            ca_Fields = new ControlArrayWinCtrl(Orientation.Horizontal, bcl_) { Dock = DockStyle.Fill };
            Controls.Add(ca_Fields);
            LabelPrefix = string.Empty;
        }

        private readonly NumericUpDown[] nud_;
        private readonly BaseControlLabelled[] bcl_;
        private readonly ControlArrayWinCtrl ca_Fields;
        private static readonly string[] Names_ = { "left", "top", "right", "bottom" };

        private string LabelPrefix_ = string.Empty;
        public string LabelPrefix
        {
            get => LabelPrefix_;
            set
            {
                LabelPrefix_ = value ?? string.Empty;
                // Null counts as empty; prefix "inner" gives the labels "inner left", "inner top"
                // and so on, an empty prefix just "left", "top".
                for (int i = 0; i < 4; i++) bcl_[i].Text = (LabelPrefix_.Length > 0 ? LabelPrefix_ + " " : string.Empty) + Names_[i];
                if (SizeAutoAdapt) Size = GetPreferredSize(Size.Empty);
            }
        }

        private bool UpdateActive = false;
        public Padding Value
        {
            get => new Padding((int)nud_[0].Value, (int)nud_[1].Value, (int)nud_[2].Value, (int)nud_[3].Value);
            set
            {
                // An equal Padding returns at once, so setting the current value raises no
                // ValueChanged.
                if (Value == value) return;
                UpdateActive = true;
                try
                {
                    int[] v = { value.Left, value.Top, value.Right, value.Bottom };
                    // Each side is clamped to 0 .. 10000, e.g. a Padding of (-5, 3, 20000, 7)
                    // shows as 0, 3, 10000, 7.
                    for (int i = 0; i < 4; i++) nud_[i].Value = Math.Max(nud_[i].Minimum, Math.Min(nud_[i].Maximum, v[i]));
                }
                finally { UpdateActive = false; }
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ValueChanged;

        public override Size GetPreferredSize(Size proposedSize)
        {
            int w = 0, h = 0;
            // Widths add up with dX after every field and the trailing dX is dropped; the height
            // is that of the tallest field. Four fields 70 wide with dX 4 give 4 x 74 - 4 = 292.
            foreach (BaseControlLabelled b in bcl_) { Size s = b.GetPreferredSize(Size.Empty); w += s.Width + dX; h = Math.Max(h, s.Height); }
            return new Size(Math.Max(0, w - dX), h);
        }
        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            set { SizeAutoAdapt_ = value; if (value) Size = GetPreferredSize(Size.Empty); }
        }
        private bool SizeAutoAdapt_ = false;
    }
}
