using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Single channel image of double values with its resolution in dpi.
  /// </summary>
  public interface IBitmapDblGray : ICloneable
  {
    Size   Size       { get; }
    PointF Resolution { get; set; }
    double this[int x, int y] { get; set; }
  }
}
