/*
 * Turns calibration points, which are doses paired with red, green and blue channel values, into a
 * CalibrationFunction that holds a dose-to-colour function and a colour-to-dose function for each
 * channel. Each CalibrationEquation subclass states its minimum point count and overrides
 * Correlate. Correlate checks the dose count, gathers per-array statistics, fits one model per
 * channel and sets each function's Range from widened, clipped statistics. It then passes six
 * functions to Function.Assign: colour-to-dose, then dose-to-colour, for red, green and blue. The
 * two quadratic equations fit one direction as a Polynomial and build the other with a private
 * InverseFunction that picks the matching root. Failures go to ExceptionRequest, and each
 * Correlate ends by assigning its CalibrationFunction.
 */
using System;
using System.ComponentModel;

using Basics;
using Numerics;

namespace FilmQaWinCtrl
  {
  /// <summary>
  /// Linear relation between color channel value X and absorbed dose D
  /// X( D ) = A + B D
  /// X = red, green, blue, 0 ≤ X ≤ 1
  /// D in Gy.
  /// </summary>
  [DisplayName( "Color linear vs dose - X( D ) = A + B D" )]
  [Description( "Linear relation between color channel value X and absorbed dose D\nX( D ) = A + B D\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy." )]
  public class CalibrationEquation_Linear : CalibrationEquation
    {
    /// <summary>
    /// Static icon from the predefined resources, read from the type rather than from an instance.
    /// </summary>
    public static System.Drawing.Icon Icon
      {
      get
        {
        return Resources.Icons.PreDef.CalibrationEquationLinearWarning;
        }
      }

    /// <summary>
    /// Two points, one for each coefficient A and B, are the fewest that fix the line.
    /// </summary>
    public override int CalibrationMinNumOfPoints
      {
      get
        {
        return 2;
        }
      }

    /// <summary>
    /// Fits a straight line per channel with dose as input and takes its inverse for the
    /// colour-to-dose slot. Unlike the other equations, one try covers all three channels. An
    /// exception in any channel skips Function.Assign, so the stored CalibrationFunction is the new
    /// one with no channels assigned.
    /// </summary>
    public override void Correlate( ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints )
      {
      CalibrationFunction Function = new CalibrationFunction();
      IDifferentiableScalarFunction f1 = null;
      IDifferentiableScalarFunction f2 = null;
      IDifferentiableScalarFunction f3 = null;
      IDifferentiableScalarFunction f4 = null;
      IDifferentiableScalarFunction f5 = null;
      IDifferentiableScalarFunction f6 = null;

      try
        {
        // Replaces a null argument with a new empty point set so the indexing below has an object
        // to work on.
        CalibrationPoints = CalibrationPoints ?? new ArrayOfAnyType<CalibrationPointIndices, double[]>();
        // With fewer points than the minimum, a nonzero count is reported through ExceptionRequest
        // and a zero count is passed over silently; either way Assign is not called.
        if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints )
          {
          // One ArrayStatistics per index; their Range values bound every Range set below.
          ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> Stats = CalibrationPoints.Statistics();

          f2 = new DifferentiableScalarFunction_Linear( CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red] );
          // Inverse gives the colour-to-dose function; each slot is null-checked below before its
          // Range is set.
          f1 = ( f2 as IInvertibleScalarFunction ).Inverse;

          f4 = new DifferentiableScalarFunction_Linear( CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green] );
          f3 = ( f4 as IInvertibleScalarFunction ).Inverse;

          f6 = new DifferentiableScalarFunction_Linear( CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue] );
          f5 = ( f6 as IInvertibleScalarFunction ).Inverse;

          // The inverse ranges must be set first, because the forward ranges further down are
          // computed from them.
          if( f1 != null )
            ( f1 as DifferentiableScalarFunction_Linear ).Range = Stats[CalibrationPointIndices.Red].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2One );
          
          if( f3 != null )
            ( f3 as DifferentiableScalarFunction_Linear ).Range = Stats[CalibrationPointIndices.Green].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2One );
          
          if( f5 != null )
            ( f5 as DifferentiableScalarFunction_Linear ).Range = Stats[CalibrationPointIndices.Blue].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2One );
          
          // Maps the inverse's colour range through the inverse to get the matching dose range, so
          // both directions cover the same span. Example: with X = 0.8 − 0.1 D and a colour range
          // of 0.5 to 0.8, the dose range is 0 to 3.
          if( f2 != null )
            ( f2 as DifferentiableScalarFunction_Linear ).Range = f1.Range.Map( f1.Fct );
          
          if( f4 != null )
            ( f4 as DifferentiableScalarFunction_Linear ).Range = f3.Range.Map( f3.Fct );
          
          if( f6 != null )
            ( f6 as DifferentiableScalarFunction_Linear ).Range = f5.Range.Map( f5.Fct );

          Function.Assign( f1, f2, f3, f4, f5, f6 );
          }
        else if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0 )
          ExceptionRequest( "Insufficient number of calibration points, number of points = " + ( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() ).ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + "." );
        }
      catch( Exception e )
        {
        ExceptionRequest( "CalibrationEquation_Linear.Correlate: Exception correlating calibration points.", e );
        }

      // Runs after the try, so the previous CalibrationFunction is replaced even when fitting
      // failed or there were too few points.
      CalibrationFunction = Function;
      }
    }

  /// <summary>
  /// Power function relation between color channel value X and absorbed dose D
  /// X( D ) = (A + B D)^C
  /// X = red, green, blue, 0 ≤ X ≤ 1
  /// D in Gy.
  /// </summary>
  [DisplayName( "Power vs linear dose - X( D ) = (A + B D)^C" )]
  [Description( "Power function relation between color channel value X and absorbed dose D\nX( D ) = (A + B D)^C\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy." )]
  public class CalibrationEquation_PowerOuter : CalibrationEquation
    {
    public static System.Drawing.Icon Icon
      {
      get
        {
        return Resources.Icons.PreDef.CalibrationEquationPowerOuter;
        }
      }

    /// <summary>
    /// Three points, one for each coefficient A, B and C.
    /// </summary>
    public override int CalibrationMinNumOfPoints
      {
      get
        {
        return 3;
        }
      }

    /// <summary>
    /// Fits (A + B D)^C per channel by least squares, starting from A = 0, B = 1, C = 1 and from
    /// A = 1, B = 1, C = -1, the fit with the smaller residual kept; the inverse
    /// D = (X^(1/C) - A) / B fills the colour-to-dose slots. As in the exponential equation, each
    /// channel has its own try.
    /// </summary>
    public override void Correlate( ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints )
      {
      // Function receives only the channels whose fit succeeded. Slots of a failed channel are
      // still null when passed to Assign.
      CalibrationFunction Function = new CalibrationFunction();
      IDifferentiableScalarFunction f1 = null;
      IDifferentiableScalarFunction f2 = null;
      IDifferentiableScalarFunction f3 = null;
      IDifferentiableScalarFunction f4 = null;
      IDifferentiableScalarFunction f5 = null;
      IDifferentiableScalarFunction f6 = null;

      CalibrationPoints = CalibrationPoints ?? new ArrayOfAnyType<CalibrationPointIndices, double[]>();
      if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints )
        {
        ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> Stats = CalibrationPoints.Statistics();
        // The power stage acts directly on the dose: an empty composite is the identity x(D) = D.
        IInvertibleScalarFunction Identity = new DifferentiableScalarFunction_Composite( null, null );
        // From a rising start alone the fit of a falling curve settles in a wrong minimum.
        double[] Dose = CalibrationPoints[CalibrationPointIndices.Target];
        // Both fits run on the same Identity inner stage and the same Dose array. Falling is kept
        // only when its sum of squares is strictly smaller, so a tie returns Rising.
        Func<double[], DifferentiableScalarFunction_CompositePowerOuter> Fit = X =>
          {
          var Rising = new DifferentiableScalarFunction_CompositePowerOuter( Identity, 0, 1, 1 );
          var Falling = new DifferentiableScalarFunction_CompositePowerOuter( Identity, 1, 1, -1 );
          Rising.AssignLeastSquareCoeff( Dose, X );
          Falling.AssignLeastSquareCoeff( Dose, X );
          return LeastSquares.SumOfSquares( Falling.Fct, Dose, X, null ) < LeastSquares.SumOfSquares( Rising.Fct, Dose, X, null ) ? Falling : Rising;
          };

        try
          {
          // If Fit throws, f2 stays null. If only Inverse throws, f2 keeps the fitted curve while
          // f1 stays null, and Assign gets a forward function without its inverse.
          f2 = Fit( CalibrationPoints[CalibrationPointIndices.Red] );
          f1 = ( f2 as IInvertibleScalarFunction ).Inverse;
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_PowerOuter.Correlate: Exception correlating Red calibration points.", e );
          }

        try
          {
          f4 = Fit( CalibrationPoints[CalibrationPointIndices.Green] );
          f3 = ( f4 as IInvertibleScalarFunction ).Inverse;
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_PowerOuter.Correlate: Exception correlating Green calibration points.", e );
          }

        try
          {
          f6 = Fit( CalibrationPoints[CalibrationPointIndices.Blue] );
          f5 = ( f6 as IInvertibleScalarFunction ).Inverse;
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_PowerOuter.Correlate: Exception correlating Blue calibration points.", e );
          }

        // Each colour-to-dose range is the channel's colour range widened by 0.05 and clipped to
        // Zero2One.
        if( f1 != null )
          ( f1 as DifferentiableScalarFunction_Composite ).Range = Stats[CalibrationPointIndices.Red].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2One );

        if( f3 != null )
          ( f3 as DifferentiableScalarFunction_Composite ).Range = Stats[CalibrationPointIndices.Green].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2One );

        if( f5 != null )
          ( f5 as DifferentiableScalarFunction_Composite ).Range = Stats[CalibrationPointIndices.Blue].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2One );

        // One dose range, from the target statistics widened by 0.05 and clipped to Zero2PosInf,
        // is shared by all three forward functions. Unlike the linear equation, it is not derived
        // from the colour range.
        RangeScalar DoseRange = Stats[CalibrationPointIndices.Target].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2PosInf );
        if( f2 != null )
          ( f2 as DifferentiableScalarFunction_Composite ).Range = DoseRange;

        if( f4 != null )
          ( f4 as DifferentiableScalarFunction_Composite ).Range = DoseRange;

        if( f6 != null )
          ( f6 as DifferentiableScalarFunction_Composite ).Range = DoseRange;

        Function.Assign( f1, f2, f3, f4, f5, f6 );
        }
      else if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0 )
        ExceptionRequest( "Insufficient number of calibration points, number of points = " + ( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() ).ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + "." );

      // Assigned after the channel tries, so a partly fitted or empty function still replaces the
      // previous one.
      CalibrationFunction = Function;
      }
    }

  /// <summary>
  /// Linear relation between color channel value X and absorbed dose D
  /// X( D ) = A + B exp(C D)
  /// X = red, green, blue, 0 ≤ X ≤ 1
  /// D in Gy.
  /// </summary>
  [DisplayName( "Color exponential vs dose - X( D ) = A + B exp(C D)" )]
  [Description( "Linear exponential relation between color channel value X and absorbed dose D\nX( D ) = A + B exp(C D)\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy." )]
  public class CalibrationEquation_ExpLinear_ColorVsDose : CalibrationEquation
    {
    public static System.Drawing.Icon Icon
      {
      get
        {
        return Resources.Icons.PreDef.CalibrationEquationExpLinear;
        }
      }

    /// <summary>
    /// Three points, one for each coefficient A, B and C.
    /// </summary>
    public override int CalibrationMinNumOfPoints
      {
      get
        {
        return 3;
        }
      }

    public override void Correlate( ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints )
      {
      CalibrationFunction Function = new CalibrationFunction();
      IDifferentiableScalarFunction f1 = null;
      IDifferentiableScalarFunction f2 = null;
      IDifferentiableScalarFunction f3 = null;
      IDifferentiableScalarFunction f4 = null;
      IDifferentiableScalarFunction f5 = null;
      IDifferentiableScalarFunction f6 = null;

      CalibrationPoints = CalibrationPoints ?? new ArrayOfAnyType<CalibrationPointIndices, double[]>();
      if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints )
        {
        ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> Stats = CalibrationPoints.Statistics();

        try
          {
          // The exponential is fitted from the dose and colour arrays in its constructor, and the
          // catch below reports only this channel.
          f2 = new DifferentiableScalarFunction_Exp( CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red] );
          f1 = ( f2 as IInvertibleScalarFunction ).Inverse;
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_ExpLinear_ColorVsDose.Correlate: Exception correlating Red calibration points.", e );
          }

        try
          {
          f4 = new DifferentiableScalarFunction_Exp( CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green] );
          f3 = ( f4 as IInvertibleScalarFunction ).Inverse;
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_ExpLinear_ColorVsDose.Correlate: Exception correlating Green calibration points.", e );
          }

        try
          {
          f6 = new DifferentiableScalarFunction_Exp( CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue] );
          f5 = ( f6 as IInvertibleScalarFunction ).Inverse;
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_ExpLinear_ColorVsDose.Correlate: Exception correlating Blue calibration points.", e );
          }

        // Range is set through the concrete Ln type of the inverse. Each colour range is widened
        // by 0.05 and clipped to Zero2PosInf.
        if( f1 != null )
          ( f1 as DifferentiableScalarFunction_Ln ).Range = Stats[CalibrationPointIndices.Red].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2PosInf );

        if( f3 != null )
          ( f3 as DifferentiableScalarFunction_Ln ).Range = Stats[CalibrationPointIndices.Green].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2PosInf );

        if( f5 != null )
          ( f5 as DifferentiableScalarFunction_Ln ).Range = Stats[CalibrationPointIndices.Blue].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2PosInf );

        // Forward dose range shared by all channels, built the same way as in the power equation.
        RangeScalar DoseRange = Stats[CalibrationPointIndices.Target].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2PosInf );
        if( f2 != null )
          ( f2 as DifferentiableScalarFunction_Exp ).Range = DoseRange;

        if( f4 != null )
          ( f4 as DifferentiableScalarFunction_Exp ).Range = DoseRange;

        if( f6 != null )
          ( f6 as DifferentiableScalarFunction_Exp ).Range = DoseRange;

        Function.Assign( f1, f2, f3, f4, f5, f6 );
        }
      else if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0 )
        ExceptionRequest( "Insufficient number of calibration points, number of points = " + ( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() ).ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + "." );

      // Assigned after all channel tries, so failed channels leave null slots in the stored
      // function.
      CalibrationFunction = Function;
      }
    }

  /// <summary>
  /// Quadratic relation between color channel value X and absorbed dose D
  /// X( D ) = A + B D + C D^2
  /// X = red, green, blue, 0 ≤ X ≤ 1
  /// D in Gy.
  /// </summary>
  [DisplayName( "Color quadratic vs dose - X( D ) = A + B D + C D^2" )]
  [Description( "Quadratic relation between color channel value X and absorbed dose D\nX( D ) = A + B D + C D^2\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy." )]
  public class CalibrationEquation_Quadratic_ColorVsDose : CalibrationEquation
    {
    public static System.Drawing.Icon Icon
      {
      get
        {
        return Resources.Icons.PreDef.CalibrationEquationQuadraticWarning;
        }
      }

    public override int CalibrationMinNumOfPoints
      {
      get
        {
        return 3;
        }
      }

    /// <summary>
    /// Fits a dose-to-colour quadratic per channel and derives colour-to-dose from its coefficients
    /// with InverseFunction. Each channel's ranges are set inside its own try, so no separate range
    /// pass follows.
    /// </summary>
    public override void Correlate( ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints )
      {
      CalibrationFunction Function = new CalibrationFunction();
      IDifferentiableScalarFunction f1 = null;
      IDifferentiableScalarFunction f2 = null;
      IDifferentiableScalarFunction f3 = null;
      IDifferentiableScalarFunction f4 = null;
      IDifferentiableScalarFunction f5 = null;
      IDifferentiableScalarFunction f6 = null;

      CalibrationPoints = CalibrationPoints ?? new ArrayOfAnyType<CalibrationPointIndices, double[]>();
      if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints )
        {
        ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> Stats = CalibrationPoints.Statistics();

        try
          {
          // The quadratic is fitted with dose as the input and colour as the output. Its Range is
          // set from the dose statistics before InverseFunction is called, because
          // InverseFunction samples that Range to build the inverse's range.
          f2 = new Polynomial( CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red], 2 );
          ( f2 as Polynomial ).Range = Stats[CalibrationPointIndices.Target].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2PosInf );
          // The raw dose and colour arrays go along so each candidate root can be scored against
          // the measured points.
          f1 = InverseFunction( f2 as Polynomial, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red] );
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_Quadratic_ColorVsDose.Correlate: Exception correlating Red calibration points.", e );
          }

        try
          {
          f4 = new Polynomial( CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green], 2 );
          ( f4 as Polynomial ).Range = Stats[CalibrationPointIndices.Target].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2PosInf );
          f3 = InverseFunction( f4 as Polynomial, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green] );
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_Quadratic_ColorVsDose.Correlate: Exception correlating Green calibration points.", e );
          }

        try
          {
          f6 = new Polynomial( CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue], 2 );
          ( f6 as Polynomial ).Range = Stats[CalibrationPointIndices.Target].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2PosInf );
          f5 = InverseFunction( f6 as Polynomial, CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue] );
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_Quadratic_ColorVsDose.Correlate: Exception correlating Blue calibration points.", e );
          }

        Function.Assign( f1, f2, f3, f4, f5, f6 );
        }
      else if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0 )
        ExceptionRequest( "Insufficient number of calibration points, number of points = " + ( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() ).ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + "." );

      // Assigned after the channel tries, so a channel whose fit threw leaves both of its slots
      // null.
      CalibrationFunction = Function;
      }

    /// <summary>
    /// Inverts X = a + bD + cD², where Coeff[0], Coeff[1] and Coeff[2] are a, b and c. When c is
    /// negligible against b, it returns the straight-line inverse. Otherwise the two roots become
    /// two square-root functions that differ only in the sign of B. The one whose values at the
    /// measured colours lie closer on average to the measured doses is returned. Each returned
    /// Range is the polynomial's Range mapped through Polynomial.Fct.
    /// </summary>
    private IDifferentiableScalarFunction InverseFunction( Polynomial Polynomial, double[] Dose, double[] Col )
      {
      // Threshold on |c / b| below which the quadratic term is dropped.
      const double SmallRatio = 1.0e-10;
      // Number of samples used to map the dose range to a colour range. A quadratic can turn
      // inside its range, so its end values alone need not bound its output.
      const int NumSamples = 11;

      double[] Coeff = Polynomial.Coeff;

      // X = a + b D + c D^2

      // c negligible => linear inverse
      if( Math.Abs( Coeff[2] / Coeff[1] ) < SmallRatio || Math.Abs( Coeff[2] / Coeff[2] ) < SmallRatio )
        {
        // Linear inverse D = −a/b + X/b. For example, a = 0.8 and b = −0.1 give coefficients {8,
        // −10}, and X = 0.5 maps to D = 3.
        return new Polynomial( new double[] { -Coeff[0] / Coeff[1], 1.0 / Coeff[1] } ) { Range = Polynomial.Range.Map( Polynomial.Fct, NumSamples ) };
        }
      // Two algebraic solutions, c > 0
      else if( Coeff[2] > 0.0 )
        {
        // For c > 0, A = −b/(2c) is the vertex dose, B = 1/√c and C = b²/(4c) − a, which match the
        // roots D = A ± B√(X + C). Example: X = 1 + 2D + D² gives A = −1, B = 1 and C = 0, so X =
        // 4 yields the candidates D = 1 and D = −3.
        const double d1 = -0.5;
        const double d2 = 1.0;
        DifferentiableScalarFunction_Sqrt f1 = new DifferentiableScalarFunction_Sqrt()
          {
          A = d1 * Coeff[1] / Coeff[2],
          B = d2 / Math.Sqrt( Coeff[2] ),
          C = Coeff[1] * Coeff[1] / ( 4.0 * Coeff[2] ) - Coeff[0],
          Range = Polynomial.Range.Map( Polynomial.Fct, NumSamples )
          };
        // Mean absolute difference between this candidate at each measured colour and the dose
        // measured with it. Dose is indexed by the colour's position, so the two arrays must be
        // the same length and aligned.
        double Err1 = new Numerics.ArrayStatistics( Col.Convert( ( dx, ix ) => f1.Fct( dx ) - Dose[ix] ) ).AbsAve;
        // Second root: same vertex and radicand, with the opposite sign of B.
        IDifferentiableScalarFunction f2 = new DifferentiableScalarFunction_Sqrt()
          {
          A = f1.A,
          B = -f1.B,
          C = f1.C,
          Range = Polynomial.Range.Map( Polynomial.Fct, NumSamples )
          };
        // The comparison that follows is strict, so equal mean errors return the second root.
        double Err2 = new Numerics.ArrayStatistics( Col.Convert( ( dx, ix ) => f2.Fct( dx ) - Dose[ix] ) ).AbsAve;
        // Return solution with lowest average absolute error
        return Err1 < Err2 ? f1 : f2;
        }
      // Two algebraic solutions, c < 0
      else
        {
        // For c < 0 the roots are D = A ± B√(C − X), with A = −b/(2c), B = 1/√(−c) and C = a −
        // b²/(4c), which is the colour at the vertex. Example: X = 1 + 2D − D² gives A = 1, B = 1
        // and C = 2, so X = 1 yields D = 0 or D = 2.
        DifferentiableScalarFunction_SqrtFlip f1 = new DifferentiableScalarFunction_SqrtFlip()
          {
          A = -0.5 * Coeff[1] / Coeff[2],
          B = 1.0 / Math.Sqrt( -Coeff[2] ),
          C = Coeff[0] - Coeff[1] * Coeff[1] / ( 4.0 * Coeff[2] ),
          Range = Polynomial.Range.Map( Polynomial.Fct, NumSamples )
          };
        // Scored the same way as the positive-c candidates, by mean absolute dose error over the
        // measured colours.
        double Err1 = new Numerics.ArrayStatistics( Col.Convert( ( dx, ix ) => f1.Fct( dx ) - Dose[ix] ) ).AbsAve;
        // Mirror root with the sign of B reversed.
        IDifferentiableScalarFunction f2 = new DifferentiableScalarFunction_SqrtFlip()
          {
          A = f1.A,
          B = -f1.B,
          C = f1.C,
          Range = Polynomial.Range.Map( Polynomial.Fct, NumSamples )
          };
        // As above, a tie returns this second candidate.
        double Err2 = new Numerics.ArrayStatistics( Col.Convert( ( dx, ix ) => f2.Fct( dx ) - Dose[ix] ) ).AbsAve;
        // Return solution with lowest average absolute error
        return Err1 < Err2 ? f1 : f2;
        }
      }
    }

  /// <summary>
  /// Quadratic relation between absorbed dose D and color channel value X 
  /// D( X ) = A + B X + C X^2
  /// X = red, green, blue, 0 ≤ X ≤ 1
  /// D in Gy.
  /// </summary>
  [DisplayName( "Dose quadratic vs color - D( X ) = A + B X + C X^2" )]
  [Description( "Quadratic relation between absorbed dose D and color channel value X \nD( X ) = A + B X + C X^2\nX = red, green, blue, 0 ≤ X ≤ 1\nD in Gy." )]
  public class CalibrationEquation_Quadratic_DoseVsColor : CalibrationEquation
    {
    public static System.Drawing.Icon Icon
      {
      get
        {
        return Resources.Icons.PreDef.CalibrationEquationQuadraticInverseWarning;
        }
      }

    /// <summary>
    /// Three points, one for each coefficient A, B and C.
    /// </summary>
    public override int CalibrationMinNumOfPoints
      {
      get
        {
        return 3;
        }
      }

    /// <summary>
    /// Works like the colour-vs-dose equation with the roles swapped. Each Polynomial maps colour
    /// to dose and fills the colour-to-dose slot, with its Range taken from the channel's colour
    /// statistics widened by 0.05 and clipped to Zero2One. InverseFunction supplies the
    /// dose-to-colour slot.
    /// </summary>
    public override void Correlate( ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints )
      {
      CalibrationFunction Function = new CalibrationFunction();
      IDifferentiableScalarFunction f1 = null;
      IDifferentiableScalarFunction f2 = null;
      IDifferentiableScalarFunction f3 = null;
      IDifferentiableScalarFunction f4 = null;
      IDifferentiableScalarFunction f5 = null;
      IDifferentiableScalarFunction f6 = null;

      CalibrationPoints = CalibrationPoints ?? new ArrayOfAnyType<CalibrationPointIndices, double[]>();
      if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints )
        {
        ArrayOfAnyType<CalibrationPointIndices, ArrayStatistics> Stats = CalibrationPoints.Statistics();

        try
          {
          f1 = new Polynomial( CalibrationPoints[CalibrationPointIndices.Red], CalibrationPoints[CalibrationPointIndices.Target], 2 );
          ( f1 as Polynomial ).Range = Stats[CalibrationPointIndices.Red].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2One );
          // Arguments are colour then dose, matching this class's InverseFunction parameter order,
          // which differs from the colour-vs-dose version.
          f2 = InverseFunction( f1 as Polynomial, CalibrationPoints[CalibrationPointIndices.Red], CalibrationPoints[CalibrationPointIndices.Target] );
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_Quadratic_DoseVsColor.Correlate: Exception correlating Red calibration points.", e );
          }

        try
          {
          f3 = new Polynomial( CalibrationPoints[CalibrationPointIndices.Green], CalibrationPoints[CalibrationPointIndices.Target], 2 );
          ( f3 as Polynomial ).Range = Stats[CalibrationPointIndices.Green].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2One );
          f4 = InverseFunction( f3 as Polynomial, CalibrationPoints[CalibrationPointIndices.Green], CalibrationPoints[CalibrationPointIndices.Target] );
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_Quadratic_DoseVsColor.Correlate: Exception correlating Green calibration points.", e );
          }

        try
          {
          f5 = new Polynomial( CalibrationPoints[CalibrationPointIndices.Blue], CalibrationPoints[CalibrationPointIndices.Target], 2 );
          ( f5 as Polynomial ).Range = Stats[CalibrationPointIndices.Blue].Range.WidenRelative( 0.05 ).Restrict( RangeScalar.Zero2One );
          f6 = InverseFunction( f5 as Polynomial, CalibrationPoints[CalibrationPointIndices.Blue], CalibrationPoints[CalibrationPointIndices.Target] );
          }
        catch( Exception e )
          {
          ExceptionRequest( "CalibrationEquation_Quadratic_DoseVsColor.Correlate: Exception correlating Blue calibration points.", e );
          }

        Function.Assign( f1, f2, f3, f4, f5, f6 );
        }
      else if( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0 )
        ExceptionRequest( "Insufficient number of calibration points, number of points = " + ( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() ).ToString() + ", minimum number = " + CalibrationMinNumOfPoints.ToString() + "." );

      // Assigned after the channel tries, so a channel whose fit threw leaves both of its slots
      // null.
      CalibrationFunction = Function;
      }

    /// <summary>
    /// Same algebra as the colour-vs-dose inversion, with x the colour and the polynomial giving
    /// dose, so the result maps dose to colour. Candidates are evaluated at the measured doses and
    /// scored against the measured colours. The returned Range is the colour range mapped to a dose
    /// range through the polynomial at NumSamples points.
    /// </summary>
    private IDifferentiableScalarFunction InverseFunction( Polynomial Polynomial, double[] Col, double[] Dose )
      {
      const double SmallRatio = 1.0e-10;
      const int NumSamples = 11;

      double[] Coeff = Polynomial.Coeff;

      // r = a + b x + c x^2

      // c negligible => linear inverse
      if( Math.Abs( Coeff[2] / Coeff[1] ) < SmallRatio || Math.Abs( Coeff[2] / Coeff[2] ) < SmallRatio )
        {
        // Linear inverse X = −a/b + D/b for a dose-versus-colour line.
        return new Polynomial( new double[] { -Coeff[0] / Coeff[1], 1.0 / Coeff[1] } ) { Range = Polynomial.Range.Map( Polynomial.Fct, NumSamples ) };
        }
      // Two algebraic solutions, c > 0
      else if( Coeff[2] > 0.0 )
        {
        const double d1 = -0.5;
        const double d2 = 1.0;
        // Same coefficient formulas as the positive-c case in the other inversion, here giving the
        // roots X = A ± B√(D + C).
        DifferentiableScalarFunction_Sqrt f1 = new DifferentiableScalarFunction_Sqrt()
          {
          A = d1 * Coeff[1] / Coeff[2],
          B = d2 / Math.Sqrt( Coeff[2] ),
          C = Coeff[1] * Coeff[1] / ( 4.0 * Coeff[2] ) - Coeff[0],
          Range = Polynomial.Range.Map( Polynomial.Fct, NumSamples )
          };
        // Mean absolute difference between this candidate at each measured dose and the colour
        // measured with it. The arrays must be aligned by index.
        double Err1 = new Numerics.ArrayStatistics( Dose.Convert( ( dx, ix ) => f1.Fct( dx ) - Col[ix] ) ).AbsAve;
        IDifferentiableScalarFunction f2 = new DifferentiableScalarFunction_Sqrt()
          {
          A = f1.A,
          B = -f1.B,
          C = f1.C,
          Range = Polynomial.Range.Map( Polynomial.Fct, NumSamples )
          };
        double Err2 = new Numerics.ArrayStatistics( Dose.Convert( ( dx, ix ) => f2.Fct( dx ) - Col[ix] ) ).AbsAve;
        // Return solution with lowest average absolute error
        return Err1 < Err2 ? f1 : f2;
        }
      // Two algebraic solutions, c < 0
      else
        {
        // Negative-c roots X = A ± B√(C − D), with C the dose at the polynomial's vertex.
        DifferentiableScalarFunction_SqrtFlip f1 = new DifferentiableScalarFunction_SqrtFlip()
          {
          A = -0.5 * Coeff[1] / Coeff[2],
          B = 1.0 / Math.Sqrt( -Coeff[2] ),
          C = Coeff[0] - Coeff[1] * Coeff[1] / ( 4.0 * Coeff[2] ),
          Range = Polynomial.Range.Map( Polynomial.Fct, NumSamples )
          };
        double Err1 = new Numerics.ArrayStatistics( Dose.Convert( ( dx, ix ) => f1.Fct( dx ) - Col[ix] ) ).AbsAve;
        IDifferentiableScalarFunction f2 = new DifferentiableScalarFunction_SqrtFlip()
          {
          A = f1.A,
          B = -f1.B,
          C = f1.C,
          Range = Polynomial.Range.Map( Polynomial.Fct, NumSamples )
          };
        // A tie in mean error returns this second candidate, because the comparison is strict.
        double Err2 = new Numerics.ArrayStatistics( Dose.Convert( ( dx, ix ) => f2.Fct( dx ) - Col[ix] ) ).AbsAve;
        // Return solution with lowest average absolute error
        return Err1 < Err2 ? f1 : f2;
        }
      }
    }

  /// <summary>
  /// Carries only a LicenseProvider attribute naming BaseLicenseProvider and declares no members.
  /// </summary>
  [LicenseProvider( typeof( BaseLicenseProvider ) )]
  public class CalibrationEquation_LicenseBlock
    {

    }
  }
