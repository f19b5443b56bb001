using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedComparerHistogramWinCtrl : BaseControl
  {
  }
}
