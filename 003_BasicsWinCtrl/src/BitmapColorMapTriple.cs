using System;

namespace BasicsWinCtrl
{
  public abstract class BitmapColorMapTriple
  {
  }
}
