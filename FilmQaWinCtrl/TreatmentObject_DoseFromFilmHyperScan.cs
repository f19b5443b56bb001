/*
 * Builds a dose map from a scanned film bitmap using the calibration function of its one
 * film-calibration dependence, and can also build consistency and relative-thickness maps in the
 * same pass. Each property setter stores its value and calls CompleteData. CompleteData cancels
 * any queued job, copies the current settings into locals and queues a background job through
 * BitmapManagedCommandInvoker. That job may recalibrate from reference frames; it then maps,
 * filters and copies its results into the read-only Dose_, Consistency_ and RelThickness_ bitmaps,
 * and places fiducials on every bitmap. Static *_Default fields are shared by all instances,
 * written back by several setters and serialized apart from per-object data, while the *Active
 * flags stop recomputation during construction, loading and re-entrant event chains.
 */
using Basics;
using BasicsWinCtrl;
using Numerics;
using Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
  #region License handling

  /// <summary>
  /// Dose map derived from exposed film using Hyperscan technology.
  /// </summary>
  [LicenseProvider(typeof(BaseLicenseProvider))]
  [Description("Dose map derived from exposed film using Hyperscan technology.")]
  [DisplayName("Dose map (Hyperscan)")]
  [TreatmentToolPreference(typeof(TreatmentToolWinCtrl_Calibrator))] // Defines Treatment tool generating this TreatmentObject. Reflection used to create object by TreatmentCase method ObjectAdd.

  #endregion

  /// <summary>
  /// Radiation calibration film data as used by Hyperscan ROI film analysis software.
  /// </summary>
  public partial class TreatmentObject_DoseFromFilmHyperScan
  : TreatmentObject, ITreatmentObject_DoseDistribution, BasicsWinCtrl.IBitmapManagedArrayRef, Basics.IRecurSerializable, ICloneable, Basics.IChangeable, ITreatmentObject_FilmCalibration, IContextMenuStripItemsRef
  {
    #region Static data

    #region Icon

    /// <summary>
    /// Icon that can be used to represent an instance.
    /// </summary>
    /// <value>Schematic cable color coding as shown in PreDef.cs.</value>
    new public static Icon Icon { get { return Icons.PreDef.DocRadiationCalibration; } }

    #endregion

    #region ToStringConverter_Range

    /// <summary>
    /// Formats a range with the editor's own converter and appends a space and the unit's short
    /// name; uc is dereferenced for ShortName, so it must not be null.
    /// </summary>
    public static string ToStringConverter_Range(IRangeScalar Range, IUnitCast uc)
    {
      return BitmapManagedEditorWinCtrl.ToStringConverter_Range(Range, uc) + " " + uc.ShortName;
    }

    #endregion

    #region Texts

    /// <summary>
    /// Names given to freshly created bitmaps; the Dose, Uniformity and Consistency names also
    /// prefix generated bitmap names, e.g. "Dose (" + color map name + ")".
    /// </summary>
    public static readonly string txt_Film_Name = "Film";
    public static readonly string txt_Dose_Name = "Dose";
    public static readonly string txt_RelThickness_Name = "Uniformity";
    public static readonly string txt_Consistency = "Consistency";
    /// <summary>
    /// Labels that UpdateFrames writes into the Text of film frames according to their region type.
    /// </summary>
    const string txt_CalibrationFrame = "reference";
    const string txt_ConsistencyFrame = "consistency";

    #endregion

    #region Type lists (internal to prohibit unauthorized manipulation)

    // Type list for default types available at TorteRenFilm workstation
    public static readonly Type[] BitmapColorMapTypes_Default =
    { typeof(BitmapColorMapFromCalibrationFunction_TripleChannelDensity)
    , typeof(BitmapColorMapFromCalibrationFunction_TripleChannelContrast)
    };

    /// <summary>
    /// Candidate uniformity color-map types; each instance keeps its own copy, and SetObjectData
    /// resolves a stored full type name against that copy with First, which throws when no entry
    /// matches.
    /// </summary>
    public static readonly Type[] BitmapColorMapTypes_RelativeThickness_Default =
    { typeof(BitmapColorMapTripleFromDosePixelToRelThickness)
    , typeof(BitmapColorMapTripleFromRelOpticalDensityToRelThickness)
    , typeof(BitmapColorMapTripleFromRelOpticalDensityFixedFractionToRelThickness)
    , typeof(BitmapColorMapTripleFromRelOpticalDensityCalculatedFractionToRelThickness)
    , typeof(BitmapColorMapTripleFromRelContrastToRelThickness)
    , typeof(BitmapColorMapTripleFromDoseDiffToRelThickness)
    };

    /// <summary>
    /// Candidate consistency color-map types; SetObjectData resolves the stored name against the
    /// per-instance copy of this list.
    /// </summary>
    public static readonly Type[] BitmapColorMapTypes_Consistency_Default =
    { typeof(BitmapColorMapFromDoseMapToConsistencyNorm)
    , typeof(BitmapColorMapFromDoseMapToConsistencyMedian)
    };

    #endregion

    #region Default variable values

    /// <summary>
    /// Written as a one-element int array under key 32; SetObjectData reads it back to decide which
    /// later keys exist: 2 adds fiducial settings, 3 the dose offset, 4 the calibration regions, 5
    /// the parameter text, 6 the RGB range flag and 7 the recalibration mode.
    /// </summary>
    const int ClassVersion = 7;
    /// <summary>
    /// Value outside the defined BitmapTypes that the selection handlers use when the selected
    /// bitmap is none of the four owned by this object.
    /// </summary>
    const BitmapTypes BitmapType_Undefined = (BitmapTypes)(-1);

    /// <summary>
    /// Initial reference channel for new instances; the instance field
    /// ColorChannel_CalibrationReference_ takes this value.
    /// </summary>
    public static ColorChannel ColorChannel_CalibrationReference_Default = ColorChannel.Red;

    /// <summary>
    /// Default values can be retrieved/assigned by class TreatmentTool_CalibrationAnalysis
    /// when creating a new object of this type.
    /// </summary>
    public static ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef_Default = new ArrayOfAnyType<string, IRangeScalar>
    ( UnitId.AbsorbedDose.Name, new RangeScalarLog(0, 22)
    , UnitId.RelContrastError.Name, new RangeScalar(0, 2)
    , UnitId.RelOpticalDensityError.Name, new RangeScalar(0, 2)
    );
    /// <summary>
    /// Each instance's user range fields start as clones of these defaults, and the matching
    /// setters overwrite the defaults, so the last range entered on any instance becomes the
    /// starting value of the next one created.
    /// </summary>
    public static IRangeScalar RangeRelThickness_UserDef_Default = new RangeScalar(0.8, 1.2);
    public static IRangeScalar RangeConsistency_UserDef_Default = new RangeScalar(0, 0.00015);
    public static IRangeScalar RangeConsistencyRelative_UserDef_Default = new RangeScalar(0, 0.1);
    /// <summary>
    /// Starting values for the instance flags; the AutoRange*, AutoDetectFiducials and
    /// EnforceSameDoseRangeRGB setters write back into them, and GetObjectDataStatic /
    /// SetObjectDataStatic persist all of them except EnforceSameDoseRangeRGB_Default.
    /// </summary>
    static bool AutoRangeDose_Default = true;
    static bool AutoRangeRelThickness_Default = true;
    static bool AutoRangeConsistency_Default = true;
    static bool EnforceSameDoseRangeRGB_Default = false;
    static bool AutoDetectFiducials_Default = true;
    static BitmapTypes BitmapTypeFiducialDetection_Default = BitmapTypes.Film;
    /// <summary>
    /// One template per bitmap type, copied from the shared defaults in Initialize and cloned from
    /// the source in the copy constructor, so edits to one instance's templates do not reach
    /// another's.
    /// </summary>
    public ArrayOfAnyType<BitmapTypes,RegistrationTemplate> BitmapRegistrationTemplate { get; private set; } // DON'T make static: Mixing objects from different containers results in hard to detect errors.
    /// <summary>
    /// Shared default template collection; Initialize copies from it and
    /// CopyRegistrationTemplates_Click writes this object's templates back into it.
    /// </summary>
    static ArrayOfAnyType<BitmapTypes,RegistrationTemplate> BitmapRegistrationTemplate_Default { get { return RegistrationTemplateColl.CollectionDefault; } }
    /// <summary>
    /// The four bitmap types this object owns; used to validate deserialized template keys and the
    /// fiducial detection type, and to iterate templates when copying to and from the shared
    /// collection.
    /// </summary>
    static BitmapTypes[] BitmapTypeValues = { BitmapTypes.Film, BitmapTypes.Dose, BitmapTypes.Uniformity, BitmapTypes.Consistency };

    /// <summary>
    /// Updated by the CalibrationEquationScaledCompositeMode setter and persisted with the static
    /// defaults under key 19, so new instances start in the last chosen mode.
    /// </summary>
    static CalibrationEquationScaledCompositeModes CalibrationEquationScaledCompositeModeDefault = CalibrationEquationScaledCompositeModes.None;

    #endregion

    #region Default variables stored in Film properties but not apparent in FilmMetaData

    /// <summary>
    /// Persisted with the static defaults under key 18.
    /// </summary>
    static double RangeDose_ScalFromFrameExtensionRelative = 0.1;
    static double[] RangeDose_ScalFromFrameExtensionRelative_PreDef = new double[] { 0, 0.05, 0.1, 0.5, 1 };

    #endregion

    #endregion

    #region Construction

    /// <summary>
    /// Constructor.
    /// </summary>
    public TreatmentObject_DoseFromFilmHyperScan()
    {
      // The granted license key must equal the GUID string of this type, otherwise construction
      // throws before any field is initialized; the copy constructor does not run this check.
      if (LicenseManager.Validate(typeof(TreatmentObject_DoseFromFilmHyperScan), this).LicenseKey != typeof(TreatmentObject_DoseFromFilmHyperScan).GUID.ToString())
        throw new Exception("License for '" + GetType().FullName + "' was not granted.");
      // Initialize runs while ctor_Active is still true, so any CompleteData call it triggers
      // through property setters returns at once; clearing the flag afterwards enables
      // recomputation.
      Initialize();
      ctor_Active = false;
    }

    /// <summary>
    /// Copy constructor.
    /// </summary>
    public TreatmentObject_DoseFromFilmHyperScan(TreatmentObject_DoseFromFilmHyperScan From)
    : base(From)
    {
      // Initialize first creates a fresh film, derived bitmaps and event subscriptions, which the
      // assignments below then overwrite with clones of the source's state.
      Initialize();

      // Backing fields are assigned directly where possible so that setter side effects such as
      // updating static defaults and raising change events are not triggered; the filter
      // properties go through their setters, whose CompleteData calls return early because
      // ctor_Active is still true.
      ColorChannel_CalibrationReference_ = From.ColorChannel_CalibrationReference_;
      BitmapFilterPreMap = From.BitmapFilterPreMap.CloneSmart<BitmapFilter>();
      BitmapFilterRelThickness = From.BitmapFilterRelThickness.CloneSmart<BitmapFilter>();
      BitmapFilterPostMap = From.BitmapFilterPostMap.CloneSmart<BitmapFilter>();
      AutoRangeDose_ = From.AutoRangeDose_;
      AutoRangeRelThickness_ = From.AutoRangeRelThickness_;
      AutoRangeConsistency_ = From.AutoRangeConsistency_;
      AssignRelThicknessBitmap_ = From.AssignRelThicknessBitmap_;
      AssignConsistencyBitmap_ = From.AssignConsistencyBitmap_;
      RangeDose_UserDef_ = From.RangeDose_UserDef_.CloneSmart<ArrayOfAnyType<string, IRangeScalar>>();
      RangeRelThickness_UserDef_ = From.RangeRelThickness_UserDef_.CloneSmart<IRangeScalar>();
      BitmapTypeFiducialDetection = From.BitmapTypeFiducialDetection;

      BitmapColorMapType_ = From.BitmapColorMapType_;
      BitmapColorMapType_RelativeThickness_ = From.BitmapColorMapType_RelativeThickness_;
      BitmapColorMapType_Consistency_ = From.BitmapColorMapType_Consistency_;
      BitmapFilterPreMap_ = From.BitmapFilterPreMap_.CloneSmart<BitmapFilter>();
      BitmapFilterPostMap_ = From.BitmapFilterPostMap_.CloneSmart<BitmapFilter>();
      BitmapFilterRelThickness_ = From.BitmapFilterRelThickness_.CloneSmart<BitmapFilter>();
      // The Film setter rebuilds Dose_, RelThickness_ and Consistency_ as empty bitmaps of the
      // film's type and attaches the film event handlers; the next three lines then replace those
      // maps with clones of the source's maps.
      Film = From.Film.CloneSmart<BitmapManaged[]>();
      Dose_ = From.Dose_.CloneSmart<BitmapManaged>();
      RelThickness_ = From.RelThickness_.CloneSmart<BitmapManaged>();
      Consistency_ = From.Consistency_.CloneSmart<BitmapManaged>();

      // The template objects are cloned, not shared, so editing this copy's templates leaves the
      // source unchanged.
      BitmapRegistrationTemplate = new ArrayOfAnyType<BitmapTypes, RegistrationTemplate>(From.BitmapRegistrationTemplate.ToIndexArray(), From.BitmapRegistrationTemplate.ToObjectArray().CloneArray());

      // The exposed bitmap array must be rebuilt because Dose_, RelThickness_ and Consistency_
      // were replaced after the Film setter last built it.
      UpdateBitmapManagedArray();
      ctor_Active = false;
    }

    /// <summary>
    /// Initialize data.
    /// </summary>
    private void Initialize()
    {
      // Starts with no calibration regions; the Film setter clears them again whenever a new film
      // is assigned.
      Film_Frames_CalibrationRegion_Clear();
      // Per-instance templates copied, with cloned objects, from the shared default collection.
      BitmapRegistrationTemplate = new ArrayOfAnyType<BitmapTypes,RegistrationTemplate>(BitmapRegistrationTemplate_Default.ToIndexArray(), BitmapRegistrationTemplate_Default.ToObjectArray().CloneArray());
      // Assigning null makes the Film setter create an empty film named "Film" with the film
      // template, together with empty Dose, Uniformity and Consistency bitmaps, so none of these
      // fields is null after construction.
      Film = null;
      // Both handlers act only while this object is the selected treatment object of its parent
      // case.
      BitmapManagedSelectedIndexChanged += this_BitmapManagedSelectedIndexChanged;
      RegistrationTemplateColl.Collection.DataModified += RegistrationTemplateColl_Collection_DataModified;
      // Goes through the setter, which returns at once when the value equals the current mode and
      // otherwise updates the available region types and the frames.
      CalibrationEquationScaledCompositeMode = CalibrationEquationScaledCompositeModeDefault;
    }

    #endregion

    #region Serialization

    /// <summary>
    /// Serialize static default data.
    /// </summary>
    public static void GetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Keys take the form prefix + "_" + number; for example, prefix "A" gives "A_11". The
      // numbers must stay identical to those read in SetObjectDataStatic.
      prefix += "_";

      info.AddValue(prefix + 11, AutoRangeDose_Default);
      info.AddValue(prefix + 12, AutoRangeRelThickness_Default);
      info.AddValue(prefix + 13, AutoRangeConsistency_Default);
      info.AddValue(prefix + 14, AutoDetectFiducials_Default);
      info.AddValue(prefix + 17, (int)BitmapTypeFiducialDetection_Default);
      info.AddValue(prefix + 18, RangeDose_ScalFromFrameExtensionRelative);
      info.AddValue(prefix + 19, (int)CalibrationEquationScaledCompositeModeDefault);
    }

    /// <summary>
    /// Deserialize static default data.
    /// </summary>
    public static void SetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";

      // Reads the same keys that GetObjectDataStatic writes; enums come back from their stored int
      // values.
      AutoRangeDose_Default = info.GetBoolean(prefix + 11);
      AutoRangeRelThickness_Default = info.GetBoolean(prefix + 12);
      AutoRangeConsistency_Default = info.GetBoolean(prefix + 13);
      AutoDetectFiducials_Default = info.GetBoolean(prefix + 14);
      BitmapTypeFiducialDetection_Default = (BitmapTypes)info.GetInt32(prefix + 17);
      RangeDose_ScalFromFrameExtensionRelative = info.GetDouble(prefix + 18);
      CalibrationEquationScaledCompositeModeDefault = (CalibrationEquationScaledCompositeModes)info.GetInt32(prefix + 19);
    }

    /// <summary>
    /// Serialize object data.
    /// </summary>
    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Keys again take the form prefix_N; the base class stores its data under prefix_1 and the
      // user dose ranges under prefix_2, each as a nested prefix.
      prefix += "_";

      base.GetObjectData(prefix + 1, info, context);
      RangeDose_UserDef_.GetObjectData(prefix + 2, info, context);

      // Keys 11 to 23 are always written; SetObjectData reads the flags at keys 11 and 12 first to
      // know whether keys 30/31 and 40/41 follow.
      info.AddValue(prefix + 11, AssignRelThicknessBitmap);
      info.AddValue(prefix + 12, AssignConsistencyBitmap);
      info.AddValue(prefix + 13, RangeRelThickness_UserDef);
      info.AddValue(prefix + 14, RangeConsistency_UserDef);
      info.AddValue(prefix + 15, RangeConsistencyRelative_UserDef);
      info.AddValue(prefix + 16, AutoRangeDose);
      info.AddValue(prefix + 17, AutoRangeRelThickness);
      info.AddValue(prefix + 18, AutoRangeConsistency_);
      info.AddValue(prefix + 19, Film_);
      info.AddValue(prefix + 20, Dose_);
      info.AddValue(prefix + 21, (int)ColorChannel_CalibrationReference_);
      // Only the full type name is stored; SetObjectData maps it back to a type by searching
      // BitmapColorMapTypes.
      info.AddValue(prefix + 22, BitmapColorMapType_.FullName);
      // This is a static setting of the consistency color-map class; it is saved with each object
      // and restored into the same static, so loading any object changes it for every instance.
      info.AddValue(prefix + 23, BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency);
      // The uniformity map type and bitmap are written only when that map is enabled, matching the
      // conditional read in SetObjectData.
      if (AssignRelThicknessBitmap)
      {
        info.AddValue(prefix + 30, BitmapColorMapType_RelativeThickness_.FullName);
        info.AddValue(prefix + 31, RelThickness_);
      }
      // The version is wrapped in an int array so the reader can tell it apart from older data, in
      // which key 32 held the pre-map filter or null.
      info.AddValue(prefix + 32, new int[] { ClassVersion });
      // The pre-map filter moved to key 320 once key 32 began to hold the version.
      info.AddValue(prefix + 320, BitmapFilterPreMap);
      info.AddValue(prefix + 33, BitmapFilterPostMap);
      info.AddValue(prefix + 34, BitmapFilterRelThickness);
      if (AssignConsistencyBitmap)
      {
        info.AddValue(prefix + 40, BitmapColorMapType_Consistency_.FullName);
        info.AddValue(prefix + 41, Consistency_);
      }
      info.AddValue(prefix + 50, (int)BitmapTypeFiducialDetection);
      // Template keys are stored as ints, with the template objects in a parallel array in the
      // same order.
      info.AddValue(prefix + 51, BitmapRegistrationTemplate.ToIndexArray().Convert(btx => (int)btx));
      info.AddValue(prefix + 52, BitmapRegistrationTemplate.ToObjectArray());
      info.AddValue(prefix + 53, AutoDetectFiducials_);
      info.AddPoint(prefix + 54, Dose_BitmapOffset);
      info.AddValue(prefix + 55, Film_Frames_CalibrationRegion);
      info.AddValue(prefix + 56, CalibrationEquationScaledCompositeModeParameterText);
      info.AddValue(prefix + 57, EnforceSameDoseRangeRGB_);
      info.AddValue(prefix + 58, (int)CalibrationEquationScaledCompositeMode_);
    }

    /// <summary>
    /// Deserialize object data.
    /// </summary>
    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // While this flag is set, CompleteData returns at once and Film_FiducialsChanged ignores
      // fiducial edits; the finally block clears the flag even if a read throws.
      SetObjectDataActive = true;
      try
      {
        prefix += "_";

        base.SetObjectData(prefix + 1, info, context);
        // Loads into the existing dose range dictionary instead of replacing it.
        RangeDose_UserDef_.SetObjectData(prefix + 2, info, context);

        // These go through the setters, which rebuild the bitmap array; the CompleteData call they
        // make returns early because SetObjectDataActive is set.
        AssignRelThicknessBitmap = info.GetBoolean(prefix + 11);
        AssignConsistencyBitmap = info.GetBoolean(prefix + 12);
        // Backing fields are assigned directly so that loading a file does not overwrite the
        // static user range defaults.
        RangeRelThickness_UserDef_ = info.GetValue(prefix + 13, typeof(IRangeScalar)) as IRangeScalar;
        RangeConsistency_UserDef_ = info.GetValue(prefix + 14, typeof(IRangeScalar)) as IRangeScalar;
        RangeConsistencyRelative_UserDef_ = info.GetValue(prefix + 15, typeof(IRangeScalar)) as IRangeScalar;
        AutoRangeDose_ = info.GetBoolean(prefix + 16);
        AutoRangeRelThickness_ = info.GetBoolean(prefix + 17);
        AutoRangeConsistency_ = info.GetBoolean(prefix + 18);
        // AssignFrom copies into the existing Film_, keeping its attached event handlers and the
        // derived bitmaps created for it.
        Film_.AssignFrom(info.GetValue(prefix + 19, typeof(BitmapManaged)) as BitmapManaged);
        // Dose_ stays read-only except for these short windows; every write in this class unlocks
        // it, assigns and locks it again.
        Dose_.ReadOnly = false;
        Dose_.AssignFrom(info.GetValue(prefix + 20, typeof(BitmapManaged)) as BitmapManaged);
        Dose_.ReadOnly = true;
        UpdateBitmapManagedArray(); // UserInterfaceItems Film and Dose need to be present in array for restoring changed BitmapManaged data.
        ColorChannel_CalibrationReference_ = (ColorChannel)info.GetInt32(prefix + 21);
        string BitmapColorMapType_FullName = info.GetString(prefix + 22);
        // First throws when the stored name is not in the list; a matching type then passes
        // through the setter, which also checks that it derives from the calibration color-map
        // base type.
        BitmapColorMapType = BitmapColorMapTypes.First(tx => tx.FullName == BitmapColorMapType_FullName);
        // Restores the static flag saved under key 23.
        BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency = info.GetBoolean(prefix + 23);
        if (AssignRelThicknessBitmap)
        {
          string BitmapColorMapType_RelativeThickness_FullName = info.GetString(prefix + 30);
          BitmapColorMapType_RelativeThickness = BitmapColorMapTypes_RelativeThickness.First(tx => tx.FullName == BitmapColorMapType_RelativeThickness_FullName);
          RelThickness_.ReadOnly = false;
          RelThickness_.AssignFrom(info.GetValue(prefix + 31, typeof(BitmapManaged)) as BitmapManaged);
          RelThickness_.ReadOnly = true;
        }

        // In current data key 32 holds the int[] version; in older data it holds the pre-map
        // filter or null, and any other type is rejected.
        object ob = info.GetValue(prefix + 32, typeof(object));
        // cv stays 0 for older data, so every version-gated block below is skipped and the fields
        // keep their current values, except for the two that fall back to explicit defaults.
        int cv = 0;
        if (ob is int[]) // BitmapFilterPreMap only available for newer data.
        {
          cv = (ob as int[])[0];
          // Current data: the pre-map filter is read from key 320.
          BitmapFilterPreMap = info.GetValue(prefix + 320, typeof(BitmapFilter)) as BitmapFilter;
        }
        else if (ob is BitmapFilter || ob == null)
          BitmapFilterPreMap = ob as BitmapFilter;
        else
          throw new Exception("TreatmentObject_DoseFromFilmHyperScan.SetObjectData: Unexpected type '" + ob + "' of deserialized object.");
        BitmapFilterPostMap = info.GetValue(prefix + 33, typeof(BitmapFilter)) as BitmapFilter;
        BitmapFilterRelThickness = info.GetValue(prefix + 34, typeof(BitmapFilter)) as BitmapFilter;
        if (AssignConsistencyBitmap)
        {
          string BitmapColorMapType_Consistency_FullName = info.GetString(prefix + 40);
          Type tp = BitmapColorMapTypes_Consistency.First(tx => tx.FullName == BitmapColorMapType_Consistency_FullName);
          if (tp != null) // Incorrect FullName may have been stored by initial release V3.0.0, fixed with later releases '3.0.1337.32403' and later. 
            BitmapColorMapType_Consistency = tp;
          Consistency_.ReadOnly = false;
          Consistency_.AssignFrom(info.GetValue(prefix + 41, typeof(BitmapManaged)) as BitmapManaged);
          Consistency_.ReadOnly = true;
        }
        // Example: data written with version 5 reads keys 50 to 56, then sets
        // EnforceSameDoseRangeRGB to false and the recalibration mode to None because keys 57 and
        // 58 are absent.
        if (cv >= 2)
        {
          BitmapTypeFiducialDetection = (BitmapTypes)info.GetInt32(prefix + 50);
          int[] ixm = info.GetValue(prefix + 51, typeof(int[])) as int[];
          RegistrationTemplate[] rtm = info.GetValue(prefix + 52, typeof(RegistrationTemplate[])) as RegistrationTemplate[];
          // Templates are restored only when both arrays are present and of equal length; entries
          // whose type is not one of the four owned types are skipped, and the rest are copied
          // into the existing templates and marked changed.
          if (ixm != null && rtm != null && ixm.Length == rtm.Length)
            ixm.Convert(ix => (BitmapTypes)ix).Iterate((btx, ix) =>
            {
              if (BitmapTypeValues.IndexOf(btx) < 0)
                return;
              BitmapRegistrationTemplate[btx].CopyFrom(rtm[ix]);
              BitmapRegistrationTemplate[btx].DataChanged = true;
            });
          AutoDetectFiducials_ = info.GetBoolean(prefix + 53);
        }
        if (cv >= 3)
          Dose_BitmapOffset = info.GetPoint(prefix + 54);
        if (cv >= 4)
          Film_Frames_CalibrationRegion = info.GetValue(prefix + 55, typeof(BitmapRegionSelector[])) as BitmapRegionSelector[];
        if (cv >= 5)
          CalibrationEquationScaledCompositeModeParameterText = info.GetString(prefix + 56);
        // Both settings go through their setters, so loading also updates the static defaults
        // EnforceSameDoseRangeRGB_Default and CalibrationEquationScaledCompositeModeDefault.
        if (cv >= 6)
          EnforceSameDoseRangeRGB = info.GetBoolean(prefix + 57);
        else
          EnforceSameDoseRangeRGB = false;
        if (cv >= 7)
          CalibrationEquationScaledCompositeMode = (CalibrationEquationScaledCompositeModes)info.GetInt32(prefix + 58);
        else
          CalibrationEquationScaledCompositeMode = CalibrationEquationScaledCompositeModes.None;
        // Each bitmap's type is reassigned after copying so that it matches its role in this
        // object regardless of the loaded data.
        if (Film_ != null) Film_.BitmapType = BitmapTypes.Film;
        if (Dose_ != null) Dose_.BitmapType = BitmapTypes.Dose;
        if (Consistency_ != null) Consistency_.BitmapType = BitmapTypes.Consistency;
        if (RelThickness_ != null) RelThickness_.BitmapType = BitmapTypes.Uniformity;
      }
      finally
      {
        SetObjectDataActive = false;
      }
    }

    #endregion

    #region BitmapManagedArray

    /// <summary>
    /// Update BitmapManaged array.
    /// </summary>
    protected virtual void UpdateBitmapManagedArray()
    {
      // Film and Dose always take indices 0 and 1; Uniformity and then Consistency follow only
      // when enabled, so Consistency sits at index 3 with both maps on and at index 2 with only
      // Consistency. Because indices shift with these flags, the selection handlers map a bitmap
      // back to its type by reference, not by index.
      List<BitmapManaged> BitmapList = new List<BitmapManaged>();
      BitmapList.Add(Film_);
      BitmapList.Add(Dose_);
      if (AssignRelThicknessBitmap)
        BitmapList.Add(RelThickness_);
      if (AssignConsistencyBitmap)
        BitmapList.Add(Consistency_);
      BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(BitmapList.ToArray());
    }

    #endregion

    #region Bitmaps, ROIs and Filters

    void UpdateFrames()
    {
      // Re-entrancy guard: assigning Frames can raise FramesChanged, whose handler calls back into
      // this method.
      if (UpdateFramesActive)
        return;
      UpdateFramesActive = true;
      try
      {
        if (Film_ != null)
        {
          // Frames is replaced by the ~-derived array only when the two lengths differ.
          BitmapRegionSelector[] rs = ~Film_.Frames;
          if (rs.Length != Film_.Frames.Length)
            Film_.Frames = rs;

          BitmapRegionSelector.RegionTypes[] FilmFrames_RegionType_All = ~Film_.FramesRegionTypesAvailable;
          (~Film_.Frames).Iterate(brsx =>
          {
            // Calibration and consistency frames are relabelled on every update so their Text
            // always matches their region type.
            if (brsx.RegionType == BitmapRegionSelector.RegionTypes.Dose_Calibration)
              brsx.Text = txt_CalibrationFrame;
            else if (brsx.RegionType == BitmapRegionSelector.RegionTypes.Consistency)
              brsx.Text = txt_ConsistencyFrame;
          });

          // Also recomputes the maps, because UpdateFrameUnitId ends by calling CompleteData.
          UpdateFrameUnitId();
        }
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".UpdateFrames: Exception updating frames.", ex);
      }
      finally
      {
        UpdateFramesActive = false;
      }
    }

    private void UpdateFrameUnitId()
    {
      try
      {
        // Looks up film-calibration dependences; the unit stays null when there is none, when the
        // first entry is not that interface, or when its calibration function is null.
        ITreatmentObject_FilmCalibration[] FilmCalibration = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false).Convert(tdx => tdx.Obj as ITreatmentObject_FilmCalibration);
        IUnitId UnitId = FilmCalibration.LengthSafe() > 0 && FilmCalibration[0] != null && FilmCalibration[0].CalibrationFunction != null ? FilmCalibration[0].CalibrationFunction.UnitId : null;
        // New dose-calibration frames drawn on the film take this unit by default.
        Film_.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.Dose_Calibration] = UnitId;
        if (UnitId != null)
          (~Film_.Frames).Iterate
          // Calibration RegionType's
          ( brsx =>
            {
              // Calibration frames whose unit differs from the calibration unit get the new unit
              // and a NaN value, so a fresh reference value must be entered; the worker in
              // CompleteData refuses NaN reference values.
              if (   brsx.RegionType == BitmapRegionSelector.RegionTypes.Dose_Calibration
                 && !UnitId.SameAs(brsx.UnitId)
                 )
              {
                brsx.UnitId = UnitId;
                brsx.UnitValue = double.NaN;
              }
            }
          );
        // Recomputes even when no frame unit changed.
        CompleteData();
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".UpdateFrameUnitId: Exception updating dependencies", ex);
      }
    }

    void Film_Frames_CalibrationRegion_Clear()
    {
      Film_Frames_CalibrationRegion = new BitmapRegionSelector[] { };
    }

    /// <summary>
    /// Region types the film offers: consistency frames, and the dose calibration frames only
    /// while a recalibration mode is set.
    /// </summary>
    private void UpdateFilmFramesRegionTypesAvailable()
    {
      // Called by the Film setter and the recalibration mode setter, so the region types a user
      // can draw follow the current mode.
      if (Film_ == null) return;
      Film_.FramesRegionTypesAvailable = CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None
        ? new BitmapRegionSelector.RegionTypes[] { BitmapRegionSelector.RegionTypes.Consistency, BitmapRegionSelector.RegionTypes.Dose_Calibration }
        : new BitmapRegionSelector.RegionTypes[] { BitmapRegionSelector.RegionTypes.Consistency };
    }

    /// <summary>
    /// Returns per-channel statistics for each frame, in frame order, over the frame's bounding
    /// rectangle; non-rectangular shapes limit the pixels through InSelector. Returns null when the
    /// bitmap is null or when any exception occurs, e.g. for a null Frames array.
    /// </summary>
    Basics.ArrayOfAnyType<ColorChannel, ArrayStatistics>[] Bitmap64_StatisticsFrame(IBitmap64 Bitmap64, BitmapRegionSelector[] Frames)
    {
      try
      {
        if (Bitmap64 != null)
        {
          var ccm = new Basics.ArrayOfAnyType<ColorChannel, ArrayStatistics>[Frames.Length];
          for (int i = 0; i < Frames.Length; i++)
          {
            RectangleF _Frame = Frames[i].Frame;
            // Rectangular frames need no per-pixel test, so the plain rectangle overload is used.
            if (Frames[i].Shape.IsRectangular())
              ccm[i] = Bitmap64.Statistics(Frames[i].Frame.ToRectangle());
            else
              ccm[i] = Bitmap64.Statistics(Frames[i].Frame.ToRectangle(), (x, y) => Frames[i].InSelector(x, y, _Frame));
          }
          return ccm;
        }
        else
          return null;
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".FrameStatistics: Exception generating frame statistics.", ex);
        return null;
      }
    }

		/// <summary>
		/// Bitmap Film.
		/// </summary>
		public BitmapManaged[] Film
		{
      // Wraps the single film in a new array on each call; changing the returned array does not
      // change this object.
      get { return new BitmapManaged[] { Film_ }; }
			set
			{
        // Null creates a new empty film carrying the film registration template.
        if (value == null)
        {
          value = new BitmapManaged[] { BitmapManaged.New(txt_Film_Name) };
          value[0].RegistrationTemplate = BitmapRegistrationTemplate[BitmapTypes.Film];
        }
        // Exactly one element is accepted; any other length is reported and the current state is
        // left unchanged.
        if (value.Length != 1)
          ExceptionRequest(GetType().Name + ".Film_set: Array size mismatch, value.Length = " + value.Length + ", expected length is 1.");
        else
        {
          // Detaches from the previous film so its events stop triggering recomputation here.
          if (Film_ != null)
          {
            Film_.BitmapChanged -= Film_BitmapChanged;
		        Film_.FiducialsChanged -= Film_FiducialsChanged;
            Film_.FramesChanged -= Film_FramesChanged;
          }
          Film_ = value[0];
          // A new film discards the calibration regions and reapplies the region types allowed by
          // the current mode.
          Film_Frames_CalibrationRegion_Clear();
          UpdateFilmFramesRegionTypesAvailable();

          // Assign Frames.UnitIdDefault
          ITreatmentObject_FilmCalibration[] FilmCalibration = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false).Convert(tdx => tdx.Obj as ITreatmentObject_FilmCalibration);
          // Same lookup as in UpdateFrameUnitId: the unit of the first calibration dependence, or
          // null.
          Film_.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.Dose_Calibration] = FilmCalibration.LengthSafe() > 0 && FilmCalibration[0] != null && FilmCalibration[0].CalibrationFunction != null ? FilmCalibration[0].CalibrationFunction.UnitId : null;

          if (Film_ != null)
          {
            Film_.BitmapChanged += Film_BitmapChanged;
		        Film_.FiducialsChanged += Film_FiducialsChanged;
            Film_.FramesChanged += Film_FramesChanged;
            Film_.BitmapType = BitmapTypes.Film;
            // The derived maps are recreated with the film's runtime type, each with the template
            // for its role, and marked read-only so that only CompleteData's worker writes them;
            // the previous maps are dropped.
            Dose_ = Film_.GetType().New() as BitmapManaged;
            Dose_.Name = txt_Dose_Name;
            Dose_.RegistrationTemplate = BitmapRegistrationTemplate[BitmapTypes.Dose];
            Dose_.BitmapType = BitmapTypes.Dose;
            Dose_.ReadOnly = true;
            RelThickness_ = Film_.GetType().New() as BitmapManaged;
            RelThickness_.Name = txt_RelThickness_Name;
            RelThickness_.RegistrationTemplate = BitmapRegistrationTemplate[BitmapTypes.Uniformity];
            RelThickness_.BitmapType = BitmapTypes.Uniformity;
            RelThickness_.ReadOnly = true;
            Consistency_ = Film_.GetType().New() as BitmapManaged;
            Consistency_.Name = txt_Consistency;
            Consistency_.RegistrationTemplate = BitmapRegistrationTemplate[BitmapTypes.Consistency];
            Consistency_.BitmapType = BitmapTypes.Consistency;
            Consistency_.ReadOnly = true;
            UpdateFrames();
          }
          // IsValid also tests the derived maps that were just recreated above.
          if (IsValid)
            CompleteData();
          // The array is rebuilt because all four bitmap references have changed.
          UpdateBitmapManagedArray();
          if (FilmChanged != null)
            FilmChanged(this, EventArgs.Empty);
        }
			}
		}
		/// <summary>
		/// Event FilmChanged.
		/// </summary>
		public event EventHandler FilmChanged;

		/// <summary>
		/// Bitmap Dose.
		/// </summary>
		public BitmapManaged[] Dose
		{
      // Dose_ is wrapped in a new single-element array on each call.
      get { return new BitmapManaged[] { Dose_ }; }
		}

		/// <summary>
		/// Bitmap relative thickness.
		/// </summary>
		public BitmapManaged[] RelThickness
		{
      get { return new BitmapManaged[] { RelThickness_ }; }
		}

		/// <summary>
		/// Bitmap consistency.
		/// </summary>
		public BitmapManaged[] Consistency
		{
      get { return new BitmapManaged[] { Consistency_ }; }
		}

    /// <summary>
    /// Check object is valid.
    /// </summary>
    public override bool IsValid
    {
      get
      {
        // The Uniformity and Consistency maps are required only when their Assign flags are set.
        return
          Dose_.IsNotNullOrEmpty() &&
          Film_.IsNotNullOrEmpty() &&
          (!AssignRelThicknessBitmap_ || RelThickness_.IsNotNullOrEmpty()) &&
          (!AssignConsistencyBitmap_ || Consistency_.IsNotNullOrEmpty());
      }
    }

		/// <summary>
		/// Event ContentChanged.
		/// </summary>
    public override event EventHandler ContentChanged;
      
    /// <summary>
    /// Description of object.
    /// </summary>
    public override string Description
    {
      get
      {
        string nl_ind = "\n  ";
        // Only the dose-calibration frames are shown; the unit of the first frame sets the unit in
        // which all reference values are printed.
        BitmapRegionSelector[] FrameArray = Film_.Frames.Filter(brsx => brsx.RegionType == BitmapRegionSelector.RegionTypes.Dose_Calibration).CloneArray();
        double[] FrameArray_UnitValue = FrameArray.Convert(brsx => brsx.UnitValue);
        IUnitId FrameTargetUnitId = FrameArray.Length > 0 ? FrameArray[0].UnitId : null;
        IUnitCast FrameTargetUnit = FrameTargetUnitId != null ? UnitSystem.Default[FrameTargetUnitId].Standard : null;
        // References and the recalibration parameters are listed only when a mode is set, the
        // frame unit resolves and at least one calibration frame exists.
        bool HasReferences = CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None && FrameTargetUnit != null && FrameArray_UnitValue.Length > 0;
        CalibrationEquationScaledCompositeModes ModeText = HasReferences ? CalibrationEquationScaledCompositeMode : (CalibrationEquationScaledCompositeModes)(-1);
        String s = GetType().DisplayName()
          + "\n\nDose map: " + BitmapColorMapType_.DisplayName() + (typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType_) ? " (reference: " + ColorChannel_CalibrationReference_.DisplayName() + ")" : string.Empty)
          + "\nRecalibration: " + ModeText.DisplayName().CapitalizeFirst()
          + (HasReferences
            ? "\nReferences " + FrameArray_UnitValue.Convert(dx => FrameTargetUnit.FromSI(dx).ToString(FrameTargetUnit.Format)).Concat(" / ") + " " + FrameTargetUnit.ShortName
              + (CalibrationEquationScaledCompositeModeParameterText != null ? "\nRecalibration parameter:" + nl_ind + CalibrationEquationScaledCompositeModeParameterText.Replace("; ", nl_ind) : string.Empty)
            : string.Empty)
          + (BitmapFilterPreMap != null ? nl_ind + "Prefilter = '" + BitmapFilterPreMap.Name + "'" : string.Empty)
          + (BitmapFilterPostMap != null ? nl_ind + "Postfilter = '" + BitmapFilterPostMap.Name + "'" : string.Empty)
          + (AssignRelThicknessBitmap_ ? "\nUniformity map: " + BitmapColorMapType_RelativeThickness_.DisplayName() + (BitmapFilterRelThickness != null ? nl_ind + "Filter = '" + BitmapFilterRelThickness.Name + "'" : string.Empty) : string.Empty)
          + (AssignConsistencyBitmap_ ? "\nConsistency map: " + BitmapColorMapType_Consistency_.DisplayName() : string.Empty)
          + "\nState: " + (IsValid ? "valid" : "invalid");
        // For each mapped map, each color channel's range is listed with its unit, with "(auto)"
        // when auto-ranging is on and ": N/A" when the bitmap is not a mapped image.
        if (Dose_.IsNotNullOrEmpty())
        {
          IUnitSystem us = Basics.UnitSystem.Default;
          s += "\nDose ranges" + (Dose_.IsMappedImage() ? (AutoRangeDose_ ? " (auto)" : string.Empty) + Dose_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + ToStringConverter_Range(Dose_.ImageContext.ImageInfo.Range[ccx], us[Dose_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat() : ": N/A");
          if (RelThickness_.IsNotNullOrEmpty())
          {
            s += "\nThickness ranges" + (RelThickness_.IsMappedImage() ? (AutoRangeRelThickness_ ? " (auto)" : string.Empty) + RelThickness_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + ToStringConverter_Range(RelThickness_.ImageContext.ImageInfo.Range[ccx], us[RelThickness_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat() : ": N/A");
          }
          if (Consistency_.IsNotNullOrEmpty())
          {
            s += "\nConsistency ranges" + (Consistency_.IsMappedImage() ? (AutoRangeConsistency_ ? " (auto)" : string.Empty) + Consistency_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + ToStringConverter_Range(Consistency_.ImageContext.ImageInfo.Range[ccx], us[Consistency_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat() : ": N/A");
          }
        }
        return s;
      }
    }

		/// <summary>
		/// Parent case.
		/// </summary>
		public override TreatmentCase ParentCase
		{
			set
			{
				// The selection subscription moves from the old case to the new one, so only the
				// current case's selection events reach this object.
				if (ParentCase_ != null)
					ParentCase_.SelectedIndexChange -= ParentCase_SelectedIndexChange;
				ParentCase_ = value;
				if (ParentCase_ != null)
					ParentCase_.SelectedIndexChange += ParentCase_SelectedIndexChange;
        // After the base assignment, the handler runs at once so the templates are pushed to the
        // shared collection if this object is already selected.
        base.ParentCase = value;
        ParentCase_SelectedIndexChange(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Check all base dependencies are valid.
		/// </summary>
		public override bool Dependence_AllValid
		{
			get
			{
	      // Valid only when CalibrationFunction resolves, which requires exactly one dependence
	      // that implements the film-calibration interface.
	      CalibrationFunction cf = CalibrationFunction;
				return cf != null && cf.IsNotNullAndValid();
			}
		}

    /// <summary>
    /// Property CalibrationFunction.
    /// </summary>
    public CalibrationFunction CalibrationFunction
    {
      get
      {
        // Zero or several dependences both give null.
        if (Dependence.Length != 1)
          return null; // No CalibrationFunction if a single dependence is missing
        ITreatmentObject_FilmCalibration fn = Dependence[0].Obj as ITreatmentObject_FilmCalibration;
        if (fn == null)
	        return null;
        return fn.CalibrationFunction;
      }
      // The setter stores nothing; it only raises CalibrationFunctionChanged.
      private set // Internal set to protect unauthorized setting.
      {
        if (CalibrationFunctionChanged != null)
          CalibrationFunctionChanged(this, EventArgs.Empty);
      }
    }

		/// <summary>
		/// Calibration point enable flags.
		/// </summary>
		public bool[] CalibrationPointEnable { get { return new bool[] { }; } }

		/// <summary>
		/// Event CalibrationFunctionChanged.
		/// </summary>
		public event EventHandler CalibrationFunctionChanged;

		/// <summary>
		/// Calibration point paired value collections.
		/// </summary>
		public ArrayOfAnyType<CalibrationPointIndices,double[]> CalibrationPoints
		{
			get { throw new NotSupportedException(); } // Structure to be changed for this ITreatmentObject_FilmCalibration inherited property.
			private set // Internal set to protect unauthorized setting.
			{
				if (CalibrationPointsChanged != null)
					CalibrationPointsChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Event CalibrationPointsChanged.
		/// </summary>
		public event EventHandler CalibrationPointsChanged;

    /// <summary>
    /// Assign calibration points in same opration.
    /// </summary>
    /// <param name="CalibrationPoints"></param>
    /// <param name="CalibrationPointEnable"></param>
    public void CalibrationPointsAssign(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints, bool[] CalibrationPointEnable)
    {
    }

    #endregion

    #region Data fields

    /// <summary>
    /// Top-left corner of the background's compensatable region, set by CompleteData;
    /// AssignFiducials uses it to translate fiducials between film and derived-map coordinates.
    /// </summary>
    System.Drawing.Point Dose_BitmapOffset = System.Drawing.Point.Empty;

    /// <summary>
    /// Per-instance copies of the allowed color-map type lists.
    /// </summary>
    Type[] BitmapColorMapTypes = BitmapColorMapTypes_Default.CloneSmart<Type[]>();
    Type[] BitmapColorMapTypes_RelativeThickness = BitmapColorMapTypes_RelativeThickness_Default.CloneSmart<Type[]>();
    Type[] BitmapColorMapTypes_Consistency = BitmapColorMapTypes_Consistency_Default.CloneSmart<Type[]>();
    /// <summary>
    /// Initial color-map types; each setter accepts only types derived from the matching base type.
    /// </summary>
    Type BitmapColorMapType_ = typeof(BitmapColorMapFromCalibrationFunction_TripleChannelDensity);
    Type BitmapColorMapType_RelativeThickness_ = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);
    Type BitmapColorMapType_Consistency_ = typeof(BitmapColorMapFromDoseMapToConsistencyNorm);
    ColorChannel ColorChannel_CalibrationReference_ = ColorChannel_CalibrationReference_Default;
    /// <summary>
    /// WorkerId is the id of the queued background job, or Empty when none is queued.
    /// WorkerGeneration counts queued jobs, so a finishing job clears WorkerId only if no newer job
    /// was queued after it.
    /// </summary>
    Guid WorkerId = Guid.Empty;
    int WorkerGeneration = 0;
    /// <summary>
    /// A new dictionary with the same keys as the default; Array.Clone copies only the array, so
    /// the range objects remain shared with the static default until replaced.
    /// </summary>
    ArrayOfAnyType<string,IRangeScalar> RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>(RangeDose_UserDef_Default.ToIndexArray(), RangeDose_UserDef_Default.ToObjectArray().Clone() as IRangeScalar[]);
    IRangeScalar RangeRelThickness_UserDef_ = RangeRelThickness_UserDef_Default.CloneSmart<IRangeScalar>();
    IRangeScalar RangeConsistency_UserDef_ = RangeConsistency_UserDef_Default.CloneSmart<IRangeScalar>();
    IRangeScalar RangeConsistencyRelative_UserDef_ = RangeConsistencyRelative_UserDef_Default.CloneSmart<IRangeScalar>();
    bool AutoRangeDose_ = AutoRangeDose_Default;
    bool AutoRangeRelThickness_ = AutoRangeRelThickness_Default;
    bool AutoRangeConsistency_ = AutoRangeConsistency_Default;
    bool AutoDetectFiducials_ = AutoDetectFiducials_Default;
    bool EnforceSameDoseRangeRGB_ = EnforceSameDoseRangeRGB_Default;
    BitmapTypes BitmapTypeFiducialDetection = BitmapTypeFiducialDetection_Default;
    /// <summary>
    /// The uniformity map is off and the consistency map on by default.
    /// </summary>
    bool AssignRelThicknessBitmap_ = false;
    bool AssignConsistencyBitmap_ = true;

    CalibrationEquationScaledCompositeModes CalibrationEquationScaledCompositeMode_ = CalibrationEquationScaledCompositeModes.None;
    /// <summary>
    /// Parameter text of the last successful recalibration; reset to null at the start of each
    /// CompleteData.
    /// </summary>
    string CalibrationEquationScaledCompositeModeParameterText = null;

    /// <summary>
    /// Film_ is the input; Dose_, RelThickness_ and Consistency_ are filled only by CompleteData's
    /// worker.
    /// </summary>
    BitmapManaged Film_, Dose_, RelThickness_, Consistency_;
    TreatmentCase ParentCase_;
    BitmapFilter BitmapFilterPreMap_, BitmapFilterPostMap_, BitmapFilterRelThickness_;
    BitmapRegionSelector[] Film_Frames_CalibrationRegion;
		/// <summary>
		/// Guard flags: ctor_Active and SetObjectDataActive block CompleteData, and the others
		/// prevent re-entry into the method of the same name or suppress handlers while this object
		/// changes its own data.
		/// </summary>
		bool ctor_Active = true, SetObjectDataActive = false, UpdateFramesActive = false,
      DetectFiducialsActive = false, AssignFiducialsActive = false, DeleteFiducialsActive = false,
      this_BitmapManagedSelectedIndexChanged_Active = false, Film_FramesChanged_Active = false;

    #endregion

    #region Properties

    #region BitmapColorMapType

    /// <summary>
    /// Type of color map generating the dose map.
    /// </summary>
    public Type BitmapColorMapType
    {
      get { return BitmapColorMapType_; }
      set
      {
        // Null, or a type not derived from the calibration color-map base, falls back to that base
        // type; an unchanged value returns without recomputing or raising the event.
        if (value == null || !typeof(BitmapColorMapFromCalibrationFunction).IsAssignableFrom(value))
          value = typeof(BitmapColorMapFromCalibrationFunction);
        if (BitmapColorMapType_ == value)
          return;
        BitmapColorMapType_ = value;
        CompleteData();
        if (BitmapColorMapTypeChanged != null)
          BitmapColorMapTypeChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event BitmapColorTypeChanged.
    /// </summary>
    public event EventHandler BitmapColorMapTypeChanged;

    #endregion

    #region BitmapColorMapType_RelativeThickness

    /// <summary>
    /// Type of color map generating the relative thickness map.
    /// </summary>
    public Type BitmapColorMapType_RelativeThickness
    {
      get { return BitmapColorMapType_RelativeThickness_; }
      set
      {
        // Types not derived from the dose-pixel thickness map fall back to it; recomputation
        // happens only while the uniformity map is enabled.
        if (value == null || !typeof(BitmapColorMapTripleFromDosePixelToRelThickness).IsAssignableFrom(value))
          value = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);
        if (BitmapColorMapType_RelativeThickness_ == value)
          return;
        BitmapColorMapType_RelativeThickness_ = value;
        if (AssignRelThicknessBitmap)
          CompleteData();
        if (BitmapColorMapType_RelativeThickness_Changed != null)
          BitmapColorMapType_RelativeThickness_Changed(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event BitmapColorTypeChanged.
    /// </summary>
    public event EventHandler BitmapColorMapType_RelativeThickness_Changed;

    #endregion

    #region BitmapColorMapType_Consistency

    /// <summary>
    /// Type of color map generating the consistency map.
    /// </summary>
    public Type BitmapColorMapType_Consistency
    {
      get { return BitmapColorMapType_Consistency_; }
      set
      {
        // Types not derived from the norm consistency map fall back to it; recomputation happens
        // only while the consistency map is enabled.
        if (value == null || !typeof(BitmapColorMapFromDoseMapToConsistencyNorm).IsAssignableFrom(value))
          value = typeof(BitmapColorMapFromDoseMapToConsistencyNorm);
        if (BitmapColorMapType_Consistency_ == value)
          return;
        BitmapColorMapType_Consistency_ = value;
        if (AssignConsistencyBitmap)
          CompleteData();
        if (BitmapColorMapType_Consistency_Changed != null)
          BitmapColorMapType_Consistency_Changed(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event BitmapColorTypeChanged.
    /// </summary>
    public event EventHandler BitmapColorMapType_Consistency_Changed;

    #endregion

    #region ColorChannel_CalibrationReference

    /// <summary>
    /// Reference color channel of the calibration.
    /// </summary>
    public ColorChannel ColorChannel_CalibrationReference
    {
      get { return ColorChannel_CalibrationReference_; }
      set
      {
        // Undefined channel values fall back to Blue, even though the default for new instances is
        // Red.
        if (!Enum.IsDefined(typeof(ColorChannel), value))
          value = ColorChannel.Blue;
        if (ColorChannel_CalibrationReference_ == value)
          return;
        ColorChannel_CalibrationReference_ = value;
        // Only dose-map-extension color maps use the reference channel (CompleteData sets it on
        // them), so other types skip recomputation.
        if (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType))
          CompleteData();
        if (ColorChannel_CalibrationReferenceChanged != null)
          ColorChannel_CalibrationReferenceChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event ColorChannel_CalibrationReferenceChanged.
    /// </summary>
    public event EventHandler ColorChannel_CalibrationReferenceChanged;

    #endregion

    #region BitmapFilterPreMap

    /// <summary>
    /// Filter applied before mapping.
    /// </summary>
    public BitmapFilter BitmapFilterPreMap
    {
      get { return BitmapFilterPreMap_; }
      set
      {
        // Compares references: assigning the same filter instance does nothing, while a different
        // instance with equal settings still triggers recomputation.
        if (BitmapFilterPreMap_ == value)
          return;
        BitmapFilterPreMap_ = value;
        CompleteData();
        if (BitmapFilterPreMapChanged != null)
          BitmapFilterPreMapChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event BitmapFilterPreMapChanged.
    /// </summary>
    public event EventHandler BitmapFilterPreMapChanged;

    #endregion

    #region BitmapFilterRelThickness

    /// <summary>
    /// Filter applied to the relative thickness map.
    /// </summary>
    public BitmapFilter BitmapFilterRelThickness
    {
      get { return BitmapFilterRelThickness_; }
      set
      {
        if (BitmapFilterRelThickness_ == value)
          return;
        BitmapFilterRelThickness_ = value;
        CompleteData();
        if (BitmapFilterRelThicknessChanged != null)
          BitmapFilterRelThicknessChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event BitmapFilterRelThicknessChanged.
    /// </summary>
    public event EventHandler BitmapFilterRelThicknessChanged;

    #endregion

    #region BitmapFilterPostMap

    /// <summary>
    /// Filter applied after mapping.
    /// </summary>
    public BitmapFilter BitmapFilterPostMap
    {
      get { return BitmapFilterPostMap_; }
      set
      {
        if (BitmapFilterPostMap_ == value)
          return;
        BitmapFilterPostMap_ = value;
        CompleteData();
        if (BitmapFilterPostMapChanged != null)
          BitmapFilterPostMapChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event BitmapFilterPostMapChanged.
    /// </summary>
    public event EventHandler BitmapFilterPostMapChanged;

    #endregion

    #region AutoRangeDose

    /// <summary>
    /// Auto range dose range.
    /// </summary>
    public bool AutoRangeDose
    {
      get { return AutoRangeDose_; }
      set
      {
        if (AutoRangeDose_ == value)
          return;
        AutoRangeDose_ = value;
        // Also written to the static default, so new instances start with this choice.
        AutoRangeDose_Default = AutoRangeDose_;
        CompleteData();
        if (AutoRangeDoseChanged != null)
          AutoRangeDoseChanged(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Event AutoRangeDoseChanged.
    /// </summary>
    public event EventHandler AutoRangeDoseChanged;

    #endregion

    #region AutoRangeRelThickness

    /// <summary>
    /// Auto range thickness range.
    /// </summary>
    public bool AutoRangeRelThickness
    {
      get { return AutoRangeRelThickness_; }
      set
      {
        if (AutoRangeRelThickness_ == value)
          return;
        AutoRangeRelThickness_ = value;
        AutoRangeRelThickness_Default = AutoRangeRelThickness_;
        // Recomputation here depends on the dose color map being a dose-map extension, the only
        // case in which CompleteData applies the user thickness range to the dose map.
        if (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType))
          CompleteData();
        if (AutoRangeRelThicknessChanged != null)
          AutoRangeRelThicknessChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event AutoRangeRelThicknessChanged.
    /// </summary>
    public event EventHandler AutoRangeRelThicknessChanged;

    #endregion

    #region AutoRangeConsistency

    /// <summary>
    /// Auto range consistency range.
    /// </summary>
    public bool AutoRangeConsistency
    {
      get { return AutoRangeConsistency_; }
      set
      {
        if (AutoRangeConsistency_ == value)
          return;
        AutoRangeConsistency_ = value;
        AutoRangeConsistency_Default = AutoRangeConsistency_;
        if (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType))
          CompleteData();
        if (AutoRangeConsistencyChanged != null)
          AutoRangeConsistencyChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event AutoRangeConsistencyChanged.
    /// </summary>
    public event EventHandler AutoRangeConsistencyChanged;

    #endregion

    #region AutoDetectFiducials

    /// <summary>
    /// Auto detect bitmap fiducials.
    /// </summary>
    public bool AutoDetectFiducials
    {
      get { return AutoDetectFiducials_; }
      set
      {
        if (AutoDetectFiducials_ == value)
          return;
        AutoDetectFiducials_ = value;
        AutoDetectFiducials_Default = AutoDetectFiducials_;
        // Turning auto detection on runs detection at once when the maps are valid; turning it off
        // leaves the current fiducials in place.
        if (AutoDetectFiducials_ && IsValid)
          DetectFiducials();
        if (AutoDetectFiducialsChanged != null)
          AutoDetectFiducialsChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event AutoDetectFiducialsChanged.
    /// </summary>
    public event EventHandler AutoDetectFiducialsChanged;

    #endregion

    #region EnforceSameDoseRangeRGB

    /// <summary>
    /// Enforce same dose range for all colors.
    /// </summary>
    public bool EnforceSameDoseRangeRGB
    {
      get { return EnforceSameDoseRangeRGB_; }
      set
      {
        if (EnforceSameDoseRangeRGB_ == value)
          return;
        EnforceSameDoseRangeRGB_ = value;
        EnforceSameDoseRangeRGB_Default = EnforceSameDoseRangeRGB_;
        // Recomputes only while all required maps exist.
        if (IsValid)
          CompleteData();
        if (EnforceSameDoseRangeRGBChanged != null)
          EnforceSameDoseRangeRGBChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event EnforceSameDoseRangeRGBChanged.
    /// </summary>
    public event EventHandler EnforceSameDoseRangeRGBChanged;

    #endregion

    #region RangeDose_UserDef

    /// <summary>
    /// Array of dose ranges stored for each unit and user defined if AutoRangeDose is turned off.
    /// </summary>
    public ArrayOfAnyType<string,IRangeScalar> RangeDose_UserDef
    {
      get { return RangeDose_UserDef_; }
      set
      {
        // Null resets to the default ranges, sharing their range objects.
        if (value == null)
          value = new ArrayOfAnyType<string, IRangeScalar>(RangeDose_UserDef_Default.ToIndexArray(), RangeDose_UserDef_Default.ToObjectArray());
        if (RangeDose_UserDef_ == value)
          return;
        // The new dictionary keeps only the default keys, so value must provide each of them; each
        // range is also cloned into the static default.
        RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>();
        foreach (string key in RangeDose_UserDef_Default.ToIndexArray())
        {
          RangeDose_UserDef_[key] = value[key];
          RangeDose_UserDef_Default[key] = value[key].CloneSmart<IRangeScalar>();
        }
        // Entering user ranges turns auto-ranging off; that setter itself calls CompleteData, so
        // the maps are recomputed once on either branch.
        if (!AutoRangeDose)
          CompleteData();
        else
          AutoRangeDose = false;
        if (RangeDose_UserDef_Changed != null)
          RangeDose_UserDef_Changed(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event RangeDose_UserDef_Changed.
    /// </summary>
    public event EventHandler RangeDose_UserDef_Changed;

    #endregion

    #region RangeRelThickness_UserDef

    /// <summary>
    /// Relative thickness range used if AutoRangeRelThickness is turned off.
    /// </summary>
    public IRangeScalar RangeRelThickness_UserDef
    {
      get { return RangeRelThickness_UserDef_; }
      set
      {
        if (value == null)
          value = RangeRelThickness_UserDef_Default.Clone() as IRangeScalar;
        if (RangeRelThickness_UserDef_ == value)
          return;
        RangeRelThickness_UserDef_ = value;
        RangeRelThickness_UserDef_Default = RangeRelThickness_UserDef_.Clone() as IRangeScalar;
        // Same pattern as the dose ranges: when auto-ranging is on, switching it off causes the
        // recomputation, though that setter recomputes only for dose-map-extension color maps.
        if (!AutoRangeRelThickness)
        {
          if (BitmapColorMapType != null)
            CompleteData();
        }
        else
          AutoRangeRelThickness = false;
        if (RangeRelThickness_UserDef_Changed != null)
          RangeRelThickness_UserDef_Changed(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event RangeRelThickness_UserDef_Changed.
    /// </summary>
    public event EventHandler RangeRelThickness_UserDef_Changed;

    #endregion

    #region RangeConsistency_UserDef

    /// <summary>
    /// Absolute consistency range used if AutoRangeConsistency is turned off.
    /// </summary>
    public IRangeScalar RangeConsistency_UserDef
    {
    get { return RangeConsistency_UserDef_; }
      set
      {
        if (value == null)
          value = RangeConsistency_UserDef_Default.Clone() as IRangeScalar;
        if (RangeConsistency_UserDef_ == value)
          return;
        RangeConsistency_UserDef_ = value;
        RangeConsistency_UserDef_Default = RangeConsistency_UserDef_.Clone() as IRangeScalar;
        if (!AutoRangeConsistency)
        {
          // The absolute range is used only when the static RelativeConsistency flag is off;
          // otherwise the new range is stored without recomputation.
          if (!BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency && BitmapColorMapType_Consistency != null)
            CompleteData();
        }
        else
          AutoRangeConsistency = false;
        if (RangeConsistency_UserDef_Changed != null)
          RangeConsistency_UserDef_Changed(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Relative consistency range used if AutoRangeConsistency is turned off.
    /// </summary>
    public IRangeScalar RangeConsistencyRelative_UserDef
    {
      get { return RangeConsistencyRelative_UserDef_; }
      set
      {
        if (value == null)
          value = RangeConsistencyRelative_UserDef_Default.Clone() as IRangeScalar;
        if (RangeConsistencyRelative_UserDef_ == value)
          return;
        RangeConsistencyRelative_UserDef_ = value;
        RangeConsistencyRelative_UserDef_Default = RangeConsistencyRelative_UserDef_.Clone() as IRangeScalar;
        if (!AutoRangeConsistency)
        {
          // The relative range is used only when RelativeConsistency is on.
          if (BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency && BitmapColorMapType_Consistency != null)
            CompleteData();
        }
        else
          AutoRangeConsistency = false;
        // Raises the same event as the absolute consistency range.
        if (RangeConsistency_UserDef_Changed != null)
          RangeConsistency_UserDef_Changed(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event RangeConsistency_UserDef_Changed.
    /// </summary>
    public event EventHandler RangeConsistency_UserDef_Changed;

    #endregion

    #region AssignRelThicknessBitmap, AssignConsistencyBitmap

    /// <summary>
    /// Assign relative film thickness map.
    /// </summary>
    public bool AssignRelThicknessBitmap
    {
      get { return AssignRelThicknessBitmap_; }
      set
      {
        if (AssignRelThicknessBitmap_ == value)
          return;
        AssignRelThicknessBitmap_ = value;
        // The bitmap array is rebuilt before recomputation so the map appears or disappears at
        // once; switching the map off does not clear its content.
        UpdateBitmapManagedArray();
        if (AssignRelThicknessBitmap_ && BitmapColorMapType_RelativeThickness != null)
          CompleteData();
        if (AssignRelThicknessBitmapChanged != null)
          AssignRelThicknessBitmapChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event AssignRelThicknessBitmapChanged.
    /// </summary>
    public event EventHandler AssignRelThicknessBitmapChanged;

    /// <summary>
    /// Assign dose noise map.
    /// </summary>
    public bool AssignConsistencyBitmap
    {
      get { return AssignConsistencyBitmap_; }
      set
      {
        if (AssignConsistencyBitmap_ == value)
          return;
        AssignConsistencyBitmap_ = value;
        UpdateBitmapManagedArray();
        if (AssignConsistencyBitmap_ && BitmapColorMapType_Consistency != null)
          CompleteData();
        if (AssignConsistencyBitmapChanged != null)
          AssignConsistencyBitmapChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event AssignConsistencyBitmapChanged.
    /// </summary>
    public event EventHandler AssignConsistencyBitmapChanged;

    #endregion

    #region CalibrationEquationScaledCompositeMode

    public CalibrationEquationScaledCompositeModes CalibrationEquationScaledCompositeMode
    {
      get { return CalibrationEquationScaledCompositeMode_; }
      set
      {
        // The mode is forced to None when WorkerLicense.Valid<CalibrationEquation_LicenseBlock>()
        // returns true or when the value is not a defined mode.
        if (WorkerLicense.Valid<CalibrationEquation_LicenseBlock>() || !Enum.IsDefined(typeof(CalibrationEquationScaledCompositeModes), value))
          value = CalibrationEquationScaledCompositeModes.None;
        if (CalibrationEquationScaledCompositeMode_ == value)
          return;
        CalibrationEquationScaledCompositeMode_ = value;
        // Stored as the static default, persisted by GetObjectDataStatic.
        CalibrationEquationScaledCompositeModeDefault = value;
        // Region types are updated first so that UpdateFrames relabels frames against the new set;
        // the maps are then recomputed if valid.
        UpdateFilmFramesRegionTypesAvailable();
        UpdateFrames();
        if (IsValid)
          CompleteData();
        if (CalibrationEquationScaledCompositeModeChanged != null)
          CalibrationEquationScaledCompositeModeChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Event CalibrationEquationScaledCompositeModeChanged.
    /// </summary>
    public event EventHandler CalibrationEquationScaledCompositeModeChanged;

    #endregion

    #endregion

    #region Show results in film support tools

    /// <summary>
    /// Get BitmapManaged object.
    /// </summary>
    /// <param name="BitmapType"></param>
    /// <returns></returns>
    BitmapManaged BitmapTypeToBitmapManaged(BitmapTypes BitmapType)
    {
      // Types outside the four owned ones return null.
      switch (BitmapType)
      {
      case BitmapTypes.Film:
        return Film_;
      case BitmapTypes.Dose:
        return Dose_;
      case BitmapTypes.Uniformity:
        return RelThickness_;
      case BitmapTypes.Consistency:
        return Consistency_;
      default:
        return null;
      }
    }

    #endregion

    #region Complete data

    /// <summary>
    /// Complete data.
    /// </summary>
    void CompleteData()
    {
      // Does nothing during construction or loading; otherwise it is the single entry point that
      // setters and event handlers use to queue recomputation.
      if (SetObjectDataActive || ctor_Active)
        return;
      try
      {
        // Cancel running worker
        CancelWorker();

        // Reset CalibrationEquationModeParameterText
        CalibrationEquationScaledCompositeModeParameterText = null;

        // An empty film leaves the existing maps untouched.
        if (Film_.IsNotNullOrEmpty())
        {
          // Invalid dependences lead to the else branch at the end, which clears the dose and
          // uniformity maps.
          if (Dependence_AllValid)
          {
            TreatmentDependence[] TDm_Calibration = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false);
            if (TDm_Calibration.Length == 1 && TDm_Calibration[0].Obj != null)
            {
              // Find background dependence
              TreatmentDependence[] TDm_Background = TreatmentObject.Dependence_Find(typeof(ITreatmentObject_FilmBackground), true, TDm_Calibration[0].Obj.Dependence);
              // Background objects are searched among the calibration object's own dependences;
              // none or one is accepted, and more is reported without queuing work.
              if (TDm_Background.Length <= 1)
              {
                Dose_BitmapOffset = System.Drawing.Point.Empty;
                ITreatmentObject_FilmBackground Background = null;
                if (TDm_Background.Length == 1)
                {
                  Background = TDm_Background[0].Obj as ITreatmentObject_FilmBackground;
                  // With a background, derived maps are offset by the top-left corner of its
                  // normalized compensatable region; without one the offset is zero.
                  Dose_BitmapOffset = Background.BitmapRegionCompensatable.Normalize().TopLeft();
                }

                // Deep copy
                CalibrationFunction cf = (TDm_Calibration[0].Obj as ITreatmentObject_FilmCalibration).CalibrationFunction.Clone() as CalibrationFunction;
                // This local shadows the field of the same name, so the field is not updated here.
                BitmapRegionSelector[] Film_Frames_CalibrationRegion = Film_.Frames.Filter(brsx => brsx.RegionType == BitmapRegionSelector.RegionTypes.Dose_Calibration).CloneArray();
                // Before anything is queued, every calibration frame must carry the calibration
                // function's unit; the first mismatch is reported and the previous maps are kept.
                if (CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None && Film_Frames_CalibrationRegion.Length > 0)
                {
                  int ix = Film_Frames_CalibrationRegion.IndexOfFirst(brsx => !cf.UnitId.SameAs(brsx.UnitId));
                  if (ix >= 0)
                  {
                    ExceptionRequest(GetType().Name + ".CompleteData: Unit error, calibration reference patch carries '" + Film_Frames_CalibrationRegion[ix].UnitId.Name + "' value = " + Unit.UnitStringFromSI(Film_Frames_CalibrationRegion[ix].UnitValue, (IUnitCast)Film_Frames_CalibrationRegion[ix].UnitId.SI) + ", expected is a '" + cf.UnitId.Name + "' (" + ((IUnitCast)cf.UnitId.SI).ShortName + ") value.");
                    return;
                  }
                }

                // These settings are copied into locals on the calling thread so the queued job
                // uses their values at the time of this call; members read inside the job, such as
                // AutoRangeDose and the filters, are read when the job runs.
                bool AssignConsistencyBitmap = this.AssignConsistencyBitmap;
                bool AssignRelThicknessBitmap = this.AssignRelThicknessBitmap;
                BitmapColorMapFromCalibrationFunction BitmapColorMap = BitmapColorMapType.New() as BitmapColorMapFromCalibrationFunction;
                // Dose starts as a full clone of the film; background correction, filters and
                // mapping then rewrite it in place, and Dose_ receives it only at the end.
                BitmapManaged Dose = Film_.CloneSmart<BitmapManaged>();
                string Film_Name = Film_.Name;
                Dose.Name = txt_Dose_Name + " (" + BitmapColorMap.Name + ")";
                Dose.Uri = null; // Remove Uri link of underlying file.
                // If the film carries no frames, the previous dose map's frames that lie fully
                // inside the image are carried over.
                if ((Dose.Frames == null || Dose.Frames.Length == 0) && Dose_ != null && Dose_.Frames.Length > 0)
                {
                  RectangleF DoseRectangleF = Dose.Size.ToSizeF().ToRectangleF();
                  Dose.Frames = (~Dose_.Frames).CloneArray().Filter(brsx => brsx != null && DoseRectangleF.Contains(brsx.Frame));
                }
                BitmapManaged RelThickness = null;
                BitmapManaged Consistency = null;
                ArrayOfAnyType<ColorChannel, IRangeScalar> Film_RangeColor = Film_.RangeColor;
                Type BitmapColorMapType_Consistency = this.BitmapColorMapType_Consistency;
                Type BitmapColorMapType_RelativeThickness = this.BitmapColorMapType_RelativeThickness;
                IRangeScalar RangeRelThickness_UserDef = this.RangeRelThickness_UserDef; // Decouple thickness range from this so that changes can be copied back

                // The generation is incremented before queuing, and the job captures its own
                // number for the check in its finally block.
                int WorkerGenerationOwn = ++WorkerGeneration;
                // Assign queues the job and returns an id that CancelWorker later passes to
                // Cancel.
                WorkerId = BitmapManagedCommandInvoker.Assign(args =>
                {
                  try
                  {
                    // Recalibrate
                    if (CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None && Film_Frames_CalibrationRegion.Length > 0)
                    {
                      // Each calibration frame contributes its reference value; any NaN or
                      // infinite value, such as the NaN set when a frame's unit changes, aborts
                      // the job with a message.
                      double[] rval = Film_Frames_CalibrationRegion.Convert(brsx => brsx.UnitValue);
                      int iv = rval.IndexOfFirst(ix => double.IsNaN(ix) || double.IsInfinity(ix));
                      if (iv >= 0) // Out of luck: No point found or invalid values calculated
                      {
                        ExceptionRequest(GetType().Name + ".CompleteData: Invalid calibration reference value '" + rval[iv] + "'.");
                        return;
                      }

                      // Each mode maps to an equation type; null means the mode has no
                      // implementation.
                      Type CalibrationEquationType = CalibrationEquationScaledCompositeMode.ToCalibrationEquationType();
                      CalibrationEquation cq = null;
                      if (CalibrationEquationType != null)
                        cq = CalibrationEquationType.New(new Type[] { typeof(CalibrationFunction) }, new object[] { cf }, this) as CalibrationEquation;
                      else
                      {
                        ExceptionRequest(GetType().Name + ".CompleteData: Calibration equation not implemented for CalibrationEquationScaledCompositeMode = '" + CalibrationEquationScaledCompositeMode.DisplayName() + "'.");
                        return;
                      }
                      if (cq != null // Recompilation successful
                        )
                      {
                        // Statistics come from the original film, not from the
                        // background-corrected copy. The calibration points are Target = reference
                        // values and Red/Green/Blue = the mean pixel value of each frame in that
                        // channel, so two frames give four arrays of length two. ToEquiLength pads
                        // shorter arrays with NaN.
                        var sa = Bitmap64_StatisticsFrame(Film_.Bitmap64, Film_Frames_CalibrationRegion);
                        ArrayOfAnyType<CalibrationPointIndices, double[]> cps = new ArrayOfAnyType<CalibrationPointIndices, double[]>
                        ( new CalibrationPointIndices[] { CalibrationPointIndices.Target,
                          CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue
                          },
                          new double[][]
                          { rval,
                            sa.Convert(cax => cax[ColorChannel.Red].Ave),
                            sa.Convert(cax => cax[ColorChannel.Green].Ave),
                            sa.Convert(cax => cax[ColorChannel.Blue].Ave)
                          }.ToEquiLength(double.NaN)
                        );
                        // After fitting, the equation's calibration function replaces cf for all
                        // mapping below.
                        cq.Correlate(cps);
                        cf = cq.CalibrationFunction;
                        // The "; " separators are later split into indented lines by Description.
                        CalibrationEquationScaledCompositeModeParameterText =
                            "Red   = " + (cf.ToRed as IParameterizedObject).ToDoubleUnitString(true, true, UnitSystem.Default).Concat(", ")
                          + "; Green = " + (cf.ToGreen as IParameterizedObject).ToDoubleUnitString(true, true, UnitSystem.Default).Concat(", ")
                          + "; Blue  = " + (cf.ToBlue as IParameterizedObject).ToDoubleUnitString(true, true, UnitSystem.Default).Concat(", ");
                        ProgressStatusRequest("Recalibration '" + CalibrationEquationScaledCompositeMode.DisplayName() + "': " + CalibrationEquationScaledCompositeModeParameterText + ".");
                      }
                      else
                      {
                        ExceptionRequest(GetType().Name + ".CompleteData: Calibration equation not assigned for CalibrationEquationScaledCompositeMode = '" + CalibrationEquationScaledCompositeMode.DisplayName() + "'.");
                        return;
                      }
                    }

                    BitmapColorMap.CalibrationFunction = cf;
                    // Auto range: for each channel, the film's color range is restricted to the
                    // calibration input range and mapped through the channel's function, giving
                    // the dose range that the image actually covers.
                    if (AutoRangeDose)
                      ColorsRGB.RGB.ToColorChannels().Iterate(ccx =>
                      {
                        IRangeScalar rs = Film_RangeColor[ccx].Restrict(cf.FromColor(ccx).Range).Map(cf.FromColor(ccx).Fct);
                        // Minimum width is 0.1 % of the default range width; with a default width
                        // of 20, a collapsed range centered at 5 becomes [4.99, 5.01].
                        double minWidth = BitmapColorMap.Range[ccx].Width * 1e-3;
                        if (rs.Width < minWidth)
                          rs = new RangeScalar(rs.Center() - 0.5 * minWidth, rs.Center() + 0.5 * minWidth);
                        // A computed range lying entirely outside the default range is replaced by
                        // the default range; otherwise it is clipped to the default.
                        if (rs.Max <= BitmapColorMap.Range[ccx].Min || rs.Min >= BitmapColorMap.Range[ccx].Max)
                          rs = BitmapColorMap.Range[ccx]; // Default range by 3.1.0 final on 2017.11.10
                        else
                          rs = rs.Restrict(BitmapColorMap.Range[ccx]);
                        if (rs != null)
                          BitmapColorMap.Range[ccx] = rs;
                      }
                      );
                    else
                      ColorsRGB.RGB.ToColorChannels().Iterate(ccx =>
                      {
                        // User ranges are looked up by the unit name of each channel, so channels
                        // carrying different units pick different stored ranges; a missing entry
                        // leaves the color map's default range.
                        IRangeScalar rs = RangeDose_UserDef[BitmapColorMap.UnitId[ccx].Name];
                        if (rs != null)
                          BitmapColorMap.Range[ccx] = rs;
                      }
                      );

                    if (EnforceSameDoseRangeRGB)
                    {
                      // The range enclosing all three channel ranges is assigned to every channel,
                      // giving one common dose scale.
                      IRangeScalar rs = BitmapColorMap.Range[ColorChannel.Red].Enclosure(BitmapColorMap.Range[ColorChannel.Green]).Enclosure(BitmapColorMap.Range[ColorChannel.Blue]);
                      BitmapColorMap.Range[ColorChannel.Red] = rs;
                      BitmapColorMap.Range[ColorChannel.Green] = rs;
                      BitmapColorMap.Range[ColorChannel.Blue] = rs;
                    }

                    if (BitmapColorMap is IBitmapColorDoseMapExtension)
                    {
                      IBitmapColorDoseMapExtension bm = BitmapColorMap as IBitmapColorDoseMapExtension;
                      // Only dose-map-extension color maps take the reference channel and the user
                      // thickness range.
                      bm.ColorChannel_CalibrationReference = ColorChannel_CalibrationReference;

                      if (!AutoRangeRelThickness)
                        ColorsRGB.RGB.ToColorChannels().Iterate(ccx =>
                        {
                          // Channels whose unit is relative length take the user thickness range
                          // when thickness auto-ranging is off.
                          if (BitmapColorMap.UnitId[ccx].Guid == UnitId.RelativeLength.Guid)
                            BitmapColorMap.Range[ccx] = RangeRelThickness_UserDef;
                        }
                        );
                    }

                    // Iterate over dose map
                    BitmapColorMapFromDoseMapToConsistencyNorm BitmapColorMap_ToConsistency = null;
                    if (AssignConsistencyBitmap)
                    {
                      // The consistency map uses the calibration unit, so its values share the
                      // dose unit.
                      BitmapColorMap_ToConsistency = BitmapColorMapType_Consistency.New() as BitmapColorMapFromDoseMapToConsistencyNorm;
                      BitmapColorMap_ToConsistency.UnitIdSet(cf.UnitId);
                      // The static RelativeConsistency flag decides whether the relative or the
                      // absolute user range applies.
                      IRangeScalar RangeConsistency_UserDef = BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency ? RangeConsistencyRelative_UserDef : this.RangeConsistency_UserDef;
                      // Auto range is [0, default Max × maximum of the red channel's dose range];
                      // with the initial default Max of 0.00015 and a red range up to 20, this
                      // gives [0, 0.003].
                      if (!AutoRangeConsistency && RangeConsistency_UserDef != null)
                        ColorsRGB.RGB.ToColorChannels().Iterate(ccx => BitmapColorMap_ToConsistency.Range[ccx] = RangeConsistency_UserDef);
                      else
                        ColorsRGB.RGB.ToColorChannels().Iterate(ccx => BitmapColorMap_ToConsistency.Range[ccx] = new RangeScalar(0, RangeConsistency_UserDef_Default.Max * cf.FromRed.Range.Max)); // Upper boundary to dose range limit at highest RGB signal
                    }
                    BitmapColorMapTripleFromDosePixelToRelThickness BitmapColorMap_ToRelativeThickness = null;
                    if (AssignRelThicknessBitmap)
                    {
                      BitmapColorMap_ToRelativeThickness = BitmapColorMapType_RelativeThickness.New() as BitmapColorMapTripleFromDosePixelToRelThickness;
                      BitmapColorMap_ToRelativeThickness.CalibrationFunction = cf;
                      if (!AutoRangeRelThickness)
                        ColorsRGB.RGB.ToColorChannels().Iterate(ccx =>
                        {
                          if (RangeRelThickness_UserDef != null)
                            BitmapColorMap_ToRelativeThickness.Range[ccx] = RangeRelThickness_UserDef;
                        }
                        );
                    }

                    ProgressStatusRequest("Generating dose map '" + Film_Name + "' using '" + BitmapColorMap.GetType().DisplayName() + "'" + (BitmapColorMap is IBitmapColorDoseMapExtension ? " (reference '" + ColorChannel_CalibrationReference.DisplayName() + "') " : string.Empty) + (BitmapFilterPreMap != null ? ", prefilter = '" + BitmapFilterPreMap.Name + "'" : string.Empty) + (BitmapFilterPostMap != null ? ", postfilter = '" + BitmapFilterPostMap.Name + "'" : string.Empty) + ".");

                    // When cancellation is requested, the partially processed Dose is copied into
                    // Dose_ and a message is reported; returning true tells every caller,
                    // including the Map calls, to stop.
                    Func<bool> CancellationCheck = () =>
                    {
                      if (BitmapManagedCommandInvoker.IsCancelling())
                      {
                        Dose_.ReadOnly = false;
                        Dose_.AssignFrom(Dose);
                        Dose_.ReadOnly = true;
                        ProgressStatusRequest("Generation of dose map '" + Film_Name + "' cancelled.");
                        return true;
                      }
                      else
                        return false;
                    };

                    // Background compensation
                    if (Background != null)
                    {
                      // Background correction runs on the film copy in place, before any
                      // filtering.
                      Background.CorrectBackground(Dose);
                      if (CancellationCheck())
                        return;
                    }

                    // Clone Dose for thickness map before filtering
                    BitmapManaged DoseUnfiltered = null;
                    // Copy of the background-corrected image before pre-filtering and mapping; the
                    // thickness map receives it together with the mapped dose.
                    if (AssignRelThicknessBitmap)
                      DoseUnfiltered = Dose.CloneSmart<BitmapManaged>();

                    // Pre filtering dose map
                    if (BitmapFilterPreMap != null)
                    {
                      // The filter works on the 64-bit bitmap, which is then assigned back so Dose
                      // picks up the result.
                      IBitmap64 bm = Dose.Bitmap64;
                      BitmapFiltering.Filter(bm, BitmapFilterPreMap);
                      Dose.Bitmap64 = bm;
                      if (CancellationCheck())
                        return;
                    }

                    // Map film to dose
                    bool CancelledMapping = BitmapColorMap.Map(Dose, true, CancellationCheck); // Event CancellationCheck does cleanup after cancellation
                    // A true result means the cancellation check has already copied the partial
                    // result and reported.
                    if (CancelledMapping)
                      return;

                    // Generate consistency bitmap before filtering to avoid spread of dose fluctuations
                    if (AssignConsistencyBitmap)
                    {
                      // Built from the mapped dose before post-filtering, so dose fluctuations are
                      // not smoothed out of the consistency map.
                      Consistency = Dose.CloneSmart<BitmapManaged>();
                      Consistency.Name = txt_Consistency + " (" + BitmapColorMap_ToConsistency.Name + ")";
                      Consistency.Uri = null; // Remove Uri link of underlying file.

                      // Assign calibration unit to all color channels
                      Consistency.ImageContext.ImageInfo.UnitId[ColorChannel.Red] = cf.UnitId;
                      Consistency.ImageContext.ImageInfo.UnitId[ColorChannel.Green] = cf.UnitId;
                      Consistency.ImageContext.ImageInfo.UnitId[ColorChannel.Blue] = cf.UnitId;

                      // Frames
                      if ((Consistency.Frames == null || Consistency.Frames.Length == 0) && Consistency_ != null && Consistency_.Frames.Length > 0)
                      {
                        RectangleF ConsistencyRectangleF = Consistency.Size.ToSizeF().ToRectangleF();
                        Consistency.Frames = (~Consistency_.Frames).Convert(brsx => brsx.CloneSmart<BitmapRegionSelector>()).Filter(brsx => brsx != null && ConsistencyRectangleF.Contains(brsx.Frame));
                      }

                      // Map
                      CancelledMapping = BitmapColorMap_ToConsistency.Map(Consistency, AutoRangeConsistency, true, CancellationCheck); // Event CancellationCheck does cleanup after cancellation
                      // Cancellation here leaves Consistency_ unchanged.
                      if (CancelledMapping)
                        return;

                      // Copy result to final storage location
                      Consistency_.ReadOnly = false;
                      // Written to Consistency_ before Dose_ is updated, so the consistency map is
                      // finished before the final dose map appears.
                      Consistency_.AssignFrom(Consistency);
                      Consistency_.ReadOnly = true;
                      ProgressStatusRequest("Consistency map '" + Film_Name + "' finished.");
                    }

                    // Generate thickness map before post filtering to represent the frequency content of thickness and not of the filtered value
                    if (AssignRelThicknessBitmap)
                    {
                      // Built before post-filtering, like the consistency map; all three channels
                      // take the relative-length unit.
                      RelThickness = Dose.CloneSmart<BitmapManaged>();
                      RelThickness.Name = txt_RelThickness_Name + " (" + BitmapColorMap.Name + ")";
                      RelThickness.Uri = null; // Remove Uri link of underlying file.
                      RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Red] = UnitId.RelativeLength;
                      RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Green] = UnitId.RelativeLength;
                      RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Blue] = UnitId.RelativeLength;

                      // Frames
                      if ((RelThickness.Frames == null || RelThickness.Frames.Length == 0) && RelThickness_ != null && RelThickness_.Frames.Length > 0)
                      {
                        RectangleF RelThicknessRectangleF = RelThickness.Size.ToSizeF().ToRectangleF();
                        RelThickness.Frames = (~RelThickness_.Frames).Convert(brsx => brsx.CloneSmart<BitmapRegionSelector>()).Filter(brsx => brsx != null && RelThicknessRectangleF.Contains(brsx.Frame));
                      }

                      // Map
                      BitmapColorMap_ToRelativeThickness.Map(RelThickness, Dose, DoseUnfiltered);
                      // The thickness filter is applied after mapping, and cancellation is checked
                      // only once both steps are done.
                      if (BitmapFilterRelThickness != null)
                      {
                        IBitmap64 bm = RelThickness.Bitmap64;
                        BitmapFiltering.Filter(bm, BitmapFilterRelThickness);
                        RelThickness.Bitmap64 = bm;
                      }
                      if (CancellationCheck())
                        return;

                      // Copy result to final storage location
                      RelThickness_.ReadOnly = false;
                      RelThickness_.AssignFrom(RelThickness);
                      RelThickness_.ReadOnly = true;
                      ProgressStatusRequest("Uniformity map '" + Film_Name + "' finished.");
                    }

                    // Post filtering dose map
                    if (BitmapFilterPostMap != null)
                    {
                      // The post filter affects only the dose map, since the secondary maps are
                      // already complete.
                      IBitmap64 bm = Dose.Bitmap64;
                      BitmapFiltering.Filter(bm, BitmapFilterPostMap);
                      Dose.Bitmap64 = bm;
                    }
                    if (CancellationCheck())
                      return;

                    // Copy result to final storage location
                    Dose_.ReadOnly = false; // Change to readonly enforced by ModeSingle
                    // Dose_ is written last, after the secondary maps and all filtering.
                    Dose_.AssignFrom(Dose);
                    Dose_.ReadOnly = true; // Change from readwrite enforced by ModeSingle
                    // Fiducials are placed after the dose map is stored because detection may run
                    // on the dose map; with auto detection off, existing film fiducials are
                    // re-applied to all maps with the current offset.
                    ProgressStatusRequest("Dose map '" + Film_Name + "' finished.");

                    // Detect fiducials
                    if (AutoDetectFiducials)
                      DetectFiducials();
                    else
                    {
                      if ((~Film_.Fiducials).Filter(BitmapManagedTool_Registration.PointTypesFiducials).Length > 0)
                        AssignFiducials((~Film_.Fiducials).Filter(BitmapManagedTool_Registration.PointTypesFiducials), BitmapTypeFiducialDetection);
                    }

                    // DataChanged and ContentChanged are raised from the job, after all maps are
                    // stored.
                    DataChanged = true;
                    if (ContentChanged != null)
                      ContentChanged(this, EventArgs.Empty);
                  }
                  catch (Exception ex)
                  {
                    // Exceptions inside the job are reported rather than rethrown.
                    ExceptionRequest(GetType().Name + ".CompleteData.Worker: Exception calculating dose map.", ex);
                  }
                  finally
                  {
                    // WorkerId is cleared whether the worker finishes, returns early or throws,
                    // unless a newer worker has been queued since this one.
                    // CancelWorker uses an empty id to mean that nothing is running.
                    if (WorkerGenerationOwn == WorkerGeneration)
                      WorkerId = Guid.Empty;
                  }
                });
              }
              else
              {
                // More than one background dependence prevents computation.
                ExceptionRequest(GetType().Name + ".CompleteData: Calibration has more than one background dependence assigned.");
              }
            }
            else
            {
              ExceptionRequest(GetType().Name + ".CompleteData: More than one calibration dependence assigned.");
            }
          }
          else
          {
            // Invalid dependences clear the dose and uniformity maps but leave the consistency
            // map, then notify listeners.
            Dose_.ReadOnly = false;
            Dose_.BitmapClear();
            Dose_.ReadOnly = true;
            RelThickness_.ReadOnly = false;
            RelThickness_.BitmapClear();
            RelThickness_.ReadOnly = true;
            ExceptionRequest("'" + Film_.Name + "' dose map cannot be generated since " + (Dependence.Length == 1 ? "dependence is" : "dependencies are") + " not valid.");
            if (ContentChanged != null)
              ContentChanged(this, EventArgs.Empty);
          }
        }
      }
      catch (Exception ex)
      {
        // Errors while preparing the job are reported, not thrown.
        ExceptionRequest(GetType().Name + ".CompleteData: Exception auto completing data.", ex);
      }
    }
    /// <summary>
    /// EventHandler-shaped overload, so CompleteData can be attached to events directly.
    /// </summary>
    void CompleteData(object sender, EventArgs e) { CompleteData(); }

    #endregion

    #region Worker

    /// <summary>
    /// Cancel running worker.
    /// </summary>
    void CancelWorker()
    {
      // An empty id means nothing is queued; after cancelling, the id is cleared, and the
      // cancelled job's finally block leaves any newer id alone because of the generation check.
      if (WorkerId != Guid.Empty) // Indicates running worker
      {
        TreatmentObject.BitmapManagedCommandInvoker.Cancel(WorkerId);
        WorkerId = Guid.Empty;
      }
    }

    #endregion

    #region DetectFiducials

    void DetectFiducials()
    {
      // Re-entrancy guard, since assigning fiducials can raise events that lead back here.
      if (DetectFiducialsActive)
        return;
      DetectFiducialsActive = true;
      try
      {
        // Only the four owned bitmap types can serve as the detection source.
        if (BitmapTypeValues.IndexOf(BitmapTypeFiducialDetection) < 0)
        {
          ExceptionRequest(GetType().Name + ".DetectFiducials: Unhandled BitmapTypeFiducialDetection = " + BitmapTypeFiducialDetection + ", unable to select fiducial map.");
          return;
        }

        // Existing fiducials are removed from all maps first, so a run with no match leaves none
        // behind.
        DeleteFiducials(false);
        BitmapManaged bm = BitmapTypeToBitmapManaged(BitmapTypeFiducialDetection);
        // Gives the source bitmap this object's template for its type when it has none.
        if (bm.RegistrationTemplate == null)
          bm.RegistrationTemplate = BitmapRegistrationTemplate[BitmapTypeFiducialDetection];
        RegistrationTemplate rt = BitmapRegistrationTemplate[BitmapTypeFiducialDetection];

        // Only template points of the registration-template type are counted for the progress
        // message.
        BitmapPointSelector[] FiducialTemplates = rt.Templates.Filter(bpsx => bpsx.PointType == BitmapPointSelector.PointTypes.RegistrationTemplate);
        ProgressStatusRequest(Name + ": Fiducials detection on " + BitmapTypeFiducialDetection.DisplayName() + " started using " + FiducialTemplates.Length.ToLongString() + " template region" + FiducialTemplates.Length.IsPlural("s") + ".");
        if (bm.IsNotNullOrEmpty())
        {
          // Detection returns candidate sets; the template's comparer picks the best one, and only
          // its non-null fiducials are assigned.
          RegistrationDetectionSet[] rds = rt.Detect(bm.Bitmap64, null);
          RegistrationDetectionSet rdb = rt.DetectionSetBest(rds);
          if (rdb != null)
          {
            BitmapPointSelector[] Fiducials = rdb.Fiducials.Filter(bpsx => bpsx != null);
            AssignFiducials(Fiducials, BitmapTypeFiducialDetection);
            ProgressStatusRequest(Name + ": " + (Fiducials.Length > 0 ? Fiducials.Length.ToLongString().CapitalizeFirst() : "No") + " fiducial" + (Fiducials.Length != 1 ? "s" : string.Empty) + " on " + BitmapTypeFiducialDetection.DisplayName() + " detected.");
          }
          else
          {
            // The message reports how many sets were found and whether a comparer type is set.
            int dsc = rds.LengthSafe();
            ExceptionRequest(GetType().Name + ".DetectFiducials: Unable to select best set of " + dsc + " detected set" + (dsc != 1 ? "s" : string.Empty) + ", RegistrationDetectionSetComparerType " + (rt.RegistrationDetectionSetComparerType != null ? "= '" + rt.RegistrationDetectionSetComparerType + "'" : " not assigned") + ".");
          }
        }
        else
          ExceptionRequest(GetType().Name + ".DetectFiducials: No image data available to detect fiducials.");
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".DetectFiducials: Exception detecting fiducials.", ex);
      }
      finally { DetectFiducialsActive = false; }
    }

    #endregion

    #region AssignFiducials

    void AssignFiducials(BitmapPointSelector[] Fiducials, BitmapTypes BitmapTypeFrom)
    {
      // Re-entrancy guard; the flag also stops Film_FiducialsChanged from reacting to these edits.
      if (AssignFiducialsActive)
        return;
      AssignFiducialsActive = true;
      try
      {
        // Existing fiducials are removed first, so repeated calls replace fiducials rather than
        // duplicate them.
        DeleteFiducials(false);
        // Film-sourced points are shifted by minus the offset into derived-map coordinates, and
        // derived-map points by plus the offset into film coordinates. With offset (10,20), film
        // point (110,220) becomes (100,200) on the dose map, and dose point (100,200) becomes
        // (110,220) on the film.
        System.Drawing.PointF Film_Offset = BitmapTypeFrom == BitmapTypes.Film ? System.Drawing.PointF.Empty : Dose_BitmapOffset;
        System.Drawing.PointF Dose_Offset = BitmapTypeFrom != BitmapTypes.Film ? System.Drawing.PointF.Empty : Dose_BitmapOffset.Negative();
        if (Film_ != null)
          Film_.Fiducials = (~Film_.Fiducials).Append(Fiducials.Convert(bpsx => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Film_Offset) }));
        if (Dose_ != null)
          Dose_.Fiducials = (~Dose_.Fiducials).Append(Fiducials.Convert(bpsx => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Dose_Offset) }));
        if (RelThickness_ != null)
          RelThickness_.Fiducials = (~RelThickness_.Fiducials).Append(Fiducials.Convert(bpsx => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Dose_Offset) }));
        if (Consistency_ != null)
          Consistency_.Fiducials = (~Consistency_.Fiducials).Append(Fiducials.Convert(bpsx => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Dose_Offset) }));
        DataChanged = true;
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".AssignFiducials: Exception assigning fiducials.", ex);
      }
      finally { AssignFiducialsActive = false; }
    }

    #endregion

    #region DeleteFiducials

    void DeleteFiducials(bool Message)
    {
      // Re-entrancy guard, also read by Film_FiducialsChanged.
      if (DeleteFiducialsActive)
        return;
      DeleteFiducialsActive = true;
      try
      {
        // Keeps only points whose type is neither a fiducial type nor a template type; bitmaps
        // without points are skipped.
        if (Film_ != null && Film_.Fiducials.IsNotNullOrEmpty())
          Film_.Fiducials = (~Film_.Fiducials).Filter(bpsx => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType));
        if (Dose_ != null && Dose_.Fiducials.IsNotNullOrEmpty())
          Dose_.Fiducials = (~Dose_.Fiducials).Filter(bpsx => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType));
        if (RelThickness_ != null && RelThickness_.Fiducials.IsNotNullOrEmpty())
          RelThickness_.Fiducials = (~RelThickness_.Fiducials).Filter(bpsx => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType));
        if (Consistency_ != null && Consistency_.Fiducials.IsNotNullOrEmpty())
          Consistency_.Fiducials = (~Consistency_.Fiducials).Filter(bpsx => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType));
        // Reported on every call, whatever the Message argument.
        ProgressStatusRequest(Name + ": Fiducials deleted.");
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".AssignFiducials: Exception deleting fiducials.", ex);
      }
      finally { DeleteFiducialsActive = false; }
    }

    #endregion

    #region Cloning

    /// <summary>
    /// Clone object returning ICloneable to prevent constraining inheriting objects to their data type.
    /// </summary>
    public override object Clone()
    {
      // Builds the copy through the copy constructor, which clones the bitmaps, filters and
      // templates.
      return new TreatmentObject_DoseFromFilmHyperScan(this);
    }

    #endregion

    #region Event handling

    /// <summary>
    /// Reply to changes by the user on input dialog.
    /// </summary>
    void this_BitmapManagedSelectedIndexChanged(object sender, EventArgs e)
    {
      // Runs only for the selected object and not while a selection handler is already running;
      // the flag also makes the template collection handler ignore the resulting change.
      if (ParentCase != null && ParentCase.SelectedTreatmentObject == this && !this_BitmapManagedSelectedIndexChanged_Active)
      {
        this_BitmapManagedSelectedIndexChanged_Active = true;
        try
        {
          // The index is checked against the current array, whose length depends on which maps are
          // enabled.
          int ix = BitmapManagedSelectedIndex;
          if (ix >= 0 && ix < BitmapManagedArray.Length)
          {
            BitmapManaged bm = BitmapManagedArray[ix];
            // The bitmap is identified by reference because its index varies with the enabled
            // maps.
            BitmapTypes bty = bm == Film_ ? BitmapTypes.Film : bm == Dose_ ? BitmapTypes.Dose : bm == RelThickness_ ? BitmapTypes.Uniformity : bm == Consistency_ ? BitmapTypes.Consistency : BitmapType_Undefined;
            if (bty != BitmapType_Undefined)
              RegistrationTemplateColl.CurrentRegistrationTemplateBitmapType = bty; // Assign TorteRenFilm RegistrationTemplate edit buttons
          }
        }
        catch (Exception ex)
        {
          ExceptionRequest(GetType().Name + ".this_BitmapManagedSelectedIndexChanged: Exception assigning registration templates.", ex);
        }
        finally { this_BitmapManagedSelectedIndexChanged_Active = false; }
      }
    }

    #region DependenceChanged

    /// <summary>
    /// Called when inheriting objects require auto fill.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    void this_DependenceChanged(object sender, EventArgs e)
    {
      try
      {
        // Frame units are updated first, so the unit check in CompleteData sees the new
        // calibration unit.
        UpdateFrameUnitId();
        CompleteData();
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".this_DependenceChanged: Exception updating dependencies", ex);
      }
    }

    #endregion

    #region RegistrationTemplateColl_Collection_DataModified

    void RegistrationTemplateColl_Collection_DataModified(object sender, EventArgs e)
    {
      // Edits in the shared template collection are taken over only by the selected object, and
      // not while this object's own selection handlers are pushing templates into the collection.
      TreatmentCase tc = ParentCase;
      if (tc != null
        && Equals(tc.SelectedTreatmentObject) // After TorteRenFilm edit button with RegistrationTemplateColl
        && !this_BitmapManagedSelectedIndexChanged_Active // Not after object was selected
        )
      {
        // All four templates are copied and marked changed, so they are persisted with the object.
        BitmapTypeValues.Iterate(btx =>
        {
          BitmapRegistrationTemplate[btx].CopyFrom(RegistrationTemplateColl.Collection[btx]);
          BitmapRegistrationTemplate[btx].DataChanged = true;
        });
        ProgressStatusRequest(Name + ": Registration templates copied, detection at '" + BitmapTypeFiducialDetection.DisplayName() + "' " + BitmapRegistrationTemplate[BitmapTypeFiducialDetection].TemplatesLength + " region" + (BitmapRegistrationTemplate[BitmapTypeFiducialDetection].TemplatesLength == 1 ? string.Empty : "s") + ".");
        // With auto detection on and valid maps, detection reruns with the new templates;
        // otherwise only the change flag is set.
        if (AutoDetectFiducials && IsValid)
          DetectFiducials();
        else
          DataChanged = true;
      }
    }

    #endregion

		/// <summary>
		/// In case of selection of this Treatment by case container, activate registration templates.
		/// </summary>
		void ParentCase_SelectedIndexChange(object sender, EventArgs e)
		{
      // Shares its guard flag with this_BitmapManagedSelectedIndexChanged, so the DataModified
      // events caused by pushing templates are not copied back.
      if (ParentCase != null && ParentCase.SelectedTreatmentObject == this && !this_BitmapManagedSelectedIndexChanged_Active)
      {
        this_BitmapManagedSelectedIndexChanged_Active = true;
        try
        {
          // On selection, this object's templates are pushed into the shared collection used by
          // the template editing tools.
          BitmapTypeValues.Iterate(btx => RegistrationTemplateColl.Collection[btx].CopyFrom(BitmapRegistrationTemplate[btx]));
          int ix = BitmapManagedSelectedIndex;
          if (ix >= 0 && ix < BitmapManagedArray.Length)
          {
            BitmapManaged bm = BitmapManagedArray[ix];
            BitmapTypes bty = bm == Film_ ? BitmapTypes.Film : bm == Dose_ ? BitmapTypes.Dose : bm == RelThickness_ ? BitmapTypes.Uniformity : bm == Consistency_ ? BitmapTypes.Consistency : BitmapType_Undefined;
            if (bty != BitmapType_Undefined)
              RegistrationTemplateColl.CurrentRegistrationTemplateBitmapType = bty; // Assign TorteRenFilm RegistrationTemplate edit buttons
          }
        }
        catch (Exception ex)
        {
          ExceptionRequest(GetType().Name + ".this_BitmapManagedSelectedIndexChanged: Exception assigning registration templates.", ex);
        }
        finally { this_BitmapManagedSelectedIndexChanged_Active = false; }
      }
		}

    void Film_FiducialsChanged(object sender, EventArgs e)
    {
      // Changes made by this object's own fiducial methods or during loading are ignored.
      if (!DeleteFiducialsActive && !AssignFiducialsActive && !DetectFiducialsActive && !SetObjectDataActive) // Not called as a result of own fiducial modification
      {
        // Fiducials entered on the film while auto detection is off are copied to all derived
        // maps; the AutoDetectFiducials assignment is then a no-op because it is already false.
        if (!AutoDetectFiducials && Film_.IsNotNullOrEmpty() && Film_.Fiducials.Length > 0) // Fiducials are assigned by input device, locking facility against DetectFiducials
        {
          AutoDetectFiducials = false;
          AssignFiducials(~Film_.Fiducials, BitmapTypes.Film);
          ProgressStatusRequest(Name + ": Fiducial auto detection disabled, " + Film_.Fiducials.Length.ToLongString() + " fiducial" + (Film_.Fiducials.Length == 1 ? string.Empty : "s") + " assigned.");
        }
      }
    }

    void Film_BitmapChanged(object sender, EventArgs e)
    {
      // Any change to the film's pixels recomputes every map.
      CompleteData();
    }

    void Film_FramesChanged(object sender, EventArgs e)
    {
      // UpdateFrames may reassign Frames and raise this event again; the flag blocks that nested
      // call.
      if (Film_FramesChanged_Active)
        return;
      Film_FramesChanged_Active = true;
      try
      {
        UpdateFrames();
      }
      finally { Film_FramesChanged_Active = false; }
    }

    #endregion

    #region IContextMenuStripItemsRef members

    #region Reference menu items

    /// <summary>
    /// Menu handlers are thin wrappers, so each choice goes through the same setter logic as a
    /// property assignment.
    /// </summary>
    void CompleteData_Click(object ss, EventArgs ee) { CompleteData(); }
    void DetectFiducialsNow_Click(object ss, EventArgs ee) { DetectFiducials(); }

    ToolStripMenuItem CalibrationEquationScaledCompositeMode_Item(CalibrationEquationScaledCompositeModes cmx)
    {
      // Enabled only when the mode has an equation type or is None; checked when it is the current
      // mode.
      return BaseControl.ToolStripMenuItemNew(cmx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), cmx.DisplayName().CapitalizeFirst(), (ss, ee) => CalibrationEquationScaledCompositeMode = cmx, CalibrationEquationScaledCompositeMode == cmx, cmx.ToCalibrationEquationType() != null || cmx == CalibrationEquationScaledCompositeModes.None, cmx.Description());
    }

    void AutoRangeDose_Click(object ss, EventArgs ee) { AutoRangeDose = true; }
    void Dose_EnforceRGBEqu_Click(object ss, EventArgs ee) { EnforceSameDoseRangeRGB = !EnforceSameDoseRangeRGB; }
    void BitmapRelativeThickness_Click(object ss, EventArgs ee) { AssignRelThicknessBitmap = !AssignRelThicknessBitmap; }
    void BitmapRelativeThickness_AutoRange_Click(object ss, EventArgs ee) { AutoRangeRelThickness = true; }
    void BitmapRelativeThickness_RangeUserDef_Click(object ss, EventArgs ee)
    {
      // A dialog built by another class edits a copy of the user thickness range; OK assigns the
      // result, which also turns thickness auto-ranging off.
      InputDialog dlg = TreatmentObject_DoseFromFilm02.RangeInputDialog(RangeRelThickness_UserDef, UnitId.RelativeLength);
      if (dlg.ShowDialog() == DialogResult.OK)
        RangeRelThickness_UserDef = (((dlg.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl).Value);
    }
    /// <summary>
    /// This item only disables the consistency map; enabling goes through
    /// BitmapConsistencyType_Item, which sets the type before the flag.
    /// </summary>
    void BitmapConsistency_Click(object ss, EventArgs ee) { AssignConsistencyBitmap = false; }

    ToolStripMenuItem BitmapConsistencyType_Item(Type bcmtx)
    {
      // A temporary color map of the type is created only to obtain its icon; the item is checked
      // when this type is active and the map is enabled.
      return BaseControl.ToolStripMenuItemNew((bcmtx.New() as BitmapColorMap).Icon.ToBitmap(ToolStripMenuItemIconSize), bcmtx.DisplayName(), (ss, ee) =>
      {
        BitmapColorMapType_Consistency = bcmtx;
        AssignConsistencyBitmap = true;
      }
      , AssignConsistencyBitmap && BitmapColorMapType_Consistency == bcmtx);
    }

    void BitmapConsistency_AutoRange_Click(object ss, EventArgs ee) { AutoRangeConsistency = true; }
    void BitmapFilter_Pre_None_Click(object ss, EventArgs ee) { BitmapFilterPreMap = null; }
    ToolStripMenuItem BitmapFilter_Pre_Item(BitmapFilter bfx)
    {
      // Checked when the filter compares equal to the current pre-map filter.
      return BaseControl.ToolStripMenuItemNew(bfx.Icon.ToBitmap(ToolStripMenuItemIconSize), bfx.Name, (ss, ee) => BitmapFilterPreMap = bfx, bfx.CompareTo(BitmapFilterPreMap) == 0);
    }
    void BitmapFilter_RelThickness_None_Click(object ss, EventArgs ee) { BitmapFilterRelThickness = null; }
    ToolStripMenuItem BitmapFilter_RelThickness_Item(BitmapFilter bfx)
    {
      return BaseControl.ToolStripMenuItemNew(bfx.Icon.ToBitmap(ToolStripMenuItemIconSize), bfx.Name, (ss, ee) => BitmapFilterRelThickness = bfx, bfx.CompareTo(BitmapFilterRelThickness) == 0);
    }
    void BitmapFilter_Post_None_Click(object ss, EventArgs ee) { BitmapFilterPostMap = null; }
    ToolStripMenuItem BitmapFilter_Post_Item(BitmapFilter bfx)
    {
      return BaseControl.ToolStripMenuItemNew(bfx.Icon.ToBitmap(ToolStripMenuItemIconSize), bfx.Name, (ss, ee) => BitmapFilterPostMap = bfx, bfx.CompareTo(BitmapFilterPostMap) == 0);
    }
    /// <summary>
    /// Each of the three setters may recompute, and each new CompleteData cancels the job queued by
    /// the previous one.
    /// </summary>
    void BitmapFilter_None_Click(object ss, EventArgs ee) { BitmapFilterPreMap = null; BitmapFilterPostMap = null; BitmapFilterRelThickness = null; }

    void DetectFiducials_Click(object ss, EventArgs ee) { AutoDetectFiducials = !AutoDetectFiducials; }
    ToolStripMenuItem DetectFiducials_BitmapType_Item(BitmapTypes btx)
    {
      // The selected detection type shows a fully opaque icon with an overlay; the others are
      // drawn at half opacity.
      return BaseControl.ToolStripMenuItemNew
      (btx.ToIcon().ToBitmap(ToolStripMenuItemIconSize).MakeTransparent(BitmapTypeFiducialDetection == btx ? 1f : 0.5f).Overlay((btx == BitmapTypeFiducialDetection ? Resources.Icons.PreDef.OverlayOKRed : Resources.Icons.PreDef.Empty).ToBitmap(ToolStripMenuItemIconSize)), "Detect at '" + ((btx.DisplayName()).CapitalizeFirst()) + "'"
      , (ss, ee) =>
      {
        // Changes only the detection source and its static default; it does not rerun detection.
        BitmapTypeFiducialDetection = btx;
        BitmapTypeFiducialDetection_Default = btx;
        ProgressStatusRequest(Name + ": Fiducial detection uses '" + ((btx.DisplayName()).CapitalizeFirst()) + "'.");
      }, BitmapTypeFiducialDetection == btx);
    }
    void CopyRegistrationTemplates_Click(object ss, EventArgs ee)
    {
      // Writes cloned copies of this object's templates and its detection type into the shared
      // defaults used when new instances are created.
      BitmapRegistrationTemplate_Default.Assign(BitmapRegistrationTemplate.ToIndexArray(), BitmapRegistrationTemplate.ToObjectArray().CloneArray());
      BitmapTypeFiducialDetection_Default = BitmapTypeFiducialDetection;
    }

    /// <summary>
    /// Copies one template from the shared collection without marking it changed.
    /// </summary>
    void ApplyRegistrationTemplate(BitmapTypes btx) { BitmapRegistrationTemplate[btx].CopyFrom(RegistrationTemplateColl.Collection[btx]); }
    void DeleteFiducials_Click(object ss, EventArgs ee) { DeleteFiducials(true); }

    #endregion

    #endregion
  }
}
