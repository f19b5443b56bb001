/*
 * Turns a scanned film bitmap into a dose map and, when enabled, a uniformity (relative thickness)
 * map, using the calibration function of one film calibration dependence and that calibration's
 * background correction if it has one. Changes to the film, the dependencies or any mapping
 * setting all lead to CompleteData. CompleteData configures color map objects on the calling
 * thread and queues the pixel work on the shared command invoker, cancelling the queued run whose
 * id it still holds. The worker writes into the read-only Dose_ and RelThickness_ bitmaps by
 * lifting ReadOnly for the write, then raises ContentChanged. SetObjectData disables recomputation
 * while it restores settings and bitmaps, and some setters copy the user's choice into static
 * defaults that later instances start from.
 */
#pragma warning disable CS0436

using System;
using System.Linq;
using System.ComponentModel;

using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{
    #region CalibrationFilmQaWinCtrl

    /// <summary>
    /// The parameterless constructor validates against this license provider; the copy constructor
    /// and Clone do not repeat that check.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Dose map derived from exposed film using background correction and calibration. Obsolete implementation")]
    [DisplayName("Dose map (single scan) - obsolete")]
    [TreatmentObjectExclude]
    public class TreatmentObject_DoseFromFilm : TreatmentObject, ITreatmentObject_DoseDistribution
    {

        #region Icon

        /// <summary>
        /// User interface icon.
        /// </summary>
        public static System.Drawing.Icon Icon
        {
            get
            {
                // The same predefined icon is returned for every instance.
                return Resources.Icons.PreDef.DocRadiationWarning;
            }
        }

        #endregion

        #region Range input dialog

        /// <summary>
        /// Created on first use and then kept as one dialog shared by every instance and both range
        /// kinds (dose and relative thickness).
        /// </summary>
        static InputDialog RangeInputDialog_ = null;

        /// <summary>
        /// On the first call, builds the dialog around a new RangeScalarWinCtrl and, if any form is
        /// open, copies from the first open form, halves the width and centers it on that form.
        /// Later calls only copy from that form again and recover the existing control. Every call
        /// then loads the given range and unit and relabels it. Because the dialog is shared,
        /// callers read the edited value straight after ShowDialog, before anything else
        /// reconfigures it.
        /// </summary>
        static InputDialog RangeInputDialog(IRangeScalar Range, IUnitId UnitId)
        {
            // The first entry of Application.OpenForms serves as the reference form; with no open
            // form, the dialog keeps its own size and position.
            System.Windows.Forms.FormCollection MainForms = System.Windows.Forms.Application.OpenForms;
            RangeScalarWinCtrl RangeScalarWinCtrl;
            if (RangeInputDialog_ == null)
            {
                RangeScalarWinCtrl = new RangeScalarWinCtrl();
                RangeScalarWinCtrl.LabelText = "Range";
                RangeInputDialog_ = new InputDialog(RangeScalarWinCtrl, "User defined range to scale mapped image.\nMinimum/maximum of the range correspond with the minimum/maximum color channel value.\nValues outside the set range are truncated.\nToo wide range setting may lead to loss of accuracy.");
                if (MainForms.Count > 0)
                {
                    System.Windows.Forms.Form MainForm = MainForms[0];
                    RangeInputDialog_.CopyFrom(MainForm);
                    // Halving happens after CopyFrom, so the dialog ends up half the width it has
                    // after copying from the reference form.
                    RangeInputDialog_.Width /= 2;
                    RangeInputDialog_.CenterToForm(MainForm);
                }
            }
            else
            {
                if (MainForms.Count > 0) RangeInputDialog_.CopyFrom(MainForms[0]);
                // The dialog's client is an InputWinCtrl whose own client is the
                // RangeScalarWinCtrl created on the first call; both casts depend on that nesting.
                RangeScalarWinCtrl = ((RangeInputDialog_.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl);
            }
            RangeScalarWinCtrl.UnitId = UnitId;
            RangeScalarWinCtrl.Value = Range;
            // Replaces the initial "Range" label with the unit's name, so a unit named X shows as
            // "X range".
            RangeScalarWinCtrl.LabelText = UnitId.Name + " range";
            return RangeInputDialog_;
        }

        #endregion

        #region Constructor(s)

        public TreatmentObject_DoseFromFilm() : base()
        {
            // The license key must equal the string form of this type's GUID; on mismatch the
            // exception is thrown before Initialize, so no event handlers are attached.
            if (LicenseManager.Validate(typeof(TreatmentObject_DoseFromFilm), this).LicenseKey.CompareTo(typeof(TreatmentObject_DoseFromFilm).GUID.ToString()) != 0)
            {
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            }
            Initialize();
        }

        /// <summary>
        /// Copy constructor: Initialize runs first so handlers and the dependence list exist before
        /// the Film setter runs and recomputes. That setter replaces Dose_ and RelThickness_ with
        /// fresh empty bitmaps, so the next two lines put clones of the source's results back in.
        /// </summary>
        public TreatmentObject_DoseFromFilm(TreatmentObject_DoseFromFilm From) : base(From)
        {
            Initialize();
            Film = From.Film.CloneSmart();
            Dose_ = From.Dose_.CloneSmart();
            RelThickness_ = From.RelThickness_.CloneSmart();
            // The user-defined relative thickness range is cloned, so later edits on one copy do
            // not change the other.
            RangeRelThickness_UserDef_ = From.RangeRelThickness_UserDef_.CloneSmart() as IRangeScalar;
            // Needed because Dose_ and RelThickness_ were replaced after the Film setter last
            // built the array.
            UpdateBitmapManagedArray();
        }

        /// <summary>
        /// Shared setup for both constructors. Assigning null to Film creates an empty film named
        /// "Dose film" along with matching empty output bitmaps. Dependence changes, changes to a
        /// dependence object and changes to its content all route to CompleteData.
        /// </summary>
        void Initialize()
        {
            Film = null;
            DependenceChanged += new EventHandler(CompleteData);
            DependenceObjectChanged += new EventHandlerWithIndex(CompleteData);
            DependenceObjectContentChanged += new EventHandlerWithIndex(CompleteData);
            // The single declared dependence is a film calibration; CompleteData and the context
            // menu look it up by this interface type.
            Dependence = new ArrayReadOnlyScalar<TreatmentDependence>(new TreatmentDependence[] { new TreatmentDependence(typeof(ITreatmentObject_FilmCalibration)) }); // caution! FilmQaWinCtrl and childs to calibration
        }

        #endregion

        #region SerializableObject derivate

        /// <summary>
        /// Writes the base data under prefix_1, the deprecated per-unit dose ranges under prefix_2,
        /// and the settings and bitmaps under keys 11 to 20. Map types are stored by FullName and
        /// the reference channel as an int. Keys 19 and 20 are written only while the uniformity
        /// map is enabled, and SetObjectData reads them under the same condition, so the two
        /// methods must change together.
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.GetObjectData(prefix + "1", info, context); // TreatmentObject
            RangeDose_UserDef_.GetObjectData(prefix + "2", info, context); // deprecated :(
            info.AddValue(prefix + "11", AssignRelThicknessBitmap); // present
            info.AddValue(prefix + "12", RangeRelThickness_UserDef); // present
            info.AddValue(prefix + "13", AutoRangeDose); // present
            info.AddValue(prefix + "14", AutoRangeRelThickness); // present
            info.AddValue(prefix + "15", Film_); // serialized bitmaps are present
            info.AddValue(prefix + "16", Dose_);
            info.AddValue(prefix + "17", (int)ColorChannel_CalibrationReference_); // present
            info.AddValue(prefix + "18", BitmapColorMapType_.FullName); // present
            if (AssignRelThicknessBitmap)
            {
                info.AddValue(prefix + "19", BitmapColorMapType_RelativeThickness_.FullName); // present
                info.AddValue(prefix + "20", RelThickness_);
            }
        }

        /// <summary>
        /// While true, CompleteData returns at once, so restoring several properties does not start
        /// partial recomputations.
        /// </summary>
        bool SetObjectDataActive = false;

        /// <summary>
        /// Reads the keys in the order GetObjectData wrote them. AssignRelThicknessBitmap is read
        /// early because it decides whether keys 19 and 20 exist. The auto-range flags go to their
        /// backing fields, which skips their setters and so leaves the static defaults alone.
        /// </summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            SetObjectDataActive = true;
            try
            {
                prefix += "_";
                base.SetObjectData(prefix + "1", info, context); // TreatmentObject
                RangeDose_UserDef_.SetObjectData(prefix + "2", info, context); // deprecated :(
                // Goes through the setter, which rebuilds BitmapManagedArray and raises its change
                // event; the setter's CompleteData call returns because the flag is set.
                AssignRelThicknessBitmap = info.GetBoolean(prefix + "11");
                RangeRelThickness_UserDef_ = info.GetValue(prefix + "12", typeof(IRangeScalar)) as IRangeScalar;
                AutoRangeDose_ = info.GetBoolean(prefix + "13");
                AutoRangeRelThickness_ = info.GetBoolean(prefix + "14");
                // AssignFrom fills the existing film object, so the BitmapChanged subscription
                // made by the Film setter stays attached.
                Film_.AssignFrom(info.GetValue(prefix + "15", typeof(BitmapManaged)) as BitmapManaged);
                // Dose_ is kept read-only everywhere except for these brief writes.
                Dose_.ReadOnly = false;
                Dose_.AssignFrom(info.GetValue(prefix + "16", typeof(BitmapManaged)) as BitmapManaged);
                Dose_.ReadOnly = true;
                UpdateBitmapManagedArray();
                ColorChannel_CalibrationReference_ = (ColorChannel)info.GetInt32(prefix + "17");
                string BitmapColorMapType_FullName = info.GetString(prefix + "18");
                // First throws if the saved type name is not in this instance's list of map types;
                // the finally block still clears the flag.
                BitmapColorMapType = BitmapColorMapTypes.First((tx) => tx.FullName == BitmapColorMapType_FullName);
                if (AssignRelThicknessBitmap)
                {   
                    string BitmapColorMapType_RelativeThickness_FullName = info.GetString(prefix + "19");
                    // The saved uniformity map type must likewise be in its list, or First throws.
                    BitmapColorMapType_RelativeThickness = BitmapColorMapTypes_RelativeThickness.First((tx) => tx.FullName == BitmapColorMapType_RelativeThickness_FullName);
                    RelThickness_.ReadOnly = false;
                    RelThickness_.AssignFrom(info.GetValue(prefix + "20", typeof(BitmapManaged)) as BitmapManaged);
                    RelThickness_.ReadOnly = true;
                }
            }
            finally
            {
                // Resetting in finally keeps a failed restore from leaving recomputation switched
                // off for good.
                SetObjectDataActive = false;
            }
        }

        #endregion

        #region TreatmentObject derivate

        /// <summary>
        /// The published array holds film and dose, plus the uniformity bitmap only while it is
        /// enabled. It must be rebuilt whenever one of these objects is replaced or the toggle
        /// flips.
        /// </summary>
        protected virtual void UpdateBitmapManagedArray()
        {
            if (AssignRelThicknessBitmap) BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[] {Film_, Dose_, RelThickness_});
            else BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[] { Film_, Dose_ });
        }

        #region IBitmapManagedArrayRef
        
        const string txt_Film_Name = "Dose film";

        BitmapManaged Film_;
        /// <summary>
        /// The getter wraps the film in a new one-element array on every read. The setter accepts
        /// exactly one element and treats null as a request for a new empty film.
        /// </summary>
        public BitmapManaged[] Film
        {
            get
            {
                return new BitmapManaged[] { Film_ };
            }
            protected set
            {
                if (value == null) value = new BitmapManaged[] { BitmapManaged.New(txt_Film_Name) };
                // A wrong-length array is reported and ignored, and the current film and outputs
                // stay as they were.
                if (value.Length != 1)
                {
                    ExceptionRequest("TreatmentObject_DoseFromFilm.Film_set: Array size mismatch, value.Length = " + value.Length.ToString() + ", expected length is 1.");
                    return;
                }

                // Moves the BitmapChanged subscription from the old film to the new one, so edits
                // to the film's pixels start a recomputation.
                if (Film_ != null) Film_.BitmapChanged -= new EventHandler(CompleteData);
                Film_ = value[0];
                if (Film_ != null) Film_.BitmapChanged += new EventHandler(CompleteData);

                // Both outputs become new read-only instances of the film's runtime type, so
                // results from the previous film are dropped before recomputation.
                Dose_ = Film_.GetType().New() as BitmapManaged;
                Dose_.Name = txt_Dose_Name;
                Dose_.ReadOnly = true;
                RelThickness_ = Film_.GetType().New() as BitmapManaged;
                RelThickness_.Name = txt_RelThickness_Name;
                RelThickness_.ReadOnly = true;

                // Runs before the array update and the FilmChanged event, so listeners of
                // FilmChanged see the new Dose_ and RelThickness_ objects.
                CompleteData();
                UpdateBitmapManagedArray();

                if (FilmChanged != null) FilmChanged(this, new EventArgs());
            }
        }

        public event EventHandler FilmChanged;

        #endregion

        #region IBitmapManagedRef
        
        private static readonly string txt_Dose_Name = "Dose map";

        BitmapManaged Dose_;
        /// <summary>
        /// Returns a new one-element array on each read; the element is the live Dose_ object that
        /// the worker fills.
        /// </summary>
        public BitmapManaged[] Dose
        {
            get
            {
                return new BitmapManaged[] { Dose_ };
            }
        }

        #endregion

        #region IBitmapManagedArrayRef

        private static readonly string txt_RelThickness_Name = "Uniformity map";

        BitmapManaged RelThickness_;
        public BitmapManaged[] RelThickness
        {
            get
            {
                return new BitmapManaged[] { RelThickness_ };
            }
        }

        #endregion

        /// <summary>
        /// The uniformity bitmap counts only while it is enabled; otherwise an empty RelThickness_
        /// does not make the object invalid.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                return Dose_.IsNotNullOrEmpty() && Film_.IsNotNullOrEmpty() && (!AssignRelThicknessBitmap_ || RelThickness_.IsNotNullOrEmpty());
            }
        }

        /// <summary>
        /// Raised by the worker after new results are stored, and by CompleteData after it clears
        /// the outputs because dependencies are invalid.
        /// </summary>
        public override event EventHandler ContentChanged;

        #endregion

        #region ITreatmentObject_DoseDistribution prop
        
        /// <summary>
        /// These static defaults seed the flags of new instances. The AutoRange setters overwrite
        /// them, so the last choice made on any instance carries over to later ones.
        /// </summary>
        private static bool AutoRangeDose_Default = true;

        private static bool AutoRangeRelThickness_Default = true;

        /// <summary>
        /// Id of the most recently queued worker, or Guid.Empty when none is pending; it is used to
        /// cancel a superseded run.
        /// </summary>
        Guid WorkerId = Guid.Empty;

        /// <summary>
        /// Dose map types offered in the context menu; SetObjectData also looks a saved FullName up
        /// in this instance's copy.
        /// </summary>
        public static readonly Type[] BitmapColorMapTypes_Default = new Type[] { 
            typeof(BitmapColorMapFromCalibrationFunction),
            typeof(BitmapColorMapFromCalibrationFunction_RefChannelDoseDependentDensity),
            typeof(BitmapColorMapFromCalibrationFunction_TripleChannelDensity),
        };

        Type[] BitmapColorMapTypes = BitmapColorMapTypes_Default.CloneSmart();

        Type BitmapColorMapType_ = typeof(BitmapColorMapFromCalibrationFunction);
        /// <summary>
        /// The setter replaces null, or any type that does not derive from
        /// BitmapColorMapFromCalibrationFunction, with that base type. Assigning the current type
        /// does nothing; any other type starts a recomputation and raises the change event.
        /// </summary>
        public Type BitmapColorMapType
        {
            get
            {
                return BitmapColorMapType_;
            }
            set
            {
                if ((value == null) || !typeof(BitmapColorMapFromCalibrationFunction).IsAssignableFrom(value))
                    value = typeof(BitmapColorMapFromCalibrationFunction);
                if (BitmapColorMapType_ == value) return;
                BitmapColorMapType_ = value;
                CompleteData();
                if (BitmapColorMapTypeChanged != null) BitmapColorMapTypeChanged(this, new EventArgs());
            }
        }

        public event EventHandler BitmapColorMapTypeChanged;
        
        public static readonly Type[] BitmapColorMapTypes_RelativeThickness_Default = new Type[] { 
            typeof(BitmapColorMapTripleFromDosePixelToRelThickness)
        };

        /// <summary>
        /// SetObjectData looks the saved uniformity map type up in this per-instance list.
        /// </summary>
        Type[] BitmapColorMapTypes_RelativeThickness = BitmapColorMapTypes_RelativeThickness_Default.CloneSmart();

        Type BitmapColorMapType_RelativeThickness_ = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);
        /// <summary>
        /// Same coercion as BitmapColorMapType, with
        /// BitmapColorMapTripleFromDosePixelToRelThickness as the required base. A change
        /// recomputes even while the uniformity map is disabled.
        /// </summary>
        public Type BitmapColorMapType_RelativeThickness
        {
            get
            {
                return BitmapColorMapType_RelativeThickness_;
            }
            set
            {
                if ((value == null) || !typeof(BitmapColorMapTripleFromDosePixelToRelThickness).IsAssignableFrom(value))
                    value = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);
                if (BitmapColorMapType_RelativeThickness_ == value) return;
                BitmapColorMapType_RelativeThickness_ = value;
                CompleteData();
                if (BitmapColorMapType_RelativeThickness_Changed != null) BitmapColorMapType_RelativeThickness_Changed(this, new EventArgs());
            }
        }

        public event EventHandler BitmapColorMapType_RelativeThickness_Changed;
        
        /// <summary>
        /// Unlike the auto-range defaults, the setter never writes back to this static default.
        /// </summary>
        public static ColorChannel ColorChannel_CalibrationReference_Default = ColorChannel.Blue;
        ColorChannel ColorChannel_CalibrationReference_ = ColorChannel_CalibrationReference_Default;
        public ColorChannel ColorChannel_CalibrationReference
        {
            get
            {
                return ColorChannel_CalibrationReference_;
            }
            set
            {
                // An out-of-range enum value falls back to Blue.
                if (!Enum.IsDefined(typeof(ColorChannel), value)) value = ColorChannel.Blue;
                if (ColorChannel_CalibrationReference_ == value) return;
                ColorChannel_CalibrationReference_ = value;
                // Only map types that implement IBitmapColorDoseMapExtension use the reference
                // channel, so other types skip the recomputation; the change event is raised
                // either way.
                if ((BitmapColorMapType != null) && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType)) CompleteData();
                if (ColorChannel_CalibrationReferenceChanged != null) ColorChannel_CalibrationReferenceChanged(this, new EventArgs());
            }
        }

        public event EventHandler ColorChannel_CalibrationReferenceChanged;

        bool AutoRangeDose_ = AutoRangeDose_Default;
        public bool AutoRangeDose
        {
            get
            {
                return AutoRangeDose_;
            }
            set
            {
                if (AutoRangeDose_ == value) return;
                AutoRangeDose_ = value;
                // Also updates the static default, so new instances start with this choice.
                AutoRangeDose_Default = AutoRangeDose_;
                CompleteData();
                if (AutoRangeDoseChanged != null) AutoRangeDoseChanged(this, new EventArgs());
            }
        }
        public event EventHandler AutoRangeDoseChanged;

        bool AutoRangeRelThickness_ = AutoRangeRelThickness_Default;
        public bool AutoRangeRelThickness
        {
            get
            {
                return AutoRangeRelThickness_;
            }
            set
            {
                if (AutoRangeRelThickness_ == value) return;
                AutoRangeRelThickness_ = value;
                AutoRangeRelThickness_Default = AutoRangeRelThickness_;
                // The relative thickness range is read only by the uniformity map and by extension
                // map types, so a recomputation is needed only when one of them is in use.
                if (AssignRelThicknessBitmap || ((BitmapColorMapType != null) && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType))) CompleteData();
                if (AutoRangeRelThicknessChanged != null) AutoRangeRelThicknessChanged(this, new EventArgs());
            }
        }
        public event EventHandler AutoRangeRelThicknessChanged;

        /// <summary>
        /// Static user ranges keyed by unit name: absorbed dose 0 to 5, dose equivalent 0 to 1,
        /// exposure 0 to 1. CompleteData picks the entry whose key matches the unit name a map
        /// channel reports.
        /// </summary>
        public static ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef_Default = new ArrayOfAnyType<string, IRangeScalar>(
            new string[] { UnitId.RadiationAbsorbedDose.Name, UnitId.RadiationDoseEquivalent.Name, UnitId.RadiationExposure.Name },
            new IRangeScalar[] { new RangeScalar(0, 5), new RangeScalar(0, 1), new RangeScalar(0, 1) });
        /// <summary>
        /// Per-instance table built from the default's keys and values; it is still serialized
        /// under key 2 and read back by SetObjectData.
        /// </summary>
        ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>(
            RangeDose_UserDef_Default.ToIndexArray(),
            RangeDose_UserDef_Default.ToObjectArray().Clone() as IRangeScalar[]); // deprecated
        public ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef
        {
            get
            {
                return RangeDose_UserDef_;
            }
            set
            {
                // Null restores the static default entries.
                if (value == null) value = new ArrayOfAnyType<string, IRangeScalar>(RangeDose_UserDef_Default.ToIndexArray(), RangeDose_UserDef_Default.ToObjectArray());
                // Only reference equality is checked, so assigning the same table does nothing;
                // the menu handler assigns a clone so its edit gets through.
                if (RangeDose_UserDef_ == value) return;
                // The new table holds only keys present in the default. Each value is stored by
                // reference here and cloned into the static default for later instances.
                RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>();
                foreach (string IndexArrayElement in RangeDose_UserDef_Default.ToIndexArray())
                {
                    RangeDose_UserDef_[IndexArrayElement] = value[IndexArrayElement];
                    RangeDose_UserDef_Default[IndexArrayElement] = value[IndexArrayElement].CloneSmart();
                }
                // In manual mode this recomputes directly. In auto mode, switching auto off
                // recomputes through the AutoRangeDose setter, so either path recomputes once.
                if (!AutoRangeDose) CompleteData();
                else AutoRangeDose = false;
                if (RangeDose_UserDef_Changed != null) RangeDose_UserDef_Changed(this, new EventArgs());
            }
        }
        public event EventHandler RangeDose_UserDef_Changed;

        /// <summary>
        /// A default of 0.95 to 1.05 spans five percent on either side of a relative thickness of
        /// 1.
        /// </summary>
        public static IRangeScalar RangeRelThickness_UserDef_Default = new RangeScalar(0.95, 1.05);
        IRangeScalar RangeRelThickness_UserDef_ = RangeRelThickness_UserDef_Default.Clone() as IRangeScalar;
        public IRangeScalar RangeRelThickness_UserDef
        {
            get
            {
                return RangeRelThickness_UserDef_;
            }
            set
            {
                if (value == null) value = RangeRelThickness_UserDef_Default.Clone() as IRangeScalar;
                // Reference comparison again; the dialog returns its control's value, and whether
                // that is a new object decides if this short-circuits.
                if (RangeRelThickness_UserDef_ == value) return;
                RangeRelThickness_UserDef_ = value;
                RangeRelThickness_UserDef_Default = RangeRelThickness_UserDef_.Clone() as IRangeScalar;
                // As with the dose range, a user range either recomputes in manual mode or turns
                // auto mode off, and that setter recomputes.
                if (!AutoRangeRelThickness)
                {
                    if (BitmapColorMapType != null) CompleteData();
                }
                else AutoRangeRelThickness = false;
                if (RangeRelThickness_UserDef_Changed != null) RangeRelThickness_UserDef_Changed(this, new EventArgs());
            }
        }
        public event EventHandler RangeRelThickness_UserDef_Changed;

        bool AssignRelThicknessBitmap_ = false;
        public bool AssignRelThicknessBitmap
        {
            get
            {
                return AssignRelThicknessBitmap_;
            }
            set
            {
                if (AssignRelThicknessBitmap_ == value) return;
                AssignRelThicknessBitmap_ = value;
                // The array is rebuilt before recomputing, so the uniformity bitmap is published
                // or withdrawn together with the setting.
                UpdateBitmapManagedArray();
                if (BitmapColorMapType != null) CompleteData();
                if (AssignRelThicknessBitmapChanged != null) AssignRelThicknessBitmapChanged(this, new EventArgs());
            }
        }
        public event EventHandler AssignRelThicknessBitmapChanged;

        #endregion

        #region IContextMenuStripItemsRef

        /// <summary>
        /// Builds new menu items on every call. The items are rebuild, dose mapping method,
        /// uniformity map and reference color channel, each with check marks and enabled states
        /// taken from current settings. The rebuild item reads "Built" when Dose_ is empty and
        /// "Rebuilt" otherwise, and is enabled only with a non-empty film and valid dependencies.
        /// </summary>
        public System.Windows.Forms.ToolStripItem[] ContextMenuStripItems(System.Windows.Forms.ToolStripItem sender)
        {
            System.Collections.ArrayList Items = new System.Collections.ArrayList();

            TreatmentDependence[] CalibrationDependenceArray = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), true);
            CalibrationFunction CalibrationFunction = null;
            // A clone of the calibration function is taken only when exactly one calibration
            // dependence is found; otherwise it stays null and the user-defined dose range item is
            // disabled, since its handler reads CalibrationFunction.UnitId.
            if (CalibrationDependenceArray.Length == 1) CalibrationFunction = ((CalibrationDependenceArray[0].Obj as ITreatmentObject_FilmCalibration).CalibrationFunction.Clone() as CalibrationFunction);

            // rebuild
            Items.Add(BaseControl.ToolStripMenuItemNew(TreatmentObject.IconRebuilt.ToBitmap(ToolStripMenuItemIconSize), "Rebuilt".If(!Dose_.IsEmpty) + "Built".If(Dose_.IsEmpty) + " '" + txt_Dose_Name + "' and '" + txt_RelThickness_Name + ("'").If(AssignRelThicknessBitmap_), CompleteData, false, Film_.IsNotNullOrEmpty() && Dependence_AllValid));

            // dose mapping method varieties
            ColorChannel[] ColorChannels = ((ColorsRGB.Red | ColorsRGB.Green | ColorsRGB.Blue).ToColorChannels());

            // Submenu listing every entry of BitmapColorMapTypes, followed by the dose range
            // options.
            System.Windows.Forms.ToolStripMenuItem mi_DoseCalculationMode = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.ColorMapCalibration.ToBitmap(ToolStripMenuItemIconSize), "Dose mapping method");

            // A type without IBitmapColorDoseMapExtension becomes a single item that selects it.
            // An extension type becomes a submenu of the red, green and blue channels. A throwaway
            // instance of each type supplies its icon, drawn at full saturation for the current
            // selection and at 0.1 otherwise.
            BitmapColorMapTypes.Convert((Type bcmtx) =>
            {
                if (!typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(bcmtx))
                {
                    return BaseControl.ToolStripMenuItemNew(
                        (((BitmapColorMap)(bcmtx.New())).Icon.ToBitmap(ToolStripMenuItemIconSize)).TransformSaturation(((BitmapColorMapType == bcmtx) ? 1f : 0.1f)),
                        bcmtx.DisplayName(),
                        (ss, ee) => BitmapColorMapType = bcmtx,
                        BitmapColorMapType == bcmtx);
                }
                else
                {
                    System.Windows.Forms.ToolStripMenuItem mi = BaseControl.ToolStripMenuItemNew(
                        (((BitmapColorMap)(bcmtx.New())).Icon.ToBitmap(ToolStripMenuItemIconSize)).TransformSaturation(((BitmapColorMapType == bcmtx) ? 1f : 0.1f)),
                        bcmtx.DisplayName());
                    ColorChannels.Convert((ccx) =>
                        BaseControl.ToolStripMenuItemNew(
                            ccx.ToIcon().ToBitmap(ToolStripMenuItemIconSize).TransformSaturation((ccx == ColorChannel_CalibrationReference) ? 1f : 0.1f),
                            ccx.DisplayName(),
                            (ss, ee) =>
                            {
                                // The channel is set first. Switching from one extension type to
                                // another can recompute twice, once in the channel setter and once
                                // in the type setter, and the second call cancels the first queued
                                // worker if its id is still held. From a non-extension type, only
                                // the type setter recomputes.
                                ColorChannel_CalibrationReference = ccx;
                                BitmapColorMapType = bcmtx;
                            }
                        )
                    ).Iterate((tsmix) => mi.DropDownItems.Add(tsmix));
                    return mi;
                }
            }
            ).Iterate((tsmix) => mi_DoseCalculationMode.DropDownItems.Add(tsmix));

            // Separates the map type choices from the range options.
            mi_DoseCalculationMode.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());

            // auto scale dose range
            mi_DoseCalculationMode.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Auto scale dose range", (ss, ee) => AutoRangeDose = true, AutoRangeDose));

            // user defined dose range
            mi_DoseCalculationMode.DropDownItems.Add(
                BaseControl.ToolStripMenuItemNew(
                    "User defined dose range", 
                    (ss, ee) => 
                    {
                        // The dialog opens with the stored range for the calibration unit's name.
                        // On OK the edit goes into the instance table, and a clone is assigned so
                        // the setter's reference check lets it through and then turns auto mode
                        // off or recomputes.
                        InputDialog RangeScalarInputDialog = RangeInputDialog(RangeDose_UserDef[CalibrationFunction.UnitId.Name], CalibrationFunction.UnitId);
                        if (RangeScalarInputDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            RangeDose_UserDef_[CalibrationFunction.UnitId.Name] = ((RangeScalarInputDialog.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl).Value;
                            RangeDose_UserDef = RangeDose_UserDef_.Clone() as ArrayOfAnyType<string, IRangeScalar>;
                        }
                    },
                    !AutoRangeDose, CalibrationFunction != null)
                );

            // Added after its dropdown has been filled.
            Items.Add(mi_DoseCalculationMode);

            // The icon shows whether the uniformity map is on. The first entry toggles it, and the
            // range items below mirror those under the reference channel menu.
            System.Windows.Forms.ToolStripMenuItem mi_UniformityMap = BaseControl.ToolStripMenuItemNew(AssignRelThicknessBitmap ? Resources.Icons.PreDef.FilmRelThicknessVariable.ToBitmap(ToolStripMenuItemIconSize) : Resources.Icons.PreDef.FilmRelThicknessConst.ToBitmap(ToolStripMenuItemIconSize), "Uniformity map");
            mi_UniformityMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Calculate uniformity map (relative thickness)", (ss, ee) => AssignRelThicknessBitmap = !AssignRelThicknessBitmap, AssignRelThicknessBitmap));
            mi_UniformityMap.DropDownItems.SeparatorAdd();
            mi_UniformityMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Auto scale relative thickness range", (ss, ee) => AutoRangeRelThickness = true, AutoRangeRelThickness));
            mi_UniformityMap.DropDownItems.Add(
                BaseControl.ToolStripMenuItemNew(
                    "User defined relative thickness range ",
                    (ss, ee) =>
                    {
                        // Reuses the shared dialog with relative length as the unit.
                        InputDialog RangeScalarInputDialog = RangeInputDialog(RangeRelThickness_UserDef, UnitId.RelativeLength);
                        if (RangeScalarInputDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            RangeRelThickness_UserDef = ((RangeScalarInputDialog.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl).Value;
                    },
                    !AutoRangeRelThickness)
                );
            // The uniformity submenu goes in between the mapping method and reference channel
            // entries.
            Items.Add(mi_UniformityMap);


            // reference color channel subset
            System.Windows.Forms.ToolStripMenuItem mi_ReferenceColorChannel = BaseControl.ToolStripMenuItemNew_NameSelector(ColorChannel_CalibrationReference.ToIcon().ToBitmap(ToolStripMenuItemIconSize), "Reference color channel",
                ColorChannels.Convert((ccx) => ccx.DisplayName()),
                ColorChannel_CalibrationReference.DisplayName(),
                (ss, ee) => ColorChannel_CalibrationReference = ColorChannels.First((ccx) => ccx.DisplayName() == (ss as System.Windows.Forms.ToolStripMenuItem).Text));
            // Enabled only for extension map types, the only ones that use a reference channel.
            // The selection handler finds the channel whose display name equals the clicked item's
            // text.
            mi_ReferenceColorChannel.Enabled = BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType);

            // The relative thickness range items that follow repeat those in the uniformity
            // submenu.
            mi_ReferenceColorChannel.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());

            // auto scale relative thickness range
            mi_ReferenceColorChannel.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Auto scale relative thickness range", (ss, ee) => AutoRangeRelThickness = true, AutoRangeRelThickness));

            // user defined relative thickness range
            mi_ReferenceColorChannel.DropDownItems.Add(
                                    BaseControl.ToolStripMenuItemNew(
                    "User defined relative thickness range ", 
                    (ss, ee) =>
                    {
                        InputDialog RangeScalarInputDialog = RangeInputDialog(RangeRelThickness_UserDef, UnitId.RelativeLength);
                        if (RangeScalarInputDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            RangeRelThickness_UserDef = ((RangeScalarInputDialog.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl).Value;
                    },
                    !AutoRangeRelThickness)
                );

            // The ArrayList of items is converted to the typed array the menu needs.
            return Items.ToArray<System.Windows.Forms.ToolStripItem>();
        }

        #endregion

        #region CompleteData()

        /// <summary>
        /// Does nothing while restoring or while the film is empty. Invalid dependencies clear both
        /// outputs. Otherwise it requires one calibration dependence with an object and at most one
        /// background dependence on that calibration, reporting any other case. It then cancels the
        /// pending worker, builds the configured color maps and bitmap copies here, and queues the
        /// pixel work.
        /// </summary>
        void CompleteData()
        {
            // Suppressed while SetObjectData restores properties one by one.
            if (SetObjectDataActive) return;
            try
            {
                if (Film_.IsNotNullOrEmpty())
                {
                    if (Dependence_AllValid)
                    {
                        TreatmentDependence[] CalibrationDependenceArray = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), true);
                        // Requires exactly one match and a non-null object; any other case ends in
                        // the report further down.
                        if ((CalibrationDependenceArray.Length == 1) && (CalibrationDependenceArray[0].Obj != null))
                        {
                            // The background is searched among the calibration object's
                            // dependencies rather than this object's, and a background is
                            // optional.
                            TreatmentDependence[] FilmBackgroundDependenceArray = TreatmentObject.Dependence_Find(typeof(ITreatmentObject_FilmBackground), true, CalibrationDependenceArray[0].Obj.Dependence);
                            if (FilmBackgroundDependenceArray.Length <= 1)
                            {
                                // A still-pending run would map with outdated settings, so it is
                                // cancelled before a new one is queued.
                                if (WorkerId != Guid.Empty)
                                {
                                    TreatmentObject.BitmapManagedCommandInvoker.Cancel(WorkerId);
                                    WorkerId = Guid.Empty;
                                }

                                ITreatmentObject_FilmBackground Background = null;
                                if (FilmBackgroundDependenceArray.Length == 1)
                                    Background = FilmBackgroundDependenceArray[0].Obj as ITreatmentObject_FilmBackground;

                                // The worker maps with a cloned snapshot of the calibration
                                // function.
                                CalibrationFunction CalibrationFunction = ((CalibrationDependenceArray[0].Obj as ITreatmentObject_FilmCalibration).CalibrationFunction.Clone() as CalibrationFunction);
                                // The BitmapColorMapType setter guarantees a type derived from
                                // BitmapColorMapFromCalibrationFunction, which this cast relies
                                // on.
                                BitmapColorMapFromCalibrationFunction BitmapColorMap = (BitmapColorMapType.New() as BitmapColorMapFromCalibrationFunction);
                                BitmapColorMap.CalibrationFunction = CalibrationFunction;
                                // In manual mode each channel takes the user range stored under
                                // the unit name that the map reports for it. For example, a
                                // channel in absorbed dose gets the 0 to 5 range by default. A
                                // null entry leaves that channel's own range unchanged.
                                if (!AutoRangeDose)
                                {
                                    ColorsRGB.AnyColor.ToColorChannels().Iterate((ccx) =>
                                    {
                                        IRangeScalar Range = RangeDose_UserDef[BitmapColorMap.UnitId[ccx].Name];
                                        if (Range != null) BitmapColorMap.Range[ccx] = Range;
                                    }
                                    );
                                }

                                // Extension maps receive the reference channel. In manual mode,
                                // every channel whose unit Guid equals RelativeLength also
                                // receives the user relative thickness range.
                                if ((BitmapColorMap as BitmapColorMapFromCalibrationFunction) is IBitmapColorDoseMapExtension)
                                {
                                    IBitmapColorDoseMapExtension IBitmapColorDoseMapExtension = (BitmapColorMap as BitmapColorMapFromCalibrationFunction) as IBitmapColorDoseMapExtension;
                                    IBitmapColorDoseMapExtension.ColorChannel_CalibrationReference = ColorChannel_CalibrationReference;
                                    if (!AutoRangeRelThickness)
                                    {
                                        ColorsRGB.AnyColor.ToColorChannels().Iterate((ccx) =>
                                        {
                                            if (BitmapColorMap.UnitId[ccx].Guid == UnitId.RelativeLength.Guid) BitmapColorMap.Range[ccx] = RangeRelThickness_UserDef;
                                        }
                                        );
                                    }
                                }

                                // The worker uses this local, so toggling the uniformity map after
                                // queuing does not change a run already scheduled.
                                bool AssignRelThicknessBitmap = this.AssignRelThicknessBitmap;
                                BitmapColorMapTripleFromDosePixelToRelThickness BitmapColorMap_RelativeThickness = null;
                                if (AssignRelThicknessBitmap)
                                {
                                    // The uniformity map shares the calibration snapshot. In
                                    // manual mode the user range goes to all channels, and a null
                                    // range leaves them unchanged.
                                    BitmapColorMap_RelativeThickness = BitmapColorMapType_RelativeThickness.New() as BitmapColorMapTripleFromDosePixelToRelThickness;
                                    BitmapColorMap_RelativeThickness.CalibrationFunction = CalibrationFunction;
                                    if (!AutoRangeRelThickness)
                                    {
                                        ColorsRGB.AnyColor.ToColorChannels().Iterate((ccx) =>
                                        {
                                            if (RangeRelThickness_UserDef != null) BitmapColorMap_RelativeThickness.Range[ccx] = RangeRelThickness_UserDef;
                                        });
                                    }
                                }

                                // defensive copy of 'Film_' for possible ProgressStatusRequest-locks by GUI access during asynchronous execution
                                BitmapManaged Dose = Film_.CloneSmart();
                                // Captured now for the worker's progress messages.
                                string Film_Name = Film_.Name;
                                // The output name includes the map's name, so the map used is
                                // visible in the result.
                                Dose.Name = txt_Dose_Name + " (" + BitmapColorMap.Name + ")";
                                Dose.Uri = null;
                                // reassignment of 'Frames'
                                if ((Dose.Frames == null || Dose.Frames.Length == 0) && Dose_ != null && Dose_.Frames.Length > 0)
                                {
                                    // When the film copy has no frames, the previous dose map's
                                    // frames are cloned and only those lying entirely within the
                                    // new bitmap are kept. For a 100 by 80 bitmap, a frame at x 90
                                    // with width 20 reaches x 110 and is dropped.
                                    System.Drawing.RectangleF DoseRectangleF = Dose.Size.ToSizeF().ToRectangleF();
                                    Dose.Frames = (~Dose_.Frames)
                                        .Convert<BitmapRegionSelector, BitmapRegionSelector>((brsx) => brsx.CloneSmart())
                                        .Filter<BitmapRegionSelector>((brsx) => (brsx != null) && DoseRectangleF.Contains(brsx.Frame));
                                }

                                BitmapManaged RelThickness = null;
                                if (AssignRelThicknessBitmap)
                                {
                                    // Starts from a copy of the film, and all three channels are
                                    // declared relative length because the uniformity map stores
                                    // thickness ratios.
                                    RelThickness = Film_.Clone() as BitmapManaged;
                                    RelThickness.Name = txt_RelThickness_Name + " (" + BitmapColorMap.Name + ")";
                                    RelThickness.Uri = null;
                                    RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Red] = UnitId.RelativeLength;
                                    RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Green] = UnitId.RelativeLength;
                                    RelThickness.ImageContext.ImageInfo.UnitId[ColorChannel.Blue] = UnitId.RelativeLength;
                                    // reassignment of 'Frames'
                                    if ((RelThickness.Frames == null || RelThickness.Frames.Length == 0) && RelThickness_ != null && RelThickness_.Frames.Length > 0)
                                    {
                                        // Same frame carry-over as for the dose map, but taken
                                        // from the previous uniformity bitmap.
                                        System.Drawing.RectangleF RelThicknessRectangleF = RelThickness.Size.ToSizeF().ToRectangleF();
                                        RelThickness.Frames = (~RelThickness_.Frames)
                                            .Convert<BitmapRegionSelector, BitmapRegionSelector>((brsx) => brsx.CloneSmart())
                                            .Filter<BitmapRegionSelector>((brsx) => (brsx != null) && RelThicknessRectangleF.Contains(brsx.Frame));
                                    }
                                }
                                // The invoker returns the task id that is stored in WorkerId. The
                                // delegate works only on the prepared copies and configured maps,
                                // and touches the live outputs only to store finished results.
                                WorkerId = TreatmentObject.BitmapManagedCommandInvoker.Assign(delegate(BitmapManagedCommandArgs args)
                                {
                                    try
                                    {
                                        // The reference channel appears in the message only for
                                        // extension map types.
                                        ProgressStatusRequest("Generating dose map '" + Film_Name + "' using '" + BitmapColorMap.GetType().DisplayName() + "'"
                                            + (" (reference '" + (ColorChannel_CalibrationReference).DisplayName() + "') ").If((BitmapColorMap as BitmapColorMapFromCalibrationFunction) is IBitmapColorDoseMapExtension)
                                            + ".");
                                        // Background correction is applied to the copy before
                                        // mapping, and the pixel snapshot below is taken after it.
                                        if (Background != null) Background.CorrectBackground(Dose);
                                        BitmapManaged DosePixelValue = null;
                                        // The uniformity map needs the pixel values from before
                                        // dose mapping as well as the mapped dose, so a clone is
                                        // taken before Map changes Dose.
                                        if (AssignRelThicknessBitmap) DosePixelValue = Dose.Clone() as BitmapManaged;
                                        BitmapColorMap.Map(Dose);
                                        if (AssignRelThicknessBitmap)
                                        {
                                            // The uniformity result is stored before the dose
                                            // result.
                                            BitmapColorMap_RelativeThickness.Map(RelThickness, Dose, DosePixelValue);
                                            RelThickness_.ReadOnly = false;
                                            RelThickness_.AssignFrom(RelThickness);
                                            RelThickness_.ReadOnly = true;
                                            ProgressStatusRequest("Uniformity map '" + Film_Name + "' finished.");                                            
                                        }
                                        Dose_.ReadOnly = false;
                                        Dose_.AssignFrom(Dose);    
                                        Dose_.ReadOnly = true;
                                        ProgressStatusRequest("Dose map '" + Film_Name + "' finished.");
                                        
                                        // DataChanged is set before ContentChanged, so listeners
                                        // see the object already marked as changed.
                                        DataChanged = true;

                                        if (ContentChanged != null) ContentChanged(this, new EventArgs());
                                    }
                                    catch (Exception err)
                                    {
                                        // Worker failures are reported, and the outputs keep
                                        // whatever they held before this run.
                                        ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData.Worker: Exception calculating dose map.", err);
                                    }
                                    finally
                                    {                                        
                                        // Cleared in finally so a failed run does not leave a
                                        // stale id for the next CompleteData to cancel, unless a newer
                                        // worker has been queued since.
                                        if (WorkerId == args.TaskGuid) WorkerId = Guid.Empty;
                                    }
                                }                                
                                );
                            }
                            else ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData: Calibration has more than one background dependence assigned."); 
                        }
                        else ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData: More than one calibration dependence assigned.");
                    }
                    else
                    {
                        // Invalid dependencies clear both outputs so stale maps from an earlier
                        // calibration do not remain; ReadOnly is lifted only for the clear.
                        Dose_.ReadOnly = false;
                        Dose_.BitmapClear();
                        Dose_.ReadOnly = true;
                        RelThickness_.ReadOnly = false;
                        RelThickness_.BitmapClear();
                        RelThickness_.ReadOnly = true;
                        // The wording follows the number of declared dependencies, singular for
                        // one and plural otherwise.
                        ExceptionRequest("'" + Film_.Name + "' dose map cannot be generated since " + ((Dependence.Length == 1) ? "dependence is" : "dependencies are") + " not valid.");
                        if (ContentChanged != null) ContentChanged(this, new EventArgs());
                    }
                }
            }
            catch (Exception err)
            {
                // Covers failures during setup on the calling thread; exceptions inside the queued
                // worker are caught there.
                ExceptionRequest("TreatmentObject_DoseFromFilm.CompleteData: Exception auto completing data.", err);
            }
        }

        /// <summary>
        /// Adapts CompleteData to the EventHandler signature used by the film's BitmapChanged and
        /// the dependence change events.
        /// </summary>
        void CompleteData(object sender, EventArgs e)
        {
            CompleteData();
        }

        #endregion

        #region ICloneable

        
        /// <summary>
        /// Goes through the copy constructor, so a clone keeps the source's film, results and
        /// ranges without a new license check.
        /// </summary>
        public override object Clone()
        {
            return new TreatmentObject_DoseFromFilm(this);
        }

        #endregion
    }

    #endregion
}
