using System;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Colour with double channels, on the [0,1] scale of ColorF.
  /// </summary>
  [Serializable]
  public struct ColorDbl
  {
    public double A, R, G, B;

    public static ColorDbl FromArgb(double A, double R, double G, double B)
    { return new ColorDbl { A = A, R = R, G = G, B = B }; }

    public static ColorDbl FromArgb(double R, double G, double B)
    { return FromArgb(1.0, R, G, B); }

    /// <summary>
    /// Truncate clips the channels to [0,1]; NaNToZero replaces channels that are not a number by 0.
    /// </summary>
    public static ColorDbl FromArgb(bool Truncate, bool NaNToZero, double R, double G, double B)
    { return FromArgb(1.0, R, G, B, Truncate, NaNToZero); }

    public static ColorDbl FromArgb(double A, double R, double G, double B, bool Truncate, bool NaNToZero)
    {
      Func<double, double> f = v =>
      {
        if (NaNToZero && double.IsNaN(v)) v = 0;
        if (Truncate && !double.IsNaN(v)) v = Math.Max(0, Math.Min(1, v));
        return v;
      };
      return FromArgb(f(A), f(R), f(G), f(B));
    }

    /// <summary>Truncate clips the channels to [0,1].</summary>
    public static ColorDbl FromArgb(double A, double R, double G, double B, bool Truncate)
    { return FromArgb(A, R, G, B, Truncate, false); }

    /// <summary>Mean of R, G and B.</summary>
    public double GetAverage() { return (R + G + B) / 3; }

    public static ColorDbl FromColorF(ColorF C)
    { return FromArgb(C.A, C.R, C.G, C.B); }

    public ColorF ToColorF()
    { return ColorF.FromArgb((float)A, (float)R, (float)G, (float)B); }

    public override string ToString()
    { return "ColorDbl [A=" + A + ", R=" + R + ", G=" + G + ", B=" + B + "]"; }
  }
}
