using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// 64 bit colour: alpha, red, green and blue with 16 bits each (0..ColorChannelMax).
  /// </summary>
  [Serializable]
  public struct Color64
  {
    public const ushort ColorChannelMax = ushort.MaxValue;

    public ushort A, R, G, B;

    public static readonly Color64 Empty = new Color64();

    public static Color64 FromArgb(int A, int R, int G, int B)
    { return new Color64 { A = Clip(A), R = Clip(R), G = Clip(G), B = Clip(B) }; }

    public static Color64 FromArgb(int R, int G, int B)
    { return FromArgb(ColorChannelMax, R, G, B); }

    public static ushort Clip(double Value)
    { return double.IsNaN(Value) ? (ushort)0 : (ushort)Math.Max(0, Math.Min(ColorChannelMax, Math.Round(Value))); }

    /// <summary>The channel value; derived channels give their [0,1] value scaled to 0..ColorChannelMax.</summary>
    public ushort this[ColorChannel ColorChannel]
    {
      get
      {
        switch (ColorChannel)
        {
          case ColorChannel.R: return R;
          case ColorChannel.G: return G;
          case ColorChannel.B: return B;
          case ColorChannel.A: return A;
          default:             return Clip(ColorChannel.ToColorFFilter()(ColorF.FromColor64(this)) * ColorChannelMax);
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
          default: throw new ArgumentException("Color64: channel '" + ColorChannel + "' cannot be set.");
        }
      }
    }

    /// <summary>The colour with R, G and B multiplied by the factors, clipped to the channel range.</summary>
    public Color64 Scale(double FactorR, double FactorG, double FactorB)
    { return new Color64 { A = A, R = Clip(R * FactorR), G = Clip(G * FactorG), B = Clip(B * FactorB) }; }

    /// <summary>The colour with R, G and B multiplied by Factor, clipped to the channel range (alpha kept).</summary>
    public Color64 Scale(double Factor)
    { return Scale(Factor, Factor, Factor); }

    /// <summary>The values of the plain channels of the set (ColorsRGBExtensions.ToColorChannels), in that order.</summary>
    public ushort[] ToArray(ColorsRGB Colors)
    {
      Color64 c = this;
      return Array.ConvertAll(Colors.ToColorChannels(), ccx => c[ccx]);
    }

    public static Color64 FromColor(Color Color)
    { return FromArgb(Color.A * 257, Color.R * 257, Color.G * 257, Color.B * 257); }

    public override string ToString()
    { return "Color64 [A=" + A + ", R=" + R + ", G=" + G + ", B=" + B + "]"; }
  }
}
