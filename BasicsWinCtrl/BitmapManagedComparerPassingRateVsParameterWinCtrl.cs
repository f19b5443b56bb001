using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Passing rate (% of the compared pixels within the tolerance) against the tolerance, per shown channel.</summary>
  public class BitmapManagedComparerPassingRateVsParameterWinCtrl : BitmapManagedComparerBaseWinCtrl
  {
    /// <summary>Largest tolerance shown, in the unit of the comparison values.</summary>
    public double ToleranceMax { get; set; } = 0.1;

    protected override void DrawChart(Graphics Graphics, Rectangle Bounds)
    {
      ColorChannel[] C = ChannelsShown;
      double[] X = new double[51];
      for (int i = 0; i < X.Length; i++) X[i] = ToleranceMax * i / 50;
      double[][] Y = Array.ConvertAll(C, c => { double[] v = ComparisonValues(c); return Array.ConvertAll(X, x => PassRate(v, x) * 100); });
      DrawCurves(Graphics, Bounds, "tolerance", "passing rate %", X, Y, Array.ConvertAll(C, c => ChannelColors[(int)c]));
    }
  }
}
