using System;

namespace BasicsWinCtrl
{
  public enum ContourLevelPaletteModes
  {
  }
}
