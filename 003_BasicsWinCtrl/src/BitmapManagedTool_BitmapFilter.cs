using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedTool_BitmapFilter : BaseControl
  {
  }
}
