using System;

namespace BasicsWinCtrl
{
  /// <summary>Asks its handler for the tool tip text to show.</summary>
  public class ToolTipEventArgs : EventArgs
  {
    public string ToolTipText { get; set; }
  }
}
