using Basics;

namespace BasicsWinCtrl
{
  /// <summary>A value range per colour channel (e.g. the displayed range of an image's channels).</summary>
  public class ColorRange
  {
    public IRangeScalar RangeR { get; set; }
    public IRangeScalar RangeG { get; set; }
    public IRangeScalar RangeB { get; set; }

    public IRangeScalar this[ColorChannel ColorChannel]
      => ColorChannel == ColorChannel.R ? RangeR : ColorChannel == ColorChannel.G ? RangeG : ColorChannel == ColorChannel.B ? RangeB : null;

    /// <summary>
    /// The ranges of the plain channels of ColorChannels in the unit system's standard cast of
    /// colour channel values, e.g. "R 10.0 - 80.0 %, G 12.0 - 75.0 %".
    /// </summary>
    public string ToString(IUnitSystem UnitSystem, ColorsRGB ColorChannels)
    {
      IUnitCast Cast = UnitSystem != null && UnitSystem[UnitId.ColorChannel] != null ? UnitSystem[UnitId.ColorChannel].Standard : null;
      return string.Join(", ", System.Array.ConvertAll(ColorChannels.ToColorChannels(), ccx => ccx + " " + RangeScalar.ToStringConverter(this[ccx], Cast)));
    }
  }
}
