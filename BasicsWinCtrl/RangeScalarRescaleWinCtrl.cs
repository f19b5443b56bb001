/*
 * Lets the user enter two value pairs of one quantity in four unit-number fields laid out in a 2x2
 * grid. The first row holds From1 and To1, and the second row holds From2 and To2. ConversionFct
 * builds, on each call, a linear function with inputs {From1, From2} and outputs {To1, To2}. For
 * example, 0→32 and 100→212 give the line that maps 50 to 122.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using Numerics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Two value pairs (From1 → To1, From2 → To2) of one quantity that define a linear mapping;
    /// ConversionFct is the line through them.
    /// </summary>
    public class RangeScalarRescaleWinCtrl : BaseControl
    {
        public RangeScalarRescaleWinCtrl()
        {
            un_ = new UnitNumberWinCtrl[4];
            // Field index i sits in column i % 2 and row i / 2: index 0 is From1, 1 is To1, 2 is
            // From2 and 3 is To2.
            for (int i = 0; i < 4; i++) { un_[i] = new UnitNumberWinCtrl(); Controls.Add(un_[i]); }
            // This runs after the fields exist, because the setter writes their labels.
            ValueName = "value";
            SizeChanged += (s, e) => UpdateLayout();
            // Setting the size raises SizeChanged, which lays out the fields.
            Size = GetPreferredSize(Size.Empty);
        }

        private readonly UnitNumberWinCtrl[] un_;

        private string ValueName_;
        /// <summary>
        /// Name of the mapped quantity in the labels.
        /// </summary>
        public string ValueName
        {
            get => ValueName_;
            set
            {
                // A null name is stored as empty.
                ValueName_ = value ?? string.Empty;
                un_[0].LabelText = ValueName_ + " 1 from";
                un_[1].LabelText = "to";
                un_[2].LabelText = ValueName_ + " 2 from";
                un_[3].LabelText = "to";
            }
        }
        public IUnitId UnitId
        {
            get => un_[0].UnitId;
            // The getter reads only the first field, and the setter gives all four fields the same
            // unit.
            set { foreach (UnitNumberWinCtrl u in un_) u.UnitId = value; }
        }
        public double From1 { get => un_[0].Value; set => un_[0].Value = value; }
        public double To1 { get => un_[1].Value; set => un_[1].Value = value; }
        public double From2 { get => un_[2].Value; set => un_[2].Value = value; }
        public double To2 { get => un_[3].Value; set => un_[3].Value = value; }

        /// <summary>
        /// The line through (From1, To1) and (From2, To2).
        /// </summary>
        public IDifferentiableScalarFunction ConversionFct => new DifferentiableScalarFunction_Linear(new[] { From1, From2 }, new[] { To1, To2 });

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size s = un_[0].GetPreferredSize(Size.Empty);
            // Two columns and two rows of the first field's preferred size, plus one gap dX and
            // one gap dY.
            return new Size(2 * s.Width + dX, 2 * s.Height + dY);
        }
        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            // Switching this on resizes the control at once; switching it off keeps the current
            // size.
            set { SizeAutoAdapt_ = value; if (value) Size = GetPreferredSize(Size.Empty); }
        }
        private bool SizeAutoAdapt_ = false;
        private void UpdateLayout()
        {
            Rectangle r = ClientRectangle;
            int w = Math.Max(0, (r.Width - dX) / 2), h = Math.Max(0, (r.Height - dY) / 2);
            // For example, i = 3 lands in column 1 and row 1, at r.Left + w + dX and r.Top + h +
            // dY.
            for (int i = 0; i < 4; i++) un_[i].Bounds = new Rectangle(r.Left + (i % 2) * (w + dX), r.Top + (i / 2) * (h + dY), w, h);
        }
    }
}
