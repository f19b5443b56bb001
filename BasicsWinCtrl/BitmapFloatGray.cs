/*
 * Single-channel float image stored row-major. Colour access maps the value to R, G and B on
 * reading and to the mean of R, G and B on writing, so alpha is not kept. Crop copies raw values
 * and converts to other types by way of BitmapFloatARGB.
 */
using System;
using System.Drawing;
using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Managed single channel float image; as a colour image its value stands in R, G and B.
  /// </summary>
  [Serializable]
  public class BitmapFloatGray : IBitmapFGray
  {
    private readonly float[] Values;

    public Size   Size       { get; private set; }
    public PointF Resolution { get; set; }
    [NonSerialized] private object Tag_;
    public object Tag { get { return Tag_; } set { Tag_ = value; } }

    public BitmapFloatGray(Size Size, PointF Resolution)
    {
      this.Size = new Size(Math.Abs(Size.Width), Math.Abs(Size.Height));
      this.Resolution = Resolution;
      Values = new float[this.Size.Width * this.Size.Height];
    }

    /// <summary>
    /// Image of a table; with Columns the outer arrays are the image columns (x), else its rows (y).
    /// </summary>
    public BitmapFloatGray(float[][] Table, PointF Resolution, bool Columns)
      : this(TableSize(Table, Columns), Resolution)
    {
      for (int i = 0; i < (Table == null ? 0 : Table.Length); i++)
        for (int j = 0; j < Table[i].Length; j++)
        {
          // With Columns, two arrays of lengths 3 and 1 give a 2x3 image, and Table[i][j] lands at
          // x = i, y = j.
          int x = Columns ? i : j, y = Columns ? j : i;
          if (x < Size.Width && y < Size.Height) Values[y * Size.Width + x] = Table[i][j];
        }
    }

    private static Size TableSize(float[][] Table, bool Columns)
    {
      int n = Table == null ? 0 : Table.Length, m = 0;
      for (int i = 0; i < n; i++) m = Math.Max(m, Table[i] == null ? 0 : Table[i].Length);
      return Columns ? new Size(n, m) : new Size(m, n);
    }

    public float Value(int x, int y)
    { return Values[y * Size.Width + x]; }

    public ColorF this[int x, int y]
    {
      get { float v = Values[y * Size.Width + x]; return ColorF.FromArgb(v, v, v); }
      // Stores the channel mean: (0.3, 0.6, 0.9) becomes 0.6.
      set { Values[y * Size.Width + x] = (value.R + value.G + value.B) / 3f; }
    }

    public IBitmapF Crop(Rectangle Rectangle)
    {
      // No overlap gives an empty rectangle and a 0x0 result.
      Rectangle R = System.Drawing.Rectangle.Intersect(Rectangle, new Rectangle(Point.Empty, Size));
      BitmapFloatGray Result = new BitmapFloatGray(R.Size, Resolution);
      for (int y = 0; y < R.Height; y++)
        for (int x = 0; x < R.Width; x++)
          Result.Values[y * R.Width + x] = Value(R.Left + x, R.Top + y);
      return Result;
    }

    public IBitmapF Crop(Rectangle Rectangle, Type BitmapFType)
    {
      IBitmapF G = Crop(Rectangle);
      // Other types are reached by widening to ARGB and cropping that whole image to the requested
      // type.
      return BitmapFType == typeof(BitmapFloatGray) ? G : new BitmapFloatARGB(G).Crop(new Rectangle(Point.Empty, G.Size), BitmapFType);
    }

    public IBitmap64 ToBitmap48RGB(ArrayOfAnyType<ColorChannel, IRangeScalar> Range)
    { return BitmapExtensions.ToBitmap48RGB(this, Range); }

    public object Clone()
    {
      BitmapFloatGray C = new BitmapFloatGray(Size, Resolution);
      // Values are copied directly rather than through the colour indexer, which would average
      // them.
      Array.Copy(Values, C.Values, Values.Length);
      return C;
    }
  }
}
