using System;
using System.Drawing;
using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Image of float colour pixels (ColorF, channels on the [0,1] scale of Color64) with its
  /// resolution in dpi.
  /// </summary>
  public interface IBitmapF : ICloneable
  {
    Size   Size       { get; }
    PointF Resolution { get; set; }
    ColorF this[int x, int y] { get; set; }
    /// <summary>Data attached to the image by its user.</summary>
    object Tag { get; set; }

    /// <summary>The part of the image inside the rectangle, as an image of the same type.</summary>
    IBitmapF Crop(Rectangle Rectangle);
    /// <summary>The part of the image inside the rectangle, as an image of the given IBitmapF type.</summary>
    IBitmapF Crop(Rectangle Rectangle, Type BitmapFType);

    /// <summary>
    /// The 48 bpp image whose channel values are the float values scaled to [0,1] by the
    /// channel's range (no range: taken as is), clipped to the channel range.
    /// </summary>
    IBitmap64 ToBitmap48RGB(ArrayOfAnyType<ColorChannel, IRangeScalar> Range);
  }
}
