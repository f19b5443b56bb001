using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedTool_IsoCenter : BaseControl
  {
  }
}
