using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Image of double colour pixels (ColorDbl) with its resolution in dpi.
  /// </summary>
  public interface IBitmapDbl : ICloneable
  {
    Size   Size       { get; }
    PointF Resolution { get; set; }
    ColorDbl this[int x, int y] { get; set; }
  }
}
