using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Histogram of the filtered values (ColorFilter, e.g. a dose map) of an image's pixels inside
  /// RegionEnvelope that RegionIndicator accepts.
  /// </summary>
  public class Histogram_Bitmap64
  {
    public IBitmap64 Value { get; set; }
    public Rectangle RegionEnvelope { get; set; }
    public Func<int, int, bool> RegionIndicator { get; set; }
    public Func<Color64, double> ColorFilter { get; set; }

    /// <summary>The counts of BinCount equal bins over the values' range (returned in Range).</summary>
    public int[] Counts(int BinCount, out IRangeScalar Range)
    {
      int[] C = new int[Math.Max(1, BinCount)];
      Range = null;
      if (Value == null) return C;
      Func<Color64, double> F = ColorFilter ?? (c => (c.R + c.G + c.B) / (3.0 * Color64.ColorChannelMax));
      Rectangle R = RegionEnvelope.IsEmpty ? new Rectangle(Point.Empty, Value.Size) : Rectangle.Intersect(RegionEnvelope, new Rectangle(Point.Empty, Value.Size));
      double[] V = new double[R.Width * R.Height];
      int n = 0; double min = double.MaxValue, max = double.MinValue;
      for (int y = R.Top; y < R.Bottom; y++)
        for (int x = R.Left; x < R.Right; x++)
          if (RegionIndicator == null || RegionIndicator(x, y))
          {
            double v = F(Value[x, y]);
            if (double.IsNaN(v)) continue;
            V[n++] = v; min = Math.Min(min, v); max = Math.Max(max, v);
          }
      if (n == 0) return C;
      Range = new RangeScalar(min, max);
      for (int i = 0; i < n; i++)
        C[max > min ? Math.Min(C.Length - 1, (int)((V[i] - min) / (max - min) * C.Length)) : 0]++;
      return C;
    }
  }
}
