using System;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A control that shows image axis values in a selectable AxisUnitModes.
    /// </summary>
    public interface IAxisUnitMode
    {
        AxisUnitModes AxisUnitMode { get; set; }
        event EventHandler AxisUnitModeChanged;
    }
}
