using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Managed image of float RGB pixels; the alpha channel is always 1.
  /// </summary>
  [Serializable]
  public class BitmapFloatRGB : BitmapFloatARGB
  {
    public BitmapFloatRGB(Size Size, PointF Resolution) : base(Size, Resolution)
    {
      for (int i = 0; i < Pixels.Length; i++) Pixels[i].A = 1f;
    }

    /// <summary>
    /// Image of the rows of a table whose columns hold R, G and B of each pixel in turn: the
    /// width is the row length / 3.
    /// </summary>
    public BitmapFloatRGB(float[][] Rows, PointF Resolution)
      : this(new Size(Rows == null || Rows.Length == 0 || Rows[0] == null ? 0 : Rows[0].Length / 3, Rows == null ? 0 : Rows.Length), Resolution)
    {
      for (int y = 0; y < Size.Height; y++)
        for (int x = 0; x < Size.Width && 3 * x + 2 < Rows[y].Length; x++)
          this[x, y] = ColorF.FromArgb(Rows[y][3 * x], Rows[y][3 * x + 1], Rows[y][3 * x + 2]);
    }

    /// <summary>The grey image's value in R, G and B.</summary>
    public BitmapFloatRGB(IBitmapFGray From) : this(From.Size, From.Resolution)
    {
      for (int y = 0; y < Size.Height; y++)
        for (int x = 0; x < Size.Width; x++)
        {
          float v = From.Value(x, y);
          this[x, y] = ColorF.FromArgb(v, v, v);
        }
    }

    public override ColorF this[int x, int y]
    {
      get { return base[x, y]; }
      set { value.A = 1f; base[x, y] = value; }
    }

    public override object Clone()
    {
      BitmapFloatRGB C = new BitmapFloatRGB(Size, Resolution);
      Array.Copy(Pixels, C.Pixels, Pixels.Length);
      return C;
    }
  }
}
