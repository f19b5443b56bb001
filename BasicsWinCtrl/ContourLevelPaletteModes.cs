namespace BasicsWinCtrl
{
  /// <summary>Whether contour levels are chosen from the data (Auto) or given (Custom).</summary>
  public enum ContourLevelPaletteModes { Auto = 0, Custom = 1 }
}
