using System;

namespace BasicsWinCtrl
{
  public class BitmapRow48bppRGBAtala
  {
  }
}
