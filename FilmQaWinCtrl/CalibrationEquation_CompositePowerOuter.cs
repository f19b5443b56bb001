/*
 * Fits a three-channel colour calibration where each channel value is a power of a linear
 * rescaling of an inner calibration function, X(D) = (A + B x(D))^C. The inner CalibrationFunction
 * is set at construction or restored by SetObjectData, and Correlate needs it. For each of red,
 * green and blue, Correlate builds a composite function over the inner channel function, fits it
 * by least squares to dose and channel points, and takes its inverse. It then gives each function
 * a definition range from the point statistics and the inner ranges, and the six functions replace
 * CalibrationFunction.
 */
#region
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using Basics;
using Numerics;
#endregion

namespace FilmQaWinCtrl
{
	/// <summary>
	/// Serialized calibration equation for exponential rescaling of calibration results:
	/// (A+B x(D))^C = X(D).
	/// </summary>
	///
	[DisplayName("Exponentially scaled color calibration -  X( D ) = (A + B x( D ))^C")]
	[Description("Exponentially rescaled range of color channel value X\n" +
				 "X( D ) = (A + B x( D ))^C\n" +
				 "X = red, green, blue, 0 ≤ X ≤ 1\n" +
				 "D in Gy.")]
	[CalibrationFunctionExclude]
	public class CalibrationEquation_CompositePowerOuter : CalibrationEquation, IInstantiationArgument, IName
	{
		public static    System.Drawing.Icon Icon                         { get { return Resources.Icons.PreDef.CalibrationEquationScaledCompositeOuterPower ; } }
		/// <summary>
		/// Inner calibration function: X = f(D)
		/// </summary>
		public           CalibrationFunction CalibrationFunction_Inner    { get ; private set ; }
		//
		protected CalibrationEquation_CompositePowerOuter()
		{
		}
		/// <summary>
		/// Keeps the result of CloneSmart rather than the caller's reference and gives the equation
		/// a fresh GUID.
		/// </summary>
		public CalibrationEquation_CompositePowerOuter ( CalibrationFunction CalibrationFunction_Inner ) : this()
		{
			InstantiationArgumentGuid = Guid.NewGuid();
			this.CalibrationFunction_Inner     = CalibrationFunction_Inner.CloneSmart();
		}
		/// <summary>
		/// The chained constructor clones From's inner function and makes a new GUID. The body then
		/// overwrites both, so the new equation gets From's GUID and name and a CloneSmart result
		/// of From's fitted CalibrationFunction.
		/// </summary>
		public CalibrationEquation_CompositePowerOuter ( CalibrationEquation_CompositePowerOuter From ) :
			this ( From.CalibrationFunction_Inner )
		{
			CalibrationFunction            = From.CalibrationFunction           .CloneSmart();
			CalibrationFunction_Inner      = From.CalibrationFunction_Inner     .CloneSmart();
			// Copying From's GUID instead of keeping the one just generated makes both objects
			// report the same instantiation identity.
			InstantiationArgumentGuid      = From.InstantiationArgumentGuid;
			Name                           = From.Name;
		}
		/// <summary>
		/// Writes three entries under keys built from prefix. With prefix "Eq", the base data goes
		/// under "Eq_0", the inner function under "Eq_1" and the GUID, as text, under "Eq_2".
		/// SetObjectData must read exactly these keys.
		/// </summary>
		public override void GetObjectData ( string prefix , ISerializationInfo info , IStreamingContext context )
		{
			prefix = prefix + "_" ;
			base.GetObjectData ( prefix + 0   , info , context );
			info.AddValue       ( prefix + 1  , this.CalibrationFunction_Inner );
			info.AddValue       ( prefix + 2  , this.InstantiationArgumentGuid.ToString() );
		}
		/// <summary>
		/// Reverses GetObjectData with the same keys. new Guid throws if the stored text is missing
		/// or not a valid GUID.
		/// </summary>
		public override void SetObjectData ( string prefix , ISerializationInfo info , IStreamingContext context )
		{
			prefix = prefix + "_" ;
			base.SetObjectData                   ( prefix + 0  , info , context );
			// An entry that is not a CalibrationFunction becomes null through the as cast instead
			// of raising an exception.
			CalibrationFunction_Inner            =    info.GetValue      ( prefix + 1  , typeof(CalibrationFunction) ) as CalibrationFunction;
			InstantiationArgumentGuid            = new Guid(    info.GetString    ( prefix + 2 ) );
		}
		/// <summary>
		/// Correlate fits only when the dose (Target) array holds at least this many points.
		/// </summary>
		public override int CalibrationMinNumOfPoints => 3 ;
		public override void Correlate ( ArrayOfAnyType<CalibrationPointIndices , double[]> CalibrationPoints )
		{
			// Assemble the three correlation results as a new calibration equation
			CalibrationFunction                result             = new CalibrationFunction();
			// Each From function stays null unless its channel's fit and inverse both succeed. If
			// the fit throws after construction, the To function is set but the From function is
			// still null.
			IDifferentiableScalarFunction      FromRed         = null ,
			                                   FromGreen       = null ,
			                                   FromBlue        = null ;
			IDifferentiableScalarFunction      ToRed           = null ,
			                                   ToGreen         = null ,
			                                   ToBlue          = null ;
			// A null argument is treated as an empty point set, so it takes the
			// insufficient-points branch below.
			if ( CalibrationPoints == null )
				CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices , double[]>();
			// Only the Target array is counted. With 0 points nothing is reported and
			// CalibrationFunction is still replaced by the empty result. With 1 or 2 points the
			// shortfall is also reported.
			if ( CalibrationPoints[CalibrationPointIndices.Target].LengthSafe() >= CalibrationMinNumOfPoints )
			{	// Here, enough calibration points are defined.
				// These per-index statistics supply the observed ranges used for the definition
				// ranges after the fits.
				ArrayOfAnyType<CalibrationPointIndices , ArrayStatistics>     statistics                = CalibrationPoints.Statistics();
				// Assemble correlation function for negative log of red film transmittance versus absorbed dose
				try
				{	// Based on positive red result to positive dose
					// Starts with all three coefficients at zero. Only the third DoubleRange entry
					// is bounded, to 0.78–1.9, and the first two are unbounded. Fits by least
					// squares to dose (Target) against red values. The inverse then maps a red
					// value back to dose.
					ToRed    = new DifferentiableScalarFunction_CompositePowerOuter ( CalibrationFunction_Inner.ToRed as IInvertibleScalarFunction , 0 , 0 , 0 );
					(ToRed as DifferentiableScalarFunction_Composite).DoubleRange          = new IRangeScalar[] { RangeScalar.NegInf2PosInf , RangeScalar.NegInf2PosInf , new RangeScalar ( 0.78 , 1.9 ) };
					(ToRed as DifferentiableScalarFunction_CompositePowerOuter).AssignLeastSquareCoeff ( CalibrationPoints[CalibrationPointIndices.Target] , CalibrationPoints[CalibrationPointIndices.Red] );
					FromRed  = (ToRed as DifferentiableScalarFunction_CompositePowerOuter).Inverse;
				}
				catch ( Exception e )
				{	// Report exception to user and allow operation to continue
					// This may lead to incomplete calibration functions.
					ExceptionRequest ( nameof(CalibrationEquation_CompositePowerOuter) + ".Correlate: Exception correlating Red calibration points." , e );
				}
				// Assemble correlation function for negative log of green film transmittance versus absorbed dose
				try
				{	// Based on positive green result to positive dose
					// Same steps as for red. An exception here is reported and the blue fit still
					// runs.
					ToGreen = new DifferentiableScalarFunction_CompositePowerOuter ( CalibrationFunction_Inner.ToGreen as IInvertibleScalarFunction ,  0 , 0 , 0 );
					(ToGreen as DifferentiableScalarFunction_Composite).DoubleRange        = new IRangeScalar[] { RangeScalar.NegInf2PosInf , RangeScalar.NegInf2PosInf , new RangeScalar ( 0.78 , 1.9 ) };
					(ToGreen as DifferentiableScalarFunction_CompositePowerOuter).AssignLeastSquareCoeff ( CalibrationPoints[CalibrationPointIndices.Target] , CalibrationPoints[CalibrationPointIndices.Green] );
					FromGreen = (ToGreen as DifferentiableScalarFunction_CompositePowerOuter).Inverse;
				}
				catch ( Exception e )
				{	// Report exception to user and allow operation to continue
					// This may lead to incomplete calibration functions.
					ExceptionRequest ( nameof(CalibrationEquation_CompositePowerOuter) + ".Correlate: Exception correlating Green calibration points." , e );
				}
				// Assemble correlation function for negative log of blue film transmittance versus absorbed dose
				try
				{	// Based on positive blue result to positive dose
					ToBlue = new DifferentiableScalarFunction_CompositePowerOuter ( CalibrationFunction_Inner.ToBlue as IInvertibleScalarFunction ,  0 , 0 , 0 );
					(ToBlue as DifferentiableScalarFunction_Composite).DoubleRange         = new IRangeScalar[] { RangeScalar.NegInf2PosInf , RangeScalar.NegInf2PosInf , new RangeScalar ( 0.78 , 1.9 ) };
					(ToBlue as DifferentiableScalarFunction_CompositePowerOuter).AssignLeastSquareCoeff ( CalibrationPoints[CalibrationPointIndices.Target] , CalibrationPoints[CalibrationPointIndices.Blue] );
					FromBlue = (ToBlue as DifferentiableScalarFunction_CompositePowerOuter).Inverse;
				}
				catch ( Exception e )
				{	// Report exception to user and allow operation to continue
					// This may lead to incomplete calibration functions.
					ExceptionRequest ( nameof(CalibrationEquation_CompositePowerOuter) + ".Correlate: Exception correlating Blue calibration points." , e );
				}
				// Establish definition ranges for calibration functions 
				if ( FromRed   is not null ) (FromRed   as DifferentiableScalarFunction_Composite).Range = statistics[CalibrationPointIndices.Red  ].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One).Envelope(CalibrationFunction_Inner.FromRed  .Range);
				// Each inverse (channel value to dose) is defined on its channel's observed value
				// range. That range is widened by the relative factor 0.25, clipped to 0..1, then
				// enveloped with the inner function's inverse range.
				if ( FromGreen is not null ) (FromGreen as DifferentiableScalarFunction_Composite).Range = statistics[CalibrationPointIndices.Green].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One).Envelope(CalibrationFunction_Inner.FromGreen.Range);
				if ( FromBlue  is not null ) (FromBlue  as DifferentiableScalarFunction_Composite).Range = statistics[CalibrationPointIndices.Blue ].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2One).Envelope(CalibrationFunction_Inner.FromBlue .Range);
				// The dose-side range is the Target range widened the same way but clipped only to
				// non-negative values. Each channel then envelopes it with its inner forward
				// range.
				IRangeScalar                      XRange        = statistics[CalibrationPointIndices.Target].Range.WidenRelative(0.25).Restrict(RangeScalar.Zero2PosInf);
				if ( ToRed     is not null ) (ToRed     as DifferentiableScalarFunction_Composite).Range = XRange.Envelope ( CalibrationFunction_Inner.ToRed   .Range );
				if ( ToGreen   is not null ) (ToGreen   as DifferentiableScalarFunction_Composite).Range = XRange.Envelope ( CalibrationFunction_Inner.ToGreen .Range );
				if ( ToBlue    is not null ) (ToBlue    as DifferentiableScalarFunction_Composite).Range = XRange.Envelope ( CalibrationFunction_Inner.ToBlue  .Range );
				// Functions left null by failed channels are passed to Assign as they are.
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
		/// This is a fixed typeof, so unless overridden, a subclass still reports this class as its
		/// instantiation type.
		/// </summary>
		public virtual Type            InstantiationArgumentType  => typeof(CalibrationEquation_CompositePowerOuter) ;
		/// <summary>
		/// Set from a new GUID, from another equation's GUID or from the serialized string,
		/// depending on how the object was built.
		/// </summary>
		public virtual Guid            InstantiationArgumentGuid  { get; set; }
	}
}
