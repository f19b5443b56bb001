/*
 * Finds the integer shift of the projected client against the reference that gives the smallest
 * mean absolute quantity difference for the first shown channel. Every shift within ±Range on both
 * axes is tried. OnDataUpdated runs the search after each data update and stores ShiftBest.
 * DrawChart then plots two profiles through that shift: the mean against x shift with y held at
 * the best value, and against y shift with x held.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Searches the shift (within ±Range pixels) of the client that minimises the mean comparison value magnitude of the first shown channel, and shows the mean against the shift along x and y through the best shift.</summary>
  public class BitmapManagedComparerAutoSearchWinCtrl : BitmapManagedComparerBaseWinCtrl
  {
    /// <summary>
    /// The search costs (2·Range+1)² full passes, e.g. 121 for 5.
    /// </summary>
    public int Range { get; set; } = 5;
    /// <summary>The best shift found (pixels).</summary>
    public Point ShiftBest { get; private set; }

    private double Mean(IBitmap64 R, IBitmap64 P, ColorChannel c, int dx, int dy)
    {
      double s = 0; int n = 0;
      // The bounds keep both (x, y) and (x+dx, y+dy) inside the image. For width 10 and dx = 2, x
      // runs from 0 to 7, so x+dx reaches 9; for dx = -2, x runs from 2 to 9.
      for (int y = Math.Max(0, -dy); y < R.Size.Height - Math.Max(0, dy); y++)
        for (int x = Math.Max(0, -dx); x < R.Size.Width - Math.Max(0, dx); x++)
        {
          double d = Quantity(ClientProjected, P, c, x + dx, y + dy) - Quantity(Reference, R, c, x, y);
          // Pixels with zero alpha give NaN and are skipped; a shift with no valid pixels yields
          // NaN.
          if (!double.IsNaN(d)) { s += Math.Abs(d); n++; }
        }
      return n > 0 ? s / n : double.NaN;
    }

    protected override void OnDataUpdated()
    {
      ColorChannel[] C = ChannelsShown;
      if (C.Length == 0 || Reference.IsNullOrEmpty() || ClientProjected == null) return;
      IBitmap64 R = Reference.Bitmap64, P = ClientProjected.Bitmap64;
      double best = double.MaxValue;
      for (int dy = -Range; dy <= Range; dy++)
        for (int dx = -Range; dx <= Range; dx++)
        {
          double m = Mean(R, P, C[0], dx, dy);
          // NaN never compares below best, so such shifts are never chosen. Ties keep the first
          // shift in scan order. If every mean is NaN, ShiftBest keeps its previous value.
          if (m < best) { best = m; ShiftBest = new Point(dx, dy); }
        }
    }

    protected override void DrawChart(Graphics Graphics, Rectangle Bounds)
    {
      ColorChannel[] C = ChannelsShown;
      if (C.Length == 0 || Reference.IsNullOrEmpty() || ClientProjected == null) return;
      IBitmap64 R = Reference.Bitmap64, P = ClientProjected.Bitmap64;
      double[] X = new double[2 * Range + 1];
      for (int i = 0; i < X.Length; i++) X[i] = i - Range;
      // The means are recomputed on every paint; the y profile is drawn in a lighter tint of the
      // channel colour.
      double[][] Y = { Array.ConvertAll(X, d => Mean(R, P, C[0], (int)d, ShiftBest.Y)), Array.ConvertAll(X, d => Mean(R, P, C[0], ShiftBest.X, (int)d)) };
      DrawCurves(Graphics, Bounds, "shift (pixel), best (" + ShiftBest.X + ", " + ShiftBest.Y + ")", "mean |difference|", X, Y, new[] { ChannelColors[(int)C[0]], ControlPaint.Light(ChannelColors[(int)C[0]]) });
    }
  }
}
