/*
 * Extension methods that turn an Atalasoft pixel format and resolution into their System.Drawing
 * counterparts.
 */
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>Conversions between the Atalasoft imaging types and System.Drawing's.</summary>
  public static class AtalaExtensions
  {
    public static System.Drawing.Imaging.PixelFormat ToPixelFormat(this Atalasoft.Imaging.PixelFormat PixelFormat)
    {
      // Each listed Atalasoft format maps to the System.Drawing format of the same bit depth. The
      // 8-bit grayscale format maps to the 8-bit indexed format, since System.Drawing has no 8-bit
      // grayscale format.
      switch (PixelFormat)
      {
        case Atalasoft.Imaging.PixelFormat.Pixel1bppIndexed:    return System.Drawing.Imaging.PixelFormat.Format1bppIndexed;
        case Atalasoft.Imaging.PixelFormat.Pixel8bppGrayscale:  return System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
        case Atalasoft.Imaging.PixelFormat.Pixel16bppGrayscale: return System.Drawing.Imaging.PixelFormat.Format16bppGrayScale;
        case Atalasoft.Imaging.PixelFormat.Pixel24bppBgr:       return System.Drawing.Imaging.PixelFormat.Format24bppRgb;
        case Atalasoft.Imaging.PixelFormat.Pixel32bppBgr:       return System.Drawing.Imaging.PixelFormat.Format32bppRgb;
        case Atalasoft.Imaging.PixelFormat.Pixel32bppBgra:      return System.Drawing.Imaging.PixelFormat.Format32bppArgb;
        case Atalasoft.Imaging.PixelFormat.Pixel64bppBgra:      return System.Drawing.Imaging.PixelFormat.Format64bppArgb;
        // Every format not listed above becomes 48-bit RGB.
        default:                                                return System.Drawing.Imaging.PixelFormat.Format48bppRgb;
      }
    }

    /// <summary>The resolution in dots per inch.</summary>
    public static PointF ToPointDpi(this Atalasoft.Imaging.Dpi Dpi)
    {
      // Converted to dots per inch first, so a resolution held per centimetre comes out in inches,
      // for example 100 per cm as 254.
      Atalasoft.Imaging.Dpi d = Dpi.ToDotsPerInch();
      return new PointF((float)d.X, (float)d.Y);
    }
  }
}
