using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedOverlay
  {
  }
}
