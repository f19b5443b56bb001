using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedComparerIsoMapWinCtrl : BaseControl
  {
  }
}
