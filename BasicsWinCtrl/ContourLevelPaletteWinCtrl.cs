using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>Palette colours of contour levels.</summary>
  public static class ContourLevelPaletteWinCtrl
  {
    /// <summary>The default colours of successive contour levels.</summary>
    public static Color[] ColorsPreDefDefault => new[] { Color.Blue, Color.Cyan, Color.Green, Color.YellowGreen, Color.Yellow, Color.Orange, Color.Red, Color.Magenta, Color.Purple, Color.Brown };
  }
}
