using System;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Asks for a range with a RangeScalarAxisUnitSliderWinCtrl; OnAssign is raised on Apply and
    /// on OK, so the owner can take the range while the dialog stays open.
    /// </summary>
    public class RangeScalarAxisUnitSliderDialog : InputDialog
    {
        public RangeScalarAxisUnitSliderDialog()
            : base(new RangeScalarAxisUnitSliderWinCtrl())
        {
            RangeScalarAxisUnitSliderWinCtrl_ = InputWinCtrl.ClientControl as RangeScalarAxisUnitSliderWinCtrl;
            InputWinCtrl.ButtonApply_Click += (s, e) => OnAssign?.Invoke(this, e);
            InputWinCtrl.ButtonOK_Click += (s, e) => OnAssign?.Invoke(this, e);
        }

        private readonly RangeScalarAxisUnitSliderWinCtrl RangeScalarAxisUnitSliderWinCtrl_;
        public RangeScalarAxisUnitSliderWinCtrl RangeScalarAxisUnitSliderWinCtrl => RangeScalarAxisUnitSliderWinCtrl_;

        public event EventHandler OnAssign;
    }
}
