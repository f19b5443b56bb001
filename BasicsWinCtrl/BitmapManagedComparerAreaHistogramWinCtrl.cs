using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Cumulative area histogram: the fraction of the compared area whose comparison value magnitude is at most a value, per shown channel.</summary>
  public class BitmapManagedComparerAreaHistogramWinCtrl : BitmapManagedComparerBaseWinCtrl
  {
    protected override void DrawChart(Graphics Graphics, Rectangle Bounds)
    {
      ColorChannel[] C = ChannelsShown;
      double max = 0;
      foreach (ColorChannel c in C) foreach (double v in ComparisonValues(c)) max = Math.Max(max, Math.Abs(v));
      if (max <= 0) max = 1;
      double[] X = new double[101];
      for (int i = 0; i < X.Length; i++) X[i] = max * i / 100;
      double[][] Y = Array.ConvertAll(C, c => { double[] v = ComparisonValues(c); return Array.ConvertAll(X, x => PassRate(v, x) * 100); });
      DrawCurves(Graphics, Bounds, "|comparison value|", "area %", X, Y, Array.ConvertAll(C, c => ChannelColors[(int)c]));
    }
  }
}
