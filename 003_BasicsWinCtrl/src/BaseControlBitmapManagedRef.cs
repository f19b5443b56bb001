using System;

namespace BasicsWinCtrl
{
  public class BaseControlBitmapManagedRef : BaseControl
  {
  }
}
