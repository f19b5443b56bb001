using System;

namespace BasicsWinCtrl
{
  public class ColorChannelColors
  {
  }
}
