using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedTool_BitmapExporter : BaseControl
  {
  }
}
