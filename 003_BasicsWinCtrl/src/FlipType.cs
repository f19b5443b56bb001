using System;

namespace BasicsWinCtrl
{
  public enum FlipType
  {
  }
}
