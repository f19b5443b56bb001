/*
 * Selects a composite calibration equation mode: None is -1, and the scaling, offset, reciprocal
 * and power modes are 0 through 9.
 */
namespace FilmQaWinCtrl
  {
  public enum CalibrationEquationScaledCompositeModes
    {
    None = -1,
    DoseScaling = 0,
    ColorScaling = 1,
    CrossMultiplicativeScaling = 2,
    CrossOffset = 3,
    DoseOffset = 4,
    ColorOffset = 5,
    DoseReciprocalLinear = 6,
    DosePower = 7,
    ColorPower = 8,
    CrossMultiplicativeScalingColorOffset = 9,
    }
  }
