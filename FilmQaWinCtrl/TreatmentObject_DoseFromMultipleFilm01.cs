/*
 * Holds a set of film scans and the dose maps derived from them through a film calibration. It can
 * also hold relative-thickness and consistency maps, and it handles saving, loading and
 * region-frame setup for all of them. Static members keep shared defaults and two lazily built
 * input dialogs, and the defaults can be saved and restored through GetObjectDataStatic and
 * SetObjectDataStatic. Each instance starts from those defaults in Initialize, which also hooks
 * the change events and declares one dependency on a film calibration object. After any change to
 * the film, dose or optional arrays, UpdateBitmapManagedArray must run to rebuild the combined
 * bitmap list and refresh the region types each film offers. SetObjectData reads keys in the order
 * GetObjectData writes them, and reads the optional maps only when their assign flags say they
 * were written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using Resources;
using Basics;
using BasicsWinCtrl;


namespace FilmQaWinCtrl
{
  [System.ComponentModel.LicenseProvider(typeof(BaseLicenseProvider))]
  [System.ComponentModel.Description("Dose map array derived from exposed film using calibration.")]
  [System.ComponentModel.DisplayName("Dose map (multiple scans)")]
  public partial class TreatmentObject_DoseFromMultipleFilm01 :
                                       TreatmentObject, ITreatmentObject_DoseDistribution, ITreatmentObject,
                                       IBitmapManagedArrayRef, IRecurSerializable, ICloneable,
                                       IChangeable, IContextMenuStripItemsRef,
                                       IRegistrationTemplateRef
  {
   #region Static members
    // static icon
    public static System.Drawing.Icon Icon { get { return Icons.PreDef.DocRadiation; } }

    /// <summary>
    /// Single dialog instance shared by every object of this class; it is built on the first call
    /// to RangeInputDialog and reused after that.
    /// </summary>
    private static InputDialog RangeInputDialog_ = null;
    /// <summary>
    /// Returns the shared range dialog, loaded with the given range and unit. The caller gets the
    /// same instance every time, so whatever the previous caller left in it is replaced here.
    /// </summary>
    public static InputDialog RangeInputDialog(IRangeScalar Range, IUnitId UnitId)
    {
      // The first open form, if any, supplies the settings the dialog copies from. With no open
      // forms the dialog keeps its own settings.
      FormCollection ofc = Application.OpenForms;
      RangeScalarWinCtrl rswc;
      if (RangeInputDialog_ == null)
      {
        rswc = new RangeScalarWinCtrl();
        rswc.LabelText = "Range";
        RangeInputDialog_ =
          new InputDialog(rswc,
            "User defined range to scale mapped image.\n" +
            "Minimum/maximum of the range correspond with the minimum/maximum color channel value.\n" +
            "Values outside the set range are truncated.\n" +
            "Too wide range setting may lead to loss of accuracy.");
        // Only on first creation is the width halved and the dialog centred on that form; later
        // calls copy from the form again but keep the existing size.
        if (ofc.Count > 0)
        {
          Form cf = ofc[0];
          RangeInputDialog_.CopyFrom(cf);
          RangeInputDialog_.Width /= 2;
          RangeInputDialog_.CenterToForm(cf);
        }
      }
      else
      {
        if (ofc.Count > 0)
          RangeInputDialog_.CopyFrom(ofc[0]);
        // On reuse the range control is reached through the dialog's InputWinCtrl wrapper, so the
        // dialog's client must stay an InputWinCtrl that wraps a RangeScalarWinCtrl, or rswc ends
        // up null.
        rswc = (RangeInputDialog_.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl;
      }
      // Unit, value and label are set on every call, so the "Range" label set at creation is
      // always replaced; a unit named X shows "X range".
      rswc.UnitId = UnitId;
      rswc.Value = Range;
      rswc.LabelText = UnitId.Name + " range";
      return RangeInputDialog_;
    }

    /// <summary>
    /// Shared dialog for the dose value used outside dose regions, built once and reused like the
    /// range dialog.
    /// </summary>
    private static InputDialog ValueDoseOutOfRegionInputDialog_ = null;
    /// <summary>
    /// Same creation and reuse steps as RangeInputDialog, but with a number control whose allowed
    /// range is the given range. Its help text is fixed on first creation, so it keeps the unit
    /// name of that first call.
    /// </summary>
    public static InputDialog ValueDoseOutOfRegionInputDialog(IRangeScalar Range, IUnitId UnitId)
    {
      FormCollection ofc = Application.OpenForms;
      UnitNumberWinCtrl rswc;
      if (ValueDoseOutOfRegionInputDialog_ == null)
      {
        rswc = new UnitNumberWinCtrl();
        rswc.LabelText = "Dose default value";
        ValueDoseOutOfRegionInputDialog_ =
          new InputDialog(rswc,
            "User defined " + UnitId.Name + " value used for all positions in the dose map outside of 'dose regions'.\n" +
            "Values outside the set range of the dose map are truncated.");
        if (ofc.Count > 0)
        {
          Form cf = ofc[0];
          ValueDoseOutOfRegionInputDialog_.CopyFrom(cf);
          ValueDoseOutOfRegionInputDialog_.Width /= 2;
          ValueDoseOutOfRegionInputDialog_.CenterToForm(cf);
        }
      }
      else
      {
        if (ofc.Count > 0)
          ValueDoseOutOfRegionInputDialog_.CopyFrom(ofc[0]);
        // Reaches the number control through the InputWinCtrl wrapper, so the client layout built
        // at creation must not change.
        rswc = (ValueDoseOutOfRegionInputDialog_.ClientControl as InputWinCtrl).ClientControl as UnitNumberWinCtrl;
      }
      rswc.UnitId = UnitId;
      rswc.ValueRange = Range;
      // Overwrites the creation label on every call; a unit named X shows "X value default".
      rswc.LabelText = UnitId.Name + " value default";
      return ValueDoseOutOfRegionInputDialog_;
    }
    // static functions
    public static string ToStringConverter_Range(IRangeScalar Range, IUnitCast uc)
    {
      // Appends a space and the unit's short name to the base range text; if the base returned "0
      // - 2" and ShortName is "Gy", the result is "0 - 2 Gy".
      return
        BitmapManagedEditorWinCtrl.ToStringConverter_Range(Range, uc) +
        " " + uc.ShortName;
    }

    // serialization default values
    private const int ClassVersion = 0;

    // default values
    private const int Film_Length_Max = 32;
    /// <summary>
    /// Dose color maps offered for selection; the first entry is the same type the instance field
    /// BitmapColorMapType_ starts with.
    /// </summary>
    public static readonly System.Type[] BitmapColorMapTypes_Default =
      new System.Type[]
      {
        typeof(BitmapColorMapFromCalibrationFunction_TripleChannelDensity),
        typeof(BitmapColorMapFromCalibrationFunction_ChannelIntensity)
      };
    /// <summary>
    /// Casting -1 gives an enum value that need not match any declared member.
    /// </summary>
    private const BitmapTypes BitmapType_Undefined = (BitmapTypes) (-1);
    public static readonly string txt_Film_Name = "Film";
    public static readonly string txt_Dose_Name = "Dose";
    public static readonly string txt_RelThickness_Name = "Relative Thick.";
    public static readonly string txt_Consistency_Name = "Consistency";
    private const string txt_CalibrationFrame = "reference";
    private const string txt_DoseFrame = "dose";
    private const string txt_ConsistencyFrame = "consistency";
    /// <summary>
    /// Static composite-mode default: SetObjectDataStatic may overwrite it, and Initialize copies
    /// it into every new instance.
    /// </summary>
    static CalibrationEquationScaledCompositeModes CalibrationEquationScaledCompositeModeDefault = CalibrationEquationScaledCompositeModes.DoseScaling;

    /// <summary>
    /// Relative-thickness color maps offered; the first matches the instance default
    /// BitmapColorMapType_RelativeThickness_.
    /// </summary>
    public static readonly System.Type[] BitmapColorMapTypes_RelativeThickness_Default =
      new System.Type[]
      {
        typeof(BitmapColorMapTripleFromDosePixelToRelThickness),
        typeof(BitmapColorMapSingleFromDosePixelToRelThickness)
      };

    /// <summary>
    /// Consistency color maps offered; the first matches the instance default
    /// BitmapColorMapType_Consistency_.
    /// </summary>
    public static readonly System.Type[] BitmapColorMapTypes_Consistency_Default =
      new System.Type[]
      {
        typeof(BitmapColorMapFromDoseMapToConsistencyNorm),
        typeof(BitmapColorMapFromDoseMapToConsistency)
      };

    public static ColorChannel ColorChannel_CalibrationReference_Default = ColorChannel.Y;
    /// <summary>
    /// Default user dose range: one entry keyed "Dose" with the range 0 to 1.
    /// </summary>
    public static ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef_Default =
      new ArrayOfAnyType<string, IRangeScalar>(new string[] { "Dose" }, new RangeScalar<double>(0, 1));
    public static IRangeScalar RangeRelThickness_UserDef_Default = new RangeScalar<double>(0, 1);
    /// <summary>
    /// Symmetric around zero, matching the consistency optimum of zero noted on Consistency_.
    /// </summary>
    public static IRangeScalar RangeConsistency_UserDef_Default = new RangeScalar<double>(-0.3, 0.3);
    public static IRangeScalar RangeConsistencyRelative_UserDef_Default = new RangeScalar<double>(0, 1);
    private static double ValueDoseOutOfRegion = 0;
    private static bool AutoRangeDose_Default = true;
    private static bool AutoRangeRelThickness_Default = true;
    private static bool AutoRangeConsistency_Default = true;
    private static bool EnforceSameDoseRangeRGB_Default = false;

    // types of BitmapManaged
    private static BitmapTypes[] BitmapTypeValues = (BitmapTypes[])Enum.GetValues(typeof(BitmapTypes));
    /// <summary>
    /// Relative scaling factor saved with the static defaults; the predefined array below lists the
    /// choices 0.85, 0.90, 0.95 and 1.00.
    /// </summary>
    private static double RangeDose_ScalFromFrameExtensionRelative = 0.95;
    private static double[] RangeDose_ScalFromFrameExtensionRelative_PreDef = new double[] { 0.85, 0.90, 0.95, 1.00 };
    #endregion

    #region Serialization
    /// <summary>
    /// Key suffixes for the static defaults. Saved data is looked up by these numbers, so existing
    /// values must not be renumbered.
    /// </summary>
    private enum IdentifierOffsetStatic
    {
      ClassVersion = 10,
      AutoRangeDose = 11,
      AutoRangeRelThickness = 12,
      AutoRangeConsistency = 13,
      AssignRelThicknessBitmap = 14,
      RangeDose_ScalFromFrameExtensionRelative = 15,
      CalibrationEquationScaledCompositeMode = 16,
      AssignConsistencyBitmap = 17
    }

    /// <summary>
    /// Key suffixes for instance data; each key is the prefix plus "_" plus one of these numbers.
    /// For prefix "P", Film_ is stored under "P_19" and the base class writes under its own prefix
    /// "P_1". Saved data depends on the numbers, so existing values must not change.
    /// </summary>
    private enum IdentifierOffset
    {
      BaseClass = 1,
      RangeDose_UserDef = 2,
      ClassVersion = 10,
      AssignRelThicknessBitmap = 11,
      AssignConsistencyBitmap = 12,
      RangeRelThickness_UserDef = 13,
      RangeConsistency_UserDef = 14,
      RangeConsistencyRelative_UserDef = 15,
      AutoRangeDose = 16,
      AutoRangeRelThickness = 17,
      AutoRangeConsistency = 18,
      Film_ = 19,
      Dose_ = 20,
      ColorChannel_CalibrationReference_ = 21,
      BitmapColorMapType_ = 22,
      BitmapColorMapType_Consistency_RelativeConsistency_ = 23,
      BitmapColorMapType_RelativeThickness_ = 30,
      RelThickness_ = 31,
      BitmapFilterPreMap_ = 32,
      BitmapFilterPostMap_ = 33,
      BitmapFilterRelThickness_ = 34,
      BitmapColorMapType_Consistency_ = 40,
      Consistency_ = 41,
      Dose_BitmapOffset = 54,
      Film_Frames_CalibrationRegion = 55,
      CalibrationEquationScaledCompositeModeParameterText = 56,
      EnforceSameDoseRangeRGB = 57,
      CalibrationEquationScaledCompositeMode = 58
    }

    /// <summary>
    /// Writes the class-wide defaults, not any instance's values, under keys built from the prefix
    /// and IdentifierOffsetStatic.
    /// </summary>
    public static void GetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix = prefix + "_";
      info.AddValue(prefix + ((int)IdentifierOffsetStatic.ClassVersion).ToString(), ClassVersion);
      info.AddValue(prefix + ((int)IdentifierOffsetStatic.AutoRangeDose).ToString(), AutoRangeDose_Default);
      info.AddValue(prefix + ((int)IdentifierOffsetStatic.AutoRangeRelThickness).ToString(), AutoRangeRelThickness_Default);
      info.AddValue(prefix + ((int)IdentifierOffsetStatic.AutoRangeConsistency).ToString(), AutoRangeConsistency_Default);
      info.AddValue(prefix + ((int)IdentifierOffsetStatic.RangeDose_ScalFromFrameExtensionRelative).ToString(), RangeDose_ScalFromFrameExtensionRelative);
      info.AddValue(prefix + ((int)IdentifierOffsetStatic.CalibrationEquationScaledCompositeMode).ToString(), ((int)CalibrationEquationScaledCompositeModeDefault));
    }
    /// <summary>
    /// Reads the class-wide defaults back in, so every instance created afterwards starts from
    /// them.
    /// </summary>
    public static void SetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix = prefix + "_";
      // The stored version controls which extra keys are read below. ClassVersion is 0 here, so
      // data written by GetObjectDataStatic never triggers those extra reads.
      int Version = info.GetInt32(prefix + ((int)IdentifierOffsetStatic.ClassVersion).ToString());
      AutoRangeDose_Default = info.GetBoolean(prefix + ((int)IdentifierOffsetStatic.AutoRangeDose).ToString());
      AutoRangeRelThickness_Default = info.GetBoolean(prefix + ((int)IdentifierOffsetStatic.AutoRangeRelThickness).ToString());
      AutoRangeConsistency_Default = info.GetBoolean(prefix + ((int)IdentifierOffsetStatic.AutoRangeConsistency).ToString());
      // For versions 1 to 11 the stored relative-thickness flag is read and the value discarded,
      // so the keys are consumed but the flag stays per instance.
      if ((Version > ClassVersion) && (Version < 12))
        info.GetBoolean(prefix + ((int)IdentifierOffsetStatic.AssignRelThicknessBitmap).ToString());
      RangeDose_ScalFromFrameExtensionRelative = info.GetDouble(prefix + ((int)IdentifierOffsetStatic.RangeDose_ScalFromFrameExtensionRelative).ToString());
      CalibrationEquationScaledCompositeModeDefault = ((CalibrationEquationScaledCompositeModes)info.GetInt32(prefix + ((int)IdentifierOffsetStatic.CalibrationEquationScaledCompositeMode).ToString()));
      // Same for version 11 with the consistency flag: the key is read and the value discarded.
      if ((Version >= 11) && (Version < 12))
        info.GetBoolean(prefix + ((int)IdentifierOffsetStatic.AssignConsistencyBitmap).ToString());
    }
    #endregion Serialization

    #region Data definition
    // data
    // Film scans
    private BitmapManaged[] Film_ = null;
    // Dose maps
    private BitmapManaged[] Dose_ = null;

    private BitmapManaged[] RelThickness_ = null;   // relative thickness of PDMS layer in SRS-MD2 film
    private BitmapManaged[] Consistency_ = null;   // consistency of dose map evaluation (optimum = zero)

    /// <summary>
    /// Per-instance type lists start from the static defaults. SetObjectData looks up saved type
    /// names in these lists with First, which throws InvalidOperationException when no entry
    /// matches.
    /// </summary>
    private System.Type[] BitmapColorMapTypes = Basics.ClassExtensions.CloneSmart(BitmapColorMapTypes_Default);
    private System.Type[] BitmapColorMapTypes_RelativeThickness = Basics.ClassExtensions.CloneSmart(BitmapColorMapTypes_RelativeThickness_Default);
    private System.Type[] BitmapColorMapTypes_Consistency = Basics.ClassExtensions.CloneSmart(BitmapColorMapTypes_Consistency_Default);
    private System.Type BitmapColorMapType_ = typeof(BitmapColorMapFromCalibrationFunction_TripleChannelDensity);
    private System.Type BitmapColorMapType_RelativeThickness_ = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);
    private System.Type BitmapColorMapType_Consistency_ = typeof(BitmapColorMapFromDoseMapToConsistencyNorm);

    private ColorChannel ColorChannel_CalibrationReference_ = ColorChannel_CalibrationReference_Default;
    private Guid WorkerId = Guid.Empty;   // to avoid infinite recalculation loops
    /// <summary>
    /// Built from the default's keys and a clone of its range array. Array.Clone is shallow, so the
    /// outer array is new but the range objects in it are the same instances as in the default.
    /// </summary>
    private ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef_ =
      new ArrayOfAnyType<string, IRangeScalar>
        (RangeDose_UserDef_Default.ToIndexArray(),
          RangeDose_UserDef_Default.ToObjectArray().Clone() as IRangeScalar[]);
    private IRangeScalar RangeRelThickness_UserDef_ = RangeRelThickness_UserDef_Default.CloneSmart();
    private IRangeScalar RangeConsistency_UserDef_ = RangeConsistency_UserDef_Default.CloneSmart();
    private IRangeScalar RangeConsistencyRelative_UserDef_ = RangeConsistencyRelative_UserDef_Default.CloneSmart();
    private bool AutoRangeDose_ = AutoRangeDose_Default;
    private bool AutoRangeRelThickness_ = AutoRangeRelThickness_Default;
    private bool AutoRangeConsistency_ = AutoRangeConsistency_Default;
    private bool AutoAddEmptyBitmap_ = true;
    private bool EnforceSameDoseRangeRGB_ = EnforceSameDoseRangeRGB_Default;

    private BitmapFilter BitmapFilterPreMap_;
    private BitmapFilter BitmapFilterPostMap_;
    private BitmapFilter BitmapFilterRelThickness_;

    /// <summary>
    /// Saved and loaded through the RecurSerializableDrawing point helpers rather than
    /// info.AddValue.
    /// </summary>
    private System.Drawing.Point Dose_BitmapOffset;
    private TreatmentCase ParentCase_;

    // Fimframes used by calibration
    private BitmapRegionSelector[] Film_Frames_CalibrationRegion;

    /// <summary>
    /// Returns the collection default on every read.
    /// </summary>
    private static Basics.ArrayOfAnyType<BasicsWinCtrl.BitmapTypes, BasicsWinCtrl.RegistrationTemplate> BitmapRegistrationTemplate_Default
    {
      get { return BasicsWinCtrl.RegistrationTemplateColl.CollectionDefault; }
    }

    /// <summary>
    /// While these flags are false, the relative-thickness and consistency maps are left out of the
    /// bitmap list and are not serialized.
    /// </summary>
    private bool AssignRelThicknessBitmap_ = false;
    private bool AssignConsistencyBitmap_ = false;

    // default values
    public bool AssignRelThicknessBitmapUserChangable = true;   // user defined setting allowed
    public bool AssignConsistencyBitmapUserChangable = true;   // user defined setting allowed

    /// <summary>
    /// Initialize replaces this initial value with the static default
    /// CalibrationEquationScaledCompositeModeDefault.
    /// </summary>
    private CalibrationEquationScaledCompositeModes CalibrationEquationScaledCompositeMode_ =
      CalibrationEquationScaledCompositeModes.DoseScaling;
    private string CalibrationEquationScaledCompositeModeParameterText = null;
    #endregion Data definition

    #region Construction
    /// <summary>
    /// True from field initialization until the end of a constructor body; both constructors clear
    /// it as their last step.
    /// </summary>
    bool ctor_Active = true;
    /// <summary>
    /// The license key from LicenseManager must equal this type's GUID string, or construction
    /// stops with an exception before Initialize runs.
    /// </summary>
    public TreatmentObject_DoseFromMultipleFilm01()
    {
      if (System.ComponentModel.LicenseManager.Validate(typeof(TreatmentObject_DoseFromMultipleFilm01), this).LicenseKey.CompareTo(typeof(TreatmentObject_DoseFromMultipleFilm01).GUID.ToString()) != 0)
      {
        throw new Exception("License for '" + GetType().FullName + "' was not granted.");
      }

      Initialize();

      ctor_Active = false;
    }
    /// <summary>
    /// Copies another instance. Initialize runs first to hook events and set defaults, then the
    /// fields are overwritten from From.
    /// </summary>
    public TreatmentObject_DoseFromMultipleFilm01(TreatmentObject_DoseFromMultipleFilm01 From) : base(From)
    {
      Initialize();

      ColorChannel_CalibrationReference_ = From.ColorChannel_CalibrationReference_;

      BitmapFilterPreMap = From.BitmapFilterPreMap.CloneSmart();
      BitmapFilterRelThickness = From.BitmapFilterRelThickness.CloneSmart();
      BitmapFilterPostMap = From.BitmapFilterPostMap.CloneSmart();

      AutoRangeDose_ = From.AutoRangeDose_;
      AutoRangeRelThickness_ = From.AutoRangeRelThickness_;
      AutoRangeConsistency_ = From.AutoRangeConsistency_;

      AutoAddEmptyBitmap_ = From.AutoAddEmptyBitmap_;
      AssignRelThicknessBitmap_ = From.AssignRelThicknessBitmap_;
      AssignConsistencyBitmap_ = From.AssignConsistencyBitmap_;
      RangeDose_UserDef_ = From.RangeDose_UserDef_.CloneSmart();
      RangeRelThickness_UserDef_ = From.RangeRelThickness_UserDef_.CloneSmart();

      BitmapColorMapType_ = From.BitmapColorMapType_;
      BitmapColorMapType_RelativeThickness_ = From.BitmapColorMapType_RelativeThickness_;
      BitmapColorMapType_Consistency_ = From.BitmapColorMapType_Consistency_;

      BitmapFilterPreMap_ = From.BitmapFilterPreMap_.CloneSmart();
      BitmapFilterPostMap_ = From.BitmapFilterPostMap_.CloneSmart();
      BitmapFilterRelThickness_ = From.BitmapFilterRelThickness_.CloneSmart();

      // data
      Film = From.Film.CloneArray();
      // Data arrays are copied with CloneArray, and UpdateBitmapManagedArray runs only after all
      // four are in place, so the combined list is built from this object's arrays.
      Dose_ = From.Dose_.CloneArray();
      RelThickness_ = From.RelThickness_.CloneArray();
      Consistency_ = From.Consistency_.CloneArray();

      BitmapRegistrationTemplate = From.BitmapRegistrationTemplate.CloneSmart();

      // Rebuilds the combined bitmap list from the copied arrays and the assign flags copied
      // above.
      UpdateBitmapManagedArray();

      ctor_Active = false;
    }
    // data elements that can not / must not be default serialized

    private void Initialize()
    {
      // Shared setup for both constructors: clears the calibration frames, takes the current
      // registration template and resets Film.
      Film_Frames_CalibrationRegion_Clear();

      BitmapRegistrationTemplate = BasicsWinCtrl.RegistrationTemplateColl.CurrentRegistrationTemplate;
      Film = null;

      // set up dependence change event handler
      DependenceChanged += new EventHandler(this_DependenceChanged);
      // Object and object-content change events go to the same handler as the plain dependence
      // change.
      DependenceObjectChanged += new EventHandlerWithIndex(this_DependenceChanged);
      DependenceObjectContentChanged += new EventHandlerWithIndex(this_DependenceChanged);
      // Handlers are added once per instance because Initialize runs once per constructor call.
      BitmapManagedSelectedIndexChanged += new EventHandler(this_BitmapManagedSelectedIndexChanged);

      // initialize dependence znd in this case a sibling that has to belong to the same TreatmentCase
      Dependence = new ArrayReadOnlyScalar<TreatmentDependence>(
        new TreatmentDependence[] { new TreatmentDependence(typeof(ITreatmentObject_FilmCalibration))
        { TypeDefault = typeof(TreatmentObject_FilmCalibrationFromBitmapNoBackground) } });

      // Takes the class-wide default, which SetObjectDataStatic may have changed since startup.
      CalibrationEquationScaledCompositeMode = CalibrationEquationScaledCompositeModeDefault;
    }
    #endregion Construction

    #region Serialization
    /// <summary>
    /// Writes this instance under keys built from prefix + "_" + IdentifierOffset. The base class
    /// and RangeDose_UserDef_ go first under their own sub-prefixes.
    /// </summary>
    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix = prefix + "_";
      base.GetObjectData(prefix + ((int)IdentifierOffset.BaseClass).ToString(), info, context);
      RangeDose_UserDef_.GetObjectData(prefix + ((int)IdentifierOffset.RangeDose_UserDef).ToString(), info, context);
      info.AddValue(prefix + ((int)IdentifierOffset.ClassVersion).ToString(), ClassVersion);
      info.AddValue(prefix + ((int)IdentifierOffset.AssignRelThicknessBitmap).ToString(), AssignRelThicknessBitmap);
      info.AddValue(prefix + ((int)IdentifierOffset.AssignConsistencyBitmap).ToString(), AssignConsistencyBitmap);
      info.AddValue(prefix + ((int)IdentifierOffset.RangeRelThickness_UserDef).ToString(), RangeRelThickness_UserDef);
      info.AddValue(prefix + ((int)IdentifierOffset.RangeConsistency_UserDef).ToString(), RangeConsistency_UserDef);
      info.AddValue(prefix + ((int)IdentifierOffset.RangeConsistencyRelative_UserDef).ToString(), RangeConsistencyRelative_UserDef);
      info.AddValue(prefix + ((int)IdentifierOffset.AutoRangeDose).ToString(), AutoRangeDose);
      info.AddValue(prefix + ((int)IdentifierOffset.AutoRangeRelThickness).ToString(), AutoRangeRelThickness);
      info.AddValue(prefix + ((int)IdentifierOffset.AutoRangeConsistency).ToString(), AutoRangeConsistency_);
      info.AddValue(prefix + ((int)IdentifierOffset.Film_).ToString(), Film_);
      info.AddValue(prefix + ((int)IdentifierOffset.Dose_).ToString(), Dose_);
      info.AddValue(prefix + ((int)IdentifierOffset.ColorChannel_CalibrationReference_).ToString(), ((int)ColorChannel_CalibrationReference_));

      // Color map types are stored by full name and matched back by name on load, so a renamed
      // type no longer loads.
      info.AddValue(prefix + ((int)IdentifierOffset.BitmapColorMapType_).ToString(),
        BitmapColorMapType_.FullName);
      // RelativeConsistency is a static member of the color map class, so the value written is
      // shared by every instance, not held per object.
      info.AddValue(prefix + ((int)IdentifierOffset.BitmapColorMapType_Consistency_RelativeConsistency_).ToString(),
        BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency);

      // The relative-thickness type and maps are written only when the flag is set; SetObjectData
      // reads the flag first and reads these keys under the same condition.
      if (AssignRelThicknessBitmap)
      {
        info.AddValue(prefix + ((int)IdentifierOffset.BitmapColorMapType_RelativeThickness_).ToString(),
          BitmapColorMapType_RelativeThickness_.FullName);
        info.AddValue(prefix + ((int)IdentifierOffset.RelThickness_).ToString(), RelThickness_);
      }

      info.AddValue(prefix + ((int)IdentifierOffset.BitmapFilterPreMap_).ToString(), BitmapFilterPreMap);
      info.AddValue(prefix + ((int)IdentifierOffset.BitmapFilterPostMap_).ToString(), BitmapFilterPostMap);
      info.AddValue(prefix + ((int)IdentifierOffset.BitmapFilterRelThickness_).ToString(), BitmapFilterRelThickness);

      // Consistency type and maps are written only when their flag is set, mirroring the read in
      // SetObjectData.
      if (AssignConsistencyBitmap)
      {
        info.AddValue(prefix + ((int)IdentifierOffset.BitmapColorMapType_Consistency_).ToString(),
          BitmapColorMapType_Consistency_.FullName);
        info.AddValue(prefix + ((int)IdentifierOffset.Consistency_).ToString(), Consistency_);
      }
      RecurSerializableDrawing.AddPoint(info, prefix + ((int)(IdentifierOffset.Dose_BitmapOffset)).ToString(), Dose_BitmapOffset);
      info.AddValue(prefix + ((int)IdentifierOffset.Film_Frames_CalibrationRegion).ToString(), Film_Frames_CalibrationRegion);
      info.AddValue(prefix + ((int)IdentifierOffset.CalibrationEquationScaledCompositeModeParameterText).ToString(), CalibrationEquationScaledCompositeModeParameterText);
      info.AddValue(prefix + ((int)IdentifierOffset.EnforceSameDoseRangeRGB).ToString(), EnforceSameDoseRangeRGB_);
      info.AddValue(prefix + ((int)IdentifierOffset.CalibrationEquationScaledCompositeMode).ToString(), (int)CalibrationEquationScaledCompositeMode_);
    }

    /// <summary>
    /// True only while SetObjectData runs; the finally block resets it even when loading throws.
    /// </summary>
    bool SetObjectDataActive = false;
    /// <summary>
    /// Restores an instance in the order GetObjectData wrote it. The assign flags are read before
    /// the keys they control, and the combined bitmap list is rebuilt at the end.
    /// </summary>
    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      SetObjectDataActive = true;

      try
      {
        prefix = prefix + "_";
        base.SetObjectData(prefix + ((int)IdentifierOffset.BaseClass).ToString(), info, context);
        RangeDose_UserDef_.SetObjectData(prefix + ((int)IdentifierOffset.RangeDose_UserDef).ToString(), info, context);
        // Read to move past the stored version; no key below depends on it.
        int Version = info.GetInt32(prefix + ((int)IdentifierOffset.ClassVersion).ToString());
        AssignRelThicknessBitmap = info.GetBoolean(prefix + ((int)IdentifierOffset.AssignRelThicknessBitmap).ToString());
        AssignConsistencyBitmap = info.GetBoolean(prefix + ((int)IdentifierOffset.AssignConsistencyBitmap).ToString());
        RangeRelThickness_UserDef_ = info.GetValue(prefix + ((int)IdentifierOffset.RangeRelThickness_UserDef).ToString(), typeof(IRangeScalar)) as IRangeScalar;
        RangeConsistency_UserDef_ = info.GetValue(prefix + ((int)IdentifierOffset.RangeConsistency_UserDef).ToString(), typeof(IRangeScalar)) as IRangeScalar;
        RangeConsistencyRelative_UserDef_ = info.GetValue(prefix + ((int)IdentifierOffset.RangeConsistencyRelative_UserDef).ToString(), typeof(IRangeScalar)) as IRangeScalar;
        AutoRangeDose_ = info.GetBoolean(prefix + ((int)IdentifierOffset.AutoRangeDose).ToString());
        AutoRangeRelThickness_ = info.GetBoolean(prefix + ((int)IdentifierOffset.AutoRangeRelThickness).ToString());
        AutoRangeConsistency_ = info.GetBoolean(prefix + ((int)IdentifierOffset.AutoRangeConsistency).ToString());
        Film_ = info.GetValue(prefix + ((int)IdentifierOffset.Film_).ToString(), typeof(BitmapManaged[])) as BitmapManaged[];
        Dose_ = info.GetValue(prefix + ((int)IdentifierOffset.Dose_).ToString(), typeof(BitmapManaged[])) as BitmapManaged[];
        ColorChannel_CalibrationReference_ = (ColorChannel)info.GetInt32(prefix + ((int)IdentifierOffset.ColorChannel_CalibrationReference_).ToString());

        string BitmapColorMapType_FullName =
          info.GetString(prefix + ((int)IdentifierOffset.BitmapColorMapType_).ToString());
        // Stored name is matched against BitmapColorMapTypes; a name missing from that list makes
        // First throw, and the finally block still resets SetObjectDataActive.
        BitmapColorMapType =
          BitmapColorMapTypes.First(tx => tx.FullName == BitmapColorMapType_FullName);
        // Loading any instance sets this static flag for every instance of the color map class.
        BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency =
          info.GetBoolean(prefix + ((int)IdentifierOffset.BitmapColorMapType_Consistency_RelativeConsistency_).ToString());
        // Keys for relative thickness exist only if it was saved with its flag on, so they are
        // read under the same flag.
        if (AssignRelThicknessBitmap)
        {
          string BitmapColorMapType_RelativeThickness_FullName =
            info.GetString(prefix + ((int)IdentifierOffset.BitmapColorMapType_RelativeThickness_).ToString());
          BitmapColorMapType_RelativeThickness =
            BitmapColorMapTypes_RelativeThickness.First(tx => tx.FullName == BitmapColorMapType_RelativeThickness_FullName);
          RelThickness_ = info.GetValue(prefix + ((int)IdentifierOffset.RelThickness_).ToString(), typeof(BitmapManaged[])) as BitmapManaged[];
        }

        BitmapFilterPreMap =
          info.GetValue(prefix + ((int)IdentifierOffset.BitmapFilterPreMap_).ToString(), typeof(BitmapFilter)) as BitmapFilter;
        BitmapFilterPostMap =
          info.GetValue(prefix + ((int)IdentifierOffset.BitmapFilterPostMap_).ToString(), typeof(BitmapFilter)) as BitmapFilter;
        BitmapFilterRelThickness =
          info.GetValue(prefix + ((int)IdentifierOffset.BitmapFilterRelThickness_).ToString(), typeof(BitmapFilter)) as BitmapFilter;
        // Consistency keys are read under the flag, as they were written.
        if (AssignConsistencyBitmap)
        {
          string BitmapColorMapType_Consistency_FullName =
            info.GetString(prefix + ((int)IdentifierOffset.BitmapColorMapType_Consistency_).ToString());
          Type BitmapColorMapType_Consistency_AbsOrRel =
            BitmapColorMapTypes_Consistency.First(tx => tx.FullName == BitmapColorMapType_Consistency_FullName);
          if (BitmapColorMapType_Consistency_AbsOrRel != null)
            BitmapColorMapType_Consistency = BitmapColorMapType_Consistency_AbsOrRel;
          Consistency_ = info.GetValue(prefix + ((int)IdentifierOffset.Consistency_).ToString(), typeof(BitmapManaged[])) as BitmapManaged[];
        }

        Dose_BitmapOffset = RecurSerializableDrawing.GetPoint(info, prefix + ((int)(IdentifierOffset.Dose_BitmapOffset)).ToString());
        Film_Frames_CalibrationRegion = info.GetValue(prefix + ((int)IdentifierOffset.Film_Frames_CalibrationRegion).ToString(), typeof(BitmapRegionSelector[])) as BitmapRegionSelector[];
        CalibrationEquationScaledCompositeModeParameterText = info.GetString(prefix + ((int)IdentifierOffset.CalibrationEquationScaledCompositeModeParameterText).ToString());
        EnforceSameDoseRangeRGB = info.GetBoolean(prefix + ((int)IdentifierOffset.EnforceSameDoseRangeRGB).ToString());
        CalibrationEquationScaledCompositeMode = (CalibrationEquationScaledCompositeModes)info.GetInt32(prefix + ((int)IdentifierOffset.CalibrationEquationScaledCompositeMode).ToString());

        // restore BitmapTypes for each bitmap
        Film_.Iterate(bmx => { if (bmx.IsNotNullOrEmpty()) bmx.BitmapType = BitmapTypes.Film; });
        Dose_.Iterate(bmx => { if (bmx.IsNotNullOrEmpty()) bmx.BitmapType = BitmapTypes.Dose; });
        Consistency_.Iterate(bmx => { if (bmx.IsNotNullOrEmpty()) bmx.BitmapType = BitmapTypes.Consistency; });
        RelThickness_.Iterate(bmx => { if (bmx.IsNotNullOrEmpty()) bmx.BitmapType = BitmapTypes.RelThickness; });

        // Runs after the arrays and flags are restored, so the combined list matches the loaded
        // state; it also refreshes the film region types, which the next line does again.
        UpdateBitmapManagedArray();
        UpdateFilmFramesRegionTypesAvailable();
      }
      finally { SetObjectDataActive = false; }
    }
    #endregion Serialization

    #region Bitmap update
    /// <summary>
    /// Builds the combined list in a fixed order: films, doses, then relative thickness and
    /// consistency if their flags are set. With 2 films, 2 doses and both flags off the list has 4
    /// entries, films at 0 and 1 and doses at 2 and 3.
    /// </summary>
    protected virtual void UpdateBitmapManagedArray()
    {
      List<BitmapManaged> L = new List<BitmapManaged>();
      L.AddRange(Film_);
      L.AddRange(Dose_);
      if (AssignRelThicknessBitmap)
        L.AddRange(RelThickness_);
      if (AssignConsistencyBitmap)
        L.AddRange(Consistency_);
      BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(L.ToArray());

      UpdateFilmFramesRegionTypesAvailable();
    }
    /// <summary>
    /// Applies UpdateFrameRegionTypesAvailable to each film scan.
    /// </summary>
    private void UpdateFilmFramesRegionTypesAvailable()
    {
      Film_.Iterate(UpdateFrameRegionTypesAvailable);
    }
    /// <summary>
    /// Region types a film offers: dose, consistency, analysis and dose reference frames, and the
    /// calibration frames only while a recalibration mode is set.
    /// </summary>
    private void UpdateFrameRegionTypesAvailable(BitmapManaged bmx)
    {
      if (bmx == null) return;
      var regionTypes = new List<BitmapRegionSelector.RegionTypes> { BitmapRegionSelector.RegionTypes.DoseRegion, BitmapRegionSelector.RegionTypes.ConsistencyRegion,
        BitmapRegionSelector.RegionTypes.Analysis, BitmapRegionSelector.RegionTypes.DoseReferenceCalibration };
      // With mode None a film offers four region types; any other mode adds the calibration region
      // as a fifth.
      if (CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None) regionTypes.Add(BitmapRegionSelector.RegionTypes.CalibrationRegion);
      bmx.FramesRegionTypesAvailable = regionTypes.ToArray();
    }
    #endregion Bitmap update

    #region Film frames handling
    bool UpdateFramesActive = false;
    /// <summary>
    /// Relabels every frame on every film by its region type. The flag makes a nested call return
    /// at once.
    /// </summary>
    private void UpdateFrames()
    {
      if (UpdateFramesActive)
        return;

      UpdateFramesActive = true;

      try
      {
        // frames
        Film_.Iterate(bmx =>
        {
          var FramesRegionTypesAvailable = ~bmx.FramesRegionTypesAvailable;
          (~bmx.Frames).Iterate(brsx =>
          {
            // Only calibration, consistency and dose regions get fixed texts; frames of other
            // region types keep their text.
            switch (brsx.RegionType)
            {
              case BitmapRegionSelector.RegionTypes.CalibrationRegion:
                brsx.Text = txt_CalibrationFrame;
                break;
              case BitmapRegionSelector.RegionTypes.ConsistencyRegion:
                brsx.Text = txt_ConsistencyFrame;
                break;
              case BitmapRegionSelector.RegionTypes.DoseRegion:
                brsx.Text = txt_DoseFrame;
                break;
            }
          });
          UpdateFrameUnitId();
        });
      }
      catch (Exception exc)
      {
        // Exceptions are passed to ExceptionRequest with the method name rather than rethrown, and
        // the finally block clears the guard so later calls run again.
        ExceptionRequest(GetType().Name + ".UpdateFrames: Exception updating frames.", exc);
      }
      finally
      {
        UpdateFramesActive = false;
      }
    }
    #endregion Film frames handling

    bool BitmapRegistrationTemplateActive = false;
    bool DetectFiducialsActive = false;
    bool AssignFiducialsActive = false;
    bool DeleteFiducialsActive = false;
    bool this_BitmapManagedSelectedIndexChanged_Active = false;
    bool Film_BitmapChangedActive = false;
    bool Film_FramesChanged_Active = false;
  }
}
