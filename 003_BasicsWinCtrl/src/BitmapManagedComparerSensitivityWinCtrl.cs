using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedComparerSensitivityWinCtrl : BaseControl
  {
  }
}
