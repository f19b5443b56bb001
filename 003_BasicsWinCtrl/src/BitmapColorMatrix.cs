using System;

namespace BasicsWinCtrl
{
  public class BitmapColorMatrix
  {
  }
}
