/*
 * Plots, for the first shown channel, the mean absolute difference between the shifted client and
 * the reference for whole-pixel shifts from −Range to Range, one curve along x and one along y.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Sensitivity of the comparison to the registration: the mean comparison value magnitude when the client is moved by -Range..Range pixels along x (solid) and y (light).</summary>
  public class BitmapManagedComparerSensitivityWinCtrl : BitmapManagedComparerBaseWinCtrl
  {
    public int Range { get; set; } = 5;

    protected override void DrawChart(Graphics Graphics, Rectangle Bounds)
    {
      ColorChannel[] C = ChannelsShown;
      if (C.Length == 0 || Reference.IsNullOrEmpty() || ClientProjected == null) return;
      IBitmap64 R = Reference.Bitmap64, P = ClientProjected.Bitmap64;
      // Range 5 gives 11 shifts, −5..5.
      double[] X = new double[2 * Range + 1];
      for (int i = 0; i < X.Length; i++) X[i] = i - Range;
      Func<int, int, double> Mean = (dx, dy) =>
      {
        double s = 0; int n = 0;
        // These bounds keep x+dx and y+dy inside the image: for width 100 and dx = 3, x runs
        // 0..96; for dx = −3, x runs 3..99.
        for (int y = Math.Max(0, -dy); y < R.Size.Height - Math.Max(0, dy); y++)
          for (int x = Math.Max(0, -dx); x < R.Size.Width - Math.Max(0, dx); x++)
          {
            double d = Quantity(ClientProjected, P, C[0], x + dx, y + dy) - Quantity(Reference, R, C[0], x, y);
            if (!double.IsNaN(d)) { s += Math.Abs(d); n++; }
          }
        // NaN differences are skipped; a shift with no valid pixel gives a NaN point.
        return n > 0 ? s / n : double.NaN;
      };
      double[][] Y = { Array.ConvertAll(X, d => Mean((int)d, 0)), Array.ConvertAll(X, d => Mean(0, (int)d)) };
      DrawCurves(Graphics, Bounds, "shift (pixel)", "mean |difference|", X, Y, new[] { ChannelColors[(int)C[0]], ControlPaint.Light(ChannelColors[(int)C[0]]) });
    }
  }
}
