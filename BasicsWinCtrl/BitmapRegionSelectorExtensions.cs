/*
 * Classifies region shapes, filters region arrays, and turns region types and shapes into display
 * names and into icons looked up by name in the icon resources.
 */
using System.Drawing;
using System.Text.RegularExpressions;

namespace BasicsWinCtrl
{
  public static class BitmapRegionSelectorExtensions
  {
    public static bool IsRectangular(this BitmapRegionSelector.Shapes Shape)
    { return Shape == BitmapRegionSelector.Shapes.Rectangle || Shape == BitmapRegionSelector.Shapes.Square; }

    /// <summary>
    /// Square and Circle are the equal-sided shapes. Square counts as both rectangular and square.
    /// </summary>
    public static bool IsSquare(this BitmapRegionSelector.Shapes Shape)
    { return Shape == BitmapRegionSelector.Shapes.Square || Shape == BitmapRegionSelector.Shapes.Circle; }

    /// <summary>The regions without those of the type.</summary>
    public static BitmapRegionSelector[] Filter(this BitmapRegionSelector[] Frames, BitmapRegionSelector.RegionTypes Excluded)
    { return Frames == null ? null : System.Array.FindAll(Frames, f => f != null && f.RegionType != Excluded); }

    public static bool IsNullOrEmpty(this BitmapRegionSelector Selector)
    { return Selector == null || Selector.IsEmpty; }


    public static string DisplayName(this BitmapRegionSelector.RegionTypes RegionType)
    {
      // Underscores become spaces, then each capital that follows a lowercase letter becomes a
      // space plus its lowercase form. For example, Dose_Calibration gives "Dose Calibration" and
      // RectangleDoseMetric gives "Rectangle dose metric".
      string s = Regex.Replace(RegionType.ToString().Replace("_", " "), "(?<=[a-z])([A-Z])", m => " " + m.Value.ToLower());
      return s.Replace("  ", " ");
    }

    /// <summary>
    /// The resource name is "Region" plus the enum name, for example RegionAnalysis for Analysis.
    /// </summary>
    public static Icon ToIcon(this BitmapRegionSelector.RegionTypes RegionType)
    { return Resources.Icons.Get("Region" + RegionType.ToString()); }

    /// <summary>Icon of a frame shape (resource "FrameShape" + shape name, e.g. FrameShapeRectangle).</summary>
    public static Icon ToIcon(this BitmapRegionSelector.Shapes Shape)
    { return Resources.Icons.Get("FrameShape" + Shape.ToString()); }

    public static Bitmap ToIconBitmap(this BitmapRegionSelector.RegionTypes RegionType, IconSize IconSize)
    { return RegionType.ToIcon().ToBitmap(IconSize); }
  }
}
