namespace BasicsWinCtrl
{
  /// <summary>Clockwise rotation of an image.</summary>
  public enum RotateType { None = 0, Rotate90 = 90, Rotate180 = 180, Rotate270 = 270 }
}
