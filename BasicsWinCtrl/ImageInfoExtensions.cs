/*
 * Helpers for the light path enum, giving its display name and icon, and validity checks on
 * ImageInfo and SourceInfo that accept null.
 */
using Basics;

namespace BasicsWinCtrl
{
  public static class ImageInfoExtensions
  {
    /// <summary>
    /// Any value other than Transmission, an undefined one included, is shown as Reflection.
    /// </summary>
    public static string DisplayName(this ImageInfo.LightPathModes LightPathMode)
    { return LightPathMode == ImageInfo.LightPathModes.Transmission ? "Transmission" : "Reflection"; }

    /// <summary>Icon of a scanner light path (resource "LightPath" + mode name).</summary>
    public static System.Drawing.Icon ToIcon(this ImageInfo.LightPathModes LightPathMode)
    { return Resources.Icons.Get("LightPath" + LightPathMode.ToString()); }

    public static bool IsNotNullAndValid(this ImageInfo ImageInfo)  { return ImageInfo != null && ImageInfo.IsValid; }
    /// <summary>
    /// As negations of the methods above, these count null as not valid. IsNullOrEmpty also treats
    /// null as empty.
    /// </summary>
    public static bool IsNullOrNotValid(this ImageInfo ImageInfo)   { return !ImageInfo.IsNotNullAndValid(); }
    public static bool IsNotNullAndValid(this SourceInfo SourceInfo) { return SourceInfo != null && SourceInfo.IsValid; }
    public static bool IsNullOrNotValid(this SourceInfo SourceInfo)  { return !SourceInfo.IsNotNullAndValid(); }
    public static bool IsNullOrEmpty(this SourceInfo SourceInfo)     { return SourceInfo == null || SourceInfo.IsEmpty; }
  }
}
