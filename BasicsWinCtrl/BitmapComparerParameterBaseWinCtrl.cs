using System;

namespace BasicsWinCtrl
{
  /// <summary>Base of the panels that edit a comparison mapping's parameters; ParameterChanged tells of an edit.</summary>
  public class BitmapComparerParameterBaseWinCtrl : BaseControl
  {
    public event EventHandler ParameterChanged;

    protected void OnParameterChanged()
    { ParameterChanged?.Invoke(this, EventArgs.Empty); }
  }
}
