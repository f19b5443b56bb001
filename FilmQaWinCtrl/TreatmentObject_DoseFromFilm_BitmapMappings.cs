/*
 * Turns scanned film colors into per-channel dose maps through a calibration function, with one
 * color channel used as a reference to correct the other two; the three classes differ in how that
 * reference enters. Each class stores the calibration's per-channel functions in delegate fields.
 * A handler on CalibrationFunctionChanged refills those fields and calls UpdateData, which resets
 * the channel names, units and ranges. Constructors set the reference channel, then Initialize
 * subscribes the handler and runs it once, so IsValid is true only after a non-null function has
 * been seen. ColorFMap then maps one ColorF pixel to an output ColorF, with each channel scaled to
 * [0,1] by its Range entry.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using System.ComponentModel;
using System.Reflection;

using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
	#region BitmapColorMapFromCalibrationFunction_RefChannelDoseIndependent
	/// <summary>
	/// The reference channel's value at zero dose is the baseline. The ratio of baseline darkening
	/// (1 minus the value) to measured darkening is the relative thickness, which rescales the
	/// other channels before they are inverted. The reference channel's output is that ratio
	/// itself.
	/// </summary>
	[DisplayName("Color to dose map (dose independent reference channel)")]
	public class BitmapColorMapFromCalibrationFunction_RefChannelDoseIndependent : BitmapColorMapFromCalibrationFunction, IBitmapColorDoseMapExtension, IRecurSerializable, ICloneable
	{
		/// <summary>
		/// Prefix for the dose-channel names. UpdateData reads it, so a change shows only after the
		/// next UpdateData run.
		/// </summary>
		static public string
			NameColorChannel_Prefix = "Dose map";

		/// <summary>
		/// Filled from the calibration's FromRed/FromGreen/FromBlue by the Initialize handler, and
		/// null when there is no function. ColorFMap calls them without null checks, so IsValid
		/// must hold first.
		/// </summary>
		private Func<double, double>
			FromR, FromG, FromB// /< [0,1] revers-M-maps
		;
		

		private ColorChannel ColorChannel_CalibrationReference_ = TreatmentObject_DoseFromFilm.ColorChannel_CalibrationReference_Default;
		/// <summary>
		/// Recomputed by UpdateData from the reference channel's To function at dose 0, and NaN
		/// without a function. In that case every RelRT in ColorFMap is NaN.
		/// </summary>
		private float
			ColorChannel_Ref0 = float.NaN; //< dose->0 value of ColorChannel_CalibrationReference_

		public BitmapColorMapFromCalibrationFunction_RefChannelDoseIndependent()
		{
			UpdateData();
			Initialize();
		}
		/// <param name="ColorChannel_CalibrationReference">Color channel of CalibrationFunction used as relative thickness.</param>
		public BitmapColorMapFromCalibrationFunction_RefChannelDoseIndependent(CalibrationFunction CalibrationFunction, ColorChannel ColorChannel_CalibrationReference)
			: base(CalibrationFunction)
		{
			// The setter returns early when the value equals the field's default and then never
			// calls UpdateData. The explicit UpdateData on the next line names the reference
			// channel in that case.
			this.ColorChannel_CalibrationReference = ColorChannel_CalibrationReference;
			UpdateData();
			Initialize();
		}
		/// <summary>
		/// The channel is copied through the setter. The function fields are filled by Initialize
		/// from the function the base copied.
		/// </summary>
		public BitmapColorMapFromCalibrationFunction_RefChannelDoseIndependent(BitmapColorMapFromCalibrationFunction_RefChannelDoseIndependent From)
			: base(From)
		{
			ColorChannel_CalibrationReference = From.ColorChannel_CalibrationReference;
			Initialize();
		}

		/// <summary>
		/// Each constructor calls this once. A second call would add a second handler, so every
		/// function change would refill the fields twice.
		/// </summary>
		private void Initialize()
		{
			EventHandler CalibrationFunction_Changed = (sender, args) =>
			{
				// Read into a local so the null check and the three reads use the same instance.
				CalibrationFunction CalibrationFunction = this.CalibrationFunction;
				if (CalibrationFunction != null)
				{
					FromR = CalibrationFunction.FromRed.Fct;
					FromG = CalibrationFunction.FromGreen.Fct;
					FromB = CalibrationFunction.FromBlue.Fct;
				}
				else
				{
					FromR = null;
					FromG = null;
					FromB = null;
				}
				// Also refreshes ColorChannel_Ref0 and the dose ranges from the new function,
				// which ColorFMap relies on.
				UpdateData();
			};
			CalibrationFunctionChanged += CalibrationFunction_Changed;
			// The base constructor sets the function before this subscription, so the handler runs once here.
			CalibrationFunction_Changed(this, EventArgs.Empty);
		}

		///<summary> Color channel of CalibrationFunction used as relative thickness.</summary>
		public ColorChannel ColorChannel_CalibrationReference
		{
			get { return ColorChannel_CalibrationReference_; }
			set
			{
				// Undefined values, such as an integer cast to ColorChannel, are replaced by the
				// default instead of being stored or rejected.
				if (!Enum.IsDefined(typeof(ColorChannel), value)) value = TreatmentObject_DoseFromFilm.ColorChannel_CalibrationReference_Default;
				// Assigning the current channel neither marks DataChanged nor raises the event.
				if (value == ColorChannel_CalibrationReference_) return; //no change
				ColorChannel_CalibrationReference_ = value;
				UpdateData(); // NameColorChannel, Range depend on ColorChannel_CalibrationReference_
				DataChanged = true;
				// Raised after the field and tables are updated, so handlers see the new channel's
				// names and ranges.
				if (ColorChannel_CalibrationReferenceChanged != null) ColorChannel_CalibrationReferenceChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ColorChannel_CalibrationReferenceChanged;

		/// <summary>
		/// Works in two passes: all three channels first get dose entries, then the reference
		/// channel's entries are overwritten with relative-thickness ones. Reversing the order
		/// would label the reference channel as a dose.
		/// </summary>
		private void UpdateData()
		{
			var CalibrationFunction = this.CalibrationFunction;

			NameColorChannel[ColorChannel.ColorChannel_R] = NameColorChannel_Prefix + " " + ColorChannel.ColorChannel_R.DisplayName();
			NameColorChannel[ColorChannel.ColorChannel_G] = NameColorChannel_Prefix + " " + ColorChannel.ColorChannel_G.DisplayName();
			NameColorChannel[ColorChannel.ColorChannel_B] = NameColorChannel_Prefix + " " + ColorChannel.ColorChannel_B.DisplayName();
			if (CalibrationFunction != null)
			{
				// With a function, dose channels take its unit and the ranges of its
				// ToRed/ToGreen/ToBlue functions. Without one, they fall back to
				// UnitId.ColorChannel and RangeScalar.Zero2One.
				UnitId[ColorChannel.ColorChannel_R] = UnitId[ColorChannel.ColorChannel_G] = UnitId[ColorChannel.ColorChannel_B] = CalibrationFunction.UnitId;
				Range[ColorChannel.ColorChannel_R] = CalibrationFunction.ToRed.Range;
				Range[ColorChannel.ColorChannel_G] = CalibrationFunction.ToGreen.Range;
				Range[ColorChannel.ColorChannel_B] = CalibrationFunction.ToBlue.Range;

				// Example: if the reference To function gives 0.8 at dose 0, ColorChannel_Ref0 is
				// 0.8, and a pixel whose reference value is 0.8 gets RelRT = 0.2 / 0.2 = 1.
				ColorChannel_Ref0 = (float)CalibrationFunction.ToColor(ColorChannel_CalibrationReference_).Fct(0);
			}
			else
			{
				UnitId[ColorChannel.ColorChannel_R]	= UnitId[ColorChannel.ColorChannel_G] = UnitId[ColorChannel.ColorChannel_B] = Basics.UnitId.ColorChannel;
				Range[ColorChannel.ColorChannel_R] = Range[ColorChannel.ColorChannel_G] = Range[ColorChannel.ColorChannel_B] = RangeScalar.Zero2One;

				ColorChannel_Ref0 = float.NaN;
			}

			NameColorChannel[ColorChannel_CalibrationReference] = "Relative film thickness " + ColorChannel_CalibrationReference.DisplayName();
			UnitId[ColorChannel_CalibrationReference]		= Basics.UnitId.Reduced;
			Range[ColorChannel_CalibrationReference] = BitmapColorMapFromCalibrationFunction.Range_RelativeThickness;

		}

		/// <summary>
		/// ColorChannel_Ref0 is computed from the same function in the same handler pass as these
		/// delegates.
		/// </summary>
		public override bool IsValid() { return FromR != null && FromG != null && FromB != null; }

		/// <summary>
		/// Example with reference red, ColorChannel_Ref0 = 0.8 and a pixel with R = 0.75, G = 0.5:
		/// RelRT = 0.2 / 0.25 = 0.8. Green is inverted at 1 - 0.5 * 0.8 = 0.6, and red carries 0.8
		/// scaled by the relative-thickness range. Alpha passes through unchanged.
		/// </summary>
		public override ColorF ColorFMap(ColorF colF)
		{
			switch (ColorChannel_CalibrationReference_)
			{

				case ColorChannel.ColorChannel_R:
					{
						// A reference value of 1 makes the denominator zero. Float division then
						// yields infinity, or NaN if ColorChannel_Ref0 is also 1, rather than an
						// exception.
						float RelRT = (1 - ColorChannel_Ref0) / (1 - colF.R);
						return ColorF.FromArgb(colF.A, (float)Range[ColorChannel.ColorChannel_R].ScaleTo01(RelRT), (float)Range[ColorChannel.ColorChannel_G].ScaleTo01(FromG(1 - (1 - colF.G) * RelRT)), (float)Range[ColorChannel.ColorChannel_B].ScaleTo01(FromB(1 - (1 - colF.B) * RelRT)), true);
					}

				case ColorChannel.ColorChannel_G:
					{
						float RelRT = (1 - ColorChannel_Ref0) / (1 - colF.G);
						return ColorF.FromArgb(colF.A, (float)Range[ColorChannel.ColorChannel_R].ScaleTo01(FromR(1 - (1 - colF.R) * RelRT)), (float)Range[ColorChannel.ColorChannel_G].ScaleTo01(RelRT), (float)Range[ColorChannel.ColorChannel_B].ScaleTo01(FromB(1 - (1 - colF.B) * RelRT)), true);
					}

				case ColorChannel.ColorChannel_B:
					{
						float RelRT = (1 - ColorChannel_Ref0) / (1 - colF.B);
						return ColorF.FromArgb(colF.A, (float)Range[ColorChannel.ColorChannel_R].ScaleTo01(FromR(1 - (1 - colF.R) * RelRT)), (float)Range[ColorChannel.ColorChannel_G].ScaleTo01(FromG(1 - (1 - colF.G) * RelRT)), (float)Range[ColorChannel.ColorChannel_B].ScaleTo01(RelRT), true);
					}
			}

			return ColorF.Empty; // [ColorChannel_CalibrationReference_] was not any valid color channel
		}

		/// <summary>
		/// The copy constructor copies base state through base(From) and rebuilds the delegates for
		/// the copy's own function.
		/// </summary>
		public override object Clone() { return new BitmapColorMapFromCalibrationFunction_RefChannelDoseIndependent(this); }
	}
	#endregion

	#region BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentLinearized
	/// <summary>
	/// For each non-reference channel, the channel is inverted to a dose, the reference channel's
	/// darkening at that dose is predicted, and the result is divided by the measured reference
	/// darkening. Each channel is rescaled by its own ratio, and the reference output is the
	/// geometric mean of the two ratios.
	/// </summary>
	[DisplayName("Dose map using reference channel, linearized")]
	public class BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentLinearized : BitmapColorMapFromCalibrationFunction, IBitmapColorDoseMapExtension, IRecurSerializable, ICloneable
	{
		static public string
			NameColorChannel_Prefix = "Dose map";

		/// <summary>
		/// Filled from the calibration's From and To functions by the Initialize handler and nulled
		/// together. ColorFMap chains one channel's From into the reference channel's To, so all
		/// six are needed.
		/// </summary>
		private Func<double, double>
			FromR, FromG, FromB,// /< [0,1] revers-M-maps
			ToR, ToG, ToB
		; // (relative) dose maps

		private ColorChannel ColorChannel_CalibrationReference_ = TreatmentObject_DoseFromFilm.ColorChannel_CalibrationReference_Default;

		public BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentLinearized()
		{
			UpdateData();
			Initialize();
		}
		/// <param name="ColorChannel_CalibrationReference">Color channel of CalibrationFunction used as relative thickness.</param>
		public BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentLinearized(CalibrationFunction CalibrationFunction, ColorChannel ColorChannel_CalibrationReference)
			: base(CalibrationFunction)
		{
			// The explicit UpdateData covers the case where the setter returns early because the
			// channel equals the default.
			this.ColorChannel_CalibrationReference = ColorChannel_CalibrationReference;
			UpdateData();
			Initialize();
		}
		public BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentLinearized(BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentLinearized From)
			: base(From)
		{
			ColorChannel_CalibrationReference = From.ColorChannel_CalibrationReference;
			Initialize();
		}

		/// <summary>
		/// The handler runs immediately as well as on every later CalibrationFunctionChanged.
		/// </summary>
		private void Initialize()
		{
			EventHandler CalibrationFunction_Changed = (sender, args) =>
				{
					CalibrationFunction CalibrationFunction = this.CalibrationFunction;
					if (CalibrationFunction != null)
					{
						FromR = CalibrationFunction.FromRed.Fct;
						FromG = CalibrationFunction.FromGreen.Fct;
						FromB = CalibrationFunction.FromBlue.Fct;
						ToR = CalibrationFunction.ToRed.Fct;
						ToG = CalibrationFunction.ToGreen.Fct;
						ToB = CalibrationFunction.ToBlue.Fct;
					}
					else
					{
						FromR = null;
						FromG = null;
						FromB = null;
						ToR = null;
						ToG = null;
						ToB = null;
					}
					UpdateData();
				};
			CalibrationFunctionChanged += CalibrationFunction_Changed;
			// The base constructor sets the function before this subscription, so the handler runs once here.
			CalibrationFunction_Changed(this, EventArgs.Empty);
		}

		///<summary> Color channel of CalibrationFunction used as relative thickness.</summary>
		public ColorChannel ColorChannel_CalibrationReference
		{
			get { return ColorChannel_CalibrationReference_; }
			set
			{
				if (!Enum.IsDefined(typeof(ColorChannel), value)) value = TreatmentObject_DoseFromFilm.ColorChannel_CalibrationReference_Default;
				if (value == ColorChannel_CalibrationReference_) return; //no change
				ColorChannel_CalibrationReference_ = value;
				UpdateData(); // NameColorChannel, Range depend on ColorChannel_CalibrationReference_
				DataChanged = true;
				if (ColorChannel_CalibrationReferenceChanged != null) ColorChannel_CalibrationReferenceChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ColorChannel_CalibrationReferenceChanged;

		/// <summary>
		/// No zero-dose baseline is stored here. The reference channel's entries are still
		/// overwritten last, so its output is scaled by Range_RelativeThickness.
		/// </summary>
		private void UpdateData()
		{
			var CalibrationFunction = this.CalibrationFunction;

			NameColorChannel[ColorChannel.ColorChannel_R] = NameColorChannel_Prefix + " " + ColorChannel.ColorChannel_R.DisplayName();
			NameColorChannel[ColorChannel.ColorChannel_G] = NameColorChannel_Prefix + " " + ColorChannel.ColorChannel_G.DisplayName();
			NameColorChannel[ColorChannel.ColorChannel_B] = NameColorChannel_Prefix + " " + ColorChannel.ColorChannel_B.DisplayName();
			if (CalibrationFunction != null)
			{
				UnitId[ColorChannel.ColorChannel_R] = UnitId[ColorChannel.ColorChannel_G] = UnitId[ColorChannel.ColorChannel_B] = CalibrationFunction.UnitId;
				Range[ColorChannel.ColorChannel_R] = CalibrationFunction.ToRed.Range;
				Range[ColorChannel.ColorChannel_G] = CalibrationFunction.ToGreen.Range;
				Range[ColorChannel.ColorChannel_B] = CalibrationFunction.ToBlue.Range;
			}
			else
			{
				UnitId[ColorChannel.ColorChannel_R] = UnitId[ColorChannel.ColorChannel_G] = UnitId[ColorChannel.ColorChannel_B] = Basics.UnitId.ColorChannel;
				Range[ColorChannel.ColorChannel_R] = Range[ColorChannel.ColorChannel_G] = Range[ColorChannel.ColorChannel_B] = RangeScalar.Zero2One;
			}

			NameColorChannel[ColorChannel_CalibrationReference] = "Relative film thickness " + ColorChannel_CalibrationReference.DisplayName();
			UnitId[ColorChannel_CalibrationReference] = Basics.UnitId.Reduced;
			Range[ColorChannel_CalibrationReference] = BitmapColorMapFromCalibrationFunction.Range_RelativeThickness;
			// Set on every pass, so each constructor leaves the icon set.
			Icon = Resources.Icons.PreDef.DoseMapFromRxB;
		}

		/// <summary>
		/// All six come from one function in one handler pass, so they are null or non-null
		/// together.
		/// </summary>
		public override bool IsValid() { return FromR != null && FromG != null && FromB != null && ToR != null && ToG != null && ToB != null; }

		/// <summary>
		/// Example with reference red: if FromG(0.6) is a dose whose ToR value is 0.7 and the pixel
		/// has R = 0.75, then gG = 0.3 / 0.25 = 1.2 before Nearest. Green is then inverted at 1 -
		/// 0.4 * 1.2 = 0.52, and red carries sqrt(gG * gB).
		/// </summary>
		public override ColorF ColorFMap(ColorF colF)
		{
			switch (ColorChannel_CalibrationReference_)
			{

				case ColorChannel.ColorChannel_R:
					{
						// Each ratio passes through Range_RelativeThickness.Nearest before it
						// rescales a channel or enters the geometric mean. Both ratios share the
						// measured reference darkening as denominator.
						float gG = (float)BitmapColorMapFromCalibrationFunction.Range_RelativeThickness.Nearest((1 - ToR(FromG(colF.G))) / (1 - colF.R)); //find equivalent (in terms of color percentage) dose for color [0, colF.G]
						float gB = (float)BitmapColorMapFromCalibrationFunction.Range_RelativeThickness.Nearest((1 - ToR(FromB(colF.B))) / (1 - colF.R)); //find equivalent (in terms of color percentage) dose for color [0, colF.B]
						return ColorF.FromArgb(colF.A, (float)Range[ColorChannel.ColorChannel_R].ScaleTo01(Math.Sqrt(gG * gB)), (float)Range[ColorChannel.ColorChannel_G].ScaleTo01(FromG(1 - (1 - colF.G) * gG)), (float)Range[ColorChannel.ColorChannel_B].ScaleTo01(FromB(1 - (1 - colF.B) * gB)), true);
					}

				case ColorChannel.ColorChannel_G:
					{
						// Same scheme with green as reference: red and blue are each inverted,
						// taken through ToG, and compared with the measured green darkening.
						float gR = (float)BitmapColorMapFromCalibrationFunction.Range_RelativeThickness.Nearest((1 - ToG(FromR(colF.R))) / (1 - colF.G)); //find equivalent (in terms of color percentage) dose for color [0, colF.R]
						float gB = (float)BitmapColorMapFromCalibrationFunction.Range_RelativeThickness.Nearest((1 - ToG(FromB(colF.B))) / (1 - colF.G)); //find equivalent (in terms of color percentage) dose for color [0, colF.B]
						return ColorF.FromArgb(colF.A, (float)Range[ColorChannel.ColorChannel_R].ScaleTo01(FromR(1 - (1 - colF.R) * gR)), (float)Range[ColorChannel.ColorChannel_G].ScaleTo01(Math.Sqrt(gR * gB)), (float)Range[ColorChannel.ColorChannel_B].ScaleTo01(FromB(1 - (1 - colF.B) * gB)), true);
					}

				case ColorChannel.ColorChannel_B:
					{
						// Same scheme with blue as reference, using ToB on the red and green
						// doses.
						float gR = (float)BitmapColorMapFromCalibrationFunction.Range_RelativeThickness.Nearest((1 - ToB(FromR(colF.R))) / (1 - colF.B)); //find equivalent (in terms of color percentage) dose for color [0, colF.R]
						float gG = (float)BitmapColorMapFromCalibrationFunction.Range_RelativeThickness.Nearest((1 - ToB(FromG(colF.G))) / (1 - colF.B)); //find equivalent (in terms of color percentage) dose for color [0, colF.G]
						return ColorF.FromArgb(colF.A, (float)Range[ColorChannel.ColorChannel_R].ScaleTo01(FromR(1 - (1 - colF.R) * gR)), (float)Range[ColorChannel.ColorChannel_G].ScaleTo01(FromG(1 - (1 - colF.G) * gG)), (float)Range[ColorChannel.ColorChannel_B].ScaleTo01(Math.Sqrt(gR * gG)), true);
					}
			}

			return ColorF.Empty; // [ColorChannel_CalibrationReference_] was not any valid color channel
		}

		public override object Clone() { return new BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentLinearized(this); }

	}
	#endregion

	#region BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentDensity
	/// <summary>
	/// For each non-reference channel, Newton iteration starting from the channel's direct dose
	/// finds the dose at which the calibrated colors' X2d ratio equals the measured colors' X2d
	/// ratio. The reference channel keeps its direct dose.
	/// </summary>
	[DisplayName("Dose map using density reference channel")]
	public class BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentDensity : BitmapColorMapFromCalibrationFunction, IBitmapColorDoseMapExtension, IRecurSerializable, ICloneable
	{
		static public string
			NameColorChannel_Prefix = "Dose map";

		/// <summary>
		/// The _dD delegates call the To functions with a second argument of 1. Dose uses them in
		/// the Newton derivative.
		/// </summary>
		private Func<double, double>
			FromR, FromG, FromB,// /< [0,1] revers-M-maps
			ToR, ToG, ToB,
			ToR_dD, ToG_dD, ToB_dD
		; // (relative) dose maps

		private ColorChannel ColorChannel_CalibrationReference_ = TreatmentObject_DoseFromFilm.ColorChannel_CalibrationReference_Default;

		/// <summary>
		/// One solver per map, shared by all Dose calls. Dose overwrites its F and dF each time, so
		/// ColorFMap calls on the same instance must not overlap. A clone gets its own solver
		/// through this initializer.
		/// </summary>
		private NewtonScalar ns_Solver = new NewtonScalar();

		public BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentDensity()
		{
			UpdateData();
			Initialize();
		}
		/// <param name="ColorChannel_CalibrationReference">Color channel of CalibrationFunction used as reference.</param>
		public BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentDensity(CalibrationFunction CalibrationFunction, ColorChannel ColorChannel_CalibrationReference)
			: base(CalibrationFunction)
		{
			// The explicit UpdateData covers the case where the setter returns early because the
			// channel equals the default.
			this.ColorChannel_CalibrationReference = ColorChannel_CalibrationReference;
			UpdateData();
			Initialize();
		}
		public BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentDensity(BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentDensity From)
			: base(From)
		{
			ColorChannel_CalibrationReference = From.ColorChannel_CalibrationReference;
			Initialize();
		}

		/// <summary>
		/// The _dD lambdas capture the local CalibrationFunction of one handler run. A later change
		/// replaces them with new lambdas rather than redirecting the old ones.
		/// </summary>
		private void Initialize()
		{
			EventHandler CalibrationFunction_Changed = (sender, args) =>
			{
				CalibrationFunction CalibrationFunction = this.CalibrationFunction;
				if (CalibrationFunction != null)
				{
					FromR = CalibrationFunction.FromRed.Fct;
					FromG = CalibrationFunction.FromGreen.Fct;
					FromB = CalibrationFunction.FromBlue.Fct;
					ToR = CalibrationFunction.ToRed.Fct;
					ToG = CalibrationFunction.ToGreen.Fct;
					ToB = CalibrationFunction.ToBlue.Fct;
					ToR_dD = (double dx) => CalibrationFunction.ToRed.Fct(dx, 1);
					ToG_dD = (double dx) => CalibrationFunction.ToGreen.Fct(dx, 1);
					ToB_dD = (double dx) => CalibrationFunction.ToBlue.Fct(dx, 1);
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
				UpdateData();
			};
			CalibrationFunctionChanged += CalibrationFunction_Changed;
			// The base constructor sets the function before this subscription, so the handler runs once here.
			CalibrationFunction_Changed(this, EventArgs.Empty);
		}

		///<summary> Color channel of CalibrationFunction used as reference.</summary>
		public ColorChannel ColorChannel_CalibrationReference
		{
			get { return ColorChannel_CalibrationReference_; }
			set
			{
				if (!Enum.IsDefined(typeof(ColorChannel), value)) value = TreatmentObject_DoseFromFilm.ColorChannel_CalibrationReference_Default;
				if (value == ColorChannel_CalibrationReference_) return; //no change
				ColorChannel_CalibrationReference_ = value;
				UpdateData(); // NameColorChannel depends on ColorChannel_CalibrationReference_
				DataChanged = true;
				if (ColorChannel_CalibrationReferenceChanged != null) ColorChannel_CalibrationReferenceChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ColorChannel_CalibrationReferenceChanged;

		/// <summary>
		/// Here the reference channel keeps the dose unit and range, and only its name changes. The
		/// three names are reassigned first on each run, so " (ref)" is appended once rather than
		/// growing with each call.
		/// </summary>
		private void UpdateData()
		{
			var CalibrationFunction = this.CalibrationFunction;

			NameColorChannel[ColorChannel.ColorChannel_R] = NameColorChannel_Prefix + " " + ColorChannel.ColorChannel_R.DisplayName();
			NameColorChannel[ColorChannel.ColorChannel_G] = NameColorChannel_Prefix + " " + ColorChannel.ColorChannel_G.DisplayName();
			NameColorChannel[ColorChannel.ColorChannel_B] = NameColorChannel_Prefix + " " + ColorChannel.ColorChannel_B.DisplayName();
			if (CalibrationFunction != null)
			{
				UnitId[ColorChannel.ColorChannel_R] = UnitId[ColorChannel.ColorChannel_G] = UnitId[ColorChannel.ColorChannel_B] = CalibrationFunction.UnitId;
				Range[ColorChannel.ColorChannel_R] = CalibrationFunction.ToRed.Range;
				Range[ColorChannel.ColorChannel_G] = CalibrationFunction.ToGreen.Range;
				Range[ColorChannel.ColorChannel_B] = CalibrationFunction.ToBlue.Range;
			}
			else
			{
				UnitId[ColorChannel.ColorChannel_R] = UnitId[ColorChannel.ColorChannel_G] = UnitId[ColorChannel.ColorChannel_B] = Basics.UnitId.ColorChannel;
				Range[ColorChannel.ColorChannel_R] = Range[ColorChannel.ColorChannel_G] = Range[ColorChannel.ColorChannel_B] = RangeScalar.Zero2One;
			}

			NameColorChannel[ColorChannel_CalibrationReference] += " (ref)";
			Icon = Resources.Icons.PreDef.DoseMapFromRxB;
		}

		/// <summary>
		/// All nine delegates are set or nulled together in one handler pass.
		/// </summary>
		public override bool IsValid() { return FromR != null && FromG != null && FromB != null && ToR != null && ToG != null && ToB != null && ToR_dD != null && ToG_dD != null && ToB_dD != null; }

		///<summary> Calculates dose from calibration functions when the dose is unknown, using D0 as a starting point.</summary>
		double Dose(
			double X, Func<double, double> X_F, Func<double, double> X_dF,
			double Xref, Func<double, double> Xref_F, Func<double, double> Xref_dF,
			double D0)
		{
			double d;
			try
			{
				// Keeps the start at or above 1E-199, so a zero or negative direct estimate still
				// gives Newton a positive starting dose.
				D0 = Math.Max(1E-199, D0);
				// The measured colors' X2d values are computed once per call. F is zero where
				// X2d(X_F(D)) / X2d(Xref_F(D)) equals Den_X / Den_Xref, written cross-multiplied
				// so F contains no division.
				double Den_X = X2d(X);
				double Den_Xref = X2d(Xref);
				ns_Solver.F = (D) => X2d(X_F(D)) * Den_Xref - X2d(Xref_F(D)) * Den_X;
				// F differentiated term by term with the chain rule: X2d_dX at each calibrated
				// color times that color's _dD value.
				ns_Solver.dF = (D) => X2d_dX(X_F(D)) * X_dF(D) * Den_Xref - X2d_dX(Xref_F(D)) * Xref_dF(D) * Den_X;
				// The root passes through float before being stored, so the returned double has
				// float precision.
				d = (float)ns_Solver.solve(D0);
			}
			catch { d = 0; }
			// Any exception inside the try, from the solver or from a calibration delegate, yields
			// a dose of 0.
			return d;
		}

		/// <summary>
		/// All three channels are first inverted directly. The switch then replaces the two
		/// non-reference doses with Newton roots started from those direct values. Example with
		/// reference red: OutG starts as FromG(G) and becomes the root of the green-versus-red
		/// equation found from there.
		/// </summary>
		public override ColorF ColorFMap(ColorF colF)
		{
			// These run before the switch, so they are evaluated even when the reference channel
			// is undefined and ColorF.Empty is returned.
			double OutR = FromR(colF.R);
			double OutG = FromG(colF.G);
			double OutB = FromB(colF.B);

			switch (ColorChannel_CalibrationReference_)
			{
				case ColorChannel.ColorChannel_R:
					OutG = Dose(colF.G, ToG, ToG_dD, colF.R, ToR, ToR_dD, OutG);
					OutB = Dose(colF.B, ToB, ToB_dD, colF.R, ToR, ToR_dD, OutB);
					break;

				case ColorChannel.ColorChannel_G:
					OutR = Dose(colF.R, ToR, ToR_dD, colF.G, ToG, ToG_dD, OutR);
					OutB = Dose(colF.B, ToB, ToB_dD, colF.G, ToG, ToG_dD, OutB);
					break;

				case ColorChannel.ColorChannel_B:
					OutR = Dose(colF.R, ToR, ToR_dD, colF.B, ToB, ToB_dD, OutR);
					OutG = Dose(colF.G, ToG, ToG_dD, colF.B, ToB, ToB_dD, OutG);
					break;

				default:
					return ColorF.Empty;// [ColorChannel_CalibrationReference_] was not any valid color channel
			}

			// Every channel, including the reference, is scaled by its dose range here.
			return ColorF.FromArgb(colF.A, (float)Range[ColorChannel.ColorChannel_R].ScaleTo01(OutR), (float)Range[ColorChannel.ColorChannel_G].ScaleTo01(OutG), (float)Range[ColorChannel.ColorChannel_B].ScaleTo01(OutB), true);
		}

		/// <summary>
		/// The copy constructor copies base state and rebuilds all nine delegates for the copy.
		/// </summary>
		public override object Clone() { return new BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentDensity(this); }

	}
	#endregion

}
