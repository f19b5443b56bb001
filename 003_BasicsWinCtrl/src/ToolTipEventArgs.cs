using System;

namespace BasicsWinCtrl
{
  public class ToolTipEventArgs : EventArgs
  {
  }
}
