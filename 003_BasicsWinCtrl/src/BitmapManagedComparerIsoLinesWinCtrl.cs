using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedComparerIsoLinesWinCtrl : BaseControl
  {
  }
}
