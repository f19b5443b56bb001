using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedRegistrationToCenterWinCtrl : BaseControl
  {
  }
}
