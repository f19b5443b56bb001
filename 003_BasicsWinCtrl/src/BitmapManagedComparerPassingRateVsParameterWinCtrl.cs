using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedComparerPassingRateVsParameterWinCtrl : BaseControl
  {
  }
}
