using System;

namespace BasicsWinCtrl
{
  public enum BitmapManagedTool_AutoFitModes
  {
  }
}
