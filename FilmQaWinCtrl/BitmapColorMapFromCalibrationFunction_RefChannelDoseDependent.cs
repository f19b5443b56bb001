/*
 * Maps a film scan to dose in two channels and to relative film thickness in the third, the
 * reference channel. For each non-reference channel, a Newton solver finds the dose at which that
 * channel and the reference channel imply the same thickness factor. The reference channel's
 * output is the geometric mean of the two resulting thickness estimates. A handler on the base
 * CalibrationFunctionChanged event rebuilds the cached forward and inverse functions and
 * derivatives. UpdateData then sets names, units and ranges, replacing the base ranges.
 */
using System;

using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

using Basics;
using BasicsWinCtrl;

using Numerics;

namespace FilmQaWinCtrl
	{
	/// <summary>
	/// Implements a color map based on a calibration function.
	/// </summary>
	[DisplayName ( "Dose map using reference channel" )]
	[DisplayIcon ( "DoseMapFromRxB" )]
	public class BitmapColorMapFromCalibrationFunction_RefChannelDoseDependent :
		BitmapColorMapFromCalibrationFunction , IBitmapColorDoseMapExtension , IRecurSerializable , ICloneable
		{
		//-------------------------------------------------------------------------

		private Func<double , double> FromR;
		/// <summary>
		/// These hide the base fields of the same names; the base ColorFMap and IsValid use the
		/// base copies, while this class uses only its own.
		/// </summary>
		private Func<double , double> FromG;
		private Func<double , double> FromB;
		/// <summary>
		/// Forward functions from dose to channel value; the _dD variants give the first derivative
		/// used by the Newton solver.
		/// </summary>
		private Func<double , double> ToR;
		private Func<double , double> ToG;
		private Func<double , double> ToB;
		private Func<double , double> ToR_dD;
		private Func<double , double> ToG_dD;
		private Func<double , double> ToB_dD;

		//-------------------------------------------------------------------------

		/// <summary>
		/// Color channel that is used as calibration reference.
		/// </summary>
		private ColorChannel ColorChannel_CalibrationReference_ =
			TreatmentObject_DoseFromFilm.ColorChannel_CalibrationReference_Default;

		/// <summary>
		/// Hides the base prefix: the base constructor names the channels with the base value, and
		/// UpdateData renames them with this one.
		/// </summary>
		public static new string NameColorChannel_Prefix = "Dose map";

		/// <summary>
		/// One solver per instance; Dose replaces its F and dF on every call.
		/// </summary>
		private NewtonScalar ns_Solver = new NewtonScalar ();

		//---------------------------------------------------------------------

		/// <summary>
		/// Default constructor
		/// </summary>
		public BitmapColorMapFromCalibrationFunction_RefChannelDoseDependent ()
			{
			// No calibration function is set here, so UpdateData sets unit-less 0..1 ranges and
			// Initialize leaves every cached function null.
			UpdateData ();
			Initialize ();
			}

		//-------------------------------------------------------------------------

		public BitmapColorMapFromCalibrationFunction_RefChannelDoseDependent (
			CalibrationFunction CalibrationFunction , ColorChannel ColorChannel_CalibrationReference ) :
			base ( CalibrationFunction )
			{
			// In the base constructor the calibration function was assigned before the handler
			// existed, so Initialize fills these fields from it directly.
			this.ColorChannel_CalibrationReference = ColorChannel_CalibrationReference;
			UpdateData ();
			Initialize ();
			}

		//-------------------------------------------------------------------------

		/// <summary>
		/// Copy constructor.
		/// </summary>
		public BitmapColorMapFromCalibrationFunction_RefChannelDoseDependent (
			BitmapColorMapFromCalibrationFunction_RefChannelDoseDependent From ) :
			base ( From )
			{
			this.ColorChannel_CalibrationReference = From.ColorChannel_CalibrationReference;
			Initialize ();
			}

		/// <summary>
		/// Subscribes a handler that copies the From, To and derivative functions from the current
		/// calibration function, or sets them all to null, and then calls UpdateData. It also runs
		/// once immediately, because a function may already be set.
		/// </summary>
		private void Initialize ()
			{
			// These fields are filled from the current calibration function now and again on
			// every later change of it.
			EventHandler CalibrationFunction_Changed = ( sender , args ) =>
				{
				CalibrationFunction cf = CalibrationFunction;
				if ( cf != null )
					{
					FromR = cf.FromRed.Fct;
					FromG = cf.FromGreen.Fct;
					FromB = cf.FromBlue.Fct;
					ToR = cf.ToRed.Fct;
					ToG = cf.ToGreen.Fct;
					ToB = cf.ToBlue.Fct;
					// The derivative is requested through Fct's second argument 1; cf is captured,
					// so these keep using the function that was present when the handler ran.
					ToR_dD = ( dx ) => cf.ToRed.Fct ( dx , 1 );
					ToG_dD = ( dx ) => cf.ToGreen.Fct ( dx , 1 );
					ToB_dD = ( dx ) => cf.ToBlue.Fct ( dx , 1 );
					}
				else
					{
					FromR = null;
					FromG = null;
					FromB = null;
					ToR = null;
					ToG = null;
					ToB = null;
					ToR_dD = null;
					ToG_dD = null;
					ToB_dD = null;
					}

				// Runs after the base setter has set its widened ranges, so the ranges set here
				// replace them.
				UpdateData ();
				};
			// Each call adds another subscription, so Initialize is called only once per
			// constructor.
			CalibrationFunctionChanged += CalibrationFunction_Changed;
			CalibrationFunction_Changed ( this , EventArgs.Empty );
			}

		/// <summary>
		/// Gets or sets the color channel that is used as calibration reference.
		/// </summary>
		public ColorChannel ColorChannel_CalibrationReference
			{
			get
				{
				return ( ColorChannel_CalibrationReference_ );
				}
			set
				{
				// An undefined enum value falls back to the default reference channel.
				if ( !Enum.IsDefined ( typeof ( ColorChannel ) , value ) )
					value = TreatmentObject_DoseFromFilm.ColorChannel_CalibrationReference_Default;

				if ( value == ColorChannel_CalibrationReference_ )
					return;

				ColorChannel_CalibrationReference_ = value;
				// Only names, units and ranges depend on the reference channel, so the cached
				// functions need no rebuild.
				UpdateData ();

				DataChanged = true;

				if ( ColorChannel_CalibrationReferenceChanged != null )
					ColorChannel_CalibrationReferenceChanged ( this , EventArgs.Empty );
				}
			}

		/// <summary>
		/// Triggers when the field 'ColorChannel_CalibrationReference' changed.
		/// </summary>
		public event EventHandler ColorChannel_CalibrationReferenceChanged;

		//-------------------------------------------------------------------------

		private void UpdateData ()
			{
			CalibrationFunction cf = CalibrationFunction;

			NameColorChannel [ ColorChannel.Red ] = NameColorChannel_Prefix + " " + ColorChannel.Red.DisplayName ();
			NameColorChannel [ ColorChannel.Green ] = NameColorChannel_Prefix + " " + ColorChannel.Green.DisplayName ();
			NameColorChannel [ ColorChannel.Blue ] = NameColorChannel_Prefix + " " + ColorChannel.Blue.DisplayName ();
			if ( cf != null )
				{
				UnitId [ ColorChannel.Red ] = cf.UnitId;
				UnitId [ ColorChannel.Green ] = cf.UnitId;
				UnitId [ ColorChannel.Blue ] = cf.UnitId;

				Range [ ColorChannel.Red ] = cf.ToRed.Range;
				Range [ ColorChannel.Green ] = cf.ToGreen.Range;
				Range [ ColorChannel.Blue ] = cf.ToBlue.Range;
				}
			else
				{
				UnitId [ ColorChannel.Red ] = Basics.UnitId.ColorChannel;
				UnitId [ ColorChannel.Green ] = Basics.UnitId.ColorChannel;
				UnitId [ ColorChannel.Blue ] = Basics.UnitId.ColorChannel;

				Range [ ColorChannel.Red ] = RangeScalar.Zero2One;
				Range [ ColorChannel.Green ] = RangeScalar.Zero2One;
				Range [ ColorChannel.Blue ] = RangeScalar.Zero2One;
				}

			// Set last, so the reference channel's entries overwrite the dose entries written
			// above; with Red as reference, for example, red shows relative thickness over
			// 0.75..1.25.
			NameColorChannel [ ColorChannel_CalibrationReference ] = "Relative film thickness " + ColorChannel_CalibrationReference.DisplayName ();
			UnitId [ ColorChannel_CalibrationReference ] = Basics.UnitId.RelativeLength;
			Range [ ColorChannel_CalibrationReference ] = Range_RelativeThickness;
			}

		public override bool IsValid ()
			{
			return ( FromR != null && FromG != null && FromB != null &&
				ToR != null && ToG != null && ToB != null &&
				ToR_dD != null && ToG_dD != null && ToB_dD != null );
			}

		/// <summary>
		/// Finds the dose D with (1 - X) / (1 - X_F(D)) = (1 - Xref) / (1 - Xref_F(D)), meaning
		/// both channels see the same thickness scaling. It is written cross-multiplied to avoid
		/// division, and dF is its derivative in D.
		/// </summary>
		private double Dose ( double X , Func<double,double> X_F , Func<double,double> X_dF , double Xref ,
			Func<double,double> Xref_F , Func<double,double> Xref_dF , double D0 )
			{
			double ResultD;

			try
				{
				// The start value, which is the single-channel dose at each call site, is clamped
				// to be non-negative.
				D0 = Math.Max ( 0 , D0 );
				ns_Solver.F = ( D ) => ( 1 - X ) * ( 1 - Xref_F ( D ) ) - ( 1 - Xref ) * ( 1 - X_F ( D ) );
				ns_Solver.dF = ( D ) => -( 1 - X ) * Xref_dF ( D ) + ( 1 - Xref ) * X_dF ( D );
				// The result is rounded to float precision.
				ResultD = ( float ) ns_Solver.solve ( D0 );
				}
			catch
				{
				// Any solver failure yields a dose of 0 rather than an exception.
				ResultD = 0;
				}

			return ( ResultD );
			}

		public override ColorF ColorFMap ( ColorF colF )
			{
			// The reference channel picks which two channels get doses; an unknown value returns
			// ColorF.Empty.
			switch ( ColorChannel_CalibrationReference_ )
				{
				case ColorChannel.Red:
					// Each dose solve starts from that channel's single-channel dose.
					double GD0 = Dose ( colF.G , ToG , ToG_dD , colF.R , ToR , ToR_dD , FromG ( colF.G ) );
					double BD0 = Dose ( colF.B , ToB , ToB_dD , colF.R , ToR , ToR_dD , FromB ( colF.B ) );

					// Predicted over measured (1 - value) of the reference channel gives one
					// relative thickness estimate per solved dose; predicted 0.6 and measured 0.5
					// give 1.2.
					float GR = ( float ) ( 1 - ToR ( GD0 ) ) / ( 1 - colF.R );
					float BR = ( float ) ( 1 - ToR ( BD0 ) ) / ( 1 - colF.R );

					// Math.Sqrt(GR * BR) is the geometric mean of both estimates; 1.2 and 0.9 give
					// about 1.039.
					return ( ColorF.FromArgb ( colF.A ,
						( float ) Range [ ColorChannel.Red ].ScaleTo01 ( Math.Sqrt ( GR * BR ) ) ,
						( float ) Range [ ColorChannel.Green ].ScaleTo01 ( GD0 ) ,
						( float ) Range [ ColorChannel.Blue ].ScaleTo01 ( BD0 ) , true ) );

				case ColorChannel.Green:
					double RD0 = Dose ( colF.R , ToR , ToR_dD , colF.G , ToG , ToG_dD , FromR ( colF.R ) );
					double BD1 = Dose ( colF.B , ToB , ToB_dD , colF.G , ToG , ToG_dD , FromB ( colF.B ) );

					float RG = ( float ) ( 1 - ToG ( RD0 ) ) / ( 1 - colF.G );
					float BG = ( float ) ( 1 - ToG ( BD1 ) ) / ( 1 - colF.G );

					return ( ColorF.FromArgb ( colF.A ,
						( float ) Range [ ColorChannel.Red ].ScaleTo01 ( RD0 ) ,
						( float ) Range [ ColorChannel.Green ].ScaleTo01 ( Math.Sqrt ( RG * BG ) ) ,
						( float ) Range [ ColorChannel.Blue ].ScaleTo01 ( BD1 ) , true ) );

				case ColorChannel.Blue:
					double RD1 = Dose ( colF.R , ToR , ToR_dD , colF.B , ToB , ToB_dD , FromR ( colF.R ) );
					double GD1 = Dose ( colF.G , ToG , ToG_dD , colF.B , ToB , ToB_dD , FromG ( colF.G ) );

					float RB = ( float ) ( 1 - ToB ( RD1 ) ) / ( 1 - colF.B );
					float GB = ( float ) ( 1 - ToB ( GD1 ) ) / ( 1 - colF.B );

					return ( ColorF.FromArgb ( colF.A ,
						( float ) Range [ ColorChannel.Red ].ScaleTo01 ( RD1 ) ,
						( float ) Range [ ColorChannel.Green ].ScaleTo01 ( GD1 ) ,
						( float ) Range [ ColorChannel.Blue ].ScaleTo01 ( Math.Sqrt ( RB * GB ) ) , true ) );

				default:
					return ( ColorF.Empty );
				}
			}

		//-------------------------------------------------------------------------

		/// <summary>
		/// Clone operator.
		/// </summary>
		public override object Clone ()
			{
			// The copy constructor clones the calibration function and registers the handler
			// again.
			return ( new BitmapColorMapFromCalibrationFunction_RefChannelDoseDependent ( this ) );
			}

		//---------------------------------------------------------------------
		}
	}
