using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedRegistrationWinCtrl : BaseControl
  {
  }
}
