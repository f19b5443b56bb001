/*
 * Fits a stretched calibration curve X(D) = A x(B D) for the red, green and blue channels, where x
 * is a base curve fitted earlier and held in CalibrationFunction_Middle. The public constructor
 * prepares that base curve from another calibration function, unwrapping an inner linear stage if
 * present. Correlate then wraps each channel's base curve in a two-factor composite fitted to the
 * calibration points and stores the forward and inverse functions in CalibrationFunction. The base
 * curve and an instance Guid are written and read by GetObjectData and SetObjectData under
 * numbered keys.
 */
using System;
using System.ComponentModel;
using System.Text;

using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
#region --- (protected internal) {0} CLASS CONSTRUCTION ------------------------------------------------------------------------------------------------------------------------------

  [DisplayName("Double factor calibration -  X( D ) = A x( B D )"), Description("Rescaled relation (stretch) between color channel value X and absorbed dose D\nX( D ) = A x( B D )\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy.")]
  [CalibrationFunctionExclude]
  public class CalibrationEquation_CompositeCrossMultiplication : CalibrationEquation,
                                                                  IInstantiationArgument, IName
  {
    public static System.Drawing.Icon Icon => Resources.Icons.PreDef.CalibrationEquationScaledCompositeCrossMultiplication;

    /// <summary>
    /// The base curve x of the formula; only the forward functions are used for fitting, while both
    /// directions supply ranges in Correlate.
    /// </summary>
    public CalibrationFunction    CalibrationFunction_Middle {get; private set;}
    /// <summary>
    /// Leaves CalibrationFunction_Middle null and the Guid at its default; SetObjectData is the
    /// member shown that fills both.
    /// </summary>
    protected CalibrationEquation_CompositeCrossMultiplication()
    {
    }

    /// <summary>
    /// Each new instance gets a fresh Guid. The parameter is reassigned to the result of
    /// CloneSmart, and the unwrapping and Assign below act on that result rather than directly on
    /// the argument.
    /// </summary>
    public CalibrationEquation_CompositeCrossMultiplication(CalibrationFunction CalibrationFunction_Outer)
    {
                   InstantiationArgumentGuid =  Guid.NewGuid();
      CalibrationFunction_Outer = CalibrationFunction_Outer.CloneSmart();

      IDifferentiableScalarFunction       FromRedI  = CalibrationFunction_Outer.FromRed;
      IDifferentiableScalarFunction       ToRedI    = CalibrationFunction_Outer.ToRed;
      IDifferentiableScalarFunction       FromGreenI= CalibrationFunction_Outer.FromGreen;
      IDifferentiableScalarFunction       ToGreenI  = CalibrationFunction_Outer.ToGreen;
      IDifferentiableScalarFunction       FromBlueI = CalibrationFunction_Outer.FromBlue;
      IDifferentiableScalarFunction       ToBlueI   = CalibrationFunction_Outer.ToBlue;
      
      // For a curve that already has an inner linear stage, the outer function becomes the new
      // forward base curve. The inverse is taken from that outer function as well, so the forward
      // and inverse curves describe the same stage.
      if(ToRedI is DifferentiableScalarFunction_CompositeLinearInner)
      {
        ToRedI    = (                           CalibrationFunction_Outer.ToRed as DifferentiableScalarFunction_CompositeLinearInner).FctOuter;
        FromRedI  = ((IInvertibleScalarFunction)ToRedI                                                                                    ).Inverse;
      }

      if(ToGreenI is DifferentiableScalarFunction_CompositeLinearInner)
      {
        ToGreenI    = (                             CalibrationFunction_Outer.ToGreen as DifferentiableScalarFunction_CompositeLinearInner).FctOuter;
        FromGreenI  = ((IInvertibleScalarFunction)  ToGreenI                                                                                    ).Inverse;
      }

      if(ToBlueI is DifferentiableScalarFunction_CompositeLinearInner)
      {
        ToBlueI   = (                             CalibrationFunction_Outer.ToBlue as DifferentiableScalarFunction_CompositeLinearInner).FctOuter;
        FromBlueI = ((IInvertibleScalarFunction)  ToBlueI                                                                                   ).Inverse;
      }

      // Channels whose forward function was not a CompositeLinearInner keep both their original
      // functions unchanged.
      CalibrationFunction_Outer.Assign(FromRedI, ToRedI, FromGreenI, ToGreenI, FromBlueI, ToBlueI);
      
      CalibrationFunction_Middle  = CalibrationFunction_Outer;
    }

    /// <summary>
    /// Chaining to the public constructor unwraps the source's base curve again, which leaves it
    /// unchanged when no inner linear stage remains. The Guid created there is then overwritten, so
    /// the copy carries the same Guid as its source.
    /// </summary>
    public CalibrationEquation_CompositeCrossMultiplication(CalibrationEquation_CompositeCrossMultiplication From)
      : this(From.CalibrationFunction_Middle)
    {
      CalibrationFunction         = From.CalibrationFunction.CloneSmart();
      InstantiationArgumentGuid   = From.InstantiationArgumentGuid;
      Name                        = From.Name;
    }

    /// <summary>
    /// Keys are the prefix plus an underscore and an index: with prefix "Eq", the base class writes
    /// under "Eq_0", the base curve goes to "Eq_1" and the Guid text to "Eq_2". SetObjectData must
    /// read the same keys in the same layout.
    /// </summary>
    public override void GetObjectData(String prefix, ISerializationInfo info, IStreamingContext context)
    {

      prefix += "_";
      base.GetObjectData(prefix + ( 0).ToString(), info, context);
      info.AddValue(prefix + ( 1).ToString(), CalibrationFunction_Middle);
      info.AddValue(prefix + ( 2).ToString(), InstantiationArgumentGuid.ToString());
    }


    public override void SetObjectData(String prefix, ISerializationInfo info, IStreamingContext context)
    {

      prefix                      += "_";
      base.SetObjectData(prefix + ( 0).ToString(), info, context);
      // If the stored value is not a CalibrationFunction, the as-cast leaves the base curve null
      // instead of throwing.
      CalibrationFunction_Middle  = info.GetValue(prefix + ( 1).ToString(), typeof(CalibrationFunction)) as CalibrationFunction;
      // The Guid constructor throws if the stored text is not in a valid Guid format.
      InstantiationArgumentGuid   = new Guid(info.GetString (prefix + ( 2).ToString()));
    }
#endregion


#region --- (public) {1} CALIBRATION EQUATION IMPLEMENTATION -------------------------------------------------------------------------------------------------------------
    /// <summary>
    /// Two points, one each for the factors A and B.
    /// </summary>
    public    override  Int32     CalibrationMinNumOfPoints => 2;


    /// <summary>
    /// Follows the same pattern as the arctangent equation: check the point count, fit each channel
    /// inside its own try block, set ranges, then always replace CalibrationFunction.
    /// </summary>
    public    override  void      Correlate(ArrayOfAnyType<CalibrationPointIndices, Double[]> CalibrationPoints)
    {
    CalibrationFunction     CalibrationFunctionTmp     = new CalibrationFunction();
    IDifferentiableScalarFunction        FromRedF  = null;
    IDifferentiableScalarFunction        ToRedF    = null;
    IDifferentiableScalarFunction        FromGreenF  = null;
    IDifferentiableScalarFunction        ToGreenF    = null;
    IDifferentiableScalarFunction        FromBlueF  = null;
    IDifferentiableScalarFunction        ToBlueF    = null;

      if(CalibrationPoints == null) CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, Double[]>();

      if(!(CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() < CalibrationMinNumOfPoints))
      {
        // Calibration points are available respectively successfully loaded
        ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics>      CPS             = CalibrationPoints.Statistics();

        // Correlate RED-set calibration points
        try
        {            
          // Each channel's forward base curve is passed as IInvertibleScalarFunction; a base
          // function that does not implement it is passed as null, and whatever the constructor
          // then throws is caught below.
          ToRedF      = new DifferentiableScalarFunction_CompositeFactorInnerOuter((CalibrationFunction_Middle.ToRed as IInvertibleScalarFunction), CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red  ]);
          FromRedF    = (ToRedF   as IInvertibleScalarFunction).Inverse;
        }
        catch(Exception e)
        {
          ExceptionRequest("CalibrationEquation_CompositeCrossMultiplication.Correlate: Exception correlating Red calibration points.", e);
        }

        // Correlate GREEN-set calibration points
        try
        {            
          ToGreenF    = new DifferentiableScalarFunction_CompositeFactorInnerOuter((CalibrationFunction_Middle.ToGreen as IInvertibleScalarFunction), CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green]);
          FromGreenF  = (ToGreenF as IInvertibleScalarFunction).Inverse;
        }
        catch(Exception e)
        {
          ExceptionRequest("CalibrationEquation_CompositeCrossMultiplication.Correlate: Exception correlating Green calibration points.", e);
        }

        // Correlate BLUE-set calibration points
        try
        {            
          ToBlueF     = new DifferentiableScalarFunction_CompositeFactorInnerOuter((CalibrationFunction_Middle.ToBlue as IInvertibleScalarFunction), CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue ]);
          FromBlueF   = (ToBlueF  as IInvertibleScalarFunction).Inverse;
        }
        catch(Exception e)
        {
          ExceptionRequest("CalibrationEquation_CompositeCrossMultiplication.Correlate: Exception correlating Blue calibration points.", e);
        }

        // Color ranges are widened by a relative 0.25 and clipped to 0 to 1, then combined through
        // Envelope with the range of the base curve's matching inverse, so the result depends on
        // both the measured points and the base curve.
        if(FromRedF  != null) (FromRedF   as DifferentiableScalarFunction_Composite).Range = (IRangeScalar)CPS[CalibrationPointIndices.Red  ].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One ).Envelope(CalibrationFunction_Middle.FromRed  .Range);
        if(FromGreenF!= null) (FromGreenF as DifferentiableScalarFunction_Composite).Range = (IRangeScalar)CPS[CalibrationPointIndices.Green].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One ).Envelope(CalibrationFunction_Middle.FromGreen.Range);
        if(FromBlueF != null) (FromBlueF  as DifferentiableScalarFunction_Composite).Range = (IRangeScalar)CPS[CalibrationPointIndices.Blue ].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One ).Envelope(CalibrationFunction_Middle.FromBlue .Range);

        // The dose range is clipped only below at zero, since doses have no upper limit here.
        IRangeScalar  TargetI = CPS[CalibrationPointIndices.Target].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2PosInf);

        // Forward functions receive the widened dose range combined with the base curve's forward
        // range for the same channel.
        if(ToRedF    != null) (ToRedF     as DifferentiableScalarFunction_Composite).Range = (IRangeScalar)TargetI    .Envelope(CalibrationFunction_Middle.ToRed    .Range);
        if(ToGreenF  != null) (ToGreenF   as DifferentiableScalarFunction_Composite).Range = (IRangeScalar)TargetI    .Envelope(CalibrationFunction_Middle.ToGreen  .Range);
        if(ToBlueF   != null) (ToBlueF    as DifferentiableScalarFunction_Composite).Range = (IRangeScalar)TargetI    .Envelope(CalibrationFunction_Middle.ToBlue   .Range);

        CalibrationFunctionTmp.Assign(FromRedF, ToRedF, FromGreenF, ToGreenF, FromBlueF, ToBlueF);
      }
      else
        // Insufficient number of calibration points
        if(CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0)
          ExceptionRequest("Insufficient number of calibration points, number of points = " + CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + ".");

      CalibrationFunction     = CalibrationFunctionTmp;
    }
#endregion

#region --- (public) {2} INTERFACE IInstantiationArgument IMPLEMENTATIONS -------------------------------------------------------------------------------------------------------------

    /// <summary>
    /// The instance serves as its own instantiation argument.
    /// </summary>
    public virtual Object    InstantiationArgument  { get { return this;}}

    /// <summary>
    /// Returns this class's type even for a derived instance unless the property is overridden.
    /// </summary>
    public virtual Type      InstantiationArgumentType { get { return typeof(CalibrationEquation_CompositeCrossMultiplication);}}

    public virtual Guid      InstantiationArgumentGuid { get; set;}
#endregion
  }
}
