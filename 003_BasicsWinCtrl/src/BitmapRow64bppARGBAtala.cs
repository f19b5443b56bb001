using System;

namespace BasicsWinCtrl
{
  public class BitmapRow64bppARGBAtala
  {
  }
}
