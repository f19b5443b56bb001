using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedComparerProfileWinCtrl : BaseControl
  {
  }
}
