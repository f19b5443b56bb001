/*
 * Holds an ARGB image of double pixels in one row-major array, with x running fastest. Clone
 * copies the pixel array into a new image of the same size and resolution.
 */
using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Managed image of double ARGB pixels.
  /// </summary>
  [Serializable]
  public class BitmapDoubleARGB : IBitmapDbl
  {
    private readonly ColorDbl[] Pixels;

    public Size   Size       { get; private set; }
    public PointF Resolution { get; set; }

    public BitmapDoubleARGB(Size Size, PointF Resolution)
    {
      // Negative dimensions are made positive.
      this.Size = new Size(Math.Abs(Size.Width), Math.Abs(Size.Height));
      this.Resolution = Resolution;
      Pixels = new ColorDbl[this.Size.Width * this.Size.Height];
    }

    public ColorDbl this[int x, int y]
    {
      // The pixel at (x, y) is stored at index y·Width + x.
      get { return Pixels[y * Size.Width + x]; }
      set { Pixels[y * Size.Width + x] = value; }
    }

    public object Clone()
    {
      BitmapDoubleARGB C = new BitmapDoubleARGB(Size, Resolution);
      Array.Copy(Pixels, C.Pixels, Pixels.Length);
      return C;
    }
  }
}
