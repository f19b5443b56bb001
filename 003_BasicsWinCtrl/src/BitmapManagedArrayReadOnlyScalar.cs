using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedArrayReadOnlyScalar
  {
  }
}
