using System;

namespace BasicsWinCtrl
{
  public class Histogram_Bitmap64
  {
  }
}
