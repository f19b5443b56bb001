using System;

namespace BasicsWinCtrl
{
  public interface IBitmapFConvolution
  {
  }
}
