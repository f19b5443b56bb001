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
  }
}
