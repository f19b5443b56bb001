/*
 * Fits an arctangent curve X(D) = A + B arctan(C D) between dose and each color channel and stores
 * the forward (dose to color) and inverse (color to dose) functions in the inherited
 * CalibrationFunction. Correlate checks the point count, fits the three channels independently so
 * a failure in one still leaves the others, then sets the working range of every fitted function
 * from the statistics of the calibration points.
 */
using System;
using System.ComponentModel;

using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
  [DisplayName("Color trigonometrical vs dose - X( D ) = A + B arctan(C D)"), Description("Trigonometric relation between color channel value X and absorbed dose D\nX( D ) = A + B arctan(C D)\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy.")]
  public class CalibrationEquation_Atan : CalibrationEquation
  {
    /// <summary>
    /// Static icon for this equation, separate from the per-mode icons chosen in the modes
    /// extension class.
    /// </summary>
    public static System.Drawing.Icon Icon => Resources.Icons.PreDef.CalibrationEquationAtan;

#region --- (public) {1} CALIBRATION EQUATION IMPLEMENTATION -------------------------------------------------------------------------------------------------------------
    /// <summary>
    /// Three points, one for each of the parameters A, B and C.
    /// </summary>
    public    override  Int32     CalibrationMinNumOfPoints => 3;


    /// <summary>
    /// Replaces CalibrationFunction on every call, even when too few points are given, so a call
    /// with no points clears any previous fit.
    /// </summary>
    public    override  void      Correlate(ArrayOfAnyType<CalibrationPointIndices, Double[]> CalibrationPoints)
    {
    CalibrationFunction     CalibrationFunctionTmp     = new CalibrationFunction();
    IDifferentiableScalarFunction        FromRedF    = null;
    IDifferentiableScalarFunction        ToRedF      = null;
    IDifferentiableScalarFunction        FromGreenF  = null;
    IDifferentiableScalarFunction        ToGreenF    = null;
    IDifferentiableScalarFunction        FromBlueF   = null;
    IDifferentiableScalarFunction        ToBlueF     = null;

      // A null argument is treated like an empty point set, which skips fitting and yields an
      // empty calibration function without a report.
      if(CalibrationPoints == null) CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, Double[]>();

      // Only the Target array, the doses, is counted; the color arrays are assumed to have
      // matching lengths. With 2 target points, 2 < 3 sends control to the else branch.
      if(!(CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() < CalibrationMinNumOfPoints))
      {
        // Calibration points are available respectively successfully loaded
        ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics>      CPS             = CalibrationPoints.Statistics();

        // Correlate RED-set calibration points
        try
        {
          ToRedF      = new DifferentiableScalarFunction_Atan(CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red  ]);
          // The inverse is taken from the fitted forward function, so both directions share the
          // same parameters.
          FromRedF    = (ToRedF   as IInvertibleScalarFunction).Inverse;
        }
        catch(Exception e)
        {
          // The error is reported and the channel stays null, so Assign later receives null for
          // both red functions.
          ExceptionRequest("CalibrationEquation_Atan.Correlate: Exception correlating Red calibration points.", e);
        }

        // Correlate GREEN-set calibration points
        try
        {
          ToGreenF    = new DifferentiableScalarFunction_Atan(CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green]);
          FromGreenF  = (ToGreenF as IInvertibleScalarFunction).Inverse;
        }
        catch(Exception e)
        {
          ExceptionRequest("CalibrationEquation_Atan.Correlate: Exception correlating Green calibration points.", e);
        }

        // Correlate BLUE-set calibration points
        try
        {
          ToBlueF     = new DifferentiableScalarFunction_Atan(CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue ]);
          FromBlueF   = (ToBlueF  as IInvertibleScalarFunction).Inverse;
        }
        catch(Exception e)
        {
          ExceptionRequest("CalibrationEquation_Atan.Correlate: Exception correlating Blue calibration points.", e);
        }

        // The inverse maps color to dose, so its range comes from the measured color values,
        // widened by a relative 0.05 and clipped to non-negative values. The cast assumes the
        // inverse of an arctangent function is a DifferentiableScalarFunction_Tan.
        if(FromRedF  != null) (FromRedF   as DifferentiableScalarFunction_Tan).Range = CPS[CalibrationPointIndices.Red  ].Range.WidenRelative(0.05).Restrict(RangeScalar.Zero2PosInf);
        if(FromGreenF!= null) (FromGreenF as DifferentiableScalarFunction_Tan).Range = CPS[CalibrationPointIndices.Green].Range.WidenRelative(0.05).Restrict(RangeScalar.Zero2PosInf);
        if(FromBlueF != null) (FromBlueF  as DifferentiableScalarFunction_Tan).Range = CPS[CalibrationPointIndices.Blue ].Range.WidenRelative(0.05).Restrict(RangeScalar.Zero2PosInf);

        // One dose range is shared by the three forward functions because all channels are
        // measured at the same target doses.
        IRangeScalar  TargetI = CPS[CalibrationPointIndices.Target].Range.WidenRelative(0.05).Restrict(RangeScalar.Zero2PosInf);

        if(ToRedF    != null) (ToRedF     as DifferentiableScalarFunction_Atan).Range = TargetI;
        if(ToGreenF  != null) (ToGreenF   as DifferentiableScalarFunction_Atan).Range = TargetI;
        if(ToBlueF   != null) (ToBlueF    as DifferentiableScalarFunction_Atan).Range = TargetI;

        CalibrationFunctionTmp.Assign(FromRedF, ToRedF, FromGreenF, ToGreenF, FromBlueF, ToBlueF);
      }
      else
        // Insufficient number of calibration points
        if(CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0)
          ExceptionRequest("Insufficient number of calibration points, number of points = " + CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + ".");

      CalibrationFunction     = CalibrationFunctionTmp;
    }
#endregion
  }
}
