using System;

namespace BasicsWinCtrl
{
  public class ColorRange
  {
  }
}
