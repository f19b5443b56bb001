using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedTool_BitmapInformation : BaseControl
  {
  }
}
