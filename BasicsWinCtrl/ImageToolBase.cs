using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Base of the image editor's tools: the texts the tools show for points, resolutions and
  /// display scales.
  /// </summary>
  public class ImageToolBase : BaseControl
  {
    /// <summary>"x, y unit" of a point given in SI (metres, or pixels with a pixel unit), in the unit's format.</summary>
    public static string ToStringConverter_Point(PointF Point, IUnitCast UnitCast)
    {
      if (UnitCast == null) return Point.X.ToString("G5") + ", " + Point.Y.ToString("G5");
      return UnitCast.FromSI(Point.X).ToString(UnitCast.Format) + ", " + UnitCast.FromSI(Point.Y).ToString(UnitCast.Format) + " " + UnitCast.ShortName;
    }

    /// <summary>"x dpi" or "x x y dpi".</summary>
    public static string ToStringConverter_Resolution(PointF Resolution)
    {
      return Resolution.X == Resolution.Y ? Resolution.X.ToString("G4") + " dpi" : Resolution.X.ToString("G4") + " x " + Resolution.Y.ToString("G4") + " dpi";
    }

    /// <summary>The display scale in percent.</summary>
    public static string ToStringConverter_StretchFactor(float StretchFactor)
    { return (StretchFactor * 100).ToString("G4") + " %"; }

    public static string ToStringConverter_StretchFactor(PointF StretchFactor)
    {
      return StretchFactor.X == StretchFactor.Y ? ToStringConverter_StretchFactor(StretchFactor.X)
        : (StretchFactor.X * 100).ToString("G4") + " % x " + (StretchFactor.Y * 100).ToString("G4") + " %";
    }
  }
}
