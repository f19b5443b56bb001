using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedRegistrationAndResultTabWinCtrl : BaseControl
  {
  }
}
