using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedComparerAutoSearchWinCtrl : BaseControl
  {
  }
}
