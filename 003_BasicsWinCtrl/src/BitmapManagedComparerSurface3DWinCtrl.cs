using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedComparerSurface3DWinCtrl : BaseControl
  {
  }
}
