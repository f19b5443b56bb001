using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Profiles of the reference and the registered client along the path (default: the horizontal line through the image centre), per shown channel.</summary>
  public class BitmapManagedComparerProfileWinCtrl : BitmapManagedComparerBaseWinCtrl
  {
    /// <summary>The profile path in reference pixels; null takes the horizontal centre line.</summary>
    public BitmapPathSelector BitmapPathSelector { get; set; }

    protected override void DrawChart(Graphics Graphics, Rectangle Bounds)
    {
      if (Reference.IsNullOrEmpty() || ClientProjected == null) return;
      IBitmap64 R = Reference.Bitmap64, P = ClientProjected.Bitmap64;
      PointF[] Path = BitmapPathSelector != null && BitmapPathSelector.Path != null ? BitmapPathSelector.PathPointsPixel
        : Array.ConvertAll(new int[R.Size.Width], i => PointF.Empty);
      if (BitmapPathSelector == null || BitmapPathSelector.Path == null)
        for (int i = 0; i < Path.Length; i++) Path[i] = new PointF(i, R.Size.Height / 2);
      Path = Array.FindAll(Path, p => R.IsPositionInside(p));
      double[] X = new double[Path.Length];
      for (int i = 0; i < X.Length; i++) X[i] = i;
      List<double[]> Y = new List<double[]>(); List<Color> Co = new List<Color>();
      foreach (ColorChannel c in ChannelsShown)
      {
        Y.Add(Array.ConvertAll(Path, p => Quantity(Reference, R, c, (int)p.X, (int)p.Y))); Co.Add(ChannelColors[(int)c]);
        Y.Add(Array.ConvertAll(Path, p => Quantity(ClientProjected, P, c, (int)p.X, (int)p.Y))); Co.Add(ControlPaint.Light(ChannelColors[(int)c]));
      }
      DrawCurves(Graphics, Bounds, "position (pixel)", "value", X, Y.ToArray(), Co.ToArray());
    }
  }
}
