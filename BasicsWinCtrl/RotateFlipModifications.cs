namespace BasicsWinCtrl
{
  /// <summary>
  /// The rotations (clockwise, R) of an image, without (X_) or after (Y_) mirroring it about its
  /// vertical axis. The numeric values are those of System.Drawing.RotateFlipType; an undefined
  /// value stands for no change.
  /// </summary>
  public enum RotateFlipModifications
  {
    X_90R  = System.Drawing.RotateFlipType.Rotate90FlipNone,
    X_180R = System.Drawing.RotateFlipType.Rotate180FlipNone,
    X_270R = System.Drawing.RotateFlipType.Rotate270FlipNone,
    Y_0R   = System.Drawing.RotateFlipType.RotateNoneFlipX,
    Y_90R  = System.Drawing.RotateFlipType.Rotate90FlipX,
    Y_180R = System.Drawing.RotateFlipType.Rotate180FlipX,
    Y_270R = System.Drawing.RotateFlipType.Rotate270FlipX,
  }
}
