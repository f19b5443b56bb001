using System;

namespace BasicsWinCtrl
{
  public class BitmapSurface3DWinCtrl : BaseControl
  {
  }
}
