using System;

namespace BasicsWinCtrl
{
  public interface IBitmapManagedRef
  {
  }
}
