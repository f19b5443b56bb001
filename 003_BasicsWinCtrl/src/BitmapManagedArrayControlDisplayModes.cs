using System;

namespace BasicsWinCtrl
{
  public enum BitmapManagedArrayControlDisplayModes
  {
  }
}
