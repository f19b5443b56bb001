/*
 * Turns one exposed film scan into a dose map, and optionally a relative-thickness (uniformity)
 * map. It does this through background correction, optional filters and a calibration-function
 * color map, all run on a queued background worker. The Film setter, the bitmap and dependence
 * events, and most configuration setters call CompleteData. CompleteData needs one film
 * calibration dependence and at most one background dependence of that calibration. It builds
 * color maps from the current settings and queues a worker that writes the results into the
 * read-only Dose_ and RelThickness_ bitmaps. While SetObjectDataActive is set, CompleteData does
 * nothing, so restoring or converting state does not start partial calculations. The context menu
 * edits the same properties, so each click goes through the same recalculation path.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;


namespace FilmQaWinCtrl
{
    /// <summary>
    /// LicenseManager checks the class through BaseLicenseProvider in the parameterless
    /// constructor. The class also converts from TreatmentObject_DoseFromFilm through the explicit
    /// ITypeConversion implementation, which takes the first element of that object's Dose and
    /// RelThickness arrays.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Dose map derived from exposed film using background correction and calibration.")]
    [DisplayName("Dose map (single scan) - obsolete")]
    [TreatmentObjectExclude]
    public class TreatmentObject_DoseFromFilm01 : TreatmentObject, ITreatmentObject_DoseDistribution, IBitmapManagedArrayRef, IContextMenuStripItemsRef, ITypeConversion<TreatmentObject_DoseFromFilm>
    {
        // default data
        public static Icon Icon
        {
            get { return Resources.Icons.PreDef.DocRadiationWarning; }
        }
        /// <summary>
        /// Name given to the placeholder film bitmap that the Film setter creates when null is
        /// assigned, including the call from Initialize.
        /// </summary>
        public const string txt_Film_Name = "Dose film";


        // bitmaps, filters
        private BitmapManaged Film_;
        private BitmapManaged Dose_;
        private BitmapManaged RelThickness_;
        /// <summary>
        /// A null filter means that step is skipped. The worker applies the pre-map filter after
        /// background correction and before color mapping, the relative-thickness filter to the
        /// uniformity map, and the post-map filter to the dose only after the uniformity map has
        /// been derived.
        /// </summary>
        private BitmapFilter BitmapFilterPreMap_;
        private BitmapFilter BitmapFilterPostMap_;
        private BitmapFilter BitmapFilterRelThickness_;


        // dose calculation mode dependent input dialog
        private static InputDialog RangeInputDialog_ = null;
        /// <summary>
        /// Returns the shared dialog preloaded with Range and UnitId; the caller shows it and reads
        /// the edited value from the nested RangeScalarWinCtrl. The first call builds the control
        /// and places the dialog on the first open form. Later calls only copy settings from that
        /// form again and look up the existing control.
        /// </summary>
        public static InputDialog RangeInputDialog(IRangeScalar Range, IUnitId UnitId)
        {
            // The first entry of Application.OpenForms is used as the reference form for copying
            // settings and centering. When no form is open, both steps are skipped.
            FormCollection fc = Application.OpenForms;

            RangeScalarWinCtrl RangeScalar;
            if (RangeInputDialog_ == null)
            {
                RangeScalar = new RangeScalarWinCtrl();
                RangeScalar.LabelText = "Range";
                // The help text explains truncation at the range limits. The same dialog serves
                // dose ranges and relative-thickness ranges.
                RangeInputDialog_ = new InputDialog(RangeScalar, "User defined range to scale mapped image.\nMinimum/maximum of the range correspond with the minimum/maximum color channel value.\nValues outside the set range are truncated.\nToo wide range setting may lead to loss of accuracy.");
                if (fc.Count > 0)
                {
                    Form Form_ = fc[0];
                    RangeInputDialog_.CopyFrom(Form_);
                    // Halves whatever width the dialog has after CopyFrom, then centers it on the
                    // reference form.
                    RangeInputDialog_.Width /= 2;
                    RangeInputDialog_.CenterToForm(Form_);
                }
            }
            else
            {
                if (fc.Count > 0) RangeInputDialog_.CopyFrom(fc[0]);
                // Relies on the nesting set up in the first branch: InputDialog.ClientControl is
                // an InputWinCtrl whose ClientControl is the RangeScalarWinCtrl.
                RangeScalar = (RangeInputDialog_.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl;
            }
            RangeScalar.UnitId = UnitId;
            RangeScalar.Value = Range;

            // Overwrites the initial "Range" label on every call. For example, a unit whose Name
            // is "Dose" gives the label "Dose range".
            RangeScalar.LabelText = UnitId.Name + " range";

            return RangeInputDialog_;
        }
        /// <summary>
        /// Used by Description for each channel's range line. It appends the unit's short name to
        /// the text formatted by BitmapManagedEditorWinCtrl for that unit cast.
        /// </summary>
        public static string ToStringConverter_Range(IRangeScalar Range, IUnitCast uc)
        {
            return BitmapManagedEditorWinCtrl.ToStringConverter_Range(Range, uc) + " " + uc.ShortName;
        }


        // color map types offered for dose, thickness calculation
        public static readonly Type[] BitmapColorMapTypes_Default = 
            new Type[]
            {
                typeof(BitmapColorMapFromCalibrationFunction),
                typeof(BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentDensity),
                typeof(BitmapColorMapFromCalibrationFunction_TripleChannelDensity),
            };
        /// <summary>
        /// The only relative-thickness map type offered. The BitmapColorMapType_RelativeThickness
        /// setter falls back to this type for null or for types not derived from it.
        /// </summary>
        public static readonly Type[] BitmapColorMapTypes_RelativeThickness_Default =
            new Type[]
            {
                typeof(BitmapColorMapTripleFromDosePixelToRelThickness),
            };
        /// <summary>
        /// Per-instance lists of offered map types. The context menu builds one entry from each
        /// dose type. SetObjectData resolves saved type names only against these lists, so a saved
        /// name must appear in them.
        /// </summary>
        private Type[] BitmapColorMapTypes = BitmapColorMapTypes_Default.CloneSmart() as Type[];
        private Type[] BitmapColorMapTypes_RelativeThickness = BitmapColorMapTypes_RelativeThickness_Default.CloneSmart() as Type[];
        /// <summary>
        /// Starting dose mapping type. The BitmapColorMapType setter also falls back to this type
        /// for null or unrelated types.
        /// </summary>
        private Type BitmapColorMapType_ = typeof(BitmapColorMapFromCalibrationFunction);
        private Type BitmapColorMapType_RelativeThickness_ = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);
        /// <summary>
        /// Passed to the color map only when the mapping type implements
        /// IBitmapColorDoseMapExtension. Other map types ignore it.
        /// </summary>
        private ColorChannel ColorChannel_CalibrationReference_ = ColorChannel_CalibrationReference_Default;


        // treat as one filter/threaded command
        private Guid WorkerId = Guid.Empty;


        // default ranges
        public static readonly string txt_Dose_Name = "Dose map";
        /// <summary>
        /// Output name prefix. CompleteData appends the color map name in brackets to it, and the
        /// Rebuild menu label uses the bare text.
        /// </summary>
        public static readonly string txt_RelThickness_Name = "Uniformity map";
        /// <summary>
        /// Static and mutable, and read by the instance initializer above, so a change affects only
        /// instances created afterwards.
        /// </summary>
        public static ColorChannel ColorChannel_CalibrationReference_Default = ColorChannel.Red;

        /// <summary>
        /// User-defined dose ranges, keyed by unit name: 0–5 for absorbed dose and 0–1 for dose
        /// equivalent and exposure. The RangeDose_UserDef setter writes each accepted range back
        /// here, so new instances start with the last ranges the user entered.
        /// </summary>
        public static ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef_Default =
            new ArrayOfAnyType<string, IRangeScalar>(
                new string[]
                {
                    UnitId.RadiationAbsorbedDose.Name,
                    UnitId.RadiationDoseEquivalent.Name,
                    UnitId.RadiationExposure.Name,
                },
                new IRangeScalar[]
                {
                    new RangeScalar(0,5),
                    new RangeScalar(0,1),
                    new RangeScalar(0,1),
                });
        /// <summary>
        /// The object array is cloned so that replacing an entry in this instance does not replace
        /// the default entry. Array.Clone is shallow, so the range objects themselves start out
        /// shared.
        /// </summary>
        private ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>(RangeDose_UserDef_Default.ToIndexArray(), RangeDose_UserDef_Default.ToObjectArray().Clone() as IRangeScalar[]);


        /// <summary>
        /// Default relative-thickness range 0.95–1.05. The RangeRelThickness_UserDef setter
        /// replaces it with a clone of each new value, for later instances.
        /// </summary>
        public static IRangeScalar RangeRelThickness_UserDef_Default = new RangeScalar(0.95, 1.05);
        /// <summary>
        /// Cloned so that changes to the instance range object do not reach the static default.
        /// </summary>
        private IRangeScalar RangeRelThickness_UserDef_ = RangeRelThickness_UserDef_Default.Clone() as IRangeScalar;


        // automatic calculation depending on typical data fluctuation or user defined calibration ranges
        private static bool AutoRangeDose_Default = true;
        /// <summary>
        /// Static defaults that the AutoRangeDose and AutoRangeRelThickness setters overwrite. The
        /// last choice made on any instance therefore becomes the start value for new instances.
        /// </summary>
        private static bool AutoRangeRelThickness_Default = true;
        private bool AutoRangeDose_ = AutoRangeDose_Default;
        private bool AutoRangeRelThickness_ = AutoRangeRelThickness_Default;


        // assign dose, thickness map
        private bool AssignRelThicknessBitmap_ = false;


        // suppress recalculation while restoring data
        private bool SetObjectDataActive = false;


        // constructor
        public TreatmentObject_DoseFromFilm01()
            : base()
        {
            // check license
            License TreatmentObject_DoseFromFilm01License = LicenseManager.Validate(typeof(TreatmentObject_DoseFromFilm01), this); 
            // The granted license key must equal the string form of this type's GUID. Any other
            // key makes construction fail.
            string LicenseKey = TreatmentObject_DoseFromFilm01License.LicenseKey;
            if (LicenseKey.CompareTo(typeof(TreatmentObject_DoseFromFilm01).GUID.ToString()) != 0)
            {
                // Thrown before Initialize, so an unlicensed instance never subscribes to
                // dependence events.
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            }

            // Sets up the placeholder film, the dependence event wiring and the required
            // calibration dependence.
            Initialize();
        }


        /// <summary>
        /// The copy constructor skips the license check. Order matters here. Initialize and the
        /// Film setter recreate Dose_ and RelThickness_ as new empty bitmaps, and only afterwards
        /// are they overwritten with clones of the source's outputs. Assigning Film after those
        /// lines would throw the copied results away.
        /// </summary>
        public TreatmentObject_DoseFromFilm01(TreatmentObject_DoseFromFilm01 From) : base(From)
        {
            Initialize();

            // Going through the Film setter hooks BitmapChanged on the cloned film and runs
            // CompleteData with this instance's state at this point.
            Film = From.Film.CloneSmart() as BitmapManaged[];
            Dose_ = From.Dose_.CloneSmart() as BitmapManaged;
            RelThickness_ = From.RelThickness_.CloneSmart() as BitmapManaged;
            ColorChannel_CalibrationReference_ = From.ColorChannel_CalibrationReference_;
            // Filters are assigned through their properties, so each one that differs from the
            // current value triggers CompleteData and its change event.
            BitmapFilterPreMap = From.BitmapFilterPreMap.CloneSmart() as BitmapFilter;
            BitmapFilterRelThickness = From.BitmapFilterRelThickness.CloneSmart() as BitmapFilter;
            BitmapFilterPostMap = From.BitmapFilterPostMap.CloneSmart() as BitmapFilter;
            AutoRangeDose_ = From.AutoRangeDose_;
            AutoRangeRelThickness_ = From.AutoRangeRelThickness_;
            // Set through the field, not the property, so no recalculation or array update happens
            // here. The UpdateBitmapManagedArray call at the end covers it.
            AssignRelThicknessBitmap_ = From.AssignRelThicknessBitmap_;
            RangeRelThickness_UserDef_ = From.RangeRelThickness_UserDef_.CloneSmart() as IRangeScalar;
            // Builds a new container from the source's keys and values, so assigning a different
            // range in one object does not change the other's container.
            RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>(From.RangeDose_UserDef_.ToIndexArray(), From.RangeDose_UserDef_.ToObjectArray());
            BitmapColorMapType_ = From.BitmapColorMapType_;
            BitmapColorMapType_RelativeThickness_ = From.BitmapColorMapType_RelativeThickness_;
            // Needed because Dose_, RelThickness_ and AssignRelThicknessBitmap_ were replaced
            // directly, and the exposed bitmap array would otherwise still hold the instances the
            // Film setter created.
            UpdateBitmapManagedArray();
        }


        /// <summary>
        /// Shared by both constructors. It runs before any state is copied in.
        /// </summary>
        private void Initialize()
        {
            // Routes through the Film setter, which creates the placeholder film named
            // txt_Film_Name plus matching empty Dose_ and RelThickness_ bitmaps, so these fields
            // are never null afterwards.
            Film = null;

            // All three dependence notifications go to the parameterless CompleteData through its
            // event-handler overload. Any change to the calibration dependence, or to its content,
            // triggers a recalculation.
            DependenceChanged += CompleteData;
            DependenceObjectChanged += CompleteData;
	        DependenceObjectContentChanged += CompleteData;

            // Declares one required dependence of type ITreatmentObject_FilmCalibration.
            // CompleteData later finds it with Dependence_Find and looks for a background among
            // that calibration's own dependencies.
            Dependence = 
                new ArrayReadOnlyScalar<TreatmentDependence>(
                    new TreatmentDependence(typeof(ITreatmentObject_FilmCalibration)));
        }


        // data transfer
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys are prefix + "_" + number: the base uses "_1", the dose range container "_2",
            // and the fields "_11" to "_23". SetObjectData must read the same numbers with the
            // same types.
            prefix += "_";
            base.GetObjectData(prefix + 1.ToString(), info, context);
            RangeDose_UserDef_.GetObjectData(prefix + 2.ToString(), info, context);
            info.AddValue(prefix + 11.ToString(), AssignRelThicknessBitmap);
            info.AddValue(prefix + 12.ToString(), RangeRelThickness_UserDef);
            info.AddValue(prefix + 13.ToString(), AutoRangeDose);
            info.AddValue(prefix + 14.ToString(), AutoRangeRelThickness);
            info.AddValue(prefix + 15.ToString(), Film_);
            info.AddValue(prefix + 16.ToString(), Dose_);
            // The reference channel is stored as its integer value and cast back on load.
            info.AddValue(prefix + 17.ToString(), (int)ColorChannel_CalibrationReference_);
            // The map type is stored by full name. On load it is matched against
            // BitmapColorMapTypes rather than resolved through reflection.
            info.AddValue(prefix + 18.ToString(), BitmapColorMapType_.FullName);
            // Keys 19 and 20 are written only when the uniformity map is enabled. SetObjectData
            // reads them under the same condition, after restoring key 11.
            if (AssignRelThicknessBitmap)
            {
                info.AddValue(prefix + 19.ToString(), BitmapColorMapType_RelativeThickness_.FullName);
                info.AddValue(prefix + 20.ToString(), RelThickness_);
            }
            // All three filters are written even when null. Null tells the reader that the step is
            // turned off.
            info.AddValue(prefix + 21.ToString(), BitmapFilterPreMap);
            info.AddValue(prefix + 22.ToString(), BitmapFilterPostMap);
            info.AddValue(prefix + 23.ToString(), BitmapFilterRelThickness);
        }


        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Raised for the whole restore so that property setters and BitmapChanged events
            // reaching CompleteData return at once. The restored Dose_ and RelThickness_ are kept
            // as stored, not recalculated.
            SetObjectDataActive = true;
            
            // The finally clears the flag even when a key is missing or a cast fails, so later
            // edits recalculate again.
            try
            {
                prefix += "_";
                base.SetObjectData(prefix + 1.ToString(), info, context);
                RangeDose_UserDef_.SetObjectData(prefix + 2.ToString(), info, context);
                // Set through the property so the bitmap array follows the flag. The property's
                // CompleteData call is suppressed by the flag.
                AssignRelThicknessBitmap = info.GetBoolean(prefix + 11.ToString());
                RangeRelThickness_UserDef_ = info.GetValue(prefix + 12.ToString(), typeof(IRangeScalar)) as IRangeScalar;
                AutoRangeDose_ = info.GetBoolean(prefix + 13.ToString());
                AutoRangeRelThickness_ = info.GetBoolean(prefix + 14.ToString());
                // Loads into the existing Film_ instead of using the Film setter. The setter would
                // replace Dose_ and RelThickness_ and re-subscribe events, and the stored dose is
                // about to be loaded into the current Dose_.
                Film_.AssignFrom(info.GetValue(prefix + 15.ToString(), typeof(BitmapManaged)) as BitmapManaged);
                // Dose_ is read-only outside controlled writes, so it is unlocked only for the
                // assignment and locked again immediately.
                Dose_.ReadOnly = false;
                Dose_.AssignFrom(info.GetValue(prefix + 16.ToString(), typeof(BitmapManaged)) as BitmapManaged);
                Dose_.ReadOnly = true;
                // Refreshes the exposed array after the bitmap contents are loaded.
                UpdateBitmapManagedArray();
                ColorChannel_CalibrationReference_ = (ColorChannel)info.GetInt32(prefix + 17.ToString());
                string BitmapColorMapType_FullName = info.GetString(prefix + 18.ToString());
                // The saved full name must match an entry of this instance's BitmapColorMapTypes.
                // The property setter then checks it against the base map type.
                BitmapColorMapType = BitmapColorMapTypes.First(tx => tx.FullName == BitmapColorMapType_FullName);
                // Same condition as in GetObjectData. It depends on key 11 having been read first.
                if (AssignRelThicknessBitmap)
                {
                    string BitmapColorMapType_RelativeThickness_FullName = info.GetString(prefix + 19.ToString());
                    BitmapColorMapType_RelativeThickness = BitmapColorMapTypes_RelativeThickness.First(tx => tx.FullName == BitmapColorMapType_RelativeThickness_FullName);
                    RelThickness_.ReadOnly = false;
                    RelThickness_.AssignFrom(info.GetValue(prefix + 20.ToString(), typeof(BitmapManaged)) as BitmapManaged);
                    RelThickness_.ReadOnly = true;
                }
                // Filters are restored through the properties. Their change events fire, but
                // CompleteData stays suppressed.
                BitmapFilterPreMap = info.GetValue(prefix + 21.ToString(), typeof(BitmapFilter)) as BitmapFilter;
                BitmapFilterPostMap = info.GetValue(prefix + 22.ToString(), typeof(BitmapFilter)) as BitmapFilter;
                BitmapFilterRelThickness = info.GetValue(prefix + 23.ToString(), typeof(BitmapFilter)) as BitmapFilter;
            }
            finally
            {
                SetObjectDataActive = false;
            }
        }

        
        // type conversion
        void ITypeConversion<TreatmentObject_DoseFromFilm>.CopyFrom(TreatmentObject_DoseFromFilm From)
        {
            // Re-entrancy guard. A conversion started while a restore or another conversion is
            // active is ignored.
            if (SetObjectDataActive) return;

            // Keeps the property setters and the Film setter's CompleteData from queuing workers
            // while fields are copied in.
            SetObjectDataActive = true;

            try
            {
                // Copies the base treatment object state before the film-specific fields.
                AssignFrom(From);

                // The Film setter replaces Dose_ and RelThickness_ with empty bitmaps. The next
                // two lines then overwrite them with the source's first dose and thickness
                // bitmaps, so this line must come before them.
                Film = From.Film;
                Dose_ = From.Dose[0];
                RelThickness_ = From.RelThickness[0];
                ColorChannel_CalibrationReference_ = From.ColorChannel_CalibrationReference;
                AutoRangeDose_ = From.AutoRangeDose;
                AutoRangeRelThickness_ = From.AutoRangeRelThickness;
                AssignRelThicknessBitmap_ = From.AssignRelThicknessBitmap;
                // Replaces the container reference directly, without the setter's copying into
                // static defaults and without switching auto-range off.
                RangeDose_UserDef_ = From.RangeDose_UserDef;
                BitmapColorMapType_ = From.BitmapColorMapType;
                BitmapColorMapType_RelativeThickness_ = From.BitmapColorMapType_RelativeThickness;
                // Rebuilds the exposed array, because Dose_, RelThickness_ and the uniformity flag
                // were assigned through fields.
                UpdateBitmapManagedArray();
                CompleteData();
            }
            finally
            {
                SetObjectDataActive = false;
            }
        }


        /// <summary>
        /// The exposed array lists film and dose, plus the uniformity map only while it is enabled.
        /// Call it after replacing any of these bitmaps or toggling AssignRelThicknessBitmap.
        /// </summary>
        protected virtual void UpdateBitmapManagedArray()
        {
            if (AssignRelThicknessBitmap)
                BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(Film_, Dose_, RelThickness_);
            else
                BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(Film_, Dose_);
        }


        #region TreatmentObject_DoseFromFilm members
        /// <summary>
        /// The getter wraps Film_ in a new one-element array. The setter accepts only one-element
        /// arrays; null becomes a fresh placeholder. Setting a film discards previous outputs by
        /// creating new empty Dose_ and RelThickness_ of the film's runtime type, then
        /// recalculates, refreshes the array and raises FilmChanged.
        /// </summary>
        public BitmapManaged[] Film { get { return new BitmapManaged[] { Film_ }; } protected set
        {
            // argument variation
            if (value == null) value = new BitmapManaged[] { BitmapManaged.New(txt_Film_Name) };
            // For example, a two-element array is rejected through ExceptionRequest, and Film_,
            // Dose_ and RelThickness_ stay as they were.
            if (value.Length != 1)
            {
                ExceptionRequest("TreatmentObject_DoseFromFilm.Film_set: Array size mismatch, value.Length = " + value.Length.ToString() + ", expected length is 1."); return;
            }

            // multiple return control
            if (Film_ != null) Film_.BitmapChanged -= CompleteData;
            // The old film is unsubscribed first, so later edits to a replaced film no longer
            // start recalculations for this object.
            Film_ = value[0];
            if (Film_ != null) Film_.BitmapChanged += CompleteData;

            // The output bitmaps share the film's runtime type. They are read-only and tagged as
            // calculated dose or calculated thickness, and named with the plain output names until
            // the worker renames its results.
            Dose_ = Film_.GetType().New() as BitmapManaged;
            Dose_.Name = txt_Dose_Name;
            Dose_.ReadOnly = true;
            Dose_.BitmapType = BitmapTypes.CalculatedDose;

            RelThickness_ = Film_.GetType().New() as BitmapManaged;
            RelThickness_.Name = txt_RelThickness_Name;
            RelThickness_.ReadOnly = true;
            RelThickness_.BitmapType = BitmapTypes.CalculatedRelThickness;

            // auto build
            CompleteData();

            // assign objects C.2
            UpdateBitmapManagedArray();

            // event
            if (FilmChanged != null) FilmChanged(this, EventArgs.Empty);
        } }
        /// <summary>
        /// Raised after the new film is in place, the outputs are recreated and CompleteData has
        /// queued its work.
        /// </summary>
        public event EventHandler FilmChanged;
        /// <summary>
        /// Dose and RelThickness return new one-element arrays around the current output instances.
        /// </summary>
        public BitmapManaged[] Dose { get { return new BitmapManaged[] { Dose_ }; } }
        public BitmapManaged[] RelThickness { get { return new BitmapManaged[] { RelThickness_ }; } }
        /// <summary>
        /// The dose and film must both hold data, and the uniformity map must too when it is
        /// enabled. Because the worker fills Dose_ asynchronously, the object reports invalid until
        /// the first calculation finishes.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                return
                    Dose_.IsNotNullOrEmpty() &&
                    Film_.IsNotNullOrEmpty() &&
                    (!AssignRelThicknessBitmap_ || RelThickness_.IsNotNullOrEmpty());
            }
        }
        /// <summary>
        /// Raised by the worker after a finished dose map, and by CompleteData after it clears the
        /// outputs because dependencies are invalid.
        /// </summary>
        public override event EventHandler ContentChanged;
        /// <summary>
        /// Builds multi-line text: the type name, the mapping method, the reference channel (only
        /// for IBitmapColorDoseMapExtension types), active filters, uniformity settings while
        /// enabled, and valid or invalid. Ranges are appended from the outputs' image info.
        /// </summary>
        public override string Description
        {
            get
            {
                // Line break plus two spaces, used to indent the sub-items under each heading.
                string nl_ind = "\n  ";
                string d =
                    GetType().DisplayName() +
                    "\n\nDose map: " + BitmapColorMapType_.DisplayName() + (typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType_) ? " (reference: " + ColorChannel_CalibrationReference_.DisplayName() + ")" : String.Empty) + (BitmapFilterPreMap != null ? nl_ind + "Prefilter = '" + BitmapFilterPreMap.Name + "'" : String.Empty) + (BitmapFilterPostMap != null ? nl_ind + "Postfilter = '" + BitmapFilterPostMap.Name + "'" : String.Empty) +
                    (AssignRelThicknessBitmap_ ? "\nUniformity map: " + BitmapColorMapType_RelativeThickness_.DisplayName() + (BitmapFilterRelThickness != null ? nl_ind + "Filter = '" + BitmapFilterRelThickness.Name + "'" : String.Empty) : String.Empty) +
                    "\nState: " + (IsValid ? "valid" : "invalid");

                // Range lines need image data. For a mapped image, each channel of ImageInfo.Range
                // is listed and formatted through the standard cast of that channel's unit in the
                // default unit system. Otherwise ": N/A" is shown. " (auto)" appears only while
                // AutoRangeDose is on.
                if (Dose_.IsNotNullOrEmpty())
                {
                    IUnitSystem us = UnitSystem.Default;
                    d +=
                        "\nDose ranges" + (Dose_.IsMappedImage() ? " (auto)".If(AutoRangeDose_) + Dose_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + ToStringConverter_Range(Dose_.ImageContext.ImageInfo.Range[ccx], us[Dose_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat() : ": N/A");
                    // Thickness ranges are listed only when the dose also has data, and they use
                    // AutoRangeRelThickness for the "(auto)" marker.
                    if (RelThickness_.IsNotNullOrEmpty())
                    {
                        d +=
                            "\nThickness ranges" + (RelThickness_.IsMappedImage() ? " (auto)".If(AutoRangeRelThickness_) + RelThickness_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + ToStringConverter_Range(RelThickness_.ImageContext.ImageInfo.Range[ccx], us[RelThickness_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat() : ": N/A");
                    }
                }
                return d;
            }
        }
        /// <summary>
        /// The setter coerces null, or any type not assignable to
        /// BitmapColorMapFromCalibrationFunction, to that base type. For example, typeof(string)
        /// ends up as BitmapColorMapFromCalibrationFunction. Assigning the current type does
        /// nothing, with no recalculation and no event.
        /// </summary>
        public Type BitmapColorMapType
        {
            get { return BitmapColorMapType_; }
            set
            {
                if (value == null || !typeof(BitmapColorMapFromCalibrationFunction).IsAssignableFrom(value)) value = typeof(BitmapColorMapFromCalibrationFunction);
                if (BitmapColorMapType_ == value) return;

                BitmapColorMapType_ = value;
                CompleteData();
                if (BitmapColorMapTypeChanged != null) BitmapColorMapTypeChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler BitmapColorMapTypeChanged;
        /// <summary>
        /// Same pattern for the uniformity map type, with
        /// BitmapColorMapTripleFromDosePixelToRelThickness as both the required base and the
        /// fallback.
        /// </summary>
        public Type BitmapColorMapType_RelativeThickness
        {
            get { return BitmapColorMapType_RelativeThickness_; }
            set
            {
                if (value == null || !typeof(BitmapColorMapTripleFromDosePixelToRelThickness).IsAssignableFrom(value)) value = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);
                if (BitmapColorMapType_RelativeThickness_ == value) return;

                BitmapColorMapType_RelativeThickness_ = value;
                CompleteData();
                if (BitmapColorMapType_RelativeThickness_Changed != null) BitmapColorMapType_RelativeThickness_Changed(this, EventArgs.Empty);
            }
        }
        public event EventHandler BitmapColorMapType_RelativeThickness_Changed;
        /// <summary>
        /// A cast integer outside the enum becomes Red. A change recalculates only when the current
        /// mapping type implements IBitmapColorDoseMapExtension, because CompleteData passes the
        /// reference channel only to those maps. The event fires in either case.
        /// </summary>
        public ColorChannel ColorChannel_CalibrationReference
        {
            get { return ColorChannel_CalibrationReference_; }
            set
            {
                if (!Enum.IsDefined(typeof(ColorChannel), value)) value = ColorChannel.Red;
                if (ColorChannel_CalibrationReference_ == value) return;

                ColorChannel_CalibrationReference_ = value;
                if (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType)) CompleteData();
                if (ColorChannel_CalibrationReferenceChanged != null) ColorChannel_CalibrationReferenceChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler ColorChannel_CalibrationReferenceChanged;
        /// <summary>
        /// The three filter setters compare by reference. Reassigning the same instance neither
        /// recalculates nor raises the event, and null turns the step off.
        /// </summary>
        public BitmapFilter BitmapFilterPreMap
        {
            get { return BitmapFilterPreMap_; }
            set
            {
                if (BitmapFilterPreMap_ == value) return;

                BitmapFilterPreMap_ = value;
                CompleteData();

                if (BitmapFilterPreMapChanged != null) BitmapFilterPreMapChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler BitmapFilterPreMapChanged;
        /// <summary>
        /// Applied inside the worker only when the uniformity map is enabled, after thickness
        /// mapping and before the uniformity map is published.
        /// </summary>
        public BitmapFilter BitmapFilterRelThickness
        {
            get { return BitmapFilterRelThickness_; }
            set
            {
                if (BitmapFilterRelThickness_ == value) return;

                BitmapFilterRelThickness_ = value;
                CompleteData();

                if (BitmapFilterRelThicknessChanged != null) BitmapFilterRelThicknessChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler BitmapFilterRelThicknessChanged;
        /// <summary>
        /// Applied to the dose after the uniformity map has been derived from it, so this filter
        /// never affects the uniformity map.
        /// </summary>
        public BitmapFilter BitmapFilterPostMap
        {
            get { return BitmapFilterPostMap_; }
            set
            {
                if (BitmapFilterPostMap_ == value) return;

                BitmapFilterPostMap_ = value;
                CompleteData();

                if (BitmapFilterPostMapChanged != null) BitmapFilterPostMapChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler BitmapFilterPostMapChanged;
        /// <summary>
        /// Chooses between automatic ranges and the per-unit RangeDose_UserDef ranges in
        /// CompleteData.
        /// </summary>
        public bool AutoRangeDose
        {
            get { return AutoRangeDose_; }
            set
            {
                if (AutoRangeDose_ == value) return;

                AutoRangeDose_ = value;
                // Also overwrites the static default, so instances created later start with this
                // setting.
                AutoRangeDose_Default = AutoRangeDose_;
                CompleteData();

                if (AutoRangeDoseChanged != null) AutoRangeDoseChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler AutoRangeDoseChanged;
        /// <summary>
        /// Switches the relative-thickness ranges between automatic and RangeRelThickness_UserDef.
        /// The static default is updated too.
        /// </summary>
        public bool AutoRangeRelThickness
        {
            get { return AutoRangeRelThickness_; }
            set
            {
                if (AutoRangeRelThickness_ == value) return;

                AutoRangeRelThickness_ = value;
                AutoRangeRelThickness_Default = AutoRangeRelThickness_;
                // Recalculates only when a relative-length range can be used, either by the
                // uniformity map or by an extension dose map. Otherwise the flag only takes effect
                // on the next calculation.
                if (AssignRelThicknessBitmap || (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType)))
                    CompleteData();

                if (AutoRangeRelThicknessChanged != null) AutoRangeRelThicknessChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler AutoRangeRelThicknessChanged;
        /// <summary>
        /// Null resets to the static defaults. Only keys present in the defaults are copied into a
        /// new container, so other keys in the value are ignored. Each accepted range is also
        /// cloned into the static defaults. Setting a range turns automatic dose ranges off.
        /// </summary>
        public ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef
        {
            get { return RangeDose_UserDef_; }
            set
            {
                if (value == null) value = new ArrayOfAnyType<string, IRangeScalar>(RangeDose_UserDef_Default.ToIndexArray(), RangeDose_UserDef_Default.ToObjectArray());
                // Reference comparison. Passing the current container does nothing, which is why
                // the context menu assigns a clone after editing an entry.
                if (RangeDose_UserDef_ == value) return;

                RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>();
                foreach (string s in RangeDose_UserDef_Default.ToIndexArray())
                {
                    RangeDose_UserDef_[s] = value[s];
                    // Updates the static default for later instances.
                    RangeDose_UserDef_Default[s] = value[s].CloneSmart() as IRangeScalar;
                }

                // Exactly one recalculation happens either way. If auto-range was on, setting
                // AutoRangeDose to false runs CompleteData and raises AutoRangeDoseChanged.
                // Otherwise CompleteData is called directly.
                if (!AutoRangeDose) CompleteData(); else AutoRangeDose = false;

                if (RangeDose_UserDef_Changed != null) RangeDose_UserDef_Changed(this, EventArgs.Empty);
            }
        }
        public event EventHandler RangeDose_UserDef_Changed;
        /// <summary>
        /// Null resets to a clone of the static default. A new value replaces the default with its
        /// clone and, as with dose ranges, switches automatic relative-thickness ranging off.
        /// </summary>
        public IRangeScalar RangeRelThickness_UserDef
        {
            get { return RangeRelThickness_UserDef_; }
            set
            {
                if (value == null) value = RangeRelThickness_UserDef_Default.Clone() as IRangeScalar;
                if (RangeRelThickness_UserDef_ == value) return;

                RangeRelThickness_UserDef_ = value;
                RangeRelThickness_UserDef_Default = RangeRelThickness_UserDef_.Clone() as IRangeScalar;
                // If auto-range was on, switching it off goes through the AutoRangeRelThickness
                // setter, whose own condition decides whether to recalculate.
                if (!AutoRangeRelThickness)
                {
                    if (BitmapColorMapType != null) CompleteData();
                }
                else AutoRangeRelThickness = false;

                if (RangeRelThickness_UserDef_Changed != null) RangeRelThickness_UserDef_Changed(this, EventArgs.Empty);
            }
        }
        public event EventHandler RangeRelThickness_UserDef_Changed;
        /// <summary>
        /// Turning the uniformity map on or off refreshes the exposed bitmap array first, so
        /// consumers see the third bitmap appear or disappear, and then recalculates so the worker
        /// produces or skips it.
        /// </summary>
        public bool AssignRelThicknessBitmap
        {
            get { return AssignRelThicknessBitmap_; }
            set
            {
                if (AssignRelThicknessBitmap_ == value) return;

                AssignRelThicknessBitmap_ = value;
                UpdateBitmapManagedArray();
                if (BitmapColorMapType != null) CompleteData();

                if (AssignRelThicknessBitmapChanged != null) AssignRelThicknessBitmapChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler AssignRelThicknessBitmapChanged;
        #endregion


        #region ToolStripMenuItems
        /// <summary>
        /// Builds four top-level items: rebuild, dose mapping method, uniformity map and filtering.
        /// Each handler only sets properties, so every click recalculates through the setters. If
        /// building fails, the exception is reported and the items collected so far are returned.
        /// </summary>
        public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
        {
            ArrayList mil = new ArrayList();
            try
            {
                // all preparatory calculation must be completed at this point
                TreatmentDependence[] td = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), true);
                // Stays null unless exactly one calibration dependence is found. The user-defined
                // dose range handler reads its UnitId to pick the range key and unit.
                CalibrationFunction CalibrationFunction = null;    
                if (td.Length == 1)
                    CalibrationFunction = (td[0].Obj as ITreatmentObject_FilmCalibration).CalibrationFunction.Clone() as CalibrationFunction;

                // Labelled "Rebuilt" when Dose_ already has data and "Built" when it is empty. The
                // handler calls CompleteData directly, with no setting changed.
                mil.Add(BaseControl.ToolStripMenuItemNew(TreatmentObject.IconRebuilt.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), "Rebuilt".If(!Dose_.IsEmpty) + "Built".If(Dose_.IsEmpty) + " '" + txt_Dose_Name + "' and '" + txt_RelThickness_Name + "'".If(AssignRelThicknessBitmap_), (ss, ee) => CompleteData(), false, true));

                // dose mapping method
                ColorChannel[] ColorChannels = ColorsRGB.All.ToColorChannels();
                // The submenu icon comes from a new instance of the current mapping type when that
                // type is a BitmapColorMap. Otherwise the generic calibration icon is used.
                ToolStripMenuItem mi_DoseCalculationMode =
                    BaseControl.ToolStripMenuItemNew(((typeof(BitmapColorMap).IsAssignableFrom(BitmapColorMapType) ? (BitmapColorMapType.New() as BitmapColorMap).Icon : Resources.Icons.PreDef.ColorMapCalibration).ToBitmap(ToolStripMenuItemIconSize)), "Dose mapping method");
                // One entry per offered dose map type. The current type keeps full icon saturation
                // and the others are faded to 0.1. Extension types get a submenu of RGB channels
                // instead of a direct click handler.
                BitmapColorMapTypes.Convert(
                    bcmtx =>
                    {
                        if (!typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(bcmtx)) return BaseControl.ToolStripMenuItemNew((bcmtx.New() as BitmapColorMap).Icon.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(BitmapColorMapType == bcmtx ? 1 : 0.1f), bcmtx.DisplayName(), (ss, ee) => BitmapColorMapType = bcmtx, BitmapColorMapType == bcmtx);
                        else
                        {
                            ToolStripMenuItem mi = BaseControl.ToolStripMenuItemNew((bcmtx.New() as BitmapColorMap).Icon.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(BitmapColorMapType == bcmtx ? 1 : 0.1f), bcmtx.DisplayName());
                            // Each channel entry sets the reference channel first and then the
                            // mapping type. When the type is already selected, the channel
                            // setter's recalculation covers the change and the type setter does
                            // nothing.
                            ColorChannels.Convert(ccx => BaseControl.ToolStripMenuItemNew(ccx.ToIcon().ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(ccx == ColorChannel_CalibrationReference ? 1 : 0.1f), ccx.DisplayName(), (ss, ee) => { ColorChannel_CalibrationReference = ccx; BitmapColorMapType = bcmtx; })).Iterate(tsmix => mi.DropDownItems.Add(tsmix));
                            return mi;
                        }
                    }
                    ).Iterate(tsmix => mi_DoseCalculationMode.DropDownItems.Add(tsmix));
                // Below the separator, auto range and user range are mutually exclusive choices,
                // checked according to AutoRangeDose.
                mi_DoseCalculationMode.DropDownItems.Add(new ToolStripSeparator());
                mi_DoseCalculationMode.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Auto scale dose range", (ss, ee) => AutoRangeDose = true, AutoRangeDose));
                mi_DoseCalculationMode.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("User defined dose range", (ss, ee) =>
                    {
                        // Opens the shared dialog with the stored range for the calibration's unit
                        // name.
                        InputDialog id = RangeInputDialog(RangeDose_UserDef[CalibrationFunction.UnitId.Name], CalibrationFunction.UnitId);
                        if (id.ShowDialog() == DialogResult.OK)
                        {
                            RangeDose_UserDef_[CalibrationFunction.UnitId.Name] = ((id.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl).Value;
                            // The new value is written into the current container, and then a
                            // clone is assigned. The RangeDose_UserDef setter ignores the same
                            // reference, so the clone is what triggers the copy to the defaults,
                            // the auto-range switch and the recalculation.
                            RangeDose_UserDef = RangeDose_UserDef_.Clone() as ArrayOfAnyType<string, IRangeScalar>;
                        }
                    }, !AutoRangeDose, CalibrationFunction != null));
                mil.Add(mi_DoseCalculationMode);

                // uniformity map
                ToolStripMenuItem mi_UniformityMap =
                    BaseControl.ToolStripMenuItemNew((AssignRelThicknessBitmap ? Resources.Icons.PreDef.FilmRelThicknessVariable : Resources.Icons.PreDef.FilmRelThicknessConst).ToBitmap(ToolStripMenuItemIconSize), "Uniformity map");
                // Toggles the uniformity map. The check mark follows the current flag.
                mi_UniformityMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Calculate uniformity map (relative thickness)", (ss, ee) => AssignRelThicknessBitmap = !AssignRelThicknessBitmap, AssignRelThicknessBitmap));
                DrawingFormsExtensions.SeparatorAdd(mi_UniformityMap.DropDownItems);
                mi_UniformityMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Auto scale relative thickness range", (ss, ee) => AutoRangeRelThickness = true, AutoRangeRelThickness));
                mi_UniformityMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("User defined relative thickness range ", (ss, ee) =>
                    {
                        // Relative thickness always uses the relative-length unit, so the dialog
                        // label becomes that unit's name plus " range".
                        InputDialog id = RangeInputDialog(RangeRelThickness_UserDef, UnitId.RelativeLength);
                        if (id.ShowDialog() == DialogResult.OK) RangeRelThickness_UserDef = ((id.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl).Value;
                    }, !AutoRangeRelThickness));
                mil.Add(mi_UniformityMap);

                // filter options
                Image NoneFilter = Resources.Icons.PreDef.ColorBlocksRGBYW.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0);
                Image mi_FilteringImage = NoneFilter;
                // The number of active filters picks the Filtering icon. Zero shows grey blocks.
                // One shows that filter's icon with an arrow for its position (prior, middle or
                // after). Two or three show half-saturated blocks with one arrow per active
                // filter; for example, pre and post filters give the after and prior arrows
                // overlaid.
                switch (((BitmapFilterPreMap != null) ? 1 : 0) + ((BitmapFilterRelThickness != null) ? 1 : 0) + ((BitmapFilterPostMap != null) ? 1 : 0))
                {
                    case 0:
                        mi_FilteringImage = NoneFilter;
                        break;
                    case 1:
                        if (BitmapFilterPreMap != null)
                            mi_FilteringImage = BitmapFilterPreMap.Icon.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.OverlayArrowPrior.ToBitmap(ToolStripMenuItemIconSize));
                        else if (BitmapFilterRelThickness != null)
                            mi_FilteringImage = BitmapFilterRelThickness.Icon.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.OverlayArrowMiddleBlue.ToBitmap(ToolStripMenuItemIconSize));
                        else if (BitmapFilterPostMap != null)
                            mi_FilteringImage = BitmapFilterPostMap.Icon.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.OverlayArrowAfter.ToBitmap(ToolStripMenuItemIconSize));
                        break;
                    default:
                        mi_FilteringImage = Resources.Icons.PreDef.ColorBlocksRGBYW.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0.5f);
                        if (BitmapFilterPostMap != null) mi_FilteringImage = mi_FilteringImage.Overlay(Resources.Icons.PreDef.OverlayArrowAfter.ToBitmap(ToolStripMenuItemIconSize));
                        if (BitmapFilterRelThickness != null) mi_FilteringImage = mi_FilteringImage.Overlay(Resources.Icons.PreDef.OverlayArrowMiddleBlue.ToBitmap(ToolStripMenuItemIconSize));
                        if (BitmapFilterPreMap != null) mi_FilteringImage = mi_FilteringImage.Overlay(Resources.Icons.PreDef.OverlayArrowPrior.ToBitmap(ToolStripMenuItemIconSize));
                        break;
                }
                // Three submenus, one per filter slot, each with "None" followed by the available
                // filters. A filter is checked when CompareTo against the current slot returns 0.
                ToolStripMenuItem mi_Filtering = BaseControl.ToolStripMenuItemNew(mi_FilteringImage, "Filtering");
                ToolStripMenuItem mi_PreFiltering =
                    BaseControl.ToolStripMenuItemNew((BitmapFilterPreMap != null ? BitmapFilterPreMap.Icon.ToBitmap(ToolStripMenuItemIconSize) : NoneFilter), "Radiation image");
                mi_PreFiltering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(NoneFilter, "None", (ss, ee) => BitmapFilterPreMap = null, BitmapFilterPreMap == null));
                DrawingFormsExtensions.SeparatorAdd(mi_PreFiltering.DropDownItems);
                (~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert(bfx => BaseControl.ToolStripMenuItemNew(bfx.Icon.ToBitmap(ToolStripMenuItemIconSize), bfx.Name, (ss, ee) => BitmapFilterPreMap = bfx, bfx.CompareTo(BitmapFilterPreMap) == 0)).Iterate(tsmix => mi_PreFiltering.DropDownItems.Add(tsmix));
                mi_Filtering.DropDownItems.Add(mi_PreFiltering);
                ToolStripMenuItem mi_RelThicknessFiltering =
                    BaseControl.ToolStripMenuItemNew((BitmapFilterRelThickness != null ? BitmapFilterRelThickness.Icon.ToBitmap(ToolStripMenuItemIconSize) : NoneFilter), "Uniformity map");
                mi_RelThicknessFiltering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(NoneFilter, "None", (ss, ee) => BitmapFilterRelThickness = null, BitmapFilterRelThickness == null));
                DrawingFormsExtensions.SeparatorAdd(mi_RelThicknessFiltering.DropDownItems);
                (~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert(bfx => BaseControl.ToolStripMenuItemNew(bfx.Icon.ToBitmap(ToolStripMenuItemIconSize), bfx.Name, (ss, ee) => BitmapFilterRelThickness = bfx, bfx.CompareTo(BitmapFilterRelThickness) == 0)).Iterate(tsmix => mi_RelThicknessFiltering.DropDownItems.Add(tsmix));
                mi_Filtering.DropDownItems.Add(mi_RelThicknessFiltering);
                ToolStripMenuItem mi_PostFiltering =
                    BaseControl.ToolStripMenuItemNew((BitmapFilterPostMap != null ? BitmapFilterPostMap.Icon.ToBitmap(ToolStripMenuItemIconSize) : NoneFilter), "Dose map");
                mi_PostFiltering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(NoneFilter, "None", (ss, ee) => BitmapFilterPostMap = null, BitmapFilterPostMap == null));
                DrawingFormsExtensions.SeparatorAdd(mi_PostFiltering.DropDownItems);
                (~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert(bfx => BaseControl.ToolStripMenuItemNew(bfx.Icon.ToBitmap(ToolStripMenuItemIconSize), bfx.Name, (ss, ee) => BitmapFilterPostMap = bfx, bfx.CompareTo(BitmapFilterPostMap) == 0)).Iterate(tsmix => mi_PostFiltering.DropDownItems.Add(tsmix));
                mi_Filtering.DropDownItems.Add(mi_PostFiltering);
                // "No filtering" is offered only while at least one slot is set. It clears the
                // three slots one after another, and each setter that changes recalculates
                // separately.
                if ((BitmapFilterPreMap != null) || (BitmapFilterRelThickness != null) || (BitmapFilterPostMap != null))
                {
                    DrawingFormsExtensions.SeparatorAdd(mi_Filtering.DropDownItems);
                    mi_Filtering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("No filtering", (ss, ee) =>
                    {
                        BitmapFilterPreMap = null;
                        BitmapFilterPostMap = null;
                        BitmapFilterRelThickness = null;
                    }));
                }
                mil.Add(mi_Filtering);
            }
            catch (Exception e)
            {
                // Menu construction errors are reported without rethrowing, so a failure in one
                // submenu does not prevent the menu from opening.
                ExceptionRequest("TreatmentObject_DoseFromFilm.ContextMenuStripItems: Exception generating tool strip menu items.", e);
            }

            // The returned array holds the items added before any failure.
            return mil.ToArray<ToolStripItem>();
        }
        #endregion


        // auto complete data
        /// <summary>
        /// treat as one filter, threaded command
        /// </summary>
        private void CompleteData()
        {
            // Returns during SetObjectData or type conversion. Restored outputs are kept and no
            // worker is queued.
            if (SetObjectDataActive) return;
            
            try
            {
                // With an empty film nothing happens, and existing outputs stay as they are.
                if (Film_.IsNotNullOrEmpty())
                {
                    // When any dependence is invalid, the else branch clears both outputs, reports
                    // why, and raises ContentChanged.
                    if (Dependence_AllValid)
                    {
                        TreatmentDependence[] tdpc =
                            Dependence_Find(typeof(ITreatmentObject_FilmCalibration), true);
                        // Requires exactly one calibration with an object attached. Zero matches,
                        // or a match without an object, also ends in the "more than one" report
                        // below.
                        if ((tdpc.Length == 1) && tdpc[0].Obj != null)
                        {
                            // The background is searched among the calibration's dependencies, not
                            // among this object's.
                            TreatmentDependence[] tdpb =
                                Dependence_Find(typeof(ITreatmentObject_FilmBackground), true, tdpc[0].Obj.Dependence);
                            // A calibration without a background is accepted. Two or more
                            // backgrounds are reported and nothing is queued.
                            if (tdpb.Length <= 1)
                            {
                                // cancel pending workers
                                if (WorkerId != Guid.Empty)
                                {
                                    // Cancels the previous worker so that only the newest settings
                                    // produce output. Rapid successive setter calls therefore
                                    // leave just the last calculation running.
                                    TreatmentObject.BitmapManagedCommandInvoker.Cancel(WorkerId);
                                    WorkerId = Guid.Empty;
                                }

                                // variables
                                ITreatmentObject_FilmBackground Background = null;
                                // Background stays null when the calibration has none, and the
                                // worker then skips the correction step.
                                if (tdpb.Length == 1) Background = tdpb[0].Obj as ITreatmentObject_FilmBackground;      // this option avoids exceptions in case a caliobration exists without a background

                                // set up calibration map color asignment
                                CalibrationFunction CalibrationFunction = (tdpc[0].Obj as ITreatmentObject_FilmCalibration).CalibrationFunction.Clone() as CalibrationFunction;
                                // The setter guarantees that BitmapColorMapType derives from
                                // BitmapColorMapFromCalibrationFunction. A new map is created per
                                // run and given the cloned calibration function.
                                BitmapColorMapFromCalibrationFunction BitmapColorMap = BitmapColorMapType.New() as BitmapColorMapFromCalibrationFunction;
                                BitmapColorMap.CalibrationFunction = CalibrationFunction;

                                // With manual dose ranges, each RGB channel takes the user range
                                // stored under its map unit's name. A null entry leaves that
                                // channel's range to the map.
                                if (!AutoRangeDose)
                                {
                                    ColorsRGB.All.ToColorChannels().Iterate(ccx =>
                                    {
                                        IRangeScalar r = RangeDose_UserDef[BitmapColorMap.UnitId[ccx].Name];
                                        if (r != null) BitmapColorMap.Range[ccx] = r;
                                    });
                                }

                                // Only extension maps receive the reference channel. With manual
                                // relative-thickness ranges, every channel whose unit is relative
                                // length (compared by Guid) gets the user thickness range.
                                if (BitmapColorMap is IBitmapColorDoseMapExtension)
                                {
                                    IBitmapColorDoseMapExtension BitmapColorMap2 = BitmapColorMap as IBitmapColorDoseMapExtension;
                                    BitmapColorMap2.ColorChannel_CalibrationReference = ColorChannel_CalibrationReference;
                                    if (!AutoRangeRelThickness)
                                    {
                                        ColorsRGB.All.ToColorChannels().Iterate(ccx =>
                                        {
                                            if (BitmapColorMap.UnitId[ccx].Guid == UnitId.RelativeLength.Guid)
                                                BitmapColorMap.Range[ccx] = RangeRelThickness_UserDef;
                                        });
                                    }
                                }

                                // create uniformity color map if required
                                bool AssignRelThicknessBitmap = this.AssignRelThicknessBitmap;
                                // The uniformity flag was copied into a local above, so the queued
                                // worker follows the setting at queue time even if the user
                                // toggles it while the worker runs.
                                BitmapColorMapTripleFromDosePixelToRelThickness BitmapColorMap_ToRelativeThickness = null;
                                if (AssignRelThicknessBitmap)
                                {
                                    // The thickness map uses the same cloned calibration function
                                    // as the dose map.
                                    BitmapColorMap_ToRelativeThickness = BitmapColorMapType_RelativeThickness.New() as BitmapColorMapTripleFromDosePixelToRelThickness;
                                    BitmapColorMap_ToRelativeThickness.CalibrationFunction = CalibrationFunction;
                                    if (!AutoRangeRelThickness)
                                    {
                                        ColorsRGB.All.ToColorChannels().Iterate(ccx =>
                                        {
                                            // Applies the user relative-thickness range to every
                                            // RGB channel of the thickness map, and only when that
                                            // range is non-null.
                                            if (RangeRelThickness_UserDef != null) BitmapColorMap_ToRelativeThickness.Range[ccx] = RangeRelThickness_UserDef;
                                        });
                                    }
                                }

                                // variables
                                BitmapManaged Dose = Film_.CloneSmart() as BitmapManaged;
                                string Film_Name = Film_.Name;  // lambda expression requirement
                                // The working copy is named after the map used, for example "Dose
                                // map (<map name>)". AssignFrom later carries this name into
                                // Dose_.
                                Dose.Name = txt_Dose_Name + " (" + BitmapColorMap.Name + ")";
                                // The working copy's Uri is cleared so the calculated dose does
                                // not carry the film's source location.
                                Dose.Uri = null;
                                // When the film has no frames but the previous dose had some,
                                // cloned copies of the old markers are kept. Only those lying
                                // fully inside the new image bounds are kept; for example, on a
                                // 100×100 image a frame at (10,10,20,20) survives but one reaching
                                // x=120 is dropped.
                                if ((Dose.Frames == null || Dose.Frames.Length == 0) && Dose_ != null && Dose_.Frames.Length > 0)
                                {
                                    // replicate markers
                                    RectangleF DoseRectangleF = Dose.Size.ToSizeF().ToRectangleF();
                                    Dose.Frames =
                                        new ArrayReadOnlyScalar<BitmapRegionSelector>(
                                            (~Dose_.Frames).Convert(brsx => brsx.CloneSmart() as BitmapRegionSelector).Filter(brsx => brsx != null && DoseRectangleF.Contains(brsx.Frame)));
                                }
                                // Filled inside the worker, and only when the uniformity map is
                                // enabled.
                                BitmapManaged RelThickness = null;

                                // create new worker
                                WorkerId = TreatmentObject.BitmapManagedCommandInvoker.Assign(
                                    delegate(BitmapManagedCommandArgs args)
                                    {
                                        // The worker runs in this order: background correction,
                                        // pre-filter, dose mapping, uniformity map, post-filter,
                                        // publishing. It checks for cancellation between stages.
                                        try
                                        {
                                            // The reference channel appears in the status text
                                            // only for extension maps.
                                            ProgressStatusRequest("Generating dose map '" + Film_Name +  "' using '" + BitmapColorMap.GetType().DisplayName() + "'" +
                                                (" (reference '" + ColorChannel_CalibrationReference.DisplayName() + "') ").If(BitmapColorMap is IBitmapColorDoseMapExtension) +
                                                (BitmapFilterPreMap != null ? ", prefilter = '" + BitmapFilterPreMap.Name + "'" : String.Empty) + (BitmapFilterPostMap != null ? ", postfilter = '" + BitmapFilterPostMap.Name + "'" : String.Empty) + ".");
        
                                            // call back function returns "isCancelling"
                                            Func<bool> IsCancelling = () =>
                                            {
                                                // On cancellation, the working copy at whatever
                                                // stage it reached is assigned to Dose_ before
                                                // returning true. Each stage then returns without
                                                // publishing the remaining steps.
                                                if (TreatmentObject.BitmapManagedCommandInvoker.IsCancelling())
                                                {
                                                    Dose_.ReadOnly = false;
                                                    Dose_.AssignFrom(Dose);
                                                    Dose_.ReadOnly = true;
                                                    ProgressStatusRequest("Generation of dose map '" + Film_Name + "' cancelled.");
                                                    return true;
                                                }
                                                else return false;
                                            };

                                            // subtract background
                                            if (Background != null)
                                            {
                                                // Corrects the working copy in place. The film
                                                // itself is never modified.
                                                Background.CorrectBackground(Dose);
                                                if (IsCancelling()) return;
                                            }

                                            // create sigle clone to record dose before filtering
                                            BitmapManaged PriorFilterBitmap = null;
                                            // Snapshot after background correction but before any
                                            // filter. The thickness mapping receives it together
                                            // with the mapped dose.
                                            if (AssignRelThicknessBitmap)
                                                PriorFilterBitmap = (Dose.Clone() as BitmapManaged);

                                            // filter bitmap before color map
                                            if (BitmapFilterPreMap != null)
                                            {
                                                // Filters work on the Bitmap64 obtained from the
                                                // bitmap, which is then assigned back so the bitmap
                                                // takes the filtered data.
                                                IBitmap64 Bitmap64_ = Dose.Bitmap64;
                                                BitmapFiltering.Filter(Bitmap64_, BitmapFilterPreMap);
                                                Dose.Bitmap64 = Bitmap64_;
                                                if (IsCancelling()) return;
                                            }

                                            // map color map
                                            bool Cancelled = BitmapColorMap.Map(Dose, true, IsCancelling);

                                            // multiple return control
                                            if (Cancelled) return;

                                            // create uniformity map if required
                                            if (AssignRelThicknessBitmap)
                                            {
                                                // The uniformity map starts as a copy of the mapped
                                                // dose. The thickness map then rewrites it from that
                                                // dose and the pre-filter snapshot.
                                                RelThickness = Dose.CloneSmart() as BitmapManaged;
                                                RelThickness.Name = txt_RelThickness_Name + " (" + BitmapColorMap.Name + ")";
                                                RelThickness.Uri = null;
                                                // The Combined, Green and Red channels are
                                                // relabelled as relative length, so Description and
                                                // later range lookups treat them as thickness.
                                                RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Combined] = UnitId.RelativeLength;
                                                RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Green] = UnitId.RelativeLength;
                                                RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Red] = UnitId.RelativeLength;
                                                // Markers are carried over from the previous
                                                // uniformity map with the same rule as for the dose.
                                                if ((RelThickness.Frames == null || RelThickness.Frames.Length == 0) && RelThickness_ != null && RelThickness_.Frames.Length > 0)
                                                {
                                                    // replicate markers
                                                    RectangleF RelThicknessRectangleF = RelThickness.Size.ToSizeF().ToRectangleF();
                                                    RelThickness.Frames =
                                                        new ArrayReadOnlyScalar<BitmapRegionSelector>(
                                                            (~RelThickness_.Frames).Convert(brsx => brsx.CloneSmart() as BitmapRegionSelector).Filter(brsx => brsx != null && RelThicknessRectangleF.Contains(brsx.Frame)));
                                                }

                                                // map relative thickness using dose (from uncorrected bitmap - "RelThickness") and relative dose (including background correction, calibration - "Dose" - from corrected bitmap)
                                                BitmapColorMap_ToRelativeThickness.Map(RelThickness, Dose, PriorFilterBitmap);   // "RelThicknessBitmap" is pre filter (that aretgeted by "Film"), Dose is post filter

                                                // filter bitmaps
                                                if (BitmapFilterRelThickness != null)
                                                {
                                                    IBitmap64 Bitmap64_ = RelThickness.Bitmap64;
                                                    BitmapFiltering.Filter(Bitmap64_, BitmapFilterRelThickness);
                                                    RelThickness.Bitmap64 = Bitmap64_;
                                                }
                                                // Checked before publishing, so a cancelled run
                                                // never writes into RelThickness_.
                                                if (IsCancelling()) return;
                                                RelThickness_.ReadOnly = false;
                                                RelThickness_.AssignFrom(RelThickness);
                                                RelThickness_.ReadOnly = true;
                                                ProgressStatusRequest("Uniformity map '" + Film_Name + "' finished.");
                                            }
                                            // The post filter runs only after the uniformity map
                                            // was derived from the unfiltered mapped dose.
                                            if (BitmapFilterPostMap != null)
                                            {
                                                IBitmap64 Bitmap64_ = Dose.Bitmap64;
                                                BitmapFiltering.Filter(Bitmap64_, BitmapFilterPostMap);
                                                Dose.Bitmap64 = Bitmap64_;
                                            }
                                            if (IsCancelling()) return;
                                            // Dose_ keeps its instance. Only the content is
                                            // replaced, so anything holding a reference to Dose_
                                            // sees the new result.
                                            Dose_.ReadOnly = false;
                                            Dose_.AssignFrom(Dose);
                                            Dose_.ReadOnly = true;
                                            ProgressStatusRequest("Dose map '" + Film_Name + "' finished.");

                                            // event
                                            DataChanged = true;
                                            // Consumers learn about the new result only here,
                                            // after Dose_ (and RelThickness_, when enabled) have
                                            // been assigned.
                                            if (ContentChanged != null)
                                            {
                                                ContentChanged(this, EventArgs.Empty);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Worker failures are reported and not rethrown. The
                                            // outputs keep their previous content, unless
                                            // cancellation already assigned a partial result.
                                            ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData.Worker: Exception calculating dose map.", e);
                                        }
                                        finally
                                        {
                                            // worker complete, unless a newer worker has been queued since
                                            if (WorkerId == args.TaskGuid) WorkerId = Guid.Empty;
                                        }
                                    });
                            }
                            else
                            {
                                // Reported when the calibration lists two or more backgrounds. The
                                // outputs stay unchanged and no worker is queued.
                                ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData: Calibration has more than one background dependence assigned.");
                            }
                        }
                        else
                        {
                            // Also reached with no calibration object at all, because the check
                            // above requires exactly one.
                            ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData: More than one calibration dependence assigned.");
                        }
                    }
                    else
                    {
                        // Both outputs are cleared so that stale maps are not shown while a
                        // dependence is invalid. Each is unlocked only for the clear.
                        Dose_.ReadOnly = false;
                        Dose_.BitmapClear();
                        Dose_.ReadOnly = true;
                        RelThickness_.ReadOnly = false;
                        RelThickness_.BitmapClear();
                        RelThickness_.ReadOnly = true;
                        // The message picks "dependence is" for a single declared dependence and
                        // "dependencies are" otherwise.
                        ExceptionRequest("'" + Film_.Name + "' dose map cannot be generated since " + ((Dependence.Length == 1) ? "dependence is" : "dependencies are") + " not valid.");
                        if (ContentChanged != null)
                            ContentChanged(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors raised while preparing the worker are reported here. A pending worker may
                // already have been cancelled by this point.
                ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData: Exception auto completing data.", e);
            }
        }


        // trigger calcuate bitmap
        private void CompleteData(object sender, EventArgs e) { CompleteData(); }


        // clone
        public override object Clone() { return new TreatmentObject_DoseFromFilm01(this); }
    }
}
