using System.ComponentModel;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
  {
  /// <summary>
  /// How picket fence leaf profiles are scaled for display and leaf opening detection. The values
  /// are stored as int in the picket fence data, so they must not change.
  /// </summary>
  public enum ProfileNormalizationModes
    {
    [Description("Profile values are left unchanged (color channel values)."), DisplayIcon("ProfileMinMax")]
    Raw = 0,
    [Description("Each profile is scaled by its own minimum and maximum to [0,1]."), DisplayIcon("ProfileMinMaxNormalized")]
    NormalizeByLeaf = 1,
    [Description("Every local minimum is moved to 0 and every local maximum to 1."), DisplayIcon("DoseProfileSlantedNormCenter")]
    Equalize = 2,
    [Description("The mean of the minima is moved to 0 and the mean of the maxima to 1, values truncated to [0,1]."), DisplayIcon("DoseProfile")]
    NormalizeGlobal = 3,
    }
  }
