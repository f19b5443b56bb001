using System;

namespace BasicsWinCtrl
{
  public class BitmapDisplay : BaseControl
  {
  }
}
