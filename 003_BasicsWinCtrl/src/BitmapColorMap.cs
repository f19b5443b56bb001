using System;

namespace BasicsWinCtrl
{
  public abstract class BitmapColorMap
  {
  }
}
