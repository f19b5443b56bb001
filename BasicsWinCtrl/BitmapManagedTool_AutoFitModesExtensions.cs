/*
 * Maps auto-fit modes to menu texts, icon resources and the display scale factor that each mode
 * gives for an image and a client size.
 */
using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  public static class BitmapManagedTool_AutoFitModesExtensions
  {
    public static string DisplayName(this BitmapManagedTool_AutoFitModes Mode)
    {
      switch (Mode)
      {
        case BitmapManagedTool_AutoFitModes.NoScaling: return "No scaling (1:1)";
        case BitmapManagedTool_AutoFitModes.Fit:       return "Fit to display";
        case BitmapManagedTool_AutoFitModes.FitWidth:  return "Fit to width";
        case BitmapManagedTool_AutoFitModes.FitHeight: return "Fit to height";
        // None, and any value not listed, reads as user scaling.
        default:                                       return "User scaling";
      }
    }

    /// <summary>
    /// The resource name is "AutoFit" followed by the enum name, for example AutoFitFitWidth.
    /// </summary>
    public static Icon ToIcon(this BitmapManagedTool_AutoFitModes Mode)
    { return Resources.Icons.Get("AutoFit" + Mode.ToString()); }

    /// <summary>The display scale of an image of the size in a display of the client size; None keeps Current.</summary>
    public static float StretchFactor(this BitmapManagedTool_AutoFitModes Mode, Size Image, Size Client, float Current)
    {
      // A zero or negative size would give a division by zero or a meaningless ratio, so the
      // current factor is kept.
      if (Image.Width <= 0 || Image.Height <= 0 || Client.Width <= 0 || Client.Height <= 0) return Current;
      float sx = (float)Client.Width / Image.Width, sy = (float)Client.Height / Image.Height;
      switch (Mode)
      {
        case BitmapManagedTool_AutoFitModes.NoScaling: return 1f;
        // Fit takes the smaller ratio so that both sides fit: a 400 x 200 image in a 200 x 200
        // client gives sx 0.5 and sy 1, so the scale is 0.5.
        case BitmapManagedTool_AutoFitModes.Fit:       return Math.Min(sx, sy);
        case BitmapManagedTool_AutoFitModes.FitWidth:  return sx;
        case BitmapManagedTool_AutoFitModes.FitHeight: return sy;
        default:                                       return Current;
      }
    }
  }
}
