using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedArithmeticWinCtrl : BaseControl
  {
  }
}
