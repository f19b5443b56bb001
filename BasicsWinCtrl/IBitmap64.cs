using System;
using System.Drawing;
using Basics;
using Numerics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Image of 16 bit per channel pixels (Color64) with its resolution in dpi.
  /// </summary>
  public interface IBitmap64 : ICloneable
  {
    Size   Size          { get; }
    PointF Resolution    { get; set; }
    /// <summary>8 for ARGB with alpha, 6 for RGB.</summary>
    int    BytesPerPixel { get; }
    Color64 this[int x, int y] { get; set; }
    /// <summary>The pixel at Position (X column, Y row).</summary>
    Color64 this[Point Position] { get; set; }

    bool IsPositionInside(PointF Position);

    /// <summary>Replaces every pixel by the result of the map.</summary>
    void Translate(Func<Color64, Color64> Map);

    /// <summary>Statistics of the R, G, B (and A) values in [0,1] of the frame's pixels.</summary>
    ArrayOfAnyType<ColorChannel, ArrayStatistics> Statistics(Rectangle Frame);
    /// <summary>As Statistics(Frame), of the pixels whose (x, y) the indicator accepts.</summary>
    ArrayOfAnyType<ColorChannel, ArrayStatistics> Statistics(Rectangle Frame, Func<int, int, bool> Indicator);
    /// <summary>Statistics of the mapped values of the frame's pixels.</summary>
    ArrayStatistics Statistics(Func<Color64, double> Map, Rectangle Frame);
    ArrayStatistics Statistics(Func<Color64, double> Map, Rectangle Frame, Func<int, int, bool> Indicator);
    /// <summary>Statistics per colour channel of the frame's pixels mapped by the colour map.</summary>
    ArrayOfAnyType<ColorChannel, ArrayStatistics> Statistics(BitmapColorMap Map, Rectangle Frame);
  }
}
