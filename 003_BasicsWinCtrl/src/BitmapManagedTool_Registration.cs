using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedTool_Registration : BaseControl
  {
  }
}
