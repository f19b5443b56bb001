using System;

namespace BasicsWinCtrl
{
  public class BaseControlBitmapManagedArrayRef : BaseControl
  {
  }
}
