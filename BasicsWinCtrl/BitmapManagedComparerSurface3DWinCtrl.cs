/*
 * Draws the first shown channel's comparison values as an oblique wire grid: pixel x goes right,
 * pixel y goes up and is sheared right, and the value, normalised to the non-NaN min–max, raises
 * the point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>The comparison map of the first shown channel as a surface, drawn as an oblique wire grid.</summary>
  public class BitmapManagedComparerSurface3DWinCtrl : BitmapManagedComparerBaseWinCtrl
  {
    public int GridStep { get; set; } = 8;

    protected override void DrawChart(Graphics Graphics, Rectangle Bounds)
    {
      ColorChannel[] C = ChannelsShown;
      if (Comparison == null || C.Length == 0) return;
      double[] V = Comparison.Values[C[0]];
      Size S = Comparison.Size;
      double min = double.MaxValue, max = double.MinValue;
      foreach (double v in V) if (!double.IsNaN(v)) { min = Math.Min(min, v); max = Math.Max(max, v); }
      // Nothing is drawn when all values are NaN or equal, since normalising would divide by zero.
      if (!(max > min)) return;
      float sx = Bounds.Width * 0.6f / S.Width, sy = Bounds.Height * 0.4f / S.Height, sz = Bounds.Height * 0.4f;
      Func<int, int, PointF> M = (x, y) =>
      {
        // Values are stored row by row, S.Width per row.
        double v = V[y * S.Width + x];
        // NaN points lie at height 0, on the base plane.
        float z = double.IsNaN(v) ? 0 : (float)((v - min) / (max - min) * sz);
        return new PointF(Bounds.Left + x * sx + y * sy * 0.7f, Bounds.Bottom - y * sy - z);
      };
      // Lines join grid nodes every GridStep pixels; where a neighbouring node would fall outside
      // the image, no line is drawn in that direction.
      using (Pen P = new Pen(ChannelColors[(int)C[0]]))
        for (int y = 0; y < S.Height; y += GridStep)
          for (int x = 0; x < S.Width; x += GridStep)
          {
            if (x + GridStep < S.Width) Graphics.DrawLine(P, M(x, y), M(x + GridStep, y));
            if (y + GridStep < S.Height) Graphics.DrawLine(P, M(x, y), M(x, y + GridStep));
          }
    }
  }
}
