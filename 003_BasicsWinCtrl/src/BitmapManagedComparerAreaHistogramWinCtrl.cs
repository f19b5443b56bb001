using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedComparerAreaHistogramWinCtrl : BaseControl
  {
  }
}
