using System;

namespace BasicsWinCtrl
{
  public enum RotateFlipModifications
  {
  }
}
