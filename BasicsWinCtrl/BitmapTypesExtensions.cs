/*
 * Turns a BitmapTypes value into a name for the user and an icon. A few kinds get fixed names, and
 * the rest have their camel case name split into lower case words.
 */
using System.Drawing;
using System.Text.RegularExpressions;

namespace BasicsWinCtrl
{
  public static class BitmapTypesExtensions
  {
    public static string DisplayName(this BitmapTypes BitmapType)
    {
      // Aliases share their kind's value, so RelativeThickness and RelativeThicknessMap also take
      // the RelThickness case.
      switch (BitmapType)
      {
        case BitmapTypes.RelThickness:           return "Relative thickness";
        case BitmapTypes.CalculatedRelThickness: return "Calculated relative thickness";
        case BitmapTypes.XrayTransmission:       return "X-ray transmission";
        case BitmapTypes.Pass00:                 return "Passing map";
        case BitmapTypes.ContentBitmap:          return "Content";
      }
      // split the camel case name into words: "CalculatedDose" => "Calculated dose"
      return Regex.Replace(BitmapType.ToString(), "(?<=[a-z0-9])([A-Z])", m => " " + m.Value.ToLower());
    }

    /// <summary>
    /// The icon is looked up by "BitmapType" followed by the enum name, e.g. "BitmapTypeDose" for
    /// Dose.
    /// </summary>
    public static Icon ToIcon(this BitmapTypes BitmapType)
    { return Resources.Icons.Get("BitmapType" + BitmapType.ToString()); }
  }
}
