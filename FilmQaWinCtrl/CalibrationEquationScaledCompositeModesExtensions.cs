/*
 * Maps each CalibrationEquationScaledCompositeModes value to what the user interface and the
 * calibration code need for it: a short label, a longer description with the formula and minimum
 * point count, an icon, and the CalibrationEquation type that implements the mode. The four
 * extension methods are independent switches over the same enum values, so adding a mode means
 * adding a case to each of them. ToIcon is the only one that calls another of these methods: for
 * values it does not list, it falls back to the type returned by ToCalibrationEquationType.
 */
using System;

using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
  public static class CalibrationEquationScaledCompositeModesExtensions
  {
    /// <summary>
    /// Returns a short lowercase label for lists and menus; each listed mode has its own fixed
    /// text.
    /// </summary>
    public static String DisplayName(this CalibrationEquationScaledCompositeModes mode)
    {
      switch(mode)
      {
        case CalibrationEquationScaledCompositeModes.None:                                   return "none";
        case CalibrationEquationScaledCompositeModes.DoseScaling:                            return "dose linear scaling";
        case CalibrationEquationScaledCompositeModes.ColorScaling:                           return "color linear scaling";
        case CalibrationEquationScaledCompositeModes.CrossMultiplicativeScaling:             return "dose and color range stretching";
        case CalibrationEquationScaledCompositeModes.CrossOffset:                            return "dose and color offset correction";
        case CalibrationEquationScaledCompositeModes.DoseReciprocalLinear:                   return "dose reciprocal linear scaling";
        case CalibrationEquationScaledCompositeModes.DoseOffset:                             return "dose offset correction";
        case CalibrationEquationScaledCompositeModes.ColorOffset:                            return "color offset correction";
        case CalibrationEquationScaledCompositeModes.DosePower:                              return "dose exponential scaling";
        case CalibrationEquationScaledCompositeModes.ColorPower:                             return "color exponential scaling";
        case CalibrationEquationScaledCompositeModes.CrossMultiplicativeScalingColorOffset:  return "color scaling and dose range stretching";
        // Any value without a case, including values cast from integers outside the declared set,
        // shows its enum member name or number as produced by ToString.
        default:                                                                             return mode.ToString();
      }
    }

    /// <summary>
    /// Returns a two-part text split by a newline: first the formula in terms of the base curve f,
    /// then the minimum number of calibration points. The point counts in the text are separate
    /// literals and are not read from CalibrationMinNumOfPoints of the implementing types, so
    /// changing one does not change the other.
    /// </summary>
    public static String Description(this CalibrationEquationScaledCompositeModes mode)
    {
      switch(mode)
      {
        case CalibrationEquationScaledCompositeModes.None:                                   return "Not assigned.";
        case CalibrationEquationScaledCompositeModes.DoseScaling:                            return "Dose linear scaling of the form F( D ) = f( A + B D ).\nMinimum number of points:  2";
        case CalibrationEquationScaledCompositeModes.ColorScaling:                           return "Color linear scaling of the form F( D ) = A + B f( D ).\nMinimum number of points:  2";
        case CalibrationEquationScaledCompositeModes.CrossMultiplicativeScaling:             return "Dose and color scaling of the form F( D ) = A f( B D ).\nMinimum number of points:  2";
        case CalibrationEquationScaledCompositeModes.CrossOffset:                            return "Dose and color offset correction of the form F( D ) = A + f( B + D ).\nMinimum number of points:  2";
        case CalibrationEquationScaledCompositeModes.DoseOffset:                             return "Dose offset correction of the form F( D ) = f( A + D ).\nMinimum number of points:  1";
        case CalibrationEquationScaledCompositeModes.ColorOffset:                            return "Dose offset correction of the form F( D ) = A + f( D ).\nMinimum number of points:  1";
        case CalibrationEquationScaledCompositeModes.DoseReciprocalLinear:                   return "Dose offset correction of the form F( D ) = f( A + B / ( D + C ) ).\nMinimum number of points:  3";
        case CalibrationEquationScaledCompositeModes.DosePower:                              return "Dose exponential scaling of the form F( D ) = A + B f( D^C ).\nMinimum number of points:  3";
        case CalibrationEquationScaledCompositeModes.ColorPower:                             return "Color exponential scaling of the form F( D ) = A + B f( D )^C.\nMinimum number of points:  3";
        case CalibrationEquationScaledCompositeModes.CrossMultiplicativeScalingColorOffset:  return "Dose and color scaling of the form F( D ) = A + B f( C D ).\nMinimum number of points:  3";
        // Unlisted values get an empty description rather than the enum name used by DisplayName.
        default:                                                                             return String.Empty;
      }
    }

    /// <summary>
    /// Picks the predefined icon for each mode; None has its own "not assigned" icon rather than
    /// the empty one.
    /// </summary>
    public static System.Drawing.Icon ToIcon(this CalibrationEquationScaledCompositeModes mode)
    {
      switch(mode)
      {
        case CalibrationEquationScaledCompositeModes.None:                                   return Resources.Icons.PreDef.CalibrationEquationNotAssigned;
        case CalibrationEquationScaledCompositeModes.DoseScaling:                            return Resources.Icons.PreDef.CalibrationEquationScaledCompositeInnerMarked;
        case CalibrationEquationScaledCompositeModes.ColorScaling:                           return Resources.Icons.PreDef.CalibrationEquationScaledComposite;
        case CalibrationEquationScaledCompositeModes.CrossMultiplicativeScaling:             return Resources.Icons.PreDef.CalibrationEquationScaledCompositeCrossMultiplication;
        case CalibrationEquationScaledCompositeModes.CrossOffset:                            return Resources.Icons.PreDef.CalibrationEquationScaledCompositeCrossOffset;
        case CalibrationEquationScaledCompositeModes.DoseOffset:                             return Resources.Icons.PreDef.CalibrationEquationScaledCompositeInnerOffset;
        case CalibrationEquationScaledCompositeModes.ColorOffset:                            return Resources.Icons.PreDef.CalibrationEquationScaledCompositeOuterOffset;
        case CalibrationEquationScaledCompositeModes.DoseReciprocalLinear:                   return Resources.Icons.PreDef.CalibrationEquationScaledCompositeInnerReciprocalLinear;
        case CalibrationEquationScaledCompositeModes.DosePower:                              return Resources.Icons.PreDef.CalibrationEquationScaledCompositeInnerPower;
        case CalibrationEquationScaledCompositeModes.ColorPower:                             return Resources.Icons.PreDef.CalibrationEquationScaledCompositeOuterPower;
        case CalibrationEquationScaledCompositeModes.CrossMultiplicativeScalingColorOffset:  return Resources.Icons.PreDef.CalibrationEquationScaledCompositeFactorInnerLinearOuter;
        // For unlisted values, the type from ToCalibrationEquationType is passed to DisplayIcon
        // together with the Empty icon; for such values that switch also reaches its default, so
        // the type passed is null.
        default:                                                                             return DrawingFormsExtensions.DisplayIcon(mode.ToCalibrationEquationType(), Resources.Icons.PreDef.Empty);
      }
    }

    /// <summary>
    /// Returns the CalibrationEquation subclass that implements the mode, or null where no class is
    /// mapped, so callers must check for null before creating an instance.
    /// </summary>
    public static Type ToCalibrationEquationType(this CalibrationEquationScaledCompositeModes mode)
    {
      switch(mode)
      {
        case CalibrationEquationScaledCompositeModes.ColorScaling:                           return typeof(CalibrationEquation_CompositeLinear);
        case CalibrationEquationScaledCompositeModes.ColorOffset:                            return typeof(CalibrationEquation_CompositeOffsetOuter);
        case CalibrationEquationScaledCompositeModes.DoseScaling:                            return typeof(CalibrationEquation_CompositeLinearInner);
        case CalibrationEquationScaledCompositeModes.CrossMultiplicativeScaling:             return typeof(CalibrationEquation_CompositeCrossMultiplication);
        case CalibrationEquationScaledCompositeModes.DoseOffset:                             return typeof(CalibrationEquation_CompositeOffsetInner);
        case CalibrationEquationScaledCompositeModes.DosePower:                              return typeof(CalibrationEquation_CompositePowerInner);
        case CalibrationEquationScaledCompositeModes.ColorPower:                             return typeof(CalibrationEquation_CompositePowerOuterScaled);
        case CalibrationEquationScaledCompositeModes.CrossMultiplicativeScalingColorOffset:  return typeof(CalibrationEquation_CompositeFactorInnerLinearOuter);
        // DoseReciprocalLinear falls through to the default and yields null, like None and any
        // unlisted value, even though DisplayName, Description and ToIcon all have entries for it.
        case CalibrationEquationScaledCompositeModes.DoseReciprocalLinear:
        default:                                                                             return null;
      }
    }
  }
}
