/*
 * Draws one histogram per shown channel of its comparison values, using BinCount equal bins that
 * span the common min–max of all shown channels and the bin centres as x for DrawCurves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Histogram of the comparison values of the shown channels.</summary>
  public class BitmapManagedComparerHistogramWinCtrl : BitmapManagedComparerBaseWinCtrl
  {
    public int BinCount { get; set; } = 100;

    protected override void DrawChart(Graphics Graphics, Rectangle Bounds)
    {
      ColorChannel[] C = ChannelsShown;
      double min = double.MaxValue, max = double.MinValue;
      foreach (ColorChannel c in C) foreach (double v in ComparisonValues(c)) { min = Math.Min(min, v); max = Math.Max(max, v); }
      // This also catches the case of no values at all (min stays at MaxValue) and the case of
      // all-equal values; only empty axes are drawn.
      if (!(max > min)) { DrawCurves(Graphics, Bounds, "comparison value", "pixels", null, new double[0][], ChannelColors); return; }
      double[] X = new double[BinCount];
      for (int i = 0; i < BinCount; i++) X[i] = min + (i + 0.5) * (max - min) / BinCount;
      double[][] Y = Array.ConvertAll(C, c =>
      {
        double[] h = new double[BinCount];
        // A value equal to max maps to index BinCount and is clamped into the last bin; e.g. min
        // 0, max 1, 100 bins: 0.255 goes to bin 25 and 1.0 to bin 99.
        foreach (double v in ComparisonValues(c)) h[Math.Min(BinCount - 1, (int)((v - min) / (max - min) * BinCount))]++;
        return h;
      });
      DrawCurves(Graphics, Bounds, "comparison value", "pixels", X, Y, Array.ConvertAll(C, c => ChannelColors[(int)c]));
    }
  }
}
