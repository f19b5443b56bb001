namespace BasicsWinCtrl
{
  /// <summary>Mirroring of an image: Horizontal swaps left and right, Vertical top and bottom.</summary>
  public enum FlipType { None = 0, Horizontal = 1, Vertical = 2 }
}
