using System;

namespace BasicsWinCtrl
{
  public enum BitmapColorTripleSourceMode
  {
  }
}
