/*
 * Builds per-film dose maps, and optionally per-film relative thickness (uniformity) maps, from a
 * list of scanned film bitmaps. It uses one calibration dependence and at most one background
 * dependence found through that calibration object. Films, doses and relative thickness bitmaps
 * live in three index-aligned arrays that the Film setter recreates together and
 * UpdateBitmapManagedArray concatenates for the base class. Dependence events, the context menu
 * and the film change handler call CompleteData, which prepares color maps on the calling thread
 * and hands background correction, filtering and mapping to a worker on the shared invoker that
 * writes into the read-only output bitmaps. SetObjectDataActive suppresses recomputation while
 * serialized or copied data is applied, and Film_BitmapChanged keeps one empty film at the end of
 * the list.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl;

// ************************************************************************************************
// class TreatmentObject_DoseFromMultipleFilm.cs
//
// Definition of the treatment object class TreatmentObject_DoseFromMultipleFilm
//
// Implements a treatment object TreatmentObject_DoseFromMultipleFilm to generate a dose
// distribution by using multiple film scans.
// ************************************************************************************************

/// <summary>
/// Dose map derived from exposed film using background correction and calibration (obsolete).
/// </summary>
[LicenseProvider(typeof(BaseLicenseProvider))]
[DisplayName("Dose map (multiple scans) - obsolete")]
[Description("Dose map derived from exposed film using background correction and calibration (obsolete).")]
[TreatmentObjectExclude]
public class TreatmentObject_DoseFromMultipleFilm
  : TreatmentObject
  , ITreatmentObject_DoseDistribution
  , IContextMenuStripItemsRef
  , ITypeConversion<TreatmentObject_DoseFromFilm>
{
  /// <summary>
  /// Icon.
  /// </summary>
  public static Icon Icon => Resources.Icons.PreDef.DocRadiation;

  /// <summary>
  /// Bitmaps that show exposed films. N/A.
  /// </summary>
  BitmapManaged[] Film_;

  /// <summary>
  /// Bitmaps that show dose distribution derived from exposed films.
  /// </summary>
  BitmapManaged[] Dose_;

  /// <summary>
  /// Bitmaps that show the relative thickness.
  /// </summary>
  BitmapManaged[] RelThickness_;

  /// <summary>
  /// Possible BitmapColorMaps objects for dose calculation.
  /// </summary>
  Type[] BitmapColorMapTypes = TreatmentObject_DoseFromFilm01.BitmapColorMapTypes_Default.CloneSmart();

  /// <summary>
  /// Possible BitmapColorMaps objects for relative thickness dose correction calculation.
  /// </summary>
  Type[] BitmapColorMapTypes_RelativeThickness = TreatmentObject_DoseFromFilm01.BitmapColorMapTypes_RelativeThickness_Default.CloneSmart();

  /// <summary>
  /// Type of BitmapColorMap used for dose mapping.
  /// </summary>
  Type BitmapColorMapType_ = typeof(BitmapColorMapFromCalibrationFunction);

  /// <summary>
  /// Type of BitmapColorMap used for relative thickness dose correction.
  /// </summary>
  Type BitmapColorMapType_RelativeThickness_ = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);

  /// <summary>
  /// Reference color channel for mapping calculation.
  /// </summary>
  ColorChannel ColorChannel_CalibrationReference_ = TreatmentObject_DoseFromFilm01.ColorChannel_CalibrationReference_Default;

  /// <summary>
  /// Id of relative thickness correction calculation worker.
  /// </summary>
  Guid WorkerId = Guid.Empty;

  /// <summary>
  /// User defined range for dose dose mapping.
  /// </summary>
  ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef_ = new(TreatmentObject_DoseFromFilm01.RangeDose_UserDef_Default.ToIndexArray(), TreatmentObject_DoseFromFilm01.RangeDose_UserDef_Default.ToObjectArray().Clone() as IRangeScalar[]);

  /// <summary>
  /// User defined range for relative thickness dose correction.
  /// </summary>
  IRangeScalar RangeRelThickness_UserDef_ = TreatmentObject_DoseFromFilm01.RangeRelThickness_UserDef_Default.Clone() as IRangeScalar;

  /// <summary>
  /// Default value for optimization of dose map range.
  /// </summary>
  static bool AutoRangeDose_Default = true;

  /// <summary>
  /// Automatic optimization of dose map range.
  /// </summary>
  bool AutoRangeDose_ = AutoRangeDose_Default;

  /// <summary>
  /// Default value for optimization of relative thickness dose correction range.
  /// </summary>
  static bool AutoRangeRelThickness_Default = true;

  /// <summary>
  /// Automatic optimization of relative thickness dose correction range.
  /// </summary>
  bool AutoRangeRelThickness_ = AutoRangeRelThickness_Default;

  /// <summary>
  /// Activation of assigning relative thickness dose correction bitmaps.
  /// </summary>
  bool AssignRelThicknessBitmap_ = false;

  /// <summary>
  /// Bitmap pre filter.
  /// </summary>
  BitmapFilter BitmapFilterPreMap_;

  /// <summary>
  /// Bitmap post filter.
  /// </summary>
  BitmapFilter BitmapFilterPostMap_;

  /// <summary>
  /// Bitmap thickness correction dose filter.
  /// </summary>
  BitmapFilter BitmapFilterRelThickness_;

  /// <summary>
  /// Automatic accept and add of another empty bitmap if bitmap is added with bitmap being changed.
  /// </summary>
  bool AutoAddEmptyBitmap = true;

  /// <summary>
  /// Automatic update of data after setting of attribute.
  /// </summary>
  bool AutoUpdateData = false;

  /// <summary>
  /// Activation of setting of object data.
  /// </summary>
  bool SetObjectDataActive = false;

  /// <summary>
  /// Activation of bitmap changed method handling.
  /// </summary>
  bool Film_BitmapChangedActive = false;

  /// <summary>
  /// Constructor.
  /// </summary>
  public TreatmentObject_DoseFromMultipleFilm()
  {
    // LicenseManager.Validate throws if no license can be granted. Beyond that, the returned key
    // must equal the string form of this type's GUID, otherwise construction fails before
    // Initialize runs.
    if (LicenseManager.Validate(typeof(TreatmentObject_DoseFromMultipleFilm), this).LicenseKey.CompareTo(typeof(TreatmentObject_DoseFromMultipleFilm).GUID.ToString()) != 0)
    {
      throw new Exception("License for '" + GetType().FullName + "' was not granted.");
    }

    // Gives the new object a single placeholder film with matching dose and relative thickness
    // bitmaps, and wires dependence change events to CompleteData.
    Initialize();
  }

  /// <summary>
  /// Copy constructor.
  /// </summary>
  public TreatmentObject_DoseFromMultipleFilm(
    TreatmentObject_DoseFromMultipleFilm From)
    : base(From)
  {
    // Initialize runs first so the event wiring and the calibration dependence exist before any
    // data is taken from the source; base data was already copied by base(From).
    Initialize();

    // The Film setter rebuilds Dose_ and RelThickness_ as fresh placeholders of the same length
    // and connects BitmapChanged handlers. The next two lines must therefore come after it, so
    // that the source's clones replace those placeholders.
    Film = From.Film.CloneSmart();
    Dose_ = From.Dose.CloneSmart();
    RelThickness_ = From.RelThickness.CloneSmart();
    ColorChannel_CalibrationReference_ = From.ColorChannel_CalibrationReference_;
    // Filters are assigned through their setters, so each raises its changed event; CompleteData
    // runs from these setters only when AutoUpdateData is set, which it is not by default.
    BitmapFilterPreMap = From.BitmapFilterPreMap.CloneSmart();
    BitmapFilterRelThickness = From.BitmapFilterRelThickness.CloneSmart();
    BitmapFilterPostMap = From.BitmapFilterPostMap.CloneSmart();
    AutoRangeDose_ = From.AutoRangeDose_;
    AutoRangeRelThickness_ = From.AutoRangeRelThickness_;
    AssignRelThicknessBitmap_ = From.AssignRelThicknessBitmap_;
    RangeDose_UserDef_ = From.RangeDose_UserDef_.CloneSmart();
    RangeRelThickness_UserDef_ = From.RangeRelThickness_UserDef_.CloneSmart();
    BitmapColorMapType_ = From.BitmapColorMapType_;
    BitmapColorMapType_RelativeThickness_ = From.BitmapColorMapType_RelativeThickness_;
    // The dose and relative thickness arrays were replaced after the Film setter last built the
    // combined list, so it is rebuilt here to reference the cloned bitmaps.
    UpdateBitmapManagedArray();

    // Done
    return;
  }

  /// <summary>
  /// Initialization of the object.
  /// </summary>
  void Initialize()
  {
    // Clear bitmaps
    Film = null;

    // Initialize
    DependenceChanged += CompleteData;
    // Through the CompleteData(object, EventArgs) adapter, any change of the dependence list, of a
    // dependence object or of its content triggers a rebuild; the call returns at once while
    // SetObjectDataActive is set.
    DependenceObjectChanged += CompleteData;
    DependenceObjectContentChanged += CompleteData;

    // Dependences
    Dependence = new([
      new TreatmentDependence(typeof(ITreatmentObject_FilmCalibration)) { TypeDefault = typeof(TreatmentObject_FilmCalibrationFromMultipleBitmapNoBackground), }
    ]);

    // Done
    return;
  }

  /// <summary>
  /// Gets serialization data.
  /// </summary>
  public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
  {
    // Identifier
    prefix += "_";

    // Base
    base.GetObjectData(prefix + 1.ToString(), info, context);

    // User defined dose range
    RangeDose_UserDef_.GetObjectData(prefix + 2.ToString(), info, context);

    // Keys are the prefix plus "_" and a number; for example, with prefix "obj" the flag is stored
    // under "obj_11". Keys 11 to 23 must keep the same numbers and meaning in SetObjectData, and
    // base and dose range data use the sub-prefixes 1 and 2.
    info.AddValue(prefix + 11.ToString(), AssignRelThicknessBitmap);
    info.AddValue(prefix + 12.ToString(), RangeRelThickness_UserDef);
    info.AddValue(prefix + 13.ToString(), AutoRangeDose);
    info.AddValue(prefix + 14.ToString(), AutoRangeRelThickness);
    // Film and dose bitmaps are written as whole arrays, indexed like the film list.
    info.AddValue(prefix + 15.ToString(), Film_);
    info.AddValue(prefix + 16.ToString(), Dose_);
    info.AddValue(prefix + 17.ToString(), (int)ColorChannel_CalibrationReference_);
    // The color map type is stored by full name; reading matches that name against
    // BitmapColorMapTypes, so only types in that list are found again.
    info.AddValue(prefix + 18.ToString(), BitmapColorMapType_.FullName);
    // When relative thickness maps are off, keys 19 and 20 are not written, and SetObjectData
    // creates empty placeholders instead.
    if (AssignRelThicknessBitmap)
    {
      info.AddValue(prefix + 19.ToString(), BitmapColorMapType_RelativeThickness_.FullName);
      info.AddValue(prefix + 20.ToString(), RelThickness_);
    }

    info.AddValue(prefix + 21.ToString(), BitmapFilterPreMap);
    info.AddValue(prefix + 22.ToString(), BitmapFilterPostMap);
    info.AddValue(prefix + 23.ToString(), BitmapFilterRelThickness);
  }

  /// <summary>
  /// Sets serialization data.
  /// </summary>
  public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
  {
    // While this flag is set, CompleteData returns at once, so the property setters and film
    // handling below do not start a dose calculation on half-restored state. The finally block
    // clears the flag even if reading fails.
    SetObjectDataActive = true;

    try
    {
      // Identifier
      prefix += "_";

      // ObjectBase
      base.SetObjectData(prefix + 1.ToString(), info, context);

      // User defined dose range
      RangeDose_UserDef_.SetObjectData(prefix + 2.ToString(), info, context);

      // Set through the property, which also calls UpdateBitmapManagedArray on the arrays present
      // at this point; the call further down rebuilds the list from the restored arrays.
      AssignRelThicknessBitmap = info.GetBoolean(prefix + 11.ToString());
      RangeRelThickness_UserDef_ = info.GetValue(prefix + 12.ToString(), typeof(IRangeScalar)) as IRangeScalar;
      AutoRangeDose_ = info.GetBoolean(prefix + 13.ToString());
      AutoRangeRelThickness_ = info.GetBoolean(prefix + 14.ToString());
      // Film_ is assigned directly rather than through the Film setter, which would replace the
      // dose and relative thickness arrays with placeholders and rename the films. Disconnecting
      // first and connecting afterwards moves the BitmapChanged handler from the old films to the
      // restored ones.
      FilmDisconnect();
      Film_ = info.GetValue(prefix + 15.ToString(), typeof(BitmapManaged[])) as BitmapManaged[];
      FilmConnect();
      Dose_ = info.GetValue(prefix + 16.ToString(), typeof(BitmapManaged[])) as BitmapManaged[];
      ColorChannel_CalibrationReference_ = (ColorChannel)info.GetInt32(prefix + 17.ToString());

      // The serialized full name is matched against BitmapColorMapTypes; if the lookup yields
      // null, the setter substitutes BitmapColorMapFromCalibrationFunction.
      string BitmapColorMapType_FullName = info.GetString(prefix + 18.ToString());
      BitmapColorMapType = BitmapColorMapTypes.First(tx => tx.FullName == BitmapColorMapType_FullName);

      if (AssignRelThicknessBitmap)
      {
        // Keys 19 and 20 exist only when this flag was set at write time, which is the same flag
        // just read from key 11.
        string BitmapColorMapType_RelativeThickness_FullName = info.GetString(prefix + 19.ToString());
        BitmapColorMapType_RelativeThickness = BitmapColorMapTypes_RelativeThickness.First(tx => tx.FullName == BitmapColorMapType_RelativeThickness_FullName);

        RelThickness_ = info.GetValue(prefix + 20.ToString(), typeof(BitmapManaged[])) as BitmapManaged[];
      }
      else
      {
        // Without stored relative thickness data, one empty placeholder per film keeps the three
        // arrays index-aligned; for example, 3 films give placeholders numbered " #1" to " #3".
        RelThickness_ = new BitmapManaged[Film_.Length];
        for (int ix = 0; ix < Film_.Length; ix++)
          RelThickness_[ix] = BitmapManaged.New(TreatmentObject_DoseFromFilm01.txt_RelThickness_Name + " #" + (ix + 1).ToString(), true);
      }

      // Rebuilt only once all three arrays hold their restored contents.
      UpdateBitmapManagedArray();

      // Filters are restored last; their setters raise change events but cannot start a
      // calculation while SetObjectDataActive is true.
      BitmapFilterPreMap = info.GetValue(prefix + 21.ToString(), typeof(BitmapFilter)) as BitmapFilter;
      BitmapFilterPostMap = info.GetValue(prefix + 22.ToString(), typeof(BitmapFilter)) as BitmapFilter;
      BitmapFilterRelThickness = info.GetValue(prefix + 23.ToString(), typeof(BitmapFilter)) as BitmapFilter;
    }
    finally
    {
      SetObjectDataActive = false;
    }
  }

  /// <summary>
  /// Copies from other object just the defining data members (no ID).
  /// </summary>
  /// <param name="From">The other object.</param>
  void ITypeConversion<TreatmentObject_DoseFromFilm>.CopyFrom(TreatmentObject_DoseFromFilm From)
  {
    // The same flag serves as a re-entry guard: a call arriving while data is being set returns at
    // once. Setting it here also makes CompleteData return immediately for every call made while
    // the assignments below run.
    if (SetObjectDataActive) return;
    SetObjectDataActive = true;

    try
    {
      // ObjectBase
      AssignFrom(From);

      // The Film setter creates new placeholder arrays and hooks BitmapChanged on the source's
      // film bitmaps. The next lines then replace the placeholders with the source's own dose and
      // relative thickness arrays, assigned without the CloneSmart calls the copy constructor
      // uses.
      Film = From.Film;
      Dose_ = From.Dose;
      RelThickness_ = From.RelThickness;
      ColorChannel_CalibrationReference_ = From.ColorChannel_CalibrationReference;
      AutoRangeDose_ = From.AutoRangeDose;
      AutoRangeRelThickness_ = From.AutoRangeRelThickness;
      AssignRelThicknessBitmap_ = From.AssignRelThicknessBitmap;

      // Assigned to the field, so the shared defaults in TreatmentObject_DoseFromFilm01 are not
      // updated as the property setter would do.
      RangeDose_UserDef_ = From.RangeDose_UserDef;

      BitmapColorMapType_ = From.BitmapColorMapType;
      BitmapColorMapType_RelativeThickness_ = From.BitmapColorMapType_RelativeThickness;

      // Rebuilds the combined list because the arrays were replaced after the Film setter last
      // built it.
      UpdateBitmapManagedArray();

      CompleteData();
    }
    finally
    {
      SetObjectDataActive = false;
    }
  }

  /// <summary>
  /// Publishes the bitmaps to the base class as one list in a fixed order: all films, then all
  /// doses, then all relative thickness bitmaps if that map is enabled. With 2 films this gives 4
  /// entries, or 6 with relative thickness.
  /// </summary>
  protected virtual void UpdateBitmapManagedArray()
  {
    if (AssignRelThicknessBitmap)
      BitmapManagedArray = new(Film_.Append(Dose_.Append(RelThickness_)));
    else
      BitmapManagedArray = new(Film_.Append(Dose_));
  }

  /// <summary>
  /// Bitmaps that show exposed films. 
  /// </summary>
  public BitmapManaged[] Film
  {
    get => Film_;
    // A null value becomes a single placeholder film, so Film_ is not null after any assignment.
    // Replacing the films always discards the current dose and relative thickness bitmaps, because
    // both arrays are recreated with one new bitmap per film.
    protected set
    {
      // Eventually add dummy
      if (value == null)
        value = [BitmapManaged.New("Dose film")];

      // Disconnect events
      FilmDisconnect();

      // Assign
      Film_ = value;

      // Connect events
      FilmConnect();

      // The three arrays must stay the same length and index-aligned, since CompleteData, IsValid
      // and the serialization code all index them by film position.
      Dose_ = new BitmapManaged[Film_.Length];
      RelThickness_ = new BitmapManaged[Film_.Length];

      for (int ix = 0; ix < Film_.Length; ix++)
      {
        // Films are renamed by position on each reassignment; for example, removing the first of
        // three films renames the remaining two "#1" and "#2".
        Film_[ix].Name = "Dose film #" + (ix + 1).ToString();
        Dose_[ix] = BitmapManaged.New(TreatmentObject_DoseFromFilm01.txt_Dose_Name + " #" + (ix + 1).ToString(), true);
        RelThickness_[ix] = BitmapManaged.New(TreatmentObject_DoseFromFilm01.txt_RelThickness_Name + " #" + (ix + 1).ToString(), true);
      }

      // CompleteData runs only when AutoUpdateData is set. The combined list is rebuilt either
      // way, so the base class sees the new arrays.
      if (AutoUpdateData) CompleteData();
      UpdateBitmapManagedArray();

      // Raised last, after all three arrays and the combined list are in place.
      FilmChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  /// <summary>
  /// Event notifies about film change;
  /// </summary>
  public event EventHandler FilmChanged;

  /// <summary>
  /// Bitmaps that show dose distribution derived from exposed films.
  /// </summary>
  public BitmapManaged[] Dose
  {
    // Read-only from outside; the worker in CompleteData updates the contained bitmaps through
    // AssignFrom instead of replacing them.
    get => Dose_;
  }

  /// <summary>
  /// Bitmaps that show relative thickness of object.
  /// </summary>
  public BitmapManaged[] RelThickness
  {
    // Same pattern as Dose: the entries are created by the Film setter and filled by the
    // CompleteData worker.
    get => RelThickness_;
  }

  /// <summary>
  /// Indicates if object is valid, i.e. its written data and settings are usable for treatment plan algorithms.
  /// </summary>
  public override bool IsValid
  {
    get
    {
      // Every array must be non-empty; relative thickness bitmaps are required only when that map
      // is enabled.
      if (Dose_.IsNullOrEmpty() || Film_.IsNullOrEmpty() || (AssignRelThicknessBitmap_ && RelThickness_.IsNullOrEmpty()))
        return false;

      // Empty film slots, such as the trailing one kept by Film_BitmapChanged, are skipped, and
      // each filled film needs a filled dose bitmap at the same index. For example, films [A,
      // empty] with doses [D, empty] count 1 and are valid, while films [A] with an empty dose are
      // not.
      int FilmCount = 0;
      for (int ix = 0; ix < Film_.Length; ix++)
      {
        if (Film_[ix].IsNotNullOrEmpty())
        {
          FilmCount++;

          if (Dose_[ix].IsNullOrEmpty() || (AssignRelThicknessBitmap_ && RelThickness_[ix].IsNullOrEmpty()))
            return false;
        }
      }

      // Final evaluation
      return FilmCount > 0;
    }
  }

  /// <summary>
  /// Raised by CompleteData after the worker has stored new maps, or after the maps were cleared
  /// because dependences are invalid.
  /// </summary>
  public override event EventHandler ContentChanged;

  /// <summary>
  /// Object property description.
  /// </summary>
  public override string Description
  {
    get
    {
      // Continuation lines of each entry are indented by two spaces after a newline.
      string nl_ind = "\n  ";

      // The reference channel is shown only for map types implementing
      // IBitmapColorDoseMapExtension, and each filter name appears only when that filter is set.
      string txt = GetType().DisplayName() + "\n" +
                     "\nDose map: " + BitmapColorMapType_.DisplayName() + (typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType_) ? " (reference: " + ColorChannel_CalibrationReference_.DisplayName() + ")" : string.Empty) +
                     (BitmapFilterPreMap_ != null ? nl_ind + "Prefilter = '" + BitmapFilterPreMap_.Name + "'" : string.Empty) +
                     (BitmapFilterPostMap_ != null ? nl_ind + "Postfilter = '" + BitmapFilterPostMap_.Name + "'" : string.Empty) +
                     (AssignRelThicknessBitmap_ ? "\nUniformity map: " + BitmapColorMapType_RelativeThickness_.DisplayName() + (BitmapFilterRelThickness_ != null ? nl_ind + "Filter = '" + BitmapFilterRelThickness_.Name + "'" : string.Empty) : string.Empty) +
                     "\nState: " + (IsValid ? "valid" : "invalid");

      // Ranges are read from the first filled dose bitmap only. Each channel of its image range is
      // printed with the standard unit that the default unit system gives for that channel's unit.
      BitmapManaged Dose = Dose_.First(bmx => bmx.IsNotNullOrEmpty());
      if (Dose != null)
      {
        IUnitSystem us = UnitSystem.Default;

        txt +=
          "\nDose ranges" +
          (Dose.IsMappedImage() ? $" (auto)".If(AutoRangeDose_) +
            Dose.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + TreatmentObject_DoseFromFilm01.ToStringConverter_Range(Dose.ImageContext.ImageInfo.Range[ccx], us[Dose.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat()
            : ": N/A");

        // Thickness ranges are added only inside the dose block, and are taken from the first
        // filled relative thickness bitmap.
        BitmapManaged RelThickness = RelThickness_.First(bmx => bmx.IsNotNullOrEmpty());
        if (RelThickness.IsNotNullOrEmpty())
        {
          txt +=
            "\nThickness ranges" +
            (RelThickness.IsMappedImage()
              ? $" (auto)".If(AutoRangeRelThickness_) +
              RelThickness.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + TreatmentObject_DoseFromFilm01.ToStringConverter_Range(RelThickness.ImageContext.ImageInfo.Range[ccx], us[RelThickness.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat()
              : ": N/A");
        }
      }

      return txt;
    }
  }

  /// <summary>
  /// Connects the bitmap changed event of film (part)bitmaps.
  /// </summary>
  void FilmConnect()
  {
    // The Film setter calls FilmDisconnect before Film_ has ever been assigned, so both helpers
    // tolerate a null array.
    if (Film_ != null)
    {
      // Every film, including the empty trailing slot, gets the handler, so loading an image into
      // that slot also raises Film_BitmapChanged.
      for (int ix = 0; ix < Film_.Length; ix++)
        Film_[ix].BitmapChanged += Film_BitmapChanged;
    }
  }

  /// <summary>
  /// Disconnects the bitmap changed event of film (part)bitmaps.
  /// </summary>
  void FilmDisconnect()
  {
    if (Film_ != null)
    {
      for (int ix = 0; ix < Film_.Length; ix++)
        Film_[ix].BitmapChanged -= Film_BitmapChanged;
    }
  }

  /// <summary>
  /// Type of BitmapColorMap used for dose mapping.
  /// </summary>
  public Type BitmapColorMapType
  {
    get => BitmapColorMapType_;
    set
    {
      // Null or any type not derived from BitmapColorMapFromCalibrationFunction falls back to that
      // type, since CompleteData casts the new instance to it.
      if ((value == null) || !typeof(BitmapColorMapFromCalibrationFunction).IsAssignableFrom(value))
        value = typeof(BitmapColorMapFromCalibrationFunction);

      // An unchanged value returns before any event, so choosing the current menu entry again does
      // nothing.
      if (BitmapColorMapType_ == value)
        return;

      BitmapColorMapType_ = value;

      if (AutoUpdateData) CompleteData();
      BitmapColorMapTypeChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler BitmapColorMapTypeChanged;

  /// <summary>
  /// Type of BitmapColorMap used for relative thickness dose correction.
  /// </summary>
  public Type BitmapColorMapType_RelativeThickness
  {
    get => BitmapColorMapType_RelativeThickness_;
    set
    {
      // Same fallback rule as the dose map type: CompleteData casts the instance to
      // BitmapColorMapTripleFromDosePixelToRelThickness.
      if ((value == null) || !typeof(BitmapColorMapTripleFromDosePixelToRelThickness).IsAssignableFrom(value))
        value = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);

      if (BitmapColorMapType_RelativeThickness_ == value)
        return;

      BitmapColorMapType_RelativeThickness_ = value;

      if (AutoUpdateData) CompleteData();
      BitmapColorMapType_RelativeThickness_Changed?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler BitmapColorMapType_RelativeThickness_Changed;

  /// <summary>
  /// Color channel for reference pixel values in mapping functions.
  /// </summary>
  public ColorChannel ColorChannel_CalibrationReference
  {
    get => ColorChannel_CalibrationReference_;
    set
    {
      // An undefined enum value, such as an arbitrary integer cast to ColorChannel, becomes Red.
      if (!Enum.IsDefined(typeof(ColorChannel), value))
        value = ColorChannel.Red;

      if (ColorChannel_CalibrationReference_ == value)
        return;

      ColorChannel_CalibrationReference_ = value;

      // Recomputation is requested only for map types implementing IBitmapColorDoseMapExtension,
      // since only those receive the reference channel in CompleteData.
      if (AutoUpdateData && (BitmapColorMapType != null) && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType)) CompleteData();
      ColorChannel_CalibrationReferenceChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler ColorChannel_CalibrationReferenceChanged;

  /// <summary>
  /// Bitmap filter applied before dose mapping.
  /// </summary>
  public BitmapFilter BitmapFilterPreMap
  {
    get => BitmapFilterPreMap_;
    set
    {
      // An equal value returns early without raising the event; the other two filter setters
      // follow the same pattern.
      if (BitmapFilterPreMap_ == value)
        return;

      BitmapFilterPreMap_ = value;

      if (AutoUpdateData) CompleteData();
      BitmapFilterPreMapChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler BitmapFilterPreMapChanged;

  /// <summary>
  /// Bitmap filter for the relative thickness map;
  /// </summary>
  public BitmapFilter BitmapFilterRelThickness
  {
    get => BitmapFilterRelThickness_;
    set
    {
      if (BitmapFilterRelThickness_ == value)
        return;

      BitmapFilterRelThickness_ = value;

      if (AutoUpdateData) CompleteData();
      BitmapFilterRelThicknessChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler BitmapFilterRelThicknessChanged;

  /// <summary>
  /// Bitmap filter applied after dose mapping;
  /// </summary>
  public BitmapFilter BitmapFilterPostMap
  {
    get => BitmapFilterPostMap_;
    set
    {
      if (BitmapFilterPostMap_ == value)
        return;

      BitmapFilterPostMap_ = value;

      if (AutoUpdateData) CompleteData();
      BitmapFilterPostMapChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler BitmapFilterPostMapChanged;

  /// <summary>
  /// Automatic dose map color scale range;
  /// </summary>
  public bool AutoRangeDose
  {
    get => AutoRangeDose_;
    set
    {
      if (AutoRangeDose_ == value)
        return;

      AutoRangeDose_ = value;
      // Also writes the static default, so objects constructed later in the same process start
      // with the last choice.
      AutoRangeDose_Default = AutoRangeDose_;

      if (AutoUpdateData) CompleteData();
      AutoRangeDoseChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler AutoRangeDoseChanged;

  /// <summary>
  /// Automatic relative thickness dose correction color scale range;
  /// </summary>
  public bool AutoRangeRelThickness
  {
    get => AutoRangeRelThickness_;
    set
    {
      if (AutoRangeRelThickness_ == value)
        return;

      AutoRangeRelThickness_ = value;
      // Also updates the static default for later objects. The recompute condition matches the
      // reference channel setter, although CompleteData also reads this flag for the relative
      // thickness map.
      AutoRangeRelThickness_Default = AutoRangeRelThickness_;

      if (AutoUpdateData && (BitmapColorMapType != null) && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType)) CompleteData();
      AutoRangeRelThicknessChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler AutoRangeRelThicknessChanged;

  /// <summary>
  /// User defined dose maping range.
  /// </summary>
  public ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef
  {
    get => RangeDose_UserDef_;
    set
    {
      // A null value is replaced by a new array built from the keys and ranges of the shared
      // defaults.
      if (value == null)
        value = new(TreatmentObject_DoseFromFilm01.RangeDose_UserDef_Default.ToIndexArray(), TreatmentObject_DoseFromFilm01.RangeDose_UserDef_Default.ToObjectArray());

      if (RangeDose_UserDef_ == value)
        return;

      // Only keys present in the shared defaults are copied, so the field always carries the
      // default key set and extra keys in value are dropped. Every copied range is also cloned
      // back into the shared defaults.
      RangeDose_UserDef_ = [];
      foreach (string sx in TreatmentObject_DoseFromFilm01.RangeDose_UserDef_Default.ToIndexArray())
      {
        RangeDose_UserDef_[sx] = value[sx];
        TreatmentObject_DoseFromFilm01.RangeDose_UserDef_Default[sx] = value[sx].CloneSmart();
      }

      // With auto range on, setting a user range turns auto range off through its setter, which
      // may itself call CompleteData. With auto range already off, CompleteData runs only if
      // AutoUpdateData is set; otherwise the else branch assigns false again, which the setter
      // ignores.
      if (!AutoRangeDose && AutoUpdateData) CompleteData(); else AutoRangeDose = false;
      RangeDose_UserDef_Changed?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler RangeDose_UserDef_Changed;

  /// <summary>
  /// User defined relative thickness dose correction map range.
  /// </summary>
  public IRangeScalar RangeRelThickness_UserDef
  {
    get => RangeRelThickness_UserDef_;
    set
    {
      if (value == null)
        value = TreatmentObject_DoseFromFilm01.RangeRelThickness_UserDef_Default.Clone() as IRangeScalar;

      if (RangeRelThickness_UserDef_ == value)
        return;

      RangeRelThickness_UserDef_ = value;
      // Remembered as the shared default, so objects created later start from this range.
      TreatmentObject_DoseFromFilm01.RangeRelThickness_UserDef_Default = RangeRelThickness_UserDef_.Clone() as IRangeScalar;

      // Same pattern as the dose range: switching auto range off replaces a direct recomputation,
      // and the dependence on BitmapColorMapType is checked only on the direct path.
      if (!AutoRangeRelThickness)
      {
        if ((BitmapColorMapType != null) && AutoUpdateData) CompleteData();
      }
      else AutoRangeRelThickness = false;

      RangeRelThickness_UserDef_Changed?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler RangeRelThickness_UserDef_Changed;

  /// <summary>
  /// Activation of assigning relative thickness dose correction bitmaps.
  /// </summary>
  public bool AssignRelThicknessBitmap
  {
    get => AssignRelThicknessBitmap_;
    set
    {
      if (AssignRelThicknessBitmap_ == value)
        return;

      // The combined list is updated at once so the relative thickness bitmaps join or leave it;
      // their contents are produced only by CompleteData.
      AssignRelThicknessBitmap_ = value;
      UpdateBitmapManagedArray();

      if ((BitmapColorMapType != null) && AutoUpdateData) CompleteData();
      AssignRelThicknessBitmapChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  public event EventHandler AssignRelThicknessBitmapChanged;

  /// <summary>
  /// Toolstrip menu items to configure object.
  /// </summary>
  public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
  {
    // Items are gathered into an ArrayList and converted at the end. If building fails, the
    // exception is reported and the items added so far are still returned.
    ArrayList mis = new();

    try
    {
      //
      // Dependences
      //

      // Dependence: Calibration fuction
      TreatmentDependence[] dependence_calibration = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), true);

      // A calibration function is taken only when exactly one calibration dependence exists.
      // Otherwise it stays null, and the user dose range entry is disabled, because that entry
      // reads its unit from the function.
      CalibrationFunction CalibrationFunction = null;
      if (dependence_calibration.Length == 1)
        CalibrationFunction = (dependence_calibration[0].Obj as ITreatmentObject_FilmCalibration).CalibrationFunction.Clone() as CalibrationFunction;

      // The first filled film and dose decide the enabled state and the label of the rebuild
      // entry.
      BitmapManaged Film = Film_.First(bmx => bmx.IsNotNullOrEmpty());
      BitmapManaged Dose = Dose_.First(bmx => bmx.IsNotNullOrEmpty());

      // The label reads "Built" until a dose bitmap holds data. The entry is enabled only with at
      // least one filled film and all dependences valid.
      mis.Add(BaseControl.ToolStripMenuItemNew(TreatmentObject.IconRebuilt.ToBitmap(ToolStripMenuItemIconSize), ((Dose is null || Dose.IsEmpty ? $"Built" : $"Rebuilt") + $" '{TreatmentObject_DoseFromFilm01.txt_Dose_Name}' and '{TreatmentObject_DoseFromFilm01.txt_RelThickness_Name}" + $"'".If(AssignRelThicknessBitmap_)), delegate { CompleteData(); }, false, Film.IsNotNullOrEmpty() && Dependence_AllValid));

      // BitmapColorMap: types for dose mapping
      //
      ColorChannel[] ColorChannels = ColorsRGB.RedOrGreenOrBlue.ToColorChannels();

      // When the current map type derives from BitmapColorMap, the icon comes from a newly created
      // instance of it; otherwise a fixed calibration icon is used.
      ToolStripMenuItem mi_DoseCalculationMode = BaseControl.ToolStripMenuItemNew((typeof(BitmapColorMap).IsAssignableFrom(BitmapColorMapType)
        ? (BitmapColorMapType.New() as BitmapColorMap).Icon
        : Resources.Icons.PreDef.ColorMapCalibration).ToBitmap(ToolStripMenuItemIconSize), "Dose mapping method");

      // One entry per allowed map type; the selected type is drawn at full saturation and the
      // others at 0.1.
      BitmapColorMapTypes.Convert(bcmtx =>
      {
        ToolStripMenuItem mi;

        // Types without the extension interface get a single selectable entry. Types with it get a
        // submenu of red, green and blue reference channels, and the type is selected through one
        // of those.
        if (!typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(bcmtx))
        {
          return BaseControl.ToolStripMenuItemNew(
            (bcmtx.New() as BitmapColorMap).Icon.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(BitmapColorMapType == bcmtx ? 1 : 0.1f),
            bcmtx.DisplayName(),
            delegate { BitmapColorMapType = bcmtx; },
            BitmapColorMapType == bcmtx);
        }
        else
        {
          mi = BaseControl.ToolStripMenuItemNew(
            (bcmtx.New() as BitmapColorMap).Icon.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(BitmapColorMapType == bcmtx ? 1 : 0.1f),
            bcmtx.DisplayName());

          // BitmapColorMapRgb: calibration channel
          ColorChannels.Convert(ccx => BaseControl.ToolStripMenuItemNew(
              ccx.ToIcon().ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(ccx == ColorChannel_CalibrationReference ? 1 : 0.1f),
              ccx.DisplayName(),
              delegate
              {
                // The channel is set before the type, so a recomputation triggered by the type
                // change already sees the chosen reference channel.
                ColorChannel_CalibrationReference = ccx;
                BitmapColorMapType = bcmtx;
              })).Iterate(tsmix => mi.DropDownItems.Add(tsmix));

          return mi;
        }


      }).Iterate(tsmix => mi_DoseCalculationMode.DropDownItems.Add(tsmix));

      // Separator
      mi_DoseCalculationMode.DropDownItems.Add(new ToolStripSeparator());

      // Auto map: dose maps
      mi_DoseCalculationMode.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Auto scale dose range",
                              delegate { AutoRangeDose = true; },
                              AutoRangeDose));

      // User map: dose maps
      mi_DoseCalculationMode.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("User defined dose range", delegate
      {
        // The stored range is keyed by the calibration function's unit name; this entry is only
        // enabled when CalibrationFunction is not null.
        InputDialog idlg = TreatmentObject_DoseFromFilm01.RangeInputDialog(RangeDose_UserDef[CalibrationFunction.UnitId.Name], CalibrationFunction.UnitId);
        if (idlg.ShowDialog() == DialogResult.OK)
        {
          // The dialog result is written into the field, then a clone is assigned through the
          // property, so the setter runs with a new instance, updates the shared defaults and
          // switches off auto range.
          RangeDose_UserDef_[CalibrationFunction.UnitId.Name] = (((idlg.ClientControl as InputWinCtrl).ClientControl) as RangeScalarWinCtrl).Value;
          RangeDose_UserDef = RangeDose_UserDef_.Clone() as ArrayOfAnyType<string, IRangeScalar>;
        }
      }, !AutoRangeDose, CalibrationFunction != null));

      mis.Add(mi_DoseCalculationMode);

      // Uniformity map
      var mi_RelThickness = BaseControl.ToolStripMenuItemNew((AssignRelThicknessBitmap
          ? Resources.Icons.PreDef.FilmRelThicknessVariable.ToBitmap(ToolStripMenuItemIconSize)
          : Resources.Icons.PreDef.FilmRelThicknessConst.ToBitmap(ToolStripMenuItemIconSize)), "Uniformity map");

      // Toggles relative thickness maps; the check mark reflects the current state.
      mi_RelThickness.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Calculate uniformity map (relative thickness)",
                       delegate { AssignRelThicknessBitmap = !AssignRelThicknessBitmap; },
                       AssignRelThicknessBitmap));

      mi_RelThickness.DropDownItems.SeparatorAdd();

      // Auto map: relative thickness dose correction
      mi_RelThickness.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Auto scale relative thickness range",
                              delegate { AutoRangeRelThickness = true; },
                              AutoRangeRelThickness));

      // User map: relative thickness dose correction
      mi_RelThickness.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("User defined relative thickness range ", delegate
      {
        // Thickness ranges are always edited in the relative length unit.
        InputDialog idlg = TreatmentObject_DoseFromFilm01.RangeInputDialog(RangeRelThickness_UserDef, UnitId.RelativeLength);
        if (idlg.ShowDialog() == DialogResult.OK)
          RangeRelThickness_UserDef = (((idlg.ClientControl as InputWinCtrl).ClientControl) as RangeScalarWinCtrl).Value;
      }, !AutoRangeRelThickness));

      mis.Add(mi_RelThickness);


      // 
      // Filter
      //

      // For icons stick to item state of bitmap filters - take particular background color
      Image icon = Resources.Icons.PreDef.ColorBlocksRGBYW.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0);

      // Overlays
      Image icon_filter = null;
      // The filter menu icon depends on how many of the three filters are set. None shows the grey
      // block icon, one shows that filter's icon with an arrow overlay for its stage, and more
      // shows a half-saturated block with one arrow per active stage.
      int icount = (BitmapFilterPreMap == null ? 0 : 1) + (BitmapFilterRelThickness == null ? 0 : 1) + (BitmapFilterPostMap == null ? 0 : 1);
      switch (icount)
      {
        case 0:
          {
            icon_filter = icon;
          }
          break;
        case 1:
          {
            if (BitmapFilterPreMap != null)
            {
              icon_filter = (BitmapFilterPreMap.Icon.ToBitmap(ToolStripMenuItemIconSize)).Overlay(Resources.Icons.PreDef.OverlayArrowPrior.ToBitmap(ToolStripMenuItemIconSize));
            }
            else if (BitmapFilterRelThickness != null)
            {
              icon_filter = (BitmapFilterRelThickness.Icon.ToBitmap(ToolStripMenuItemIconSize)).Overlay(Resources.Icons.PreDef.OverlayArrowMiddleBlue.ToBitmap(ToolStripMenuItemIconSize));
            }
            else if (BitmapFilterPostMap != null)
            {
              icon_filter = (BitmapFilterPostMap.Icon.ToBitmap(ToolStripMenuItemIconSize)).Overlay(Resources.Icons.PreDef.OverlayArrowAfter.ToBitmap(ToolStripMenuItemIconSize));
            }
          }
          break;
        default:
          {
            // Overlays are stacked onto the same image in post, relative thickness, pre order.
            icon_filter = Resources.Icons.PreDef.ColorBlocksRGBYW.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0.5f);
            if (BitmapFilterPostMap != null)
              icon_filter = icon_filter.Overlay(Resources.Icons.PreDef.OverlayArrowAfter.ToBitmap(ToolStripMenuItemIconSize));
            if (BitmapFilterRelThickness != null)
              icon_filter = icon_filter.Overlay(Resources.Icons.PreDef.OverlayArrowMiddleBlue.ToBitmap(ToolStripMenuItemIconSize));
            if (BitmapFilterPreMap != null)
              icon_filter = icon_filter.Overlay(Resources.Icons.PreDef.OverlayArrowPrior.ToBitmap(ToolStripMenuItemIconSize));
          }
          break;
      }

      // Dose calculation mode
      var mi_filter = BaseControl.ToolStripMenuItemNew(icon_filter, "Filtering");

      // Prior radiation image
      ToolStripMenuItem mi_PreFiltering = BaseControl.ToolStripMenuItemNew((BitmapFilterPreMap != null ? BitmapFilterPreMap.Icon.ToBitmap(ToolStripMenuItemIconSize) : icon), "Radiation image");

      // "None" clears the pre-map filter; in the list that follows, the current filter is checked
      // by CompareTo rather than by reference.
      mi_PreFiltering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(icon, "None", delegate
      {
        BitmapFilterPreMap = null;
      }, BitmapFilterPreMap == null));

      mi_PreFiltering.DropDownItems.SeparatorAdd();

      (~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert(bfx =>
        BaseControl.ToolStripMenuItemNew(
          bfx.Icon.ToBitmap(ToolStripMenuItemIconSize),
          bfx.Name,
          delegate
          {
            BitmapFilterPreMap = bfx;
          },
          bfx.CompareTo(BitmapFilterPreMap) == 0)).Iterate(tsmix => mi_PreFiltering.DropDownItems.Add(tsmix));

      // The relative thickness and dose map submenus below repeat this layout for their own filter
      // properties.
      mi_filter.DropDownItems.Add(mi_PreFiltering);

      // Uniformity map
      ToolStripMenuItem mi_RelThicknessFiltering = BaseControl.ToolStripMenuItemNew((BitmapFilterRelThickness != null ? BitmapFilterRelThickness.Icon.ToBitmap(ToolStripMenuItemIconSize) : icon), "Uniformity map");

      // Clears only the relative thickness filter; the dose filters are unaffected.
      mi_RelThicknessFiltering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(icon, "None", delegate
      {
        BitmapFilterRelThickness = null;
      }, BitmapFilterRelThickness == null));

      mi_RelThicknessFiltering.DropDownItems.SeparatorAdd();

      (~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert(bfx =>
        BaseControl.ToolStripMenuItemNew(
          bfx.Icon.ToBitmap(ToolStripMenuItemIconSize),
          bfx.Name,
          delegate
          {
            BitmapFilterRelThickness = bfx;
          },
          bfx.CompareTo(BitmapFilterRelThickness) == 0)).Iterate(tsmix => mi_RelThicknessFiltering.DropDownItems.Add(tsmix));

      mi_filter.DropDownItems.Add(mi_RelThicknessFiltering);

      // Dose map
      ToolStripMenuItem mi_PostFiltering = BaseControl.ToolStripMenuItemNew((BitmapFilterPostMap != null ? BitmapFilterPostMap.Icon.ToBitmap(ToolStripMenuItemIconSize) : icon), "Dose map");

      // Clears only the post-map filter applied to the dose output.
      mi_PostFiltering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(icon, "None", delegate
      {
        BitmapFilterPostMap = null;
      }, BitmapFilterPostMap == null));

      mi_PostFiltering.DropDownItems.SeparatorAdd();

      (~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert(bfx =>
        BaseControl.ToolStripMenuItemNew(
          bfx.Icon.ToBitmap(ToolStripMenuItemIconSize),
          bfx.Name,
          delegate
          {
            BitmapFilterPostMap = bfx;
          },
          bfx.CompareTo(BitmapFilterPostMap) == 0)).Iterate(tsmix => mi_PostFiltering.DropDownItems.Add(tsmix));

      mi_filter.DropDownItems.Add(mi_PostFiltering);

      // Invoke
      if ((BitmapFilterPreMap != null) || (BitmapFilterRelThickness != null) || (BitmapFilterPostMap != null))
      {
        mi_filter.DropDownItems.SeparatorAdd();

        // "No filtering" is offered only when at least one filter is set; it clears all three, and
        // each setter raises its own event.
        mi_filter.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("No filtering",
                      delegate
                      {
                        BitmapFilterPreMap = null;
                        BitmapFilterPostMap = null;
                        BitmapFilterRelThickness = null;
                      }));
      }

      mis.Add(mi_filter);
    }
    catch (Exception ex)
    {
      // Failures are reported instead of thrown, so the caller still receives a menu.
      ExceptionRequest("TreatmentObject_DoseFromFilm.ContextMenuStripItems: Exception generating tool strip menu items.", ex);
    }

    // Done
    return mis.ToArray<ToolStripItem>();
  }

  /// <summary>
  /// This method completes the existing dose calculated from given film information;
  /// </summary>
  void CompleteData()
  {
    // Covers SetObjectData and CopyFrom, which both set this flag.
    if (SetObjectDataActive) return; // Do not disturb deserialization

    try
    {
      // Nothing happens when every film is empty, so an object holding only the placeholder film
      // neither computes nor reports here.
      if (Film_.Count(bmx => bmx.IsNotNullOrEmpty()) > 0)
      {
        // When dependences are invalid, the else branch at the end clears the existing maps
        // instead.
        if (Dependence_AllValid)
        {
          // Dependences: calibration
          TreatmentDependence[] dpce = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), true);
          // Exactly one non-null calibration object is required; the other cases are reported in
          // the matching else branch below.
          if (dpce.Length == 1 && dpce[0].Obj != null)
          {
            // Dependences: background 
            TreatmentDependence[] dpcb = TreatmentObject.Dependence_Find(typeof(ITreatmentObject_FilmBackground), true, dpce[0].Obj.Dependence);

            // The background dependence is searched in the calibration object's own dependences.
            // None means no background correction, and more than one is reported as an error.
            if (dpcb.Length <= 1)
            {
              // End any possible ongoing calculation
              if (WorkerId != Guid.Empty)
              {
                // A worker queued by an earlier call is cancelled through the shared invoker
                // before the new one is assigned.
                TreatmentObject.BitmapManagedCommandInvoker.Cancel(WorkerId);
                WorkerId = Guid.Empty;
              }

              //
              // Assign dependences
              //

              // Dependence: background
              ITreatmentObject_FilmBackground Background = null;
              if (dpcb.Length == 1)
                Background = dpcb[0].Obj as ITreatmentObject_FilmBackground;

              // Dependence: calibration
              CalibrationFunction CalibrationFunction = (dpce[0].Obj as ITreatmentObject_FilmCalibration).CalibrationFunction.Clone() as CalibrationFunction;

              // BitmapColorMap: dose mapping
              BitmapColorMapFromCalibrationFunction BitmapColorMap = BitmapColorMapType.New() as BitmapColorMapFromCalibrationFunction;
              // The calibration function is a clone taken when the run is prepared, and the same
              // clone serves both the dose map and the relative thickness map of this run.
              BitmapColorMap.CalibrationFunction = CalibrationFunction;
              if (!AutoRangeDose)
              {
                // With auto range off, each RGB channel takes the user range stored under the name
                // of that channel's unit. A channel with no stored range keeps the map's own
                // range.
                ColorsRGB.RedOrGreenOrBlue.ToColorChannels().Iterate(ccx =>
                {
                  IRangeScalar Range = RangeDose_UserDef[BitmapColorMap.UnitId[ccx].Name];
                  if (Range != null) BitmapColorMap.Range[ccx] = Range;
                });
              }

              if (BitmapColorMap is IBitmapColorDoseMapExtension)
              {
                IBitmapColorDoseMapExtension ext = BitmapColorMap as IBitmapColorDoseMapExtension;
                ext.ColorChannel_CalibrationReference = ColorChannel_CalibrationReference;

                // For extension maps with thickness auto range off, channels whose unit is
                // relative length take the user thickness range; this runs after the dose ranges
                // and overrides them for those channels.
                if (!AutoRangeRelThickness)
                {
                  ColorsRGB.RedOrGreenOrBlue.ToColorChannels().Iterate(
                    ccx =>
                    {
                      if (BitmapColorMap.UnitId[ccx].Guid == UnitId.RelativeLength.Guid)
                        BitmapColorMap.Range[ccx] = RangeRelThickness_UserDef;
                    });
                }
              }

              // BitmapColorMap: relative thickness dose correction
              bool AssignRelThicknessBitmap = this.AssignRelThicknessBitmap;
              // The flag was copied into a local just above, so the worker uses the value from
              // when it was queued even if the property changes in the meantime.
              BitmapColorMapTripleFromDosePixelToRelThickness BitmapColorMap_ToRelativeThickness = null;
              if (AssignRelThicknessBitmap)
              {
                BitmapColorMap_ToRelativeThickness = BitmapColorMapType_RelativeThickness.New() as BitmapColorMapTripleFromDosePixelToRelThickness;
                BitmapColorMap_ToRelativeThickness.CalibrationFunction = CalibrationFunction;

                if (!AutoRangeRelThickness)
                {
                  ColorsRGB.RedOrGreenOrBlue.ToColorChannels().Iterate(ccx =>
                  {
                    if (RangeRelThickness_UserDef != null)
                      BitmapColorMap_ToRelativeThickness.Range[ccx] = RangeRelThickness_UserDef;
                  });
                }
              }

              // Dose maps
              BitmapManaged[] Dose = Film_.Convert(bmx => bmx.CloneSmart());
              // Working copies are cloned from the films before queuing; the worker changes only
              // these copies until it writes results into Dose_ with AssignFrom.
              for (var ix = 0; ix < Dose.Length; ix++)
              {
                // Each copy is named after the map and its Uri is cleared.
                Dose[ix].Name = TreatmentObject_DoseFromFilm01.txt_Dose_Name + " (" + BitmapColorMap.Name + ")";
                Dose[ix].Uri = null;

                // Assign existing frames (in case of coming from deep serialized data)
                if ((Dose[ix].Frames == null || Dose[ix].Frames.Length == 0) && Dose_[ix] != null && Dose_[ix].Frames.Length > 0)
                {
                  // Frames are taken from the previous dose bitmap only when the copy has none,
                  // and only frames lying fully inside the copy's bounds are kept; for example, a
                  // frame reaching beyond a smaller new scan is dropped.
                  RectangleF DoseRectangleF = Dose[ix].Size.ToSizeF().ToRectangleF();
                  Dose[ix].Frames = (~Dose_[ix].Frames).Convert(brsx => brsx.CloneSmart()).Filter(brsx => (brsx != null) && DoseRectangleF.Contains(brsx.Frame));
                }
              }

              // Calculation procedure as worker object
              // Let base class manage execution 
              BitmapManaged[] RelThickness = null;
              // The worker is handed to the shared invoker, and its id is stored so the next
              // CompleteData call can cancel it. The finally block resets its own id to empty whether
              // the worker succeeds or fails.
              WorkerId = TreatmentObject.BitmapManagedCommandInvoker.Assign(
                delegate (BitmapManagedCommandArgs args)
                {
                  try
                  {
                    // The count appears only for more than one map; for example, 3 films give
                    // "Generating three dose maps" style text via ToLongString.
                    ProgressStatusRequest("Generating " + ((Dose.Length > 1) ? Dose.Length.ToLongString() : string.Empty) + "dose map" + ((Dose.Length > 1) ? "s" : string.Empty) + " '" + Name + "' using '" + ((BitmapColorMap)BitmapColorMap).GetType().DisplayName() + "'" + $" (reference '{ ColorChannel_CalibrationReference.DisplayName()}') ".If(BitmapColorMap is IBitmapColorDoseMapExtension) +
                                  (BitmapFilterPreMap != null ? ", prefilter = '" + BitmapFilterPreMap.Name + "'" : string.Empty) +
                                  (BitmapFilterPostMap != null ? ", postfilter = '" + BitmapFilterPostMap.Name + "'" : string.Empty) +
                                  ", object '" + Name + "'.");

                    // Background
                    if (Background != null)
                      Dose.Iterate(bmx =>
                      {
                        // Background correction changes the working copies in place, before any
                        // filtering.
                        if (bmx.IsNotNullOrEmpty())
                          Background.CorrectBackground(bmx);
                      });

                    // Relative thickness
                    IBitmap64 Bitmap64;
                    // The relative thickness input is cloned after background correction but
                    // before the pre-filter, so that map receives pixels without the pre-filter
                    // applied.
                    BitmapManaged[] RelThickness_Input = null;
                    if (AssignRelThicknessBitmap)
                      RelThickness_Input = Dose.Convert(bmx => bmx.CloneSmart());

                    if (BitmapFilterPreMap != null)
                    {
                      for (var ix = 0; ix < Dose.Length; ix++)
                      {
                        if (Dose[ix].IsNotNullOrEmpty())
                        {
                          Bitmap64 = Dose[ix].Bitmap64;
                          // The bitmap data is read, filtered and assigned back, so the managed
                          // bitmap carries the filtered pixels.
                          BitmapFiltering.Filter(Bitmap64, BitmapFilterPreMap);
                          Dose[ix].Bitmap64 = Bitmap64;
                        }
                      }
                    }

                    // Map dose values of all films to Dose bitmaps
                    for (var ix = 0; ix < Dose.Length; ix++)
                    {
                      if (Dose[ix].IsNotNullOrEmpty())
                      {
                        ProgressStatusRequest("Generating dose map '" + Dose[ix].Name + "', object '" + Name + "'.");
                        // The mapped working copy itself becomes the dose result that is later
                        // copied into Dose_.
                        BitmapColorMap.Map(Dose[ix]);
                      }
                    }

                    if (AssignRelThicknessBitmap)
                    {
                      // Prepare relative thickness output
                      RelThickness = Dose.Convert(bmx => bmx.CloneSmart());
                      // The thickness outputs start as clones of the mapped dose bitmaps, and
                      // their overall, green and red channel units are set to relative length.
                      for (int ix = 0; ix < Dose.Length; ix++)
                      {
                        if (Dose[ix].IsNotNullOrEmpty())
                        {
                          RelThickness[ix].Name = TreatmentObject_DoseFromFilm01.txt_RelThickness_Name + " (" + BitmapColorMap.Name + ")";
                          RelThickness[ix].Uri = null;
                          RelThickness[ix].ImageContext.ImageInfo.UnitId[ColorChannel.Overall] = UnitId.RelativeLength;
                          RelThickness[ix].ImageContext.ImageInfo.UnitId[ColorChannel.Green] = UnitId.RelativeLength;
                          RelThickness[ix].ImageContext.ImageInfo.UnitId[ColorChannel.Red] = UnitId.RelativeLength;

                          // Assign existing frames (in case of coming from deep serialized data)
                          if ((RelThickness[ix].Frames == null || RelThickness[ix].Frames.Length == 0) && RelThickness_[ix] != null && RelThickness_[ix].Frames.Length > 0)
                          {
                            // Same frame rule as for the dose copies: previous thickness frames
                            // are used only when the output has none, and only those fully inside
                            // its bounds.
                            RectangleF RelThicknessRectangleF = RelThickness[ix].Size.ToSizeF().ToRectangleF();
                            RelThickness[ix].Frames = (~RelThickness_[ix].Frames).Convert(brsx => brsx.CloneSmart()).Filter(brsx => (brsx != null) && RelThicknessRectangleF.Contains(brsx.Frame));
                          }
                        }
                      }

                      // Assign map values of dose to RelThickness bitmaps
                      for (int ix = 0; ix < Dose.Length; ix++)
                      {
                        // Each thickness map is computed from three bitmaps at the same index: the
                        // output, the mapped dose, and the background-corrected input saved before
                        // pre-filtering.
                        if (Dose[ix].IsNotNullOrEmpty())
                          BitmapColorMap_ToRelativeThickness.Map(RelThickness[ix], Dose[ix], RelThickness_Input[ix]);
                      }

                      // Filter
                      if (BitmapFilterRelThickness != null)
                      {
                        for (var ix = 0; ix < RelThickness.Length; ix++)
                        {
                          if (RelThickness[ix].IsNotNullOrEmpty())
                          {
                            Bitmap64 = RelThickness[ix].Bitmap64;
                            BitmapFiltering.Filter(Bitmap64, BitmapFilterRelThickness);
                            RelThickness[ix].Bitmap64 = Bitmap64;
                          }
                        }
                      }

                      // Assign to read only bitmaps
                      for (int ix = 0; ix < RelThickness.Length; ix++)
                      {
                        if (RelThickness[ix].IsNotNullOrEmpty())
                        {
                          // Outputs stay read-only and are unlocked only for AssignFrom, so the
                          // bitmap objects in RelThickness_ and in the combined list are updated
                          // rather than replaced.
                          RelThickness_[ix].ReadOnly = false;
                          RelThickness_[ix].AssignFrom(RelThickness[ix]);
                          RelThickness_[ix].ReadOnly = true;
                        }
                      }

                      // Reported before the post-filter and the dose assignment, which still
                      // follow.
                      ProgressStatusRequest("Uniformity map generation of '" + Name + "' finished.");
                    }

                    // The post-filter runs after the thickness maps were derived, so it affects
                    // only the dose output.
                    if (BitmapFilterPostMap != null)
                    {
                      for (var ix = 0; ix < Dose.Length; ix++)
                      {
                        // As in the pre-filter loop, empty bitmaps are skipped.
                        if (Dose[ix].IsNotNullOrEmpty())
                        {
                          Bitmap64 = Dose[ix].Bitmap64;
                          BitmapFiltering.Filter(Bitmap64, BitmapFilterPostMap);
                          Dose[ix].Bitmap64 = Bitmap64;
                        }
                      }
                    }

                    // Assign to read only bitmaps
                    for (int ix = 0; ix < Dose.Length; ix++)
                    {
                      if (Dose[ix].IsNotNullOrEmpty())
                      {
                        // Same unlock, assign and lock sequence as for the thickness outputs,
                        // keeping the Dose_ entries as the same objects.
                        Dose_[ix].ReadOnly = false;
                        Dose_[ix].AssignFrom(Dose[ix]);
                        Dose_[ix].ReadOnly = true;
                      }
                    }

                    ProgressStatusRequest("Dose map generation of '" + Name + "' finished.");

                    // Notify changes
                    DataChanged = true; // Set after completion of data

                    // ContentChanged is raised only after DataChanged is set and every output has
                    // been written.
                    if (ContentChanged != null)
                    {
                      ContentChanged(this, EventArgs.Empty); // Before all others
                    }
                  }
                  catch (Exception ex)
                  {
                    // Worker errors are reported and not rethrown; outputs already assigned before
                    // the failure remain.
                    ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData.Worker: Exception calculating dose map.", ex);
                  }
                  finally
                  {
                    // Invalid ID, unless a newer worker has been queued since
                    if (WorkerId == args.TaskGuid) WorkerId = Guid.Empty;
                  }
                }); // WorkerId
            }
            else
            {
              // No worker is queued in this case, so existing maps stay unchanged.
              ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData: Calibration has more than one background dependence assigned.");
            }
          }
          else
          {
            // The message distinguishes more than one, none, and a null calibration object.
            ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData: " + ((dpce.Length > 1) ? "More than one calibration dependence assigned." : (dpce.Length < 1) ? "No calibration dependence assigned." : "Calibration dependence is null."));
          }
        }
        else
        {
          // Clear bitmap data before notification
          for (int ix = 0; ix < Dose.Length; ix++)
          {
            // With invalid dependences, every dose and thickness bitmap is unlocked and cleared so
            // no maps from the old dependences remain. Both loops use the dose length, which
            // equals the thickness length by the Film setter's rule.
            Dose_[ix].ReadOnly = false;
            Dose_[ix].BitmapClear();
            Dose_[ix].ReadOnly = true;
          }
          for (int ix = 0; ix < Dose.Length; ix++)
          {
            RelThickness_[ix].ReadOnly = false;
            RelThickness_[ix].BitmapClear();
            RelThickness_[ix].ReadOnly = true;
          }

          // The wording switches between singular and plural by the number of dependences.
          ExceptionRequest("'" + Name + "' dose maps cannot be generated since " + ((Dependence.Length == 1) ? "dependence is" : "dependencies are") + " not valid.");

          // Notify changes
          if (ContentChanged != null)
          {
            ContentChanged(this, EventArgs.Empty); // Before all others
          }
        }
      }
    }
    catch (Exception ex)
    {
      // Covers the preparation steps; the worker has its own catch block.
      ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData: Exception auto completing data.", ex);
    }

    // Done
    return;
  }

  /// <summary>
  /// Adapter that lets CompleteData subscribe to the EventHandler-typed dependence events.
  /// </summary>
  void CompleteData(object sender, EventArgs e) => CompleteData();

  /// <summary>
  /// Returns a copy of this object.
  /// </summary>
  public override object Clone()
  {
    // Goes through the copy constructor, which clones bitmaps, filters and ranges.
    return new TreatmentObject_DoseFromMultipleFilm(this);
  }

  /// <summary>
  /// Bitmap changed event handling.
  /// Method manages addition and removal bitmap (part)bitmaps when the last bitmap changes;
  /// </summary>
  void Film_BitmapChanged(object sender, EventArgs args)
  {
    // Reassigning Film inside this handler changes the film list while handlers are connected; the
    // flag makes any nested call return at once.
    if (Film_BitmapChangedActive)
      return;

    try
    {
      Film_BitmapChangedActive = true;

      // The branch depends on the number of empty films. None means the last slot was just filled,
      // one is the normal state, and more than one means several slots were emptied.
      switch (Film_.Count(bmx => bmx.IsEmpty))
      {
        case 0:
          {
            // With auto-add on, a new empty film is appended instead of computing at once; with it
            // off, the doses are rebuilt directly.
            if (AutoAddEmptyBitmap)
            {
              // Add new empty bitmap
              BitmapManaged bm = BitmapManaged.New();

              // Adopt some settings
              if (sender is BitmapManaged)
              {
                if ((sender as BitmapManaged).Frames.Length > 0)
                {
                  // The new film copies one region frame from the changed film: the selected one
                  // if any, otherwise the first.
                  BitmapRegionSelector brs = (sender as BitmapManaged).Frames.First(brsx => brsx.IsSelected());
                  if (brs == null)
                    brs = (sender as BitmapManaged).Frames[0];

                  bm.Frames = new BitmapRegionSelector[] { brs };
                }
              }

              // Reassigning Film recreates every dose and relative thickness bitmap and renumbers
              // the films; for example, filled films A, B and C give A, B, C plus one empty film,
              // numbered #1 to #4. The setter calls CompleteData only when AutoUpdateData is set.
              Film = Film_.Filter(bmx => bmx.IsNotNullOrEmpty()).Append([bm]);
            }
            else CompleteData();
          }
          break;
        case 1:
          {
            // Do nothing
          }
          break;
        default:
          {

            // Keep a single empty bitmap at the end
            BitmapManaged bm = Film_.First(bmx => bmx.IsEmpty);
            // Only the first empty film is kept, placed last; for example, [A, empty, B, empty]
            // becomes [A, B, empty].
            Film = Film_.Filter(bmx => bmx.IsNotNullOrEmpty()).Append([bm]);
          }
          break;
      }
    }
    catch (Exception ex)
    {
      ExceptionRequest("TreatmentObject_FilmCalibrationFromMultipleBitmap.Film_BitmapChanged: Exception managing bitmaps.", ex);
    }
    finally
    {
      // Reset in finally so an exception cannot leave the handler disabled.
      Film_BitmapChangedActive = false;
    }
  }
}
