using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Managed RGB image of 16 bit per channel (48 bpp) pixels; the alpha channel is always opaque.
  /// </summary>
  [Serializable]
  public class Bitmap48bppRGB : Bitmap64
  {
    public Bitmap48bppRGB(Size Size, PointF Resolution) : base(Size, Resolution, false) { }

    public Bitmap48bppRGB(IBitmap64 From) : this(From.Size, From.Resolution)
    {
      for (int y = 0; y < Size.Height; y++)
        for (int x = 0; x < Size.Width; x++)
          this[x, y] = From[x, y];
    }

    public override object Clone()
    { return new Bitmap48bppRGB(this); }
  }
}
