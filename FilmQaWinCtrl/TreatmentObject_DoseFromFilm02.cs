/*
 * Turns a scanned film bitmap into a dose map through a film-calibration dependence, and keeps the
 * film together with derived dose, relative-thickness and consistency bitmaps. Static fields hold
 * process-wide defaults such as auto-range flags, convolution smoothing filters and the composite
 * mode. GetObjectDataStatic and SetObjectDataStatic save and restore those defaults, and new
 * instances copy them in field initializers, the constructor or Initialize. Two static methods
 * build a modal input dialog on first use and reuse it on later calls. Both constructors run
 * Initialize, which hooks the change events and declares the calibration dependence, and
 * GetObjectData writes instance state under numbered keys after the base class data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	/// <summary>
	/// Dose map from film template.
	/// </summary>
	[LicenseProvider(typeof(BaseLicenseProvider))]
	[Description("Dose map derived from exposed film using calibration.")]
	[DisplayName("Dose map (single scan)")]
	public partial class TreatmentObject_DoseFromFilm02 : TreatmentObject, ITreatmentObject_DoseDistribution, IRegistrationTemplateRef, ITypeConversion<TreatmentObject_DoseFromFilm>, ITypeConversion<TreatmentObject_DoseFromFilm01>
	{
		#region Icon

		/// <summary>
		/// Returns an icon which describes the container.
		/// </summary>
		new public static Icon Icon
		{
			get { return Resources.Icons.PreDef.DocRadiation; }
		}

		#endregion
		#region UserDefinedRange

		/// <summary>
		/// One dialog shared by every caller: it is created on the first call to RangeInputDialog
		/// and reused on later calls.
		/// </summary>
		static private InputDialog RangeInputDialog_;

		/// <summary>
		/// User defined free scalar range checked and edited.
		/// </summary>
		static public InputDialog RangeInputDialog(IRangeScalar Range, IUnitId UnitId)
		{
			// The first open form, if any, supplies the dialog's appearance and is used to centre
			// it.
			FormCollection vFC = Application.OpenForms;
			RangeScalarWinCtrl vRangeScalarWinCtrl;
			if (RangeInputDialog_ == null)
			{
				vRangeScalarWinCtrl = new RangeScalarWinCtrl();
				vRangeScalarWinCtrl.LabelText = "Range";
				string vText = "User defined range to scale mapped image." + "\n" +
							   "Minimum/maximum of the range correspond with the minimum/maximum color channel value." + "\n" +
							   "Values outside the set range are truncated." + "\n" +
							   "Too wide range setting may lead to loss of accuracy.";
				RangeInputDialog_ = new InputDialog(vRangeScalarWinCtrl, vText);

				// With no open form, the new dialog keeps its own default size and position.
				if (vFC.Count > 0)
				{
					Form vForm0 = vFC[0];

					RangeInputDialog_.CopyFrom(vForm0);
					// Width is halved after CopyFrom, so the dialog is half the width of the first
					// open form.
					RangeInputDialog_.Width /= 2;
					RangeInputDialog_.CenterToForm(vForm0);
				}
			}
			else
			{
				// On reuse, the appearance is copied again, but the dialog is not resized or
				// recentred.
				if (vFC.Count > 0) RangeInputDialog_.CopyFrom(vFC[0]);

				// Gets back the RangeScalarWinCtrl created on the first call by going through the
				// InputWinCtrl that the dialog's ClientControl is cast to.
				vRangeScalarWinCtrl = (RangeInputDialog_.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl;
			}

			// Unit, range and label are set on every call, so a reused dialog shows the caller's
			// current values; the label replaces the "Range" text set at creation.
			vRangeScalarWinCtrl.UnitId = UnitId;
			vRangeScalarWinCtrl.Value = Range;

			vRangeScalarWinCtrl.LabelText = UnitId.Name + " range";

			return RangeInputDialog_;
		}

		#endregion

		#region UserDefinedMinimumDoseValue

		/// <summary>
		/// Cached like RangeInputDialog_: built once and reused.
		/// </summary>
		static private InputDialog ValueDoseOutOfRegionInputDialog_;

		/// <summary>
		/// User defined dose map default value outside regions.
		/// </summary>
		static public InputDialog ValueDoseOutOfRegionInputDialog(IRangeScalar Range, IUnitId UnitId)
		{
			FormCollection vFC = Application.OpenForms;
			UnitNumberWinCtrl vUnitNumberWinCtrl;
			if (ValueDoseOutOfRegionInputDialog_ == null)
			{
				vUnitNumberWinCtrl = new UnitNumberWinCtrl();

				vUnitNumberWinCtrl.LabelText = "Dose default value";
				// The description embeds UnitId.Name from the first call only; later calls with
				// another unit change the label but keep this text.
				string vText = "User defined " + UnitId.Name + " value used for all positions in the dose map outside of 'dose regions'." + "\n" +
							   "Values outside the set range of the dose map are truncated.";

				ValueDoseOutOfRegionInputDialog_ = new InputDialog(vUnitNumberWinCtrl, vText);

				if (vFC.Count > 0)
				{
					Form vForm0 = vFC[0];

					ValueDoseOutOfRegionInputDialog_.CopyFrom(vForm0);
					ValueDoseOutOfRegionInputDialog_.Width /= 2;
					ValueDoseOutOfRegionInputDialog_.CenterToForm(vForm0);
				}
			}
			else
			{
				if (vFC.Count > 0) ValueDoseOutOfRegionInputDialog_.CopyFrom(vFC[0]);

				vUnitNumberWinCtrl = (ValueDoseOutOfRegionInputDialog_.ClientControl as InputWinCtrl).ClientControl as UnitNumberWinCtrl;
			}

			vUnitNumberWinCtrl.UnitId = UnitId;
			// The range is given as the allowed value range of the number control, not as the
			// value shown.
			vUnitNumberWinCtrl.ValueRange = Range;

			vUnitNumberWinCtrl.LabelText = UnitId.Name + " value default";

			return ValueDoseOutOfRegionInputDialog_;
		}

		#endregion

		#region Texts

		public static readonly string txt_Film_Name;
		public static readonly string txt_Dose_Name;
		public static readonly string txt_RelThickness_Name;
		public static readonly string txt_Consistency;

		private const string txt_CalibrationFrame = "reference";
		private const string txt_DoseFrame = "dose";
		private const string txt_ConsistencyFrame = "consistency";

		#endregion

		#region BitmapFConvolution

		/// <summary>
		/// All referenced convolution types.
		/// </summary>
		public static Type[] BitmapFConvolutionTypes
		{
			get
			{
				// A new array is built on each read, so callers may change it without affecting
				// other callers.
				return new Type[] { typeof(BitmapFConvolution_BitmapFilter), typeof(BitmapFConvolution_Median), typeof(BitmapFConvolution_BilateralGauss) };
			}
		}

		/// <summary>
		/// All available convolutions from *.gxf files in library.
		/// </summary>
		static public IBitmapFConvolution[] BitmapConvolutionsAvailable()
		{
			return BitmapConvolutionsAvailable(BitmapFConvolutionTypes);
		}

		/// <summary>
		/// All available convolutions from *.gxf files in library.
		/// </summary>
		static public IBitmapFConvolution[] BitmapConvolutionsAvailable(params Type[] BitmapFConvolutionTypes)
		{
			BasicsWinCtrl.BitmapFilter[] vBitmapFilters = ~BitmapManagedTool_BitmapFilter.BitmapFilters;
			IBitmapFConvolution[] vBFCs = ~BitmapManagedTool_BitmapFilter.BitmapConvolutions;

			// When a type list is given, only non-null convolutions whose exact runtime type is in
			// the list are kept; subclasses do not match because GetType is compared. A null or
			// empty list keeps every library convolution.
			if (BitmapFConvolutionTypes.IsNotNullOrEmpty()) vBFCs = vBFCs.Filter(bcx => bcx != null && BitmapFConvolutionTypes.IndexOf(bcx.GetType()) >= 0);

			// empty BitmapFConvolution_BitmapFilter(BitmapFilter.Empty) should alway be the first one
			IBitmapFConvolution[] vBitmapFilters_Converted = vBitmapFilters.Convert<BasicsWinCtrl.BitmapFilter, BasicsWinCtrl.BitmapFConvolution_BitmapFilter>(bfx=>new BasicsWinCtrl.BitmapFConvolution_BitmapFilter(bfx));
		
			// Filter-based convolutions go in front of the library convolutions.
			vBFCs = vBitmapFilters_Converted.Append<IBitmapFConvolution>(vBFCs);

			// First returns null here when nothing matches, so a MedianPixel6 median is appended
			// only if missing, which avoids duplicates.
			if (vBFCs.First(bcx => bcx is BitmapFConvolution_Median && (bcx as BitmapFConvolution_Median).MedianMode == BitmapFConvolution_Median.MedianModes.MedianPixel6) == null)
				vBFCs = vBFCs.Append<IBitmapFConvolution>(new BitmapFConvolution_Median(BitmapFConvolution_Median.MedianModes.MedianPixel6));

			if (vBFCs.First(bcx => bcx is BitmapFConvolution_Median && (bcx as BitmapFConvolution_Median).MedianMode == BitmapFConvolution_Median.MedianModes.MedianPixel14) == null)
				vBFCs = vBFCs.Append<IBitmapFConvolution>(new BitmapFConvolution_Median(BitmapFConvolution_Median.MedianModes.MedianPixel14));

			// A bilateral Gauss with any parameters counts as present; only when none exists is
			// one with the fixed 3x3 parameters appended.
			if (vBFCs.First(bcx => bcx is BitmapFConvolution_BilateralGauss) == null)
				vBFCs = vBFCs.Append<IBitmapFConvolution>(new BitmapFConvolution_BilateralGauss(1d, 1d / 10, new Size(3, 3), false));
			// Negating CompareTo sorts in descending order, so the final order comes from the
			// comparison and not from the order of appending.
			vBFCs = vBFCs.Sort((bcx1, bcx2) => -bcx1.CompareTo(bcx2));

			return vBFCs;
		}

		#endregion
		#region ToStringConverter

		/// <summary>
		/// Convert range into a legible string.
		/// </summary>
		static public string ToStringConverter_Range(IRangeScalar Range, IUnitCast uc)
		{
			// Appends a space and the unit short name to the editor's range text; for a short name
			// "Gy" the result ends in " Gy".
			return BitmapManagedEditorWinCtrl.ToStringConverter_Range(Range, uc) + " " + uc.ShortName;
		}

		#endregion
		#region Serialization

		/// <summary>
		/// Written by the static and the instance serializers; readers branch on it to know which
		/// keys exist.
		/// </summary>
		private const int ClassVersion = 16;

		static public void GetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// Keys are the prefix, an underscore and a number; prefix "P" gives "P_10" for the
			// version.
			prefix += "_";

			info.AddValue(prefix + 10.ToString(), ClassVersion);

			info.AddValue(prefix + 11.ToString(), AutoRangeDose_Default);
			info.AddValue(prefix + 12.ToString(), AutoRangeRelThickness_Default);
			info.AddValue(prefix + 13.ToString(), AutoRangeConsistency_Default);
			// Key 14 is not written any more, which leaves a gap in the numbering.
			info.AddValue(prefix + 15.ToString(), RangeDose_ScalFromFrameExtensionRelative);

			// CalibrationEquationScaledCompositeMode
			info.AddValue(prefix + 16.ToString(), (int)CalibrationEquationScaledCompositeModeDefault);

			info.AddValue(prefix + 17.ToString(), BitmapFConvolutionPreMapDefault    );
			info.AddValue(prefix + 18.ToString(), BitmapFConvolutionPostMapDefault   );
			info.AddValue(prefix + 19.ToString(), BitmapFConvolutionRelThicknessDefault   );
		}

		static public void SetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";

			// The version is read first because it decides which of the following keys are
			// present.
			int vClassVersion = info.GetInt32(prefix + 10.ToString());

			AutoRangeDose_Default   = info.GetBoolean(prefix + 11.ToString());
			AutoRangeRelThickness_Default = info.GetBoolean(prefix + 12.ToString());
			AutoRangeConsistency_Default  = info.GetBoolean(prefix + 13.ToString());
			// Data older than version 12 holds a boolean at key 14; it is read and discarded.
			if (vClassVersion < 12) info.GetBoolean(prefix + 14.ToString());
			RangeDose_ScalFromFrameExtensionRelative = info.GetDouble(prefix + 15.ToString());

			// CalibrationEquationScaledCompositeMode
			CalibrationEquationScaledCompositeModeDefault = (CalibrationEquationScaledCompositeModes)info.GetInt32(prefix + 16.ToString());

			// Only version 11 stored a boolean at key 17. From version 14 on, key 17 holds the
			// pre-map convolution, and versions 12 and 13 have neither.
			if (11 <= vClassVersion && vClassVersion < 12) info.GetBoolean(prefix + 17.ToString());

			if (vClassVersion >= 14)
			{
				BitmapFConvolutionPreMapDefault   = info.GetValue<IBitmapFConvolution>(prefix + 17.ToString());
				BitmapFConvolutionPostMapDefault  = info.GetValue<IBitmapFConvolution>(prefix + 18.ToString());
				BitmapFConvolutionRelThicknessDefault  = info.GetValue<IBitmapFConvolution>(prefix + 19.ToString());
			}
			else
			{
				// Data older than version 14 resets the three default convolutions to null, so new
				// instances then start from a null default.
				BitmapFConvolutionPreMapDefault  = null;
				BitmapFConvolutionPostMapDefault = null;
				BitmapFConvolutionRelThicknessDefault = null;
			}
		}


		#endregion
		/// <summary>
		/// Default per-bitmap-type registration templates taken from the template collection.
		/// </summary>
		static Basics.ArrayOfAnyType<BasicsWinCtrl.BitmapTypes, RegistrationTemplate> BitmapRegistrationTemplate_Default
		{
			get { return RegistrationTemplateColl.CollectionDefault; }
		}

		#region Dose map bitmaps

		/// <summary>
		/// Casting -1 gives a bitmap type outside the four values listed in BitmapTypeValues.
		/// </summary>
		private const BasicsWinCtrl.BitmapTypes BitmapType_Undefined = (BasicsWinCtrl.BitmapTypes)(-1);

		/// <summary>
		/// The film is the scanned input; dose, relative thickness and consistency are derived from
		/// it.
		/// </summary>
		private BitmapManaged Film_;
		private BitmapManaged Dose_;
		private BitmapManaged RelThickness_;
		private BitmapManaged Consistency_;

		private TreatmentCase ParentCase_;

		/// <summary>
		/// Calibration region selectors for the film frames; Initialize clears them.
		/// </summary>
		private BitmapRegionSelector[] Film_Frames_CalibrationRegion;

		private BitmapManaged originalImage_ = null;

		#region BitmapColorMap

		public static readonly Type[] BitmapColorMapTypes_Default;
		public static readonly Type[] BitmapColorMapTypes_RelativeThickness_Default;
		public static readonly Type[] BitmapColorMapTypes_Consistency_Default;

		public static ColorChannel ColorChannel_CalibrationReference_Default;

		private Point Dose_BitmapOffset = Point.Empty;

		/// <summary>
		/// Each instance gets its own copy of the default lists, so editing an instance's list
		/// leaves the static defaults unchanged.
		/// </summary>
		private Type[] BitmapColorMapTypes                  = BitmapColorMapTypes_Default.CloneSmart();
		private Type[] BitmapColorMapTypes_RelativeThickness = BitmapColorMapTypes_RelativeThickness_Default.CloneSmart();
		private Type[] BitmapColorMapTypes_Consistency       = BitmapColorMapTypes_Consistency_Default.CloneSmart();

		private Type BitmapColorMapType_                 = typeof(BitmapColorMapFromCalibrationFunction_TripleChannelDensity);
		private Type BitmapColorMapType_RelativeThickness_ = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);
		private Type BitmapColorMapType_Consistency_     = typeof(BitmapColorMapFromDoseMapToConsistencyNorm);


		/// <summary>
		/// Takes the static default when the instance is constructed; a later change to the static
		/// default does not reach existing instances.
		/// </summary>
		private ColorChannel ColorChannel_CalibrationReference_ = ColorChannel_CalibrationReference_Default;

        #endregion
		#region Convolution Smoothing

		/// <summary>
		/// Static defaults saved at keys 17 to 19 by GetObjectDataStatic and cloned into each
		/// instance by the parameterless constructor.
		/// </summary>
		public static IBitmapFConvolution BitmapFConvolutionPreMapDefault;
		public static IBitmapFConvolution BitmapFConvolutionPostMapDefault;
		public static IBitmapFConvolution BitmapFConvolutionRelThicknessDefault;

		private IBitmapFConvolution BitmapFConvolutionPreMap_;
		private IBitmapFConvolution BitmapFConvolutionPostMap_;
		private IBitmapFConvolution BitmapFConvolutionRelThickness_;

		private bool BitmapFConvolutionPreMapSameAsCalibration_ = true;

		#endregion
		#region Background Noise

		/// <summary>
		/// Three predefined Gaussian noise maps: default settings, a triple-channel setup and a
		/// single-channel setup.
		/// </summary>
		static private BitmapColorMapGaussianNoise[] BitmapNoise_PreDef = new BitmapColorMapGaussianNoise[] {
																				  new BitmapColorMapGaussianNoise(),
																				  new BitmapColorMapGaussianNoise(BitmapColorTripleSourceMode.TripleChannel, 1, 1, 20),
																				  new BitmapColorMapGaussianNoise(BitmapColorTripleSourceMode.Single, 1, 600, 1)
																			  };

		private BitmapColorMapGaussianNoise BitmapNoisePreMap_;

		#endregion

		#region DoseValueOutOfRegion

		// dose value outside of all valid regions with value != 0

		static private double ValueDoseOutOfRegion;

		#endregion

		#region AutoRange

		/// <summary>
		/// Persisted by GetObjectDataStatic at keys 11 to 13; EnforceSameDoseRangeRGB_Default is
		/// not part of that data.
		/// </summary>
		static private bool AutoRangeDose_Default = true;

		static private bool AutoRangeRelThickness_Default = true;

		static private bool AutoRangeConsistency_Default = false;

		static private bool EnforceSameDoseRangeRGB_Default = true;

		private bool AutoRangeDose_ = AutoRangeDose_Default;

		private bool AutoRangeRelThickness_ = AutoRangeRelThickness_Default;

		public static Basics.IRangeScalar RangeRelThickness_UserDef_Default;

		/// <summary>
		/// Each instance starts with its own clone of the static user range.
		/// </summary>
		private Basics.IRangeScalar RangeRelThickness_UserDef_ = RangeRelThickness_UserDef_Default.CloneSmart();

		private bool AutoRangeConsistency_ = AutoRangeConsistency_Default;

		public static Basics.IRangeScalar RangeConsistency_UserDef_Default;

		private Basics.IRangeScalar RangeConsistency_UserDef_ = RangeConsistency_UserDef_Default.CloneSmart();

		public static Basics.IRangeScalar RangeConsistencyRelative_UserDef_Default;

		private Basics.IRangeScalar RangeConsistencyRelative_UserDef_ = RangeConsistencyRelative_UserDef_Default.CloneSmart();

		private bool EnforceSameDoseRangeRGB_ = EnforceSameDoseRangeRGB_Default;

		/// <summary>
		/// Uses RangeDose_UserDef_Default, which is declared below; static fields are set before
		/// any instance exists. Array.Clone copies only the array, so the range objects are the
		/// same instances as those in the default.
		/// </summary>
		private Basics.ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef_ = new Basics.ArrayOfAnyType<string, IRangeScalar>(RangeDose_UserDef_Default.ToIndexArray(), RangeDose_UserDef_Default.ToObjectArray().Clone() as IRangeScalar[]);

		/// <summary>
		/// The default holds a single "none" key with RangeScalar.NullValues.
		/// </summary>
		static public Basics.ArrayOfAnyType<string, Basics.IRangeScalar> RangeDose_UserDef_Default = new Basics.ArrayOfAnyType<string, Basics.IRangeScalar>(new string[] { "none" }, RangeScalar.NullValues);
		static private string[] RangeDose_UserDef_Default_Index = new string[] { "none", "twoChannel", "tripleChannel" };

		#endregion
		#region BitmapTypes

		/// <summary>
		/// The four bitmap kinds held by an instance, in the same order as the bitmap fields.
		/// </summary>
		static private BasicsWinCtrl.BitmapTypes[] BitmapTypeValues = new BasicsWinCtrl.BitmapTypes[] { BasicsWinCtrl.BitmapTypes.Film, BasicsWinCtrl.BitmapTypes.Dose, BasicsWinCtrl.BitmapTypes.RelThickness, BasicsWinCtrl.BitmapTypes.Consistency };

		#endregion
		#region DependendObjects

		/// <summary>
		/// Persisted at static key 15; RangeDose_ScalFromFrameExtensionRelative_PreDef offers 0,
		/// 0.5 and 1 as choices.
		/// </summary>
		static private double RangeDose_ScalFromFrameExtensionRelative = 0.5;

		static private double[] RangeDose_ScalFromFrameExtensionRelative_PreDef = new double[] { 0.0, 0.5, 1.0 };

		#endregion

		#region AssignConsistencyBitmap / AssignRelThicknessBitmap

		/// <summary>
		/// GetObjectData writes the relative-thickness bitmap only when this is true (off by
		/// default); the consistency bitmap is written by default.
		/// </summary>
		bool AssignRelThicknessBitmap_ = false;

		bool AssignConsistencyBitmap_ = true;

		#endregion
		#region CalibrationEquationScaledCompositeMode

		/// <summary>
		/// Persisted at static key 16 and applied to each new instance by Initialize.
		/// </summary>
		static private CalibrationEquationScaledCompositeModes CalibrationEquationScaledCompositeModeDefault = CalibrationEquationScaledCompositeModes.DoseScaling;
		CalibrationEquationScaledCompositeModes CalibrationEquationScaledCompositeMode_ = CalibrationEquationScaledCompositeModes.DoseScaling;
		string CalibrationEquationScaledCompositeModeParameterText = null;

		#endregion
		#region Lateral correction

		private List<string> LateralCorrectionsAvailable_;
		private string LateralCorrection_ = null;
		private string CorrectionFromCalibration_ = null;
		private string dependenceCalibrationName = null;
		private bool UseCalibrationCorrection = false;

		#endregion
		#endregion

		#region State

		/// <summary>
		/// Guid.Empty stands for no worker.
		/// </summary>
		private Guid WorkerId = Guid.Empty;

		/// <summary>
		/// Flags that mark an operation as running, so the handlers it triggers can tell they are
		/// being re-entered.
		/// </summary>
		private bool SetObjectDataActive = false;
		private bool UpdateFramesActive = false;
		private bool _isLastEmpty = false;
		private int _previousFrameCount = 0;
		private bool BitmapRegistrationTemplateActive = false;

		private bool DetectFiducialsActive = false;
		private bool AssignFiducialsActive = false;
		private bool DeleteFiducialsActive = false;

		private bool this_BitmapManagedSelectedIndexChanged_Active = false;
		private bool Film_FramesChanged_Active = false;

		#endregion

		/// <summary>
		/// Stays true until the last step of each constructor, while properties are still being set
		/// up.
		/// </summary>
		bool ctor_Active = true;

        /// <summary>
        /// The license is checked first, and the granted key must equal the class GUID as a string,
        /// or construction stops with an exception. Then the static default convolutions are cloned
        /// in through the property setters before Initialize runs.
        /// </summary>
        public TreatmentObject_DoseFromFilm02()
		{
			// Changes if a license for Type '{0}' is granted to another class.
			if (LicenseManager.Validate(typeof(TreatmentObject_DoseFromFilm02), this).LicenseKey.CompareTo(typeof(TreatmentObject_DoseFromFilm02).GUID.ToString()) != 0)
			{
				throw new Exception("License for '" + GetType().FullName + "' was not granted.");
			}

			BitmapFConvolutionPreMap = BitmapFConvolutionPreMapDefault.CloneSmart();
			BitmapFConvolutionPostMap = BitmapFConvolutionPostMapDefault.CloneSmart();
			BitmapFConvolutionRelThickness = BitmapFConvolutionRelThicknessDefault.CloneSmart();
			
			Initialize();
			
			ctor_Active = false;
        }

		/// <summary>
		/// Initialize runs before the copying because it resets Film to null and the template to
		/// the current one; the values from From then replace those.
		/// </summary>
		public TreatmentObject_DoseFromFilm02(TreatmentObject_DoseFromFilm02 From)
			: base(From)
		{
			Initialize();

			ColorChannel_CalibrationReference_ = From.ColorChannel_CalibrationReference_;
			BitmapFConvolutionPreMap          = From.BitmapFConvolutionPreMap         .CloneSmart();
			BitmapFConvolutionRelThickness = From.BitmapFConvolutionRelThickness.CloneSmart();
			BitmapFConvolutionPostMap         = From.BitmapFConvolutionPostMap        .CloneSmart();

			AutoRangeDose_                    = From.AutoRangeDose_;
			AutoRangeRelThickness_               = From.AutoRangeRelThickness_;
			AutoRangeConsistency_             = From.AutoRangeConsistency_;

			AssignRelThicknessBitmap_ = From.AssignRelThicknessBitmap_;
			AssignConsistencyBitmap_  = From.AssignConsistencyBitmap_;

			RangeDose_UserDef_                = From.RangeDose_UserDef_.CloneSmart();
			RangeRelThickness_UserDef_        = From.RangeRelThickness_UserDef_.CloneSmart();

			BitmapColorMapType_               = From.BitmapColorMapType_;
			BitmapColorMapType_RelativeThickness_ = From.BitmapColorMapType_RelativeThickness_;
			BitmapColorMapType_Consistency_   = From.BitmapColorMapType_Consistency_;

			BitmapFConvolutionPreMapSameAsCalibration_ = From.BitmapFConvolutionPreMapSameAsCalibration_;

			// Film goes through its property, while the derived bitmaps are cloned straight into
			// their fields.
			Film = From.Film.CloneSmart();
			Dose_ = From.Dose_.CloneSmart();
			RelThickness_ = From.RelThickness_.CloneSmart();
			Consistency_   = From.Consistency_.CloneSmart();

			BitmapRegistrationTemplate = From.BitmapRegistrationTemplate.CloneSmart();

			// Runs after all four bitmaps are set, so the managed bitmap array reflects the copied
			// state.
			UpdateBitmapManagedArray();

			ctor_Active = false;
		}

		/// <summary>
		/// Shared by both constructors: it hooks the event handlers and sets the dependence. The
		/// three dependence events all go to this_DependenceChanged.
		/// </summary>
		void Initialize()
		{
			Film_Frames_CalibrationRegion_Clear();

			BitmapRegistrationTemplate = RegistrationTemplateColl.CurrentRegistrationTemplate;
			Film = null;

			DependenceChanged += this_DependenceChanged;
			DependenceObjectChanged += this_DependenceChanged;
			DependenceObjectContentChanged += this_DependenceChanged;
			BitmapManagedSelectedIndexChanged += this_BitmapManagedSelectedIndexChanged;

			// Declares a single dependence on an ITreatmentObject_FilmCalibration, with a default
			// type for when one must be created.
			Dependence = new ArrayReadOnlyScalar<TreatmentDependence>(new TreatmentDependence(typeof(ITreatmentObject_FilmCalibration)) { TypeDefault = typeof(TreatmentObject_FilmCalibrationFromBitmapNoBackground) });

			// New objects take the current static default composite mode.
			CalibrationEquationScaledCompositeMode = CalibrationEquationScaledCompositeModeDefault;
		}

		/// <summary>
		/// Base data goes under prefix_1 and the user dose ranges under prefix_2; everything else
		/// uses numbered keys under the same prefix.
		/// </summary>
		public override void GetObjectData(string prefix, ISerializationInfo info, Basics.IStreamingContext context)
		{
			prefix += "_";

            base.GetObjectData(prefix + 1.ToString(), info, context);

            RangeDose_UserDef_.GetObjectData(prefix + 2.ToString(), info, context);

            info.AddValue(prefix + 11.ToString(), AssignRelThicknessBitmap);
			info.AddValue(prefix + 12.ToString(), AssignConsistencyBitmap);

			info.AddValue(prefix + 13.ToString(), RangeRelThickness_UserDef);
            info.AddValue(prefix + 14.ToString(), RangeConsistency_UserDef);
            info.AddValue(prefix + 15.ToString(), RangeConsistencyRelative_UserDef);

            info.AddValue(prefix + 16.ToString(), AutoRangeDose);
            info.AddValue(prefix + 17.ToString(), AutoRangeRelThickness);
            info.AddValue(prefix + 18.ToString(), AutoRangeConsistency_);

            info.AddValue(prefix + 19.ToString(), Film_);
            info.AddValue(prefix + 20.ToString(), Dose_);

            // Enums are stored as int and color map types by full type name.
            info.AddValue(prefix + 21.ToString(), (int)ColorChannel_CalibrationReference_);
            info.AddValue(prefix + 22.ToString(), BitmapColorMapType_.FullName);


            // Writes the class-wide RelativeConsistency setting of
            // BitmapColorMapFromDoseMapToConsistencyNorm, not a value owned by this instance.
            info.AddValue(prefix + 23.ToString(), BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency);
	
			// Keys 30 and 31 exist only when the flag is set, so a reader must check the flag
			// first.
			if (AssignRelThicknessBitmap)
			{
				info.AddValue(prefix + 30.ToString(), BitmapColorMapType_RelativeThickness_.FullName);
				info.AddValue(prefix + 31.ToString(), RelThickness_);
			}
		
			// Key 32 holds the class version wrapped in a one-element int array.
			info.AddValue(prefix + 32.ToString(), new int[] { ClassVersion });

            // Key 320 is used for the pre-map convolution because key 32 already holds the
            // version.
            info.AddValue(prefix + 320.ToString(), BitmapFConvolutionPreMap);
			info.AddValue(prefix + 33.ToString(),  BitmapFConvolutionPostMap );
			info.AddValue(prefix + 34.ToString(),  BitmapFConvolutionRelThickness );
			
            // Keys 40 and 41 follow the same rule as 30 and 31, gated by AssignConsistencyBitmap.
            if (AssignConsistencyBitmap)
			{
				info.AddValue(prefix + 40.ToString(), BitmapColorMapType_Consistency_.FullName);
                info.AddValue(prefix + 41.ToString(), Consistency_);
            }

            // The Point is written through a helper instead of AddValue.
            RecurSerializableDrawing.AddPoint(info, prefix + 54.ToString(), Dose_BitmapOffset);

            info.AddValue(prefix + 55.ToString(), Film_Frames_CalibrationRegion);

            info.AddValue(prefix + 56.ToString(), CalibrationEquationScaledCompositeModeParameterText);

            info.AddValue(prefix + 57.ToString(), EnforceSameDoseRangeRGB_);
            info.AddValue(prefix + 58.ToString(), (int)CalibrationEquationScaledCompositeMode_);

            info.AddValue(prefix + 60.ToString(), BitmapFConvolutionPreMapSameAsCalibration_);
            // The original image goes last, at key 61.
            info.AddValue(prefix + 61.ToString(), originalImage_);

        }
	}
}
