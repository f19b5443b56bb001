using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedSelectorWinCtrl : BaseControl
  {
  }
}
