namespace BasicsWinCtrl
{
  /// <summary>
  /// Single channel float image; its colour pixels carry the value in R, G and B.
  /// </summary>
  public interface IBitmapFGray : IBitmapF
  {
    float Value(int x, int y);
  }
}
