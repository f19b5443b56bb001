using System;

namespace BasicsWinCtrl
{
  public class BitmapColorMapFromColorMatrix
  {
  }
}
