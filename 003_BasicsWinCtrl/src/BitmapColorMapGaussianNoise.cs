using System;

namespace BasicsWinCtrl
{
  public class BitmapColorMapGaussianNoise
  {
  }
}
