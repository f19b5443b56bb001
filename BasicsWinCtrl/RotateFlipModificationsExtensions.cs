using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  public static class RotateFlipModificationsExtensions
  {
    private static bool IsDefined(RotateFlipModifications M)
    { return Enum.IsDefined(typeof(RotateFlipModifications), M); }

    public static RotateFlipType ToRotateFlipType(this RotateFlipModifications M)
    { return IsDefined(M) ? (RotateFlipType)(int)M : RotateFlipType.RotateNoneFlipNone; }

    /// <summary>The modification of the rotate-flip type; no rotation and flip gives an undefined value (no change).</summary>
    public static RotateFlipModifications ToRotateFlipModification(this RotateFlipType T)
    {
      RotateFlipModifications M = (RotateFlipModifications)(int)T;
      // 9999 lies outside the enum, so IsDefined is false for it and it reads as no change
      // everywhere.
      return IsDefined(M) ? M : (RotateFlipModifications)9999;
    }

    public static string DisplayName(this RotateFlipModifications M)
    {
      if (!IsDefined(M)) return "no rotation";
      string s = M.ToString();
      // The text comes from the member name: a leading Y adds "mirrored". The characters from
      // index 2, without the R, give the angle, e.g. Y_270R gives "mirrored, rotated 270° right".
      return (s[0] == 'Y' ? "mirrored, " : string.Empty) + "rotated " + s.Substring(2).TrimEnd('R') + "° right";
    }

    public static string Description(this RotateFlipModifications M)
    { return IsDefined(M) ? "The image is " + M.DisplayName() + " (" + M.ToRotateFlipType() + ")." : "The image is kept as it is."; }

    public static Icon ToIcon(this RotateFlipModifications M)
    { return Resources.Icons.Get("RotateFlip" + (IsDefined(M) ? M.ToString() : "None")); }
  }
}
