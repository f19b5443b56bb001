using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedCommandArgs
  {
  }
}
