using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  public enum CalibrationPointIndices
    {
    /// <summary>
    /// Values run 0 to 4 and serve as indices, so inserting a member shifts every later one.
    /// </summary>
    Target = 0, /// <summary> Dose target value.</summary>
    Red,  /// <summary> Red color chanel.</summary>
    Green,  /// <summary> Green color chanel.</summary>
    Blue,  /// <summary> Blue color chanel.</summary>
    Weight, /// <summary> Weight applied to this point.</summary>
    }
  }
