/*
 * Float colour whose channels normally lie in [0,1]. It converts from a Color64 by dividing by
 * Color64.ColorChannelMax and from a 32-bit Color by dividing by 255. It converts back to Color64
 * by multiplying and passing each channel through Color64.Clip. The indexer reads stored channels
 * directly and computes derived ones with ColorChannelExtensions.ToColorFFilter; only R, G, B and
 * A can be written.
 */
using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Colour with float channels; the channel range 0..ColorChannelMax of a Color64 maps to [0,1].
  /// </summary>
  [Serializable]
  public struct ColorF
  {
    public float A, R, G, B;

    /// <summary>
    /// All four channels are 0 here, alpha included.
    /// </summary>
    public static readonly ColorF Empty = new ColorF();

    public static ColorF FromArgb(float A, float R, float G, float B)
    { return new ColorF { A = A, R = R, G = G, B = B }; }

    /// <summary>Truncate clips the channels to [0,1].</summary>
    public static ColorF FromArgb(float A, float R, float G, float B, bool Truncate)
    {
      if (!Truncate) return FromArgb(A, R, G, B);
      // NaN passes through unchanged, and other values are clamped, e.g. 1.2 becomes 1 and -0.1
      // becomes 0.
      Func<float, float> T = v => float.IsNaN(v) ? v : Math.Max(0f, Math.Min(1f, v));
      return FromArgb(T(A), T(R), T(G), T(B));
    }

    public static ColorF FromArgb(float R, float G, float B)
    { return FromArgb(1f, R, G, B); }

    public static ColorF FromArgb(float A, ColorF Color)
    { return FromArgb(A, Color.R, Color.G, Color.B); }

    public static ColorF FromColor64(Color64 Color)
    {
      // A float constant keeps the division in float; a channel equal to ColorChannelMax becomes
      // 1.
      const float m = Color64.ColorChannelMax;
      return FromArgb(Color.A / m, Color.R / m, Color.G / m, Color.B / m);
    }

    public static ColorF FromColor32(Color Color)
    { return FromArgb(Color.A / 255f, Color.R / 255f, Color.G / 255f, Color.B / 255f); }

    public Color64 ToColor64()
    {
      const double m = Color64.ColorChannelMax;
      // Multiplying by the same maximum reverses FromColor64, with the rounding left to Clip.
      return new Color64 { A = Color64.Clip(A * m), R = Color64.Clip(R * m), G = Color64.Clip(G * m), B = Color64.Clip(B * m) };
    }

    /// <summary>True if any channel is not a number.</summary>
    public bool IsNaN => float.IsNaN(A) || float.IsNaN(R) || float.IsNaN(G) || float.IsNaN(B);

    public float this[ColorChannel ColorChannel]
    {
      get
      {
        switch (ColorChannel)
        {
          case ColorChannel.R: return R;
          case ColorChannel.G: return G;
          case ColorChannel.B: return B;
          case ColorChannel.A: return A;
          default:             return (float)ColorChannel.ToColorFFilter()(this);
        }
      }
      set
      {
        switch (ColorChannel)
        {
          case ColorChannel.R: R = value; break;
          case ColorChannel.G: G = value; break;
          case ColorChannel.B: B = value; break;
          case ColorChannel.A: A = value; break;
          // Derived channels cannot be written back because they are computed from several stored
          // channels.
          default: throw new ArgumentException("ColorF: channel '" + ColorChannel + "' cannot be set.");
        }
      }
    }

    /// <summary>The colour with R, G and B multiplied by the factors.</summary>
    public ColorF Scale(double FactorR, double FactorG, double FactorB)
    { return FromArgb(A, (float)(R * FactorR), (float)(G * FactorG), (float)(B * FactorB)); }

    public override string ToString()
    { return "ColorF [A=" + A + ", R=" + R + ", G=" + G + ", B=" + B + "]"; }
  }
}
