using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedComparerNoiseWinCtrl : BaseControl
  {
  }
}
