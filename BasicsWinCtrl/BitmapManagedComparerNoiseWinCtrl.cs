using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Robustness of the comparison against noise: the passing rate within Tolerance when Gaussian noise of σ = 0..SigmaMax (relative to the reference maximum) is added to the client, per shown channel.</summary>
  public class BitmapManagedComparerNoiseWinCtrl : BitmapManagedComparerBaseWinCtrl
  {
    public double Tolerance { get; set; } = 0.03;
    public double SigmaMax { get; set; } = 0.05;

    /// <summary>The button bar of the chart of the passing rate against the noise.</summary>
    public ControlArrayWinCtrl ButtonBarChartFctVsParameterWinCtrl => ButtonBarWinCtrl;

    protected override void DrawChart(Graphics Graphics, Rectangle Bounds)
    {
      ColorChannel[] C = ChannelsShown;
      double[] X = new double[11];
      for (int i = 0; i < X.Length; i++) X[i] = SigmaMax * i / 10;
      Random Rnd = new Random(1);
      Func<double> Gauss = () => Math.Sqrt(-2 * Math.Log(1 - Rnd.NextDouble())) * Math.Cos(2 * Math.PI * Rnd.NextDouble());
      double[][] Y = Array.ConvertAll(C, c =>
      {
        double[] v = ComparisonValues(c);
        return Array.ConvertAll(X, s => PassRate(Array.ConvertAll(v, vx => vx + s * Gauss()), Tolerance) * 100);
      });
      DrawCurves(Graphics, Bounds, "noise σ", "passing rate %", X, Y, Array.ConvertAll(C, c => ChannelColors[(int)c]));
    }
  }
}
