using System;

namespace BasicsWinCtrl
{
  public class BitmapFConvolution_Median
  {
  }
}
