using System;

namespace BasicsWinCtrl
{
  public interface IBitmapManagedArrayRef
  {
  }
}
