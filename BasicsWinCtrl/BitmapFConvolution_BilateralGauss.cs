/*
 * Bilateral smoothing of a float image: the source is first copied into a flat buffer, then each
 * included pixel becomes a weighted mean of the included pixels in its clipped kernel window. Each
 * weight is the product of a spatial Gaussian and a value Gaussian. The four parameters fix the
 * result and are the only state that GetObjectData, SetObjectData, Clone and CompareTo carry.
 */
using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Bilateral Gauss filter: neighbours are weighted by a Gaussian of their distance (SigmaSpatial,
  /// pixels) times a Gaussian of their value difference (SigmaRange, channel scale [0,1]), inside
  /// the kernel size. Joint weighs the value difference of all channels together, else each
  /// channel apart. Excluded pixels (alpha 0) do not contribute.
  /// </summary>
  [Serializable]
  public class BitmapFConvolution_BilateralGauss : IBitmapFConvolution, IRecurSerializable
  {
    public double SigmaSpatial { get; private set; }
    public double SigmaRange   { get; private set; }
    public Size   KernelSize   { get; private set; }
    public bool   Joint        { get; private set; }

    /// <summary>
    /// Defaults: spatial sigma 1 px, value sigma 0.1, a 3x3 window, each channel weighted apart.
    /// </summary>
    public BitmapFConvolution_BilateralGauss() : this(1, 0.1, new Size(3, 3), false) { }

    public BitmapFConvolution_BilateralGauss(double SigmaSpatial, double SigmaRange, Size KernelSize, bool Joint)
    {
      this.SigmaSpatial = SigmaSpatial; this.SigmaRange = SigmaRange; this.KernelSize = KernelSize; this.Joint = Joint;
    }

    public string Name        => "Bilateral Gauss " + KernelSize.Width + "x" + KernelSize.Height;
    public string ToolTipText => "Edge preserving filter: spatial σ = " + SigmaSpatial + " px, value σ = " + SigmaRange + ".";
    public Icon   Icon        => Resources.Icons.Get("FilterBilateral");

    public void Convolve(IBitmapF Source, IBitmapF Target)
    {
      Size S = Source.Size;
      // Half sizes by integer division: width 3 gives rx 1; an even width 4 gives rx 2, so the
      // window is 5 wide.
      int rx = KernelSize.Width / 2, ry = KernelSize.Height / 2;
      // The pixels are read only from this copy, so Source and Target may be the same image.
      ColorF[] Copy = new ColorF[S.Width * S.Height];
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
          Copy[y * S.Width + x] = Source[x, y];
      // Negative Gaussian factors. With SigmaSpatial 1, ks is -0.5, and a diagonal neighbour
      // (squared distance 2) gets exp(-1) ≈ 0.37. With SigmaRange 0.1, kr is -50.
      double ks = -1 / (2 * SigmaSpatial * SigmaSpatial), kr = -1 / (2 * SigmaRange * SigmaRange);
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
        {
          ColorF c0 = Copy[y * S.Width + x];
          // Excluded pixels are passed through unchanged and never filtered.
          if (c0.A == 0) { Target[x, y] = c0; continue; }
          double[] sum = new double[3], w = new double[3];
          for (int yy = Math.Max(0, y - ry); yy <= Math.Min(S.Height - 1, y + ry); yy++)
            for (int xx = Math.Max(0, x - rx); xx <= Math.Min(S.Width - 1, x + rx); xx++)
            {
              ColorF c = Copy[yy * S.Width + xx];
              if (c.A == 0) continue;
              double ws = Math.Exp(ks * ((xx - x) * (xx - x) + (yy - y) * (yy - y)));
              double dR = c.R - c0.R, dG = c.G - c0.G, dB = c.B - c0.B;
              // With Joint, one squared difference (the mean over R, G and B) weighs all three
              // channels alike. With dR 0.3 and dG, dB 0 it is 0.03, giving a value weight of
              // exp(-1.5) ≈ 0.22. Channel by channel, R instead gets exp(-4.5) ≈ 0.011.
              double[] v = { c.R, c.G, c.B }, d2 = Joint ? new[] { (dR * dR + dG * dG + dB * dB) / 3, 0, 0 } : new[] { dR * dR, dG * dG, dB * dB };
              for (int k = 0; k < 3; k++)
              {
                double wk = ws * Math.Exp(kr * (Joint ? d2[0] : d2[k]));
                sum[k] += wk * v[k]; w[k] += wk;
              }
            }
          // The centre pixel always adds weight 1 (distance 0, difference 0), so no w[k] is zero
          // here; alpha is kept from the centre.
          Target[x, y] = ColorF.FromArgb(c0.A, (float)(sum[0] / w[0]), (float)(sum[1] / w[1]), (float)(sum[2] / w[2]));
        }
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Kernel width and height go into the double array beside the sigmas and are cast back to
      // int on reading.
      info.AddValue(prefix + "_0", new[] { SigmaSpatial, SigmaRange, KernelSize.Width, KernelSize.Height });
      info.AddValue(prefix + "_1", Joint);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      double[] d = (double[])info.GetValue(prefix + "_0", typeof(double[]));
      SigmaSpatial = d[0]; SigmaRange = d[1]; KernelSize = new Size((int)d[2], (int)d[3]);
      Joint = info.GetBoolean(prefix + "_1");
    }

    public object Clone() { return new BitmapFConvolution_BilateralGauss(SigmaSpatial, SigmaRange, KernelSize, Joint); }

    public int CompareTo(object obj)
    {
      BitmapFConvolution_BilateralGauss C = obj as BitmapFConvolution_BilateralGauss;
      // Against another type or null, order falls to the ordinal comparison of type names; null
      // compares as an empty name.
      if (C == null) return string.Compare(GetType().Name, obj == null ? string.Empty : obj.GetType().Name, StringComparison.Ordinal);
      int c = SigmaSpatial.CompareTo(C.SigmaSpatial);
      if (c == 0) c = SigmaRange.CompareTo(C.SigmaRange);
      // Sizes compare as width·1000 + height, e.g. 3x5 → 3005 before 5x3 → 5003.
      if (c == 0) c = (KernelSize.Width * 1000 + KernelSize.Height).CompareTo(C.KernelSize.Width * 1000 + C.KernelSize.Height);
      if (c == 0) c = Joint.CompareTo(C.Joint);
      return c;
    }

    public override string ToString() { return Name; }
  }
}
