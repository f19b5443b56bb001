/*
 * Maps each profile normalization mode to a legend label, long or abbreviated, with a fallback for
 * undefined values.
 */
namespace FilmQaWinCtrl
{
  public static class ProfileNormalizationModesExtensions
  {
    /// <summary>
    /// Legend text of the profile values shown in this mode.
    /// </summary>
    public static string DisplayProfileName(this ProfileNormalizationModes Mode)
    {
      switch (Mode)
      {
        case ProfileNormalizationModes.Raw: return "color profile";
        case ProfileNormalizationModes.NormalizeByLeaf: return "leaf normalized profile";
        case ProfileNormalizationModes.Equalize: return "equalized profile";
        case ProfileNormalizationModes.NormalizeGlobal: return "normalized profile";
        // A value outside the four defined modes, such as 7 cast from stored data, returns its
        // enum text, here "7".
        default: return Mode.ToString();
      }
    }

    /// <summary>
    /// Abbreviated counterpart of DisplayProfileName; the two switches keep the same cases and
    /// fallback, so they must change together.
    /// </summary>
    public static string DisplayProfileShortName(this ProfileNormalizationModes Mode)
    {
      switch (Mode)
      {
        case ProfileNormalizationModes.Raw: return "col";
        case ProfileNormalizationModes.NormalizeByLeaf: return "lnorm";
        case ProfileNormalizationModes.Equalize: return "equ";
        case ProfileNormalizationModes.NormalizeGlobal: return "norm";
        default: return Mode.ToString();
      }
    }
  }
}
