/*
 * Holds an RGB image of double pixels in a row-major array, with alpha fixed at 1. Alpha is set to
 * 1 for every pixel at construction and again on each write.
 */
using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Managed image of double RGB pixels; the alpha channel is always 1.
  /// </summary>
  [Serializable]
  public class BitmapDoubleRGB : IBitmapDbl
  {
    private readonly ColorDbl[] Pixels;

    public Size   Size       { get; private set; }
    public PointF Resolution { get; set; }

    public BitmapDoubleRGB(Size Size, PointF Resolution)
    {
      this.Size = new Size(Math.Abs(Size.Width), Math.Abs(Size.Height));
      this.Resolution = Resolution;
      Pixels = new ColorDbl[this.Size.Width * this.Size.Height];
      // Each array element's alpha is set in place, so new pixels start opaque.
      for (int i = 0; i < Pixels.Length; i++) Pixels[i].A = 1;
    }

    public ColorDbl this[int x, int y]
    {
      get { return Pixels[y * Size.Width + x]; }
      // Whatever alpha the caller passes is replaced by 1 before the pixel is stored.
      set { value.A = 1; Pixels[y * Size.Width + x] = value; }
    }

    public object Clone()
    {
      BitmapDoubleRGB C = new BitmapDoubleRGB(Size, Resolution);
      Array.Copy(Pixels, C.Pixels, Pixels.Length);
      return C;
    }
  }
}
