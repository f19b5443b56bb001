using System;

namespace BasicsWinCtrl
{
  public interface IBitmapManagedRegistrationWinCtrlObjects
  {
  }
}
