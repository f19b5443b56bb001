using System;

namespace BasicsWinCtrl
{
  public class BitmapFilter
  {
  }
}
