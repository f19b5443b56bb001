using System;

namespace BasicsWinCtrl
{
  public interface IBitmapFConvolutionRef
  {
  }
}
