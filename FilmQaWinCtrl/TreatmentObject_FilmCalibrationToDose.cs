/*
 * Derives three read-only maps from the film calibration of a single predecessor implementing
 * ITreatmentObject_FilmCalibrationFromBitmap: a dose map, a uniformity (relative thickness) map
 * and a consistency map. Dependence events, the auto-range and user-range setters, the context
 * menu and RebuiltContent all lead to CompleteData. CompleteData builds the color maps and a dose
 * clone on the calling thread, then queues a worker on
 * TreatmentObject.BitmapManagedCommandInvoker, cancelling any worker still recorded in WorkerId.
 * The worker maps dose first, derives consistency and thickness from that result, and copies each
 * result into the long-lived fields before raising ContentChanged. Range and auto-range choices
 * are also written back to shared statics, here and in TreatmentObject_DoseFromFilm02, so later
 * instances start from the last values a user chose.
 */
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Exposes the three maps through BitmapManagedArray in the order dose, relative thickness,
  /// consistency, and offers a rebuild and a relative-consistency toggle in its context menu.
  /// </summary>
  [System.ComponentModel.Description("Dose, consistency and uniformity map of calibration palette.")]
  [System.ComponentModel.DisplayName("Film calibration dose maps")]
  [System.ComponentModel.LicenseProvider(typeof(BaseLicenseProvider))]
  public class TreatmentObject_FilmCalibrationToDose : TreatmentObject, ITreatmentObject, IBitmapManagedArrayRef, IRecurSerializable, System.ICloneable, IChangeable, ITreatmentObjectRebuildable, IContextMenuStripItemsRef
  {
    #region ITreatmentObject

    #region TreatmentObject

    #region static

    public static System.Drawing.Icon Icon { get { return Resources.Icons.PreDef.FilmCalibrationDose; } }

    #endregion static

    #region (protected) fields

    #region Images

    /// <summary>
    /// Output map holders. The worker refills these instances in place through AssignFrom rather
    /// than replacing them, so the references captured by UpdateBitmapManagedArray stay current
    /// between rebuilds.
    /// </summary>
    private BitmapManaged Dose_ = null;
    private BitmapManaged RelThickness_ = null;
    private BitmapManaged Consistency_ = null;

    #endregion Images

    /// <summary>
    /// Task id of the queued background map generation, or Guid.Empty when none is recorded;
    /// CompleteData cancels a recorded task before queuing a new one.
    /// </summary>
    private System.Guid WorkerId = System.Guid.Empty;

    #region Ranges

    /// <summary>
    /// User dose ranges keyed by unit name; the index set and initial ranges are taken from the
    /// shared TreatmentObject_DoseFromFilm02 defaults, and CompleteData looks ranges up by the
    /// calibration's unit name per channel.
    /// </summary>
    private ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>(TreatmentObject_DoseFromFilm02.RangeDose_UserDef_Default.ToIndexArray(), TreatmentObject_DoseFromFilm02.RangeDose_UserDef_Default.ToObjectArray().Clone() as IRangeScalar[]);
    private IRangeScalar RangeRelThickness_UserDef_ = TreatmentObject_DoseFromFilm02.RangeRelThickness_UserDef_Default.CloneSmart();
    private IRangeScalar RangeConsistency_UserDef_ = TreatmentObject_DoseFromFilm02.RangeConsistency_UserDef_Default.CloneSmart();
    private IRangeScalar RangeConsistencyRelative_UserDef_ = TreatmentObject_DoseFromFilm02.RangeConsistencyRelative_UserDef_Default.CloneSmart();
    /// <summary>
    /// When true, the map operations choose the range themselves; when false, the matching
    /// user-defined range is applied before mapping.
    /// </summary>
    private bool AutoRangeDose_ = AutoRangeDose_Default;
    private bool AutoRangeRelThickness_ = AutoRangeRelThickness_Default;
    private bool AutoRangeConsistency_ = AutoRangeConsistency_Default;

    /// <summary>
    /// Shared across instances; each AutoRange setter stores its new value here, so a newly
    /// constructed object starts with the last choice made on any instance.
    /// </summary>
    private static bool AutoRangeDose_Default = true;
    private static bool AutoRangeRelThickness_Default = true;
    private static bool AutoRangeConsistency_Default = true;

    #endregion Ranges

    #endregion (protected) fields

    #region (public) Constructors

    public TreatmentObject_FilmCalibrationToDose()
    {
      // The licence key returned for this type must equal the type's GUID string; any other key
      // makes the constructor throw before any state is set up.
      if (LicenseManager.Validate(typeof(TreatmentObject_FilmCalibrationToDose), this).LicenseKey.CompareTo(typeof(TreatmentObject_FilmCalibrationToDose).GUID.ToString()) != 0)
        throw new System.Exception("License for '" + GetType().FullName + "' was not granted.");
      // Initialize registers the dependency and handlers, AssignBitmaps creates the empty
      // read-only maps, and only then can UpdateBitmapManagedArray publish them.
      Initialize();
      AssignBitmaps();
      UpdateBitmapManagedArray();
    }

    /// <summary>
    /// Copy constructor
    /// </summary>
    /// <param name="From">to be cloned from</param> 
    public TreatmentObject_FilmCalibrationToDose(TreatmentObject_FilmCalibrationToDose From)
      : base(From) // TreatmentObject 
    {
      // Images
      Dose_ = From.Dose_.CloneSmart();
      // The map fields are cloned from the source before UpdateBitmapManagedArray runs, so the
      // published array refers to this object's copies; Initialize then wires this instance's own
      // dependence handlers.
      RelThickness_ = From.RelThickness_.CloneSmart();
      Consistency_ = From.Consistency_.CloneSmart();
      UpdateBitmapManagedArray();
      Initialize();
      // Ranges
      RangeRelThickness_UserDef_ = From.RangeRelThickness_UserDef_.CloneSmart();
      RangeConsistency_UserDef_ = From.RangeConsistency_UserDef_.CloneSmart();
      RangeConsistencyRelative_UserDef_ = From.RangeConsistencyRelative_UserDef_.CloneSmart();
      // Auto-range flags are copied directly into the fields, bypassing the setters, so cloning
      // neither rebuilds the maps nor alters the shared defaults.
      AutoRangeDose_ = From.AutoRangeDose_;
      AutoRangeRelThickness_ = From.AutoRangeRelThickness_;
      AutoRangeConsistency_ = From.AutoRangeConsistency_;
    }

    private void Initialize()
    {
      // Declares exactly one dependency slot, for a film calibration source, defaulting to the
      // no-background variant; any change to the dependency list, the object or its content
      // re-runs CompleteData.
      Dependence = new TreatmentDependence[] {
        new TreatmentDependence(typeof(ITreatmentObject_FilmCalibrationFromBitmap)) { TypeDefault = typeof(TreatmentObject_FilmCalibrationFromBitmapNoBackground) },
      };
      DependenceChanged += new System.EventHandler(CompleteData);
      DependenceObjectChanged += new EventHandlerWithIndex(CompleteData);
      DependenceObjectContentChanged += new EventHandlerWithIndex(CompleteData);
    }

    #endregion (public) Constructors

    #region IRecurSerializable

    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Keys are the caller's prefix plus "_" and a number: "1" nests the base state, and 10 to 18
      // hold this class's maps, ranges and flags; SetObjectData must read the same keys.
      prefix += "_";
      //
      base.GetObjectData(prefix + (1).ToString(), info, context);
      //
      info.AddValue(prefix + (10).ToString(), Dose_);
      info.AddValue(prefix + (11).ToString(), RelThickness_);
      info.AddValue(prefix + (12).ToString(), Consistency_);
      info.AddValue(prefix + (13).ToString(), RangeRelThickness_UserDef_);
      info.AddValue(prefix + (14).ToString(), RangeConsistency_UserDef_);
      info.AddValue(prefix + (15).ToString(), RangeConsistencyRelative_UserDef_);
      info.AddValue(prefix + (16).ToString(), AutoRangeDose_);
      info.AddValue(prefix + (17).ToString(), AutoRangeRelThickness_);
      info.AddValue(prefix + (18).ToString(), AutoRangeConsistency_);
      //
    }

    /// <summary>
    /// True only while SetObjectData is restoring fields, during which CompleteData returns at once
    /// so maps are not regenerated from partly restored state.
    /// </summary>
    private bool SetObjectDataActive = false;
    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // The flag is reset in finally so a failing read does not leave CompleteData permanently
      // disabled; after the reads, UpdateBitmapManagedArray republishes the freshly read map
      // instances.
      SetObjectDataActive = true;
      try
      {
        prefix += "_";
        //
        base.SetObjectData(prefix + (1).ToString(), info, context);
        //
        Dose_ = info.GetValue(prefix + (10).ToString(), typeof(BitmapManaged)) as BitmapManaged;
        RelThickness_ = info.GetValue(prefix + (11).ToString(), typeof(BitmapManaged)) as BitmapManaged;
        Consistency_ = info.GetValue(prefix + (12).ToString(), typeof(BitmapManaged)) as BitmapManaged;
        RangeRelThickness_UserDef_ = info.GetValue(prefix + (13).ToString(), typeof(IRangeScalar)) as IRangeScalar;
        RangeConsistency_UserDef_ = info.GetValue(prefix + (14).ToString(), typeof(IRangeScalar)) as IRangeScalar;
        RangeConsistencyRelative_UserDef_ = info.GetValue(prefix + (15).ToString(), typeof(IRangeScalar)) as IRangeScalar;
        AutoRangeDose_ = info.GetBoolean(prefix + (16).ToString());
        AutoRangeRelThickness_ = info.GetBoolean(prefix + (17).ToString());
        AutoRangeConsistency_ = info.GetBoolean(prefix + (18).ToString());
        //
        UpdateBitmapManagedArray();
        //
      }
      finally
      {
        SetObjectDataActive = false;
      }
    }

    #endregion IRecurSerializable

    #region (public) ITreatmentObject Members

    /// <summary>
    /// Always reports valid; readiness to build is instead decided by Dependence_AllValid inside
    /// CompleteData.
    /// </summary>
    public override bool IsValid { get { return true; } }

    public override event System.EventHandler ContentChanged = null;

    public override string Description
    {
      get
      {
        // Indent for per-channel range lines; for example a mapped dose image with auto range on
        // appends "Dose ranges (auto)" followed by one "\n  channel: range" line per channel.
        string nl_ind = "\n  ";
        string txt = GetType().DisplayName() + "\n" +
          "\nDose map: " + typeof(BitmapColorMapFromCalibrationFunction_TripleChannelDensity).DisplayName() +
          "\nUniformity map: " + typeof(BitmapColorMapTripleFromDosePixelToRelThickness).DisplayName() +
          "\nConsistency map: " + typeof(BitmapColorMapFromDoseMapToConsistencyNorm).DisplayName() +
          "\nState: " + (IsValid ? "valid" : "invalid");
        //
        if (Dose_.IsNotNullOrEmpty())
        {
          // Unit system used to turn each channel's stored unit id into its standard unit for
          // range formatting. The thickness and consistency sections are only added when a
          // non-empty dose map exists, and an unmapped image shows ": N/A" instead of ranges.
          var us = UnitSystem.Default;
          //
          txt +=
            "\nDose ranges" + (Dose_.IsMappedImage() ?
              " (auto)".If(AutoRangeDose_) + Dose_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + TreatmentObject_DoseFromFilm02.ToStringConverter_Range(Dose_.ImageContext.ImageInfo.Range[ccx], us[Dose_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat() : ": N/A");
          //
          if (RelThickness_.IsNotNullOrEmpty())
          {
            txt +=
              "\nThickness ranges" + (RelThickness_.IsMappedImage() ?
                " (auto)".If(AutoRangeRelThickness_) + RelThickness_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + TreatmentObject_DoseFromFilm02.ToStringConverter_Range(RelThickness_.ImageContext.ImageInfo.Range[ccx], us[RelThickness_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat() : ": N/A");
          }
          if (Consistency_.IsNotNullOrEmpty())
          {
            txt +=
              "\nConsistency ranges" + (Consistency_.IsMappedImage() ?
                " (auto)".If(AutoRangeConsistency_) + Consistency_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + TreatmentObject_DoseFromFilm02.ToStringConverter_Range(Consistency_.ImageContext.ImageInfo.Range[ccx], us[Consistency_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat() : ": N/A");
          }
        }
        //
        return txt;
      }
    }

    #region (public) RebuiltContent(bool SynchronousOnly)

    /// <summary>
    /// The SynchronousOnly argument is not consulted; the call just triggers CompleteData, which
    /// itself queues the map generation in the background.
    /// </summary>
    public void RebuiltContent(bool SynchronousOnly)
    {
      CompleteData();
    }

    #endregion (public) RebuiltContent(bool SynchronousOnly)

    #endregion (public) ITreatmentObject members

    #region (public) Properties

    public bool AutoRangeDose
    {
      get { return AutoRangeDose_; }
      set
      {
        if (AutoRangeDose_ == value)
          return;
        //
        AutoRangeDose_ = value;
        // The value is also stored as the shared default before rebuilding, and the change event
        // fires only after CompleteData has queued the new build.
        AutoRangeDose_Default = AutoRangeDose_;
        CompleteData();
        if (AutoRangeDoseChanged != null) AutoRangeDoseChanged.Invoke(this, System.EventArgs.Empty);
      }
    }
    public event System.EventHandler AutoRangeDoseChanged = null;

    public bool AutoRangeRelThickness
    {
      get { return AutoRangeRelThickness_; }
      set
      {
        if (AutoRangeRelThickness_ == value)
          return;
        //
        AutoRangeRelThickness_ = value;
        AutoRangeRelThickness_Default = AutoRangeRelThickness_;
        CompleteData();
        if (AutoRangeRelThicknessChanged != null) AutoRangeRelThicknessChanged.Invoke(this, System.EventArgs.Empty);
      }
    }
    public event System.EventHandler AutoRangeRelThicknessChanged = null;

    public bool AutoRangeConsistency
    {
      get { return AutoRangeConsistency_; }
      set
      {
        if (AutoRangeConsistency_ == value)
          return;
        //
        AutoRangeConsistency_ = value;
        AutoRangeConsistency_Default = AutoRangeConsistency_;
        CompleteData();
        if (AutoRangeConsistencyChanged != null) AutoRangeConsistencyChanged.Invoke(this, System.EventArgs.Empty);
      }
    }
    public event System.EventHandler AutoRangeConsistencyChanged = null;

    /// <summary>
    /// Gets and sets the user defined ranges and applies new data.
    /// </summary>
    /// <value>Needs deep cloning before assigning.</value>
    public ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef
    {
      get { return RangeDose_UserDef_; }
      set
      {
        // A null assignment falls back to an array built from the shared default ranges. The
        // equality check compares references, so assigning the instance already held returns
        // without rebuilding.
        if (value == null) value = new ArrayOfAnyType<string, IRangeScalar>(TreatmentObject_DoseFromFilm02.RangeDose_UserDef_Default.ToIndexArray(), TreatmentObject_DoseFromFilm02.RangeDose_UserDef_Default.ToObjectArray());
        if (RangeDose_UserDef_ == value)
          return;
        //
        RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>();
        // A new array is filled only for the unit names present in the shared defaults; entries of
        // value under other names are dropped, and each kept range is cloned back into the shared
        // defaults.
        foreach (var ti in TreatmentObject_DoseFromFilm02.RangeDose_UserDef_Default.ToIndexArray())
        {
          RangeDose_UserDef_[ti] = value[ti];
          TreatmentObject_DoseFromFilm02.RangeDose_UserDef_Default[ti] = value[ti].CloneSmart();
        }
        //
        if (!AutoRangeDose)
          CompleteData();
        else
          AutoRangeDose = false;
        // CompleteData runs once either way: directly when auto range is already off, or through
        // the AutoRangeDose setter, which switches auto range off and rebuilds; the change event
        // is raised afterwards.
        if (RangeDose_UserDef_Changed != null) RangeDose_UserDef_Changed.Invoke(this, System.EventArgs.Empty);
      }
    }
    public event System.EventHandler RangeDose_UserDef_Changed = null;

    /// <summary>
    /// Gets and sets the user defined ranges and applies new data.
    /// </summary>
    /// <value>Needs deep cloning before assigning.</value>
    public IRangeScalar RangeRelThickness_UserDef
    {
      get { return RangeRelThickness_UserDef_; }
      set
      {
        // Null restores a copy of the shared default. The new range is copied into the shared
        // default and, as with the dose ranges, applying it switches auto range off if needed,
        // which rebuilds once.
        if (value == null) value = TreatmentObject_DoseFromFilm02.RangeRelThickness_UserDef_Default.Clone() as IRangeScalar;
        if (RangeRelThickness_UserDef_ == value)
          return;
        //
        RangeRelThickness_UserDef_ = value;
        TreatmentObject_DoseFromFilm02.RangeRelThickness_UserDef_Default = RangeRelThickness_UserDef_.Clone() as IRangeScalar;
        //
        if (!AutoRangeRelThickness)
          CompleteData();
        else
          AutoRangeRelThickness = false;
        if (RangeRelThickness_UserDef_Changed != null) RangeRelThickness_UserDef_Changed.Invoke(this, System.EventArgs.Empty);
      }
    }
    public event System.EventHandler RangeRelThickness_UserDef_Changed = null;

    /// <summary>
    /// Gets and sets the user defined ranges and applies new data.
    /// </summary>
    /// <value>Needs deep cloning before assigning.</value>
    public IRangeScalar RangeConsistency_UserDef
    {
      get { return RangeConsistency_UserDef_; }
      set
      {
        if (value == null) value = TreatmentObject_DoseFromFilm02.RangeConsistency_UserDef_Default.Clone() as IRangeScalar;
        if (RangeConsistency_UserDef_ == value)
          return;
        //
        RangeConsistency_UserDef_ = value;
        TreatmentObject_DoseFromFilm02.RangeConsistency_UserDef_Default = RangeConsistency_UserDef_.Clone() as IRangeScalar;
        //
        if (!AutoRangeConsistency)
        {
          // The absolute consistency range is used only while relative consistency is off (see the
          // choice in CompleteData), so otherwise no rebuild is needed; if auto range was on,
          // switching it off still rebuilds.
          if (!BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency)
            CompleteData();
        }
        else
          AutoRangeConsistency = false;
        if (RangeConsistency_UserDef_Changed != null) RangeConsistency_UserDef_Changed.Invoke(this, System.EventArgs.Empty);
      }
    }

    /// <summary>
    /// Gets and sets the user defined ranges and applies new data.
    /// </summary>
    /// <value>Needs deep cloning before assigning.</value>
    public IRangeScalar RangeConsistencyRelative_UserDef
    {
      get { return RangeConsistencyRelative_UserDef_; }
      set
      {
        if (value == null) value = TreatmentObject_DoseFromFilm02.RangeConsistencyRelative_UserDef_Default.Clone() as IRangeScalar;
        if (RangeConsistencyRelative_UserDef_ == value)
          return;
        //
        RangeConsistencyRelative_UserDef_ = value;
        TreatmentObject_DoseFromFilm02.RangeConsistencyRelative_UserDef_Default = RangeConsistencyRelative_UserDef_.Clone() as IRangeScalar;
        //
        if (!AutoRangeConsistency)
        {
          // Mirror of the absolute setter: a rebuild is only needed while the shared
          // relative-consistency mode is on, since only then is this range used.
          if (BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency)
            CompleteData();
        }
        else
          AutoRangeConsistency = false;
        // Raises the same RangeConsistency_UserDef_Changed event as the absolute setter, so
        // listeners cannot tell which of the two ranges changed.
        if (RangeConsistency_UserDef_Changed != null) RangeConsistency_UserDef_Changed.Invoke(this, System.EventArgs.Empty);
      }
    }
    public event System.EventHandler RangeConsistency_UserDef_Changed = null;

    #endregion (public) Properties

    #region (public) IContextMenuStripItemsRef

    public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
    {
      List<ToolStripItem> items = new List<ToolStripItem>();
      //
      items.Add(BaseControl.ToolStripMenuItemNew(TreatmentObject.IconRebuilt.ToBitmap(BaseControl.ComboBoxItemIconSize), "Built maps", (ss, ee) => CompleteData(), false, Dependence_AllValid));
      // RelativeConsistency is a static flag on the consistency color map, so toggling it affects
      // every instance, but only this object's maps are rebuilt here.
      items.Add(BaseControl.ToolStripMenuItemNew("Relative consistency", (ss, ee) => { BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency = !BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency; CompleteData(); }, BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency));
      //
      return items.ToArray();
    }

    #endregion (public) IContextMenuStripItemsRef

    #endregion TreatmentObject

    #region (protected) Methodes

    // Bitmaps

    #region (protected) AssignBitmaps()

    private void AssignBitmaps()
    {
      // Creates three empty bitmaps of the default managed type, named after the shared map names
      // and marked read-only; all later writes in this class toggle ReadOnly off and back on
      // around each change.
      var bmT = BitmapManaged.TypeDefault;
      //
      Dose_ = bmT.New() as BitmapManaged;
      Dose_.Name = TreatmentObject_DoseFromFilm02.txt_Dose_Name;
      Dose_.ReadOnly = true;
      //
      RelThickness_ = bmT.New() as BitmapManaged;
      RelThickness_.Name = TreatmentObject_DoseFromFilm02.txt_RelThickness_Name;
      RelThickness_.ReadOnly = true;
      //
      Consistency_ = bmT.New() as BitmapManaged;
      Consistency_.Name = TreatmentObject_DoseFromFilm02.txt_Consistency;
      Consistency_.ReadOnly = true;
    }

    #endregion (protected) AssignBitmaps()

    #region (protected virtual) UpdateBitmapManagedArray()

    protected virtual void UpdateBitmapManagedArray()
    {
      // Must be re-run whenever a map field is pointed at a different instance, as in the
      // constructors and SetObjectData; the worker avoids this by assigning into the existing
      // instances.
      BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[]
      {
        Dose_,
        RelThickness_,
        Consistency_
      });
    }

    #endregion (protected virtual) UpdateBitmapManagedArray()

    private bool ClearBitmapsReadOnly()
    {
      // Returns true if at least one non-empty map was cleared, letting callers raise
      // ContentChanged only when something visible actually changed.
      bool cleared = false;
      //
      if (Dose_.IsNotNullOrEmpty())
      {
        Dose_.ReadOnly = false;
        Dose_.BitmapClear();
        Dose_.ReadOnly = true;
        cleared = true;
      }
      //
      if (Consistency_.IsNotNullOrEmpty())
      {
        Consistency_.ReadOnly = false;
        Consistency_.BitmapClear();
        Consistency_.ReadOnly = true;
        cleared = true;
      }
      //
      if (RelThickness_.IsNotNullOrEmpty())
      {
        RelThickness_.ReadOnly = false;
        RelThickness_.BitmapClear();
        RelThickness_.ReadOnly = true;
        cleared = true;
      }
      //
      return cleared;
    }

    #region Operations

    private void CompleteData()
    {
      // Guard against rebuilding while fields are being deserialized.
      if (SetObjectDataActive)
        return;
      try
      {
        #region Get predecessor source function and dose map

        // Any invalid dependency, a missing source, or an invalid calibration function leads to
        // the maps being cleared instead of built.
        if (Dependence_AllValid)
        {
          // The maps are only built when exactly one valid calibration source is found; zero or
          // several matches take the clearing branch.
          var deps = Dependence_Find(typeof(ITreatmentObject_FilmCalibrationFromBitmap), true);
          //
          if (deps.Length == 1)
          {
            #region Access data

            var precedFit = deps[0].Obj as ITreatmentObject_FilmCalibrationFromBitmap;
            //
            var srcName = precedFit.Name;
            var FilmCorrected = precedFit.FilmCorrected;
            // Snapshots the calibration source's name, corrected film and calibration function
            // now, so the queued worker uses these values even if the source changes while it
            // runs.
            var calibF = precedFit.CalibrationFunction.CloneSmart();
            #endregion Access data

            if (calibF.IsNotNullAndValid())
            {
              var BitmapColorMap_ToDose = new BitmapColorMapFromCalibrationFunction_TripleChannelDensity(calibF);
              // With auto range off, each channel takes the user range stored under its unit name;
              // a unit without a stored range keeps the calibration's dose range.
              if (!AutoRangeDose)
                ColorsRGB.All.ToColorChannels().Iterate(ccx => { IRangeScalar r = RangeDose_UserDef[BitmapColorMap_ToDose.UnitId[ccx].Name]; if (r != null) BitmapColorMap_ToDose.Range[ccx] = r; });
              var BitmapColorMap_ToConsistency = default(BitmapColorMapFromDoseMapToConsistencyNorm);
              var BitmapColorMap_ToRelativeThickness = default(BitmapColorMapTripleFromDosePixelToRelThickness);
              var Dose = default(BitmapManaged);
              var Consistency = default(BitmapManaged);
              var RelThickness = default(BitmapManaged);
              //
              #region Generate maps
              //
              #region Providing destination maps
              //
              #region Consistency map
              //
              BitmapColorMap_ToConsistency = new BitmapColorMapFromDoseMapToConsistencyNorm();
              // Consistency values are labelled with the calibration's dose unit, matching the
              // unit set on the consistency image in the worker.
              BitmapColorMap_ToConsistency.UnitIdSet(calibF.UnitId);
              //
              var RangeConsistency_UserDef = BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency ? RangeConsistencyRelative_UserDef : RangeConsistency_UserDef_;
              // With auto range on, or no user range, each channel gets [0, default max × red
              // calibration range max]; for example a default max of 0.1 and a red range max of 5
              // gives [0, 0.5] on all three channels.
              if (!AutoRangeConsistency && RangeConsistency_UserDef != null)
                ColorsRGB.All.ToColorChannels().Iterate(ccx => BitmapColorMap_ToConsistency.Range[ccx] = RangeConsistency_UserDef);
              else
                ColorsRGB.All.ToColorChannels().Iterate(ccx => BitmapColorMap_ToConsistency.Range[ccx] =
                  new RangeScalar(
                                0,
                                // Max mit Calibrierfunktion vergleichen, um gleichen Bereich wie im ObjectVIewer beim Maximalkanal zu bekommen.
                                TreatmentObject_DoseFromFilm02.RangeConsistency_UserDef_Default.Max * calibF.FromRed.Range.Max
                ));
              //
              #endregion Consistency map {result destination map}
              //
              #region Uniformity map
              //
              BitmapColorMap_ToRelativeThickness = new BitmapColorMapTripleFromDosePixelToRelThickness(calibF);
              // A user thickness range, when auto range is off, is set for all three channels; a
              // null user range leaves the map's own range.
              BitmapColorMap_ToRelativeThickness.CalibrationFunction = calibF;
              //
              if (!AutoRangeRelThickness)
              {
                ColorsRGB.All.ToColorChannels().Iterate(ccx => { if (RangeRelThickness_UserDef != null) BitmapColorMap_ToRelativeThickness.Range[ccx] = RangeRelThickness_UserDef; });
              }
              //
              #endregion Uniformty map {result destination map}
              //
              #region Image source map
              //
              #region Clone
              //
              var DoseMapSize = Dose_.IsNotNullOrEmpty() ? Dose_.Size : System.Drawing.Size.Empty;
              //
              Dose = FilmCorrected.CloneSmart();
              var srcMapName = precedFit.FilmCorrected.Name;
              // The dose clone is renamed after the dose color map and its Uri cleared, so it no
              // longer points to the file behind the corrected film.
              Dose.Name = TreatmentObject_DoseFromFilm02.txt_Dose_Name + " (" + BitmapColorMap_ToDose.Name + ")";
              Dose.Uri = null;
              #endregion Clone
              #region Frames may be lost
              // Region frames from the previous dose map (DoseMapSize is Size.Empty if there was
              // none) are carried over when the clone has none or the image size is unchanged;
              // only frames lying fully inside the new image rectangle are kept.
              if ((Dose.Frames == null || Dose.Frames.Length == 0 || Dose.Size == DoseMapSize) && Dose_ != null && Dose_.Frames.Length > 0)
              {
                var DoseRectangleF = Dose.Size.ToSizeF().ToRectangleF();
                Dose.Frames = (ArrayReadOnlyScalar<BitmapRegionSelector>)(~Dose_.Frames).Convert(brsx => brsx.CloneSmart()).Filter(brsx => brsx != null && DoseRectangleF.Contains(brsx.Frame));
              }
              #endregion Frames may be lost
              //
              #endregion Image source map
              //
              #region Allocation
              //
              RelThickness = null;
              // Consistency and thickness images are only created inside the worker, from the
              // finished dose image.
              Consistency = null;
              //
              #endregion Allocation
              //
              #endregion Providing destination maps
              //
              UpdateName();
              //
              #region Generate in background
              //
              if (WorkerId != System.Guid.Empty)
              {
                // Cancels the previous worker before queuing a new one, so at most one generation
                // is tracked in WorkerId.
                TreatmentObject.BitmapManagedCommandInvoker.Cancel(WorkerId);
                WorkerId = System.Guid.Empty;
              }
              // Everything inside the delegate runs later on the invoker; it reads AutoRangeDose
              // and AutoRangeConsistency when it runs, not when it is queued.
              WorkerId = TreatmentObject.BitmapManagedCommandInvoker.Assign(
                delegate(BitmapManagedCommandArgs args)
                {
                  try
                  {
                    #region Generate maps
                    //
                    ProgressStatusRequest("Generating dose, uniformity and consistency maps for '" + srcName + "'.");
                    //
                    System.Func<bool> CancelPending = () =>
                    {
                      // Polled by the dose and consistency map operations; when a cancellation is
                      // pending it empties all three output maps, reports it and returns true, and
                      // the worker then returns without raising ContentChanged.
                      if (TreatmentObject.BitmapManagedCommandInvoker.IsCancelling())
                      {
                        Dose_.ReadOnly = false;
                        Dose_.BitmapClear();
                        Dose_.ReadOnly = true;
                        RelThickness_.ReadOnly = false;
                        RelThickness_.BitmapClear();
                        RelThickness_.ReadOnly = true;
                        Consistency_.ReadOnly = false;
                        Consistency_.BitmapClear();
                        Consistency_.ReadOnly = true;
                        ProgressStatusRequest("Generation of dose, uniformity and consistency maps for '" + srcName + "' cancelled.");
                        return true;
                      }
                      else
                        return false;
                    };
                    //
                    if (BitmapColorMap_ToDose.Map(Dose, AutoRangeDose, CancelPending))
                      return;
                    //
                    #region Consistency map
                    //
                    Consistency = Dose.CloneSmart();
                    Consistency.Name = TreatmentObject_DoseFromFilm02.txt_Consistency + " (" + BitmapColorMap_ToConsistency.Name + ")";
                    Consistency.Uri = null;
                    // All channels are relabelled with the calibration's dose unit.
                    Consistency.ImageContext.ImageInfo.UnitId[ColorChannel.Red] =
                      Consistency.ImageContext.ImageInfo.UnitId[ColorChannel.Green] =
                      Consistency.ImageContext.ImageInfo.UnitId[ColorChannel.Blue] =
                      calibF.UnitId;
                    //
                    #region Frames may be lost
                    if ((Consistency.Frames == null || Consistency.Frames.Length == 0) && Consistency_ != null && Consistency_.Frames.Length > 0)
                    {
                      var ConsistencyRectangleF = Consistency.Size.ToSizeF().ToRectangleF();
                      Consistency.Frames = (ArrayReadOnlyScalar<BitmapRegionSelector>)(~Consistency_.Frames).Convert(brsx => brsx.CloneSmart()).Filter(brsx => brsx != null && ConsistencyRectangleF.Contains(brsx.Frame));
                    }
                    #endregion Frames may be lost
                    //
                    if (BitmapColorMap_ToConsistency.Map(Consistency, AutoRangeConsistency, true, CancelPending))
                      return;
                    // substitute
                    Consistency_.ReadOnly = false;
                    // The result is copied into the existing holder, so outside references to
                    // Consistency_ see the new content.
                    Consistency_.AssignFrom(Consistency);
                    Consistency_.ReadOnly = true;
                    //
                    ProgressStatusRequest("Consistency map '" + srcName + "' finished.");
                    //
                    #endregion Consistency map
                    //
                    #region Uniformity map
                    //
                    RelThickness = Dose.CloneSmart();
                    RelThickness.Name = TreatmentObject_DoseFromFilm02.txt_RelThickness_Name + " (" + BitmapColorMap_ToDose.Name + ")";
                    RelThickness.Uri = null;
                    // Thickness is a dimensionless relative length on every channel, unlike the
                    // dose-unit channels it was cloned from.
                    RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Red] =
                      RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Green] =
                      RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Blue] =
                      UnitId.RelativeLength;
                    #region Frames may be lost
                    if ((RelThickness.Frames == null || RelThickness.Frames.Length == 0) && RelThickness_ != null && RelThickness_.Frames.Length > 0)
                    {
                      var RelThicknessRectangleF = RelThickness.Size.ToSizeF().ToRectangleF();
                      RelThickness.Frames = (ArrayReadOnlyScalar<BitmapRegionSelector>)(~RelThickness_.Frames).Convert(brsx => brsx.CloneSmart()).Filter(brsx => brsx != null && RelThicknessRectangleF.Contains(brsx.Frame));
                    }
                    #endregion Frames may be lost
                    //
                    BitmapColorMap_ToRelativeThickness.Map(RelThickness, Dose, FilmCorrected);
                    // substitute
                    RelThickness_.ReadOnly = false;
                    RelThickness_.AssignFrom(RelThickness);
                    RelThickness_.ReadOnly = true;
                    //
                    ProgressStatusRequest("Uniformity map '" + srcName + "' finished.");
                    //
                    #endregion Uniformity map
                    //
                    #region Dose map
                    // substitute
                    Dose_.ReadOnly = false;
                    // The dose holder is updated last, after consistency and thickness have been
                    // written.
                    Dose_.AssignFrom(Dose);
                    Dose_.ReadOnly = true;
                    //
                    ProgressStatusRequest("Dose map '" + srcName + "' finished.");
                    //
                    #endregion Dose map
                    //
                    #endregion Generate maps
                    //
                    UpdateName();
                    //
                    DataChanged = true;
                    // Marks the data changed and notifies listeners only once all three maps have
                    // been replaced.
                    if (ContentChanged != null) ContentChanged.Invoke(this, System.EventArgs.Empty);
                  }
                  catch (System.Exception exp)
                  {
                    // Errors in the worker are reported rather than rethrown, so a failing build
                    // does not bring down the invoker; the maps keep whatever was already
                    // assigned.
                    ExceptionRequest("TreatmentObject_FilmCalibrationToDose.CompleteData.Worker: Exception calculating dose map.", exp);
                  }
                  finally
                  {
                    // Cleared in finally so a failed or cancelled worker is not cancelled again by
                    // the next rebuild. A newer worker's id is left in place.
                    if (WorkerId == args.TaskGuid)
                      WorkerId = System.Guid.Empty;
                  }
                });
              //
              #endregion Generate in background
              //
              #endregion Generate maps
            }
            else // calibration function invalid
            {
              // Invalid calibration: maps are emptied, and listeners hear of it only if one was
              // non-empty.
              if (ClearBitmapsReadOnly())
                if (ContentChanged != null)
                  ContentChanged.Invoke(this, System.EventArgs.Empty);
            }
          }
          else // subsequent object removed
          {
            if (ClearBitmapsReadOnly())
              if (ContentChanged != null)
                ContentChanged.Invoke(this, System.EventArgs.Empty);
          }
        }
        else // subsequent object invalid
        {
          if (ClearBitmapsReadOnly())
            if (ContentChanged != null) ContentChanged.Invoke(this, System.EventArgs.Empty);
        }
        #endregion Get predecessor source function and dose map
      }
      catch (System.Exception exp)
      {
        ExceptionRequest("TreatmentObject_FilmCalibrationToDose.CompleteData: Exception auto completing data.", exp);
      }
    }

    /// <summary>
    /// Adapter giving CompleteData the EventHandler and EventHandlerWithIndex shapes used by the
    /// dependence events in Initialize.
    /// </summary>
    private void CompleteData(object sender, System.EventArgs e) { CompleteData(); }

    #endregion Operations

    #region Stringification

    private void UpdateName()
    {
      // Name follows the source as "<source name> dose map" only when exactly one valid source
      // exists; otherwise the current Name is kept.
      if (Dependence_AllValid)
      {
        var deps = Dependence_Find(typeof(ITreatmentObject_FilmCalibrationFromBitmap), true);
        //
        if (deps.Length == 1)
        {
          #region Access data

          var precedFit = deps[0].Obj as ITreatmentObject_FilmCalibrationFromBitmap;
          //
          var srcName = precedFit.Name;
          //
          #endregion Access data

          Name = srcName + " dose map";
        }
        else
        {
        }
      }
    }

    #endregion Stringification

    #endregion (protected) Methodes

    #endregion ITreatmentObject

    #region ICloneable

    /// <summary>
    /// Cloning goes through the copy constructor, which copies maps, three of the ranges and the
    /// auto flags without rebuilding.
    /// </summary>
    public override object Clone() { return new TreatmentObject_FilmCalibrationToDose(this); }

    #endregion ICloneable
  }
}
