using System;
using System.ComponentModel;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Adds simulated scanner noise to the colours (to test how a method copes with noise): Gaussian
  /// noise of standard deviation SigmaPercent % of the channel range, plus photon (shot) noise of
  /// a signal of PhotonCount counts at full scale, the sum multiplied by Gain. In Single mode all
  /// channels get the same noise sample, in TripleChannel mode each its own. The default adds none.
  /// </summary>
  [Serializable]
  [DisplayName("Gaussian noise")]
  public class BitmapColorMapGaussianNoise : BitmapColorMap
  {
    public BitmapColorTripleSourceMode SourceMode { get; private set; }
    public double SigmaPercent { get; private set; }
    public double PhotonCount  { get; private set; }
    public double Gain         { get; private set; }

    [NonSerialized] private Random Random_;
    private Random Random => Random_ ?? (Random_ = new Random());

    public BitmapColorMapGaussianNoise() : this(BitmapColorTripleSourceMode.Single, 0, 0, 0) { }

    public BitmapColorMapGaussianNoise(BitmapColorTripleSourceMode SourceMode, double SigmaPercent, double PhotonCount, double Gain)
    {
      this.SourceMode = SourceMode;
      this.SigmaPercent = SigmaPercent;
      this.PhotonCount = PhotonCount;
      this.Gain = Gain;
      Name = Gain == 0 ? "No noise"
           : (SourceMode == BitmapColorTripleSourceMode.Single ? "Single" : "Triple") + " channel noise, σ = " + SigmaPercent + " %"
             + (PhotonCount > 0 ? ", " + PhotonCount + " counts" : string.Empty) + (Gain != 1 ? ", gain " + Gain : string.Empty);
    }

    public BitmapColorMapGaussianNoise(BitmapColorMapGaussianNoise From) : base(From)
    {
      SourceMode = From.SourceMode; SigmaPercent = From.SigmaPercent; PhotonCount = From.PhotonCount; Gain = From.Gain;
    }

    private double Gauss()
    {
      double u1 = 1.0 - Random.NextDouble(), u2 = Random.NextDouble();
      return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    private double Noise(double Value, double g)
    {
      double s = SigmaPercent / 100.0;
      if (PhotonCount > 0) s = Math.Sqrt(s * s + Math.Max(0, Value) / PhotonCount);
      return Value + Gain * s * g;
    }

    public override ColorF ColorFMap(ColorF Color)
    {
      if (Gain == 0) return Color;
      double g = Gauss();
      Func<double, double> N = v => Noise(v, SourceMode == BitmapColorTripleSourceMode.Single ? g : Gauss());
      return ColorF.FromArgb(Color.A, Scale01(Range[ColorChannel.R], N(Color.R)), Scale01(Range[ColorChannel.G], N(Color.G)), Scale01(Range[ColorChannel.B], N(Color.B)));
    }

    public override object Clone()
    { return new BitmapColorMapGaussianNoise(this); }
  }
}
