#region
using System;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using Basics;
using Numerics;
#endregion
namespace FilmQaWinCtrl
{
	/// <summary>
	/// Serialized calibration equation for inner reciprocal linear rescaling of calibration results:
	/// X = x( A + B / (D + C) ).
	/// </summary>
	///
	[DisplayName("Reciprocal scaled calibration -  X( D ) = x( A + B / ( D + C ) )")]
	[Description("Reciprocal scaled absorbed dose D\n" +
				 "X( D ) = x( A + B / ( D + C ) )\n" +
				 "X = red, green, blue, 0 ≤ X ≤ 1\n" +
				 "D in Gy.")]
	[CalibrationFunctionExclude]
	public class CalibrationEquation_CompositeReciprocalLinearInner : CalibrationEquation, IInstantiationArgument, IName
	{
		/// <summary>
		/// Icon shown for the reciprocal inner rescaling equation.
		/// </summary>
		public static    System.Drawing.Icon Icon                        { get { return Resources.Icons.PreDef.CalibrationEquationScaledCompositeInnerReciprocalLinear ; } }
        /// <summary>
        /// Outer calibration function: X = x(D)
        /// </summary>
        public CalibrationFunction           CalibrationFunction_Outer    { get ; private set ; }
        //
        protected CalibrationEquation_CompositeReciprocalLinearInner()
		{
		}
		/// <summary>
		/// Wraps an existing calibration as the outer x in x(A + B / (D + C)). Here the dose, not
		/// the scan value, is rescaled.
		/// </summary>
		public CalibrationEquation_CompositeReciprocalLinearInner ( CalibrationFunction CalibrationFunction_Outer ) : this()
		{
			InstantiationArgumentGuid = Guid.NewGuid();
			// The parameter is replaced by its clone before it is stored, so the property never
			// shares the caller's instance.
			CalibrationFunction_Outer = CalibrationFunction_Outer.CloneSmart();
			this.CalibrationFunction_Outer = CalibrationFunction_Outer;
		}
		/// <summary>
		/// Copy constructor. The chained constructor already clones the outer function and makes a
		/// new Guid, which is then replaced by the source's Guid.
		/// </summary>
		public CalibrationEquation_CompositeReciprocalLinearInner ( CalibrationEquation_CompositeReciprocalLinearInner From ) :
			this ( From.CalibrationFunction_Outer )
		{
			// The fitted result is cloned, so the copy and the source can be refitted
			// independently.
			CalibrationFunction            = From.CalibrationFunction           .CloneSmart();
			InstantiationArgumentGuid      = From.InstantiationArgumentGuid;
			Name                           = From.Name;
		}
		/// <summary>
		/// Serialized keys are prefix_0 for the base data, prefix_1 for the outer function and
		/// prefix_2 for the Guid. They must match SetObjectData, and renumbering breaks stored
		/// data.
		/// </summary>
		public override void GetObjectData ( string prefix , ISerializationInfo info , IStreamingContext context )
		{
			prefix = prefix + "_" ;
			base.GetObjectData ( prefix + 0   , info , context );
			info.AddValue       ( prefix + 1  , this.CalibrationFunction_Outer );
			info.AddValue       ( prefix + 2  , this.InstantiationArgumentGuid.ToString() );
		}
		public override void SetObjectData ( string prefix , ISerializationInfo info , IStreamingContext context )
		{
			prefix = prefix + "_" ;
			base.SetObjectData                   ( prefix + 0  , info , context );
			// A missing or incompatible value makes the as-cast yield null instead of throwing.
			CalibrationFunction_Outer            =    info.GetValue      ( prefix + 1  , typeof(CalibrationFunction) ) as CalibrationFunction;
			InstantiationArgumentGuid            = new Guid(    info.GetString    ( prefix + 2 ) );
		}
		/// <summary>
		/// Three points are required because each channel fits three coefficients, A, B and C.
		/// </summary>
		public override int CalibrationMinNumOfPoints => 3 ;
		/// <summary>
		/// Fits each colour channel separately and replaces CalibrationFunction. A failed channel
		/// is reported and left null, so the result may be partial.
		/// </summary>
		public override void Correlate ( ArrayOfAnyType<CalibrationPointIndices , double[]> CalibrationPoints )
		{
			// Assemble the three correlation results as a new calibration equation
			CalibrationFunction                result         = new CalibrationFunction();
			IDifferentiableScalarFunction      FromRed        = null ,
			                                   FromGreen      = null ,
			                                   FromBlue       = null ;
			IDifferentiableScalarFunction      ToRed          = null ,
			                                   ToGreen        = null ,
			                                   ToBlue         = null ;
			// A null point set is handled like an empty one, which clears the calibration
			// silently.
			if ( CalibrationPoints == null )
				CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices , double[]>();
			// With too few points the result stays empty. An error is reported only when some
			// points exist.
			if ( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints )
			{	// Here, enough calibration points are defined.
				ArrayOfAnyType<CalibrationPointIndices , ArrayStatistics>     statistics                = CalibrationPoints.Statistics();
				// Assemble correlation function for negative log of red film transmittance versus absorbed dose
				try
				{	// Based on positive red result to positive dose
					// The constructor fits directly from the dose and red points, so no separate
					// least-squares call follows.
					ToRed    = new DifferentiableScalarFunction_CompositeReciprocalLinearInner ( CalibrationFunction_Outer.ToRed as IInvertibleScalarFunction , CalibrationPoints[CalibrationPointIndices.Target] , CalibrationPoints[CalibrationPointIndices.Red] );
					// The inverse maps a red value back to dose.
					FromRed  = (ToRed as IInvertibleScalarFunction).Inverse;
				}
				catch ( Exception e )
				{	// Report exception to user and allow operation to continue
					// This may lead to incomplete calibration functions.
					ExceptionRequest ( this.GetType().Name + ".Correlate: Exception correlating Red calibration points." , e );
				}
				// Assemble correlation function for negative log of green film transmittance versus absorbed dose
				try
				{	// Based on positive green result to positive dose
					ToGreen = new DifferentiableScalarFunction_CompositeReciprocalLinearInner ( CalibrationFunction_Outer.ToGreen as IInvertibleScalarFunction , CalibrationPoints[CalibrationPointIndices.Target] , CalibrationPoints[CalibrationPointIndices.Green] );
					FromGreen = (ToGreen as IInvertibleScalarFunction).Inverse;
				}
				catch ( Exception e )
				{	// Report exception to user and allow operation to continue
					// This may lead to incomplete calibration functions.
					ExceptionRequest ( this.GetType().Name + ".Correlate: Exception correlating Green calibration points." , e );
				}
				// Assemble correlation function for negative log of blue film transmittance versus absorbed dose
				try
				{	// Based on positive blue result to positive dose
					ToBlue = new DifferentiableScalarFunction_CompositeReciprocalLinearInner ( CalibrationFunction_Outer.ToBlue as IInvertibleScalarFunction , CalibrationPoints[CalibrationPointIndices.Target] , CalibrationPoints[CalibrationPointIndices.Blue] );
					FromBlue = (ToBlue as IInvertibleScalarFunction).Inverse;
				}
				catch ( Exception e )
				{	// Report exception to user and allow operation to continue
					// This may lead to incomplete calibration functions.
					ExceptionRequest ( this.GetType().Name + ".Correlate: Exception correlating Blue calibration points." , e );
				}
				// Establish definition ranges for calibration functions 
				if ( FromRed   is not null ) (FromRed   as DifferentiableScalarFunction_Composite).Range = statistics[CalibrationPointIndices.Red  ].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One).Envelope(CalibrationFunction_Outer.FromRed  .Range);
				// The scan value range is widened around the measured values, clipped to 0..1 and
				// combined with the outer calibration's range.
				if ( FromGreen is not null ) (FromGreen as DifferentiableScalarFunction_Composite).Range = statistics[CalibrationPointIndices.Green].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One).Envelope(CalibrationFunction_Outer.FromGreen.Range);
				if ( FromBlue  is not null ) (FromBlue  as DifferentiableScalarFunction_Composite).Range = statistics[CalibrationPointIndices.Blue ].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One).Envelope(CalibrationFunction_Outer.FromBlue .Range);
				// The dose range is widened around the calibration doses and clipped so that it
				// never goes below zero.
				IRangeScalar                      XRange        = statistics[CalibrationPointIndices.Target].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2PosInf);
				// The forward range also includes the outer calibration's range, so doses valid
				// before rescaling stay valid.
				if ( ToRed     is not null ) (ToRed     as DifferentiableScalarFunction_Composite).Range = XRange.Envelope ( CalibrationFunction_Outer.ToRed   .Range );
				if ( ToGreen   is not null ) (ToGreen   as DifferentiableScalarFunction_Composite).Range = XRange.Envelope ( CalibrationFunction_Outer.ToGreen .Range );
				if ( ToBlue    is not null ) (ToBlue    as DifferentiableScalarFunction_Composite).Range = XRange.Envelope ( CalibrationFunction_Outer.ToBlue  .Range );
				// Null entries stand for channels whose fit failed.
				result.Assign ( FromRed , ToRed , FromGreen , ToGreen , FromBlue , ToBlue );
			}
			else
				if ( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() > 0 )
					ExceptionRequest ( "Insufficient number of calibration points, number of points = " +
						CalibrationPoints[CalibrationPointIndices.Target].LengthSafe().ToString() +
						", minimum number = " +
						CalibrationMinNumOfPoints.ToString() + "." );
			// Update calibration function
			CalibrationFunction   = result;
		}
		//
		public virtual object          InstantiationArgument      => this ;
		/// <summary>
		/// Reports the concrete type, so instantiation recreates this class.
		/// </summary>
		public virtual Type            InstantiationArgumentType  => typeof(CalibrationEquation_CompositeReciprocalLinearInner) ;
		public virtual Guid            InstantiationArgumentGuid  { get; set; }
	}
}
