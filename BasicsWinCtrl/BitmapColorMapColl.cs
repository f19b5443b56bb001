using System;

namespace BasicsWinCtrl
{
  /// <summary>The colour maps made available to the user (e.g. stored calibrations' maps).</summary>
  public static class BitmapColorMapColl
  {
    private static BitmapColorMap[] BitmapColorMapAvailable_ = new BitmapColorMap[0];

    public static BitmapColorMap[] BitmapColorMapAvailable
    {
      get { return BitmapColorMapAvailable_; }
      set
      {
        BitmapColorMapAvailable_ = value ?? new BitmapColorMap[0];
        BitmapColorMapAvailableChanged?.Invoke(typeof(BitmapColorMapColl), EventArgs.Empty);
      }
    }

    public static event EventHandler BitmapColorMapAvailableChanged;
  }
}
