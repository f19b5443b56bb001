/*
 * Wraps a unit number control so that an image axis coordinate is stored in pixels but shown and
 * typed in the chosen axis mode. Every setter of value, range, resolution, reference range or mode
 * calls UpdateValue, which converts the pixel values into the mode's unit and hands them to the
 * inner control. A value the user enters goes the other way, back into pixels, before ValueEntered
 * fires. Serialization keeps the mode and the inner control's own state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A unit number for an image axis value: Value is in pixels and is shown in the
    /// AxisUnitMode (pixels, length or position) at ResolutionDpi, relative to
    /// ValueReferenceRange where the mode needs it.
    /// </summary>
    public class AxisUnitNumberWinCtrl : BaseControl, IAxisUnitMode, IRecurSerializable
    {
        /// <summary>
        /// The inner control fills this one, and this control takes its size.
        /// </summary>
        public AxisUnitNumberWinCtrl()
        {
            un_Value = new UnitNumberWinCtrl() { Dock = DockStyle.Fill };
            un_Value.ValueEntered += (s, e) =>
            {
                // Converted back with the same resolution and reference range used for display. It
                // is written to the field, not the property, so the entry is not pushed back into
                // the inner control.
                Value_ = AxisUnitMode_.FromAxisUnitValue(un_Value.Value, ResolutionDpi_, ValueReferenceRange_);
                ValueEntered?.Invoke(this, EventArgs.Empty);
            };
            Controls.Add(un_Value);
            Size = un_Value.Size;
        }

        private readonly UnitNumberWinCtrl un_Value;

        public BaseControlLabelled BaseControlLabelled => un_Value.BaseControlLabelled;
        public string LabelText { get => un_Value.LabelText; set => un_Value.LabelText = value; }
        public UnitLabelLocation UnitLabelLocation { get => un_Value.UnitLabelLocation; set => un_Value.UnitLabelLocation = value; }
        public bool ReadOnly { get => un_Value.ReadOnly; set => un_Value.ReadOnly = value; }
        public bool SpinArrowsCanChange { get => un_Value.SpinArrowsCanChange; set => un_Value.SpinArrowsCanChange = value; }
        public override string ToolTip_Caption { get => un_Value.ToolTip_Caption; set => un_Value.ToolTip_Caption = value; }

        public override bool SizeAutoAdapt
        {
            get => un_Value.SizeAutoAdapt;
            // The size is copied once, when auto-sizing is switched on.
            set { un_Value.SizeAutoAdapt = value; if (value) Size = un_Value.Size; }
        }
        public bool HeightAutoAdapt
        {
            get => un_Value.HeightAutoAdapt;
            set { un_Value.HeightAutoAdapt = value; if (value) Height = un_Value.Height; }
        }
        public override Size GetPreferredSize(Size proposedSize) => un_Value.GetPreferredSize(proposedSize);

        private double Value_ = 0.0;
        /// <summary>
        /// The value in pixels.
        /// </summary>
        public double Value
        {
            get => Value_;
            set { Value_ = value; UpdateValue(); }
        }
        public event EventHandler ValueEntered;

        private IRangeScalar ValueRange_ = null;
        /// <summary>
        /// Range (pixels) the value is kept in; null for none.
        /// </summary>
        public IRangeScalar ValueRange
        {
            get => ValueRange_;
            set { ValueRange_ = value; UpdateValue(); }
        }

        private float ResolutionDpi_ = 72f;
        public float ResolutionDpi
        {
            get => ResolutionDpi_;
            set { ResolutionDpi_ = value; UpdateValue(); }
        }
        private IRangeScalar ValueReferenceRange_ = null;
        /// <summary>
        /// The pixel range a Position mode value is measured from (its centre).
        /// </summary>
        public IRangeScalar ValueReferenceRange
        {
            get => ValueReferenceRange_;
            set { ValueReferenceRange_ = value; UpdateValue(); }
        }

        private AxisUnitModes AxisUnitMode_ = AxisUnitModes.Pixel;
        public AxisUnitModes AxisUnitMode
        {
            get => AxisUnitMode_;
            set
            {
                // Setting the same mode again neither converts nor raises AxisUnitModeChanged.
                if (AxisUnitMode_ == value) return;
                AxisUnitMode_ = value;
                // Converts before raising the event, so its handlers see the value in the new
                // unit.
                UpdateValue();
                AxisUnitModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler AxisUnitModeChanged;

        private void UpdateValue()
        {
            IUnitId id = AxisUnitMode_.ToUnitId();
            // The inner unit is replaced only when the mode's unit differs from it.
            if (un_Value.UnitId == null || !un_Value.UnitId.SameAs(id)) un_Value.UnitId = id;
            // Range and value are converted with the same resolution and reference range, so both
            // end up in one unit.
            un_Value.ValueRange = AxisUnitMode_.ToAxisUnitValue(ValueRange_, ResolutionDpi_, ValueReferenceRange_);
            un_Value.Value = AxisUnitMode_.ToAxisUnitValue(Value_, ResolutionDpi_, ValueReferenceRange_);
        }

        private const int ClassVersion = 0;
        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys are prefix_0 for a class version, prefix_1 for the mode as an int, and prefix_2
            // for the inner control's state; SetObjectData reads this same layout.
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, (int)AxisUnitMode_);
            un_Value.GetObjectData(prefix + 2, info, context);
        }
        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.GetInt32(prefix + 0);
            // Set through the property, so a changed mode is converted and announced before the
            // inner control's state is restored.
            AxisUnitMode = (AxisUnitModes)info.GetInt32(prefix + 1);
            un_Value.SetObjectData(prefix + 2, info, context);
        }
    }
}
