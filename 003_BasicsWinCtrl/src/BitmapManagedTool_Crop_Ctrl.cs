using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedTool_Crop_Ctrl : BaseControl
  {
  }
}
