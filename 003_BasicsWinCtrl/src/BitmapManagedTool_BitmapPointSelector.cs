using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedTool_BitmapPointSelector : BaseControl
  {
  }
}
