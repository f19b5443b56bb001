namespace BasicsWinCtrl
{
  /// <summary>Holder of a filter, e.g. the filter a film calibration was made with.</summary>
  public interface IBitmapFConvolutionRef
  {
    IBitmapFConvolution BitmapFConvolution { get; }
  }
}
