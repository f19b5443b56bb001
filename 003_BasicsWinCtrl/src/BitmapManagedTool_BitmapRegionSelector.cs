using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedTool_BitmapRegionSelector : BaseControl
  {
  }
}
