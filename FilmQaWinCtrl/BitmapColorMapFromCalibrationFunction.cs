/*
 * Maps a film scan's red, green and blue values to dose per channel through a calibration
 * function, then scales each dose into 0..1 over a per-channel range for display. Assigning
 * CalibrationFunction drops invalid functions, caches the three inverse functions, sets units and
 * ranges, and raises CalibrationFunctionChanged, which derived maps use to refresh their own
 * state. Static members keep the maps of exactly this type inside the shared BitmapColorMapColl
 * list. Helper functions convert between a value X and d = -log10 X, along with their derivatives.
 */
using System;

using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;

using Basics;
using BasicsWinCtrl;

using Numerics;

namespace FilmQaWinCtrl
	{
	/// <summary>
	/// Implements a color map based on a calibration function.
	/// </summary>
	[DisplayName ( "Dose map from single channel calibration" )]
	[DisplayIcon ( "DoseMapFromRxx" )]
	public class BitmapColorMapFromCalibrationFunction : BitmapColorMap , IRecurSerializable , ICloneable
		{
		/// <summary>
		/// New collection of BitmapColorMap.
		/// Just for convenience, it is recommended to use
		/// <c>BitmapColorMapFromCalibrationFunctionColl.BitmapColorMapFromCalibrationFunctionColl</c>.
		/// </summary>
		public static BitmapColorMapFromCalibrationFunction[] BitmapColorMapFromCalibrationFunctionColl
			{
			// Matches the exact runtime type, so maps of derived classes are not returned here.
			get
				{
				return
					( from bcmx in BitmapColorMapColl.BitmapColorMapAvailable
					  where bcmx.GetType () == typeof ( BitmapColorMapFromCalibrationFunction )
					  select bcmx as BitmapColorMapFromCalibrationFunction ).ToArray ();
				}
			set
				{
				// A static flag makes a nested assignment, for example from a
				// BitmapColorMapFromCalibrationFunctionCollChanged handler, do nothing; finally
				// clears the flag even on failure.
				if ( BitmapColorMapFromCalibrationFunctionCollActive )
					return;

				try
					{
					BitmapColorMapFromCalibrationFunctionCollActive = true;

					// Null is treated as an empty array, which removes every map of this exact
					// type.
					if ( value == null )
						value = new BitmapColorMapFromCalibrationFunction [ 0 ];

					// Maps of any other type, including derived classes, are kept, and the new set
					// is placed after them.
					BitmapColorMap [] ARegistered =
					( from bcmx in BitmapColorMapColl.BitmapColorMapAvailable
					  where bcmx.GetType () != typeof ( BitmapColorMapFromCalibrationFunction )
					  select bcmx ).ToArray ();

					BitmapColorMapColl.BitmapColorMapAvailable = ARegistered.Append ( value );

					// The sender is the type rather than an instance, because the collection is
					// static.
					if ( BitmapColorMapFromCalibrationFunctionCollChanged != null )
						BitmapColorMapFromCalibrationFunctionCollChanged ( typeof ( BitmapColorMapFromCalibrationFunction ) , EventArgs.Empty );
					}
				finally
					{
					BitmapColorMapFromCalibrationFunctionCollActive = false;
					}
				}
			}

		private static bool BitmapColorMapFromCalibrationFunctionCollActive = false;

		/// <summary>
		/// Triggers when the content of the collection BitmapColorMapFromCalibrationFunctionColl has changed.
		/// </summary>
		public static event EventHandler BitmapColorMapFromCalibrationFunctionCollChanged;

		/// <summary>
		/// Adds provided color maps to BitmapColorMapFromCalibrationFunctionColl.
		/// </summary>
		public static void BitmapColorMapFromCalibrationFunctionColl_Add
			( params BitmapColorMapFromCalibrationFunction [] Maps )
			{
			// Reads the current set and writes it back with Maps appended, so the setter's event
			// fires once.
			BitmapColorMapFromCalibrationFunctionColl =
				BitmapColorMapFromCalibrationFunctionColl.Append ( Maps );
			}

		/// <summary>
		/// Builds a collection from pre-registered maps.
		/// </summary>
		public static void BitmapColorMapFromCalibrationFunctionCollFromBitmapColorMapAvailable ()
			{
			// Writes the current exact-type maps back through the setter, which moves them to the
			// end of the shared list and raises the change event.
			BitmapColorMapFromCalibrationFunctionColl =
				( from bcmx in BitmapColorMapColl.BitmapColorMapAvailable
				  where bcmx.GetType () == typeof ( BitmapColorMapFromCalibrationFunction )
				  select bcmx as BitmapColorMapFromCalibrationFunction ).ToArray ();
			}

		/// <summary>
		/// X2d clamps X to at least this value, so X = 0 gives d = 200 instead of infinity.
		/// </summary>
		public const double LogCutoff = 1e-200;
		/// <summary>
		/// d2X limits the exponent -d to this value, capping X at 1e300.
		/// </summary>
		public const double ExpCutoff = 300;

		/// <summary>
		/// Half-width of Range_RelativeThickness around 1, which gives 0.75 to 1.25.
		/// </summary>
		private const double RangeRelativeThicknessRelative = 0.25;

		//---------------------------------------------------------------------

		private CalibrationFunction CalibrationFunction_;

		/// <summary>
		/// Dose from each channel value, taken from the calibration function; these are null while
		/// no valid function is set, which makes IsValid false.
		/// </summary>
		private Func<double,double> FromR;
		private Func<double , double> FromG;
		private Func<double , double> FromB;

		public static IRangeScalar Range_RelativeThickness =
			new RangeScalar ( 1 - RangeRelativeThicknessRelative , 1 + RangeRelativeThicknessRelative );
		public static double RangeExtensionRelative = 0.1;
		public static double RangeMax_Min = 0.02;
		public static string NameColorChannel_Prefix = "Dose map";

		private static readonly double ln10 = Math.Log ( 10 );

		//-------------------------------------------------------------------------

		/// <summary>
		/// Converts X to d = -log10 ( X ), X being limited to LogCutoff.
		/// </summary>
		public static double X2d ( double X )
			{
			// Example: X = 0.1 gives d = 1.
			return ( -Math.Log10 ( Math.Max ( BitmapColorMapFromCalibrationFunction.LogCutoff , X ) ) );
			}

		/// <summary>
		/// Derivative dd / dX. 
		/// </summary>
		public static double X2d_dX ( double X )
			{
			if ( X < LogCutoff )
				return ( 0 );

			// Example: X = 0.1 gives -1 / (2.3026 * 0.1) ≈ -4.343; below LogCutoff the clamped
			// function is flat, so 0 is returned.
			return ( -1 / ( ln10 * X ) );
			}

		/// <summary>
		/// Converts d to X = 10^-d, the exponent being limited to ExpCutoff.
		/// </summary>
		public static double d2X ( double d )
			{
			// Example: d = 2 gives X = 0.01.
			return ( Math.Pow ( 10 , Math.Min ( ExpCutoff , -d ) ) );
			}

		/// <summary>
		/// Derivative dX / dd.
		/// </summary>
		public static double d2X_dd ( double d )
			{
			if ( d > ExpCutoff )
				return ( 0 );

			// Zero above ExpCutoff; otherwise -ln10 * 10^-d, which is about -0.2303 for d = 1.
			return ( -BitmapColorMapFromCalibrationFunction.ln10 *
				( Math.Pow ( 10 , Math.Min ( BitmapColorMapFromCalibrationFunction.ExpCutoff , -d ) ) ) );
			}

		/// <summary>
		/// Second derivative dX^2 / dd^2.
		/// </summary>
		public static double d2X_d2d ( double d )
			{
			if ( d > ExpCutoff )
				return ( 0 );

			// Positive ln10² * 10^-d, about 0.5302 for d = 1; zero above ExpCutoff.
			return ( ln10 * ln10 *
				( Math.Pow ( 10 , Math.Min ( BitmapColorMapFromCalibrationFunction.ExpCutoff , -d ) ) ) );
			}

		//---------------------------------------------------------------------

		/// <summary>
		/// Default constructor
		/// </summary>
		public BitmapColorMapFromCalibrationFunction ()
			{
			// Channel names are the prefix plus the channel's display name; the prefix is read
			// here, so later changes to it affect only maps built afterwards.
			Icon = Resources.Icons.PreDef.DoseMapFromRxx;

			NameColorChannel [ ColorChannel.Red ] =
				NameColorChannel_Prefix + " " + ColorChannel.Red.DisplayName ();
			NameColorChannel [ ColorChannel.Green ] =
				NameColorChannel_Prefix + " " + ColorChannel.Green.DisplayName ();
			NameColorChannel [ ColorChannel.Blue ] =
				NameColorChannel_Prefix + " " + ColorChannel.Blue.DisplayName ();
			}

		//-------------------------------------------------------------------------

		public BitmapColorMapFromCalibrationFunction ( CalibrationFunction CalibrationFunction ) :
			this ()
			{
			// Goes through the property, so an invalid function is dropped and the cached
			// functions, units, ranges and event are all set.
			this.CalibrationFunction = CalibrationFunction;
			}

		//-------------------------------------------------------------------------

		/// <summary>
		/// Copy constructor.
		/// </summary>
		public BitmapColorMapFromCalibrationFunction ( BitmapColorMapFromCalibrationFunction From ) :
			base ( From )
			{
			// Clones the source's function so the copy does not share it; assigning through the
			// property rebuilds the cached functions.
			CalibrationFunction = From.CalibrationFunction_ != null ?
				From.CalibrationFunction_.Clone () as CalibrationFunction : null;
			}

		//-------------------------------------------------------------------------

		public override void GetObjectData ( string prefix , ISerializationInfo info ,
			IStreamingContext context )
			{
			// Keys are prefix + "_1" for the calibration function and prefix + "_0" as the base
			// prefix, so prefix "Map" stores "Map_1" and passes "Map_0" on.
			prefix += "_";
			info.AddValue ( prefix + 1.ToString () , CalibrationFunction_ );

			base.GetObjectData ( prefix + 0.ToString () , info , context );
			}

		public override void SetObjectData ( string prefix , ISerializationInfo info ,
			IStreamingContext context )
			{
			prefix += "_";
			// Restored through the property, so an invalid stored function ends up as null; the
			// keys must match GetObjectData.
			CalibrationFunction = info.GetValue ( prefix + 1.ToString () ,
				typeof ( CalibrationFunction ) ) as CalibrationFunction;

			base.SetObjectData ( prefix + 0.ToString () , info , context );
			}

		//-------------------------------------------------------------------------------------

		/// <summary>
		/// Assignment operator.
		/// </summary>
		public void CopyFrom ( BitmapColorMapFromCalibrationFunction From )
			{
			base.CopyFrom ( From );

			// Clones the function, like the copy constructor, after the base state has been
			// copied.
			CalibrationFunction = From.CalibrationFunction != null ?
				From.CalibrationFunction.Clone () as CalibrationFunction : null;
			}

		public override bool IsValid ()
			{
			// True once a valid calibration function has been assigned.
			return ( FromR != null && FromG != null && FromB != null );
			}

		public override ColorF ColorFMap ( ColorF colF )
			{
			// Alpha is kept; each channel goes through its From function to a dose, and then to
			// 0..1 over that channel's Range. The From functions must be set, so check IsValid
			// first.
			return
				ColorF.FromArgb ( colF.A ,
					( float ) Range [ ColorChannel.Red ].ScaleTo01 ( FromR ( colF.R ) ) ,
					( float ) Range [ ColorChannel.Green ].ScaleTo01 ( FromG ( colF.G ) ) ,
					( float ) Range [ ColorChannel.Blue ].ScaleTo01 ( FromB ( colF.B ) ) );
			}

		/// <summary>
		/// Calibration function from which dose and relative thickness is derived.
		/// </summary>
		public CalibrationFunction CalibrationFunction
			{
			get
				{
				return ( CalibrationFunction_ );
				}
			set
				{
				try
					{
					// An invalid new value is dropped and the map is cleared.
					if ( value != null && !value.IsValid )
						value = null;

					// Reassigning the current function, or null while it is already null, returns
					// early with no event and no DataChanged.
					if ( value == CalibrationFunction_ )
						return;

					CalibrationFunction_ = value;

					if ( CalibrationFunction_ != null && CalibrationFunction_.IsValid )
						{
						// Only the inverse From functions are cached; the To functions are used
						// just for their ranges below.
						FromR = CalibrationFunction_.FromRed.Fct;
						FromG = CalibrationFunction_.FromGreen.Fct;
						FromB = CalibrationFunction_.FromBlue.Fct;

						UnitId [ ColorChannel.Red ] = CalibrationFunction.UnitId;
						UnitId [ ColorChannel.Green ] = CalibrationFunction.UnitId;
						UnitId [ ColorChannel.Blue ] = CalibrationFunction.UnitId;

						// Each range runs from 0 to the larger of RangeMax_Min and the To
						// function's maximum widened by RangeExtensionRelative. A maximum of 5
						// gives 0 to 5.5, and a maximum of 0.01 gives 0.02. A channel whose To
						// function is null keeps its previous range.
						if ( CalibrationFunction.ToRed != null )
							Range [ ColorChannel.Red ] = new RangeScalar ( 0 ,
								Math.Max ( RangeMax_Min , CalibrationFunction.ToRed.Range.Max * ( 1 + RangeExtensionRelative ) ) );

						if ( CalibrationFunction.ToGreen != null )
							Range [ ColorChannel.Green ] = new RangeScalar ( 0 ,
								Math.Max ( RangeMax_Min , CalibrationFunction.ToGreen.Range.Max * ( 1 + RangeExtensionRelative ) ) );

						if ( CalibrationFunction.ToBlue != null )
							Range [ ColorChannel.Blue ] = new RangeScalar ( 0 ,
								Math.Max ( RangeMax_Min , CalibrationFunction.ToBlue.Range.Max * ( 1 + RangeExtensionRelative ) ) );
						}
					else
						{
						// Units and ranges are left as they were when the function is cleared.
						FromR = null;
						FromG = null;
						FromB = null;
						}

					DataChanged = true;

					// Derived maps hook this event to rebuild their own cached functions and
					// ranges after these base values are set.
					if ( CalibrationFunctionChanged != null )
						CalibrationFunctionChanged ( this , EventArgs.Empty );
					}
				catch ( Exception Exc )
					{
					// Exceptions are reported through ExceptionRequest together with the
					// function's text; fields assigned before the failure stay assigned.
					ExceptionRequest ( "BitmapColorMapFromCalibrationFunction.set_CalibrationFunction: Exception assigning calibration function '" +
						value + "'." , Exc );
					}
				}
			}

		/// <summary>
		/// Triggers when the calibration function has changed.
		/// </summary>
		public event EventHandler CalibrationFunctionChanged;

		//-------------------------------------------------------------------------

		/// <summary>
		/// Clone operator.
		/// </summary>
		public override object Clone ()
			{
			// Uses the copy constructor, so the clone owns its own calibration function.
			return ( new BitmapColorMapFromCalibrationFunction ( this ) );
			}

		//---------------------------------------------------------------------
		}
	}
