using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Image of double colour pixels (ColorDbl).
  /// </summary>
  public interface IBitmapDbl : ICloneable
  {
    Size   Size       { get; }
    ColorDbl this[int x, int y] { get; set; }
  }
}
