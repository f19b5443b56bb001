/*
 * Keeps a range in sync between a two-thumb track bar and two number fields, one for the minimum
 * and one for the maximum. Moving a thumb refreshes both numbers. Entering a number sets Value,
 * which moves the thumbs and then refreshes the numbers. ValueRange sets the track bar's span and
 * also gives it to both fields as their reference range. The track bar fills the top of the
 * control, and the two fields share the row below it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A range (pixels) picked with a two-thumb track bar over ValueRange; its ends are also shown
    /// and entered in the AxisUnitMode.
    /// </summary>
    public class RangeScalarAxisUnitSliderWinCtrl : BaseControl, IAxisUnitMode
    {
        public RangeScalarAxisUnitSliderWinCtrl()
        {
            // Starts with the thumbs at both ends of the 0..1 span.
            tb_Range = new TrackBarWinCtrl() { Values = new[] { 0.0, 1.0 }, Range = RangeScalar.Zero2One };
            aun_Min = new AxisUnitNumberWinCtrl() { LabelText = "minimum" };
            aun_Max = new AxisUnitNumberWinCtrl() { LabelText = "maximum" };
            // Skipped while the Value setter moves the thumbs, because that setter refreshes the
            // numbers itself once both thumbs are placed.
            tb_Range.ValuesChanged += (s, e) => { if (!UpdateActive) UpdateNumbers(); };
            // An entered minimum keeps the current maximum, and an entered maximum keeps the
            // current minimum.
            aun_Min.ValueEntered += (s, e) => Value = new RangeScalar(aun_Min.Value, Value.Max);
            aun_Max.ValueEntered += (s, e) => Value = new RangeScalar(Value.Min, aun_Max.Value);
            // Only the minimum field's change is forwarded, because the AxisUnitMode setter always
            // sets both fields alike.
            aun_Min.AxisUnitModeChanged += (s, e) => AxisUnitModeChanged?.Invoke(this, EventArgs.Empty);
            Controls.Add(tb_Range);
            Controls.Add(aun_Min);
            Controls.Add(aun_Max);
            SizeChanged += (s, e) => UpdateLayout();
            Size = new Size(260, 90);
        }

        private readonly TrackBarWinCtrl tb_Range;
        private readonly AxisUnitNumberWinCtrl aun_Min, aun_Max;
        private bool UpdateActive = false;

        public IRangeScalar Value
        {
            get
            {
                double[] v = tb_Range.Values;
                // The thumbs can cross, so they are ordered here; for example, Values {0.8, 0.3}
                // give the range 0.3..0.8.
                return new RangeScalar(Math.Min(v[0], v[1]), Math.Max(v[0], v[1]));
            }
            set
            {
                UpdateActive = true;
                // A null value puts the thumbs at the ends of the track bar's span.
                try { tb_Range.Values = value == null ? new[] { tb_Range.Range.Min, tb_Range.Range.Max } : new[] { value.Min, value.Max }; }
                finally { UpdateActive = false; }
                UpdateNumbers();
            }
        }
        /// <summary>
        /// The range (pixels) the track bar spans.
        /// </summary>
        public IRangeScalar ValueRange
        {
            get => tb_Range.Range;
            set
            {
                tb_Range.Range = value;
                aun_Min.ValueReferenceRange = aun_Max.ValueReferenceRange = value;
                UpdateNumbers();
            }
        }
        public float ResolutionDpi
        {
            get => aun_Min.ResolutionDpi;
            set { aun_Min.ResolutionDpi = value; aun_Max.ResolutionDpi = value; }
        }
        public AxisUnitModes AxisUnitMode
        {
            get => aun_Min.AxisUnitMode;
            set { aun_Min.AxisUnitMode = value; aun_Max.AxisUnitMode = value; }
        }
        public event EventHandler AxisUnitModeChanged;

        private void UpdateNumbers()
        {
            IRangeScalar v = Value;
            aun_Min.Value = v.Min;
            aun_Max.Value = v.Max;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size t = tb_Range.GetPreferredSize(Size.Empty), n = aun_Min.GetPreferredSize(Size.Empty);
            // The width fits the track bar or two number fields plus the gap dX, whichever is
            // wider; the height stacks the track bar over one row of fields.
            return new Size(Math.Max(t.Width, 2 * n.Width + dX), t.Height + n.Height);
        }
        private void UpdateLayout()
        {
            Rectangle r = ClientRectangle;
            int hN = aun_Min.GetPreferredSize(Size.Empty).Height;
            // The track bar takes whatever height is left above the number row, clamped at 0 when
            // the control is smaller than that row.
            tb_Range.Bounds = new Rectangle(r.Left, r.Top, r.Width, Math.Max(0, r.Height - hN));
            // Each number field gets half of the width left after the gap dX.
            int w = Math.Max(0, (r.Width - dX) / 2);
            aun_Min.Bounds = new Rectangle(r.Left, tb_Range.Bottom, w, hN);
            aun_Max.Bounds = new Rectangle(r.Left + w + dX, tb_Range.Bottom, w, hN);
        }
    }
}
