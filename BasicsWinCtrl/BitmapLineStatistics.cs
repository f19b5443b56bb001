using System;
using System.Collections.Generic;
using System.Drawing;

using Basics;
using Numerics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Statistics of the translated pixel values along the segment from Point − Direction to
  /// Point + Direction (image pixels), sampled one pixel apart; Interpolate samples bilinearly,
  /// else the nearest pixel. Samples outside the image are left out.
  /// </summary>
  public class BitmapLineStatistics
  {
    public ArrayOfAnyType<BitmapColorTranslation, ArrayStatistics> ColorStatistics { get; private set; }

    public BitmapLineStatistics(IBitmap64 Bitmap, PointF Point, PointF Direction, bool Interpolate, BitmapColorTranslation[] Translations)
    {
      double len = Math.Sqrt(Direction.X * Direction.X + Direction.Y * Direction.Y);
      int n = Math.Max(1, (int)Math.Ceiling(len));
      List<double>[] V = new List<double>[Translations.Length];
      for (int k = 0; k < V.Length; k++) V[k] = new List<double>();
      for (int i = -n; i <= n; i++)
      {
        double x = Point.X + Direction.X * i / n, y = Point.Y + Direction.Y * i / n;
        if (x < 0 || y < 0 || x > Bitmap.Size.Width - 1 || y > Bitmap.Size.Height - 1) continue;
        for (int k = 0; k < Translations.Length; k++)
        {
          if (!Interpolate) { V[k].Add(Translations[k].Translate(Bitmap[(int)Math.Round(x), (int)Math.Round(y)])); continue; }
          int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, Bitmap.Size.Width - 1), y1 = Math.Min(y0 + 1, Bitmap.Size.Height - 1);
          double fx = x - x0, fy = y - y0;
          Func<int, int, double> T = (xx, yy) => Translations[k].Translate(Bitmap[xx, yy]);
          V[k].Add((T(x0, y0) * (1 - fx) + T(x1, y0) * fx) * (1 - fy) + (T(x0, y1) * (1 - fx) + T(x1, y1) * fx) * fy);
        }
      }
      ColorStatistics = new ArrayOfAnyType<BitmapColorTranslation, ArrayStatistics>(Translations, Array.ConvertAll(V, vx => new ArrayStatistics(vx.ToArray())));
    }
  }
}
