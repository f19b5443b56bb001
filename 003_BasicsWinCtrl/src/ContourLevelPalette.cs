using System;

namespace BasicsWinCtrl
{
  public class ContourLevelPalette
  {
  }
}
