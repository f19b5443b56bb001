namespace BasicsWinCtrl
{
  /// <summary>
  /// How an image is scaled to its display: None keeps the user's scale, NoScaling shows it 1:1,
  /// Fit scales it into the display, FitWidth / FitHeight match one side.
  /// </summary>
  public enum BitmapManagedTool_AutoFitModes { None = 0, NoScaling, Fit, FitWidth, FitHeight }
}
