/*
 * Five profile normalization choices, where None takes the default value 0.
 */
namespace FilmQaWinCtrl
  {
  public enum FlatnessSymmetryProfileNormalizationModes
    {
    None,
    NoneRangeValue,
    NormalizeGlobalMinMax,
    NormalizeGlobalMinAndCenter,
    EqualizeBaseLine,
    }
  }
