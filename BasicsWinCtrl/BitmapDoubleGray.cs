/*
 * Holds a single-channel image of double values in one row-major array. It can start zero-filled
 * or filled with a given value, and Clone copies the values into a new image.
 */
using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Managed single channel image of double values.
  /// </summary>
  [Serializable]
  public class BitmapDoubleGray : IBitmapDblGray
  {
    private readonly double[] Values;

    public Size   Size       { get; private set; }
    public PointF Resolution { get; set; }

    public BitmapDoubleGray(Size Size, PointF Resolution)
    {
      // Negative dimensions are made positive.
      this.Size = new Size(Math.Abs(Size.Width), Math.Abs(Size.Height));
      this.Resolution = Resolution;
      Values = new double[this.Size.Width * this.Size.Height];
    }

    /// <summary>Image of the size with every value set to Value.</summary>
    public BitmapDoubleGray(Size Size, PointF Resolution, double Value) : this(Size, Resolution)
    {
      // Example: Value 0.5 on a 3×2 size sets all six entries to 0.5.
      for (int i = 0; i < Values.Length; i++) Values[i] = Value;
    }

    public double this[int x, int y]
    {
      // The value at (x, y) is at index y·Width + x; with width 4, (1, 2) maps to 9.
      get { return Values[y * Size.Width + x]; }
      set { Values[y * Size.Width + x] = value; }
    }

    public object Clone()
    {
      BitmapDoubleGray C = new BitmapDoubleGray(Size, Resolution);
      Array.Copy(Values, C.Values, Values.Length);
      return C;
    }
  }
}
