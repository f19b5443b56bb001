using System;

namespace BasicsWinCtrl
{
  public class ImageToolTipEventArgs : EventArgs
  {
  }
}
