using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedArrayRef
  {
  }
}
