using System;
using System.ComponentModel;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Colour map of a linear colour transform; the identity keeps the colours (e.g. for statistics
  /// of the plain channel values).
  /// </summary>
  [Serializable]
  [DisplayName("Color matrix map")]
  public class BitmapColorMapFromColorMatrix : BitmapColorMap
  {
    public BitmapColorMatrix ColorMatrix { get; set; }

    public BitmapColorMapFromColorMatrix() : this(BitmapColorMatrix.Identity) { }

    public BitmapColorMapFromColorMatrix(BitmapColorMatrix ColorMatrix)
    { this.ColorMatrix = ColorMatrix ?? BitmapColorMatrix.Identity; }

    public BitmapColorMapFromColorMatrix(BitmapColorMapFromColorMatrix From) : base(From)
    { ColorMatrix = (BitmapColorMatrix)From.ColorMatrix.Clone(); }

    public override ColorF ColorFMap(ColorF Color)
    {
      ColorF c = ColorMatrix.Apply(Color);
      return ColorF.FromArgb(c.A, Scale01(Range[ColorChannel.R], c.R), Scale01(Range[ColorChannel.G], c.G), Scale01(Range[ColorChannel.B], c.B));
    }

    public override object Clone()
    { return new BitmapColorMapFromColorMatrix(this); }
  }
}
