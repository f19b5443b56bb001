/*
 * Builds a background-corrected copy of a calibration film scan and keeps it next to the original,
 * on top of the table-based film calibration it inherits. Assigning Film replaces the corrected
 * bitmap with a new read-only one of the same type, then CompleteData clones the film, carries
 * over frames from the previous corrected bitmap when the clone has none, and queues background
 * correction through BitmapManagedCommandInvoker. The queued work copies the result into
 * FilmCorr_, sets the calibration function's scanner header and raises ContentChanged. Changes to
 * the film bitmap, the background dependence or the calibration function start these steps again,
 * and WorkerId holds the latest queued task so an earlier one can be cancelled.
 */
using Basics;
using BasicsWinCtrl;
using System;
using ManagedResources = Resources;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using SerializationInfo = Basics.ISerializationInfo;
using StreamingContext = Basics.IStreamingContext;

namespace FilmQaWinCtrl
{
    using static DrawingFormsExtensions;

    /// <summary>
    /// Treatment object film calibration from scan.
    /// </summary>
    [DisplayName("Film calibration (single scan)")]
    [Description("Film calibration defined by single film scan (multiple regions of known exposure) with background compensation.")]
    [LicenseProvider(typeof(BaseLicenseProvider))]
    public partial class TreatmentObject_FilmCalibrationFromBitmap : TreatmentObject_FilmCalibrationFromTable, ITreatmentObject_FilmCalibrationFromBitmap
    {
        /// <summary>
        /// Icon.
        /// </summary>
        public static new Icon Icon => ManagedResources.Icons.PreDef.FilmCalibration;
        const string txt_Film_Name = "Calibration film";

        /// <summary>
        /// Guid of worker corresponding to latest invovation to prevent cancelled previous command to complete first.
        /// </summary>
        Guid WorkerId = Guid.Empty;

        /// <summary>
        /// Initializes the object by defining license.
        /// </summary>
        public TreatmentObject_FilmCalibrationFromBitmap() : base()
        {
            // The granted license key must equal the string form of this type's GUID, otherwise
            // construction stops before any handler is attached.
            if (LicenseManager.Validate(typeof(TreatmentObject_FilmCalibrationFromBitmap), this).LicenseKey.CompareTo(typeof(TreatmentObject_FilmCalibrationFromBitmap).GUID.ToString()) != 0)
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            // Initialize assigns null to Film, and the setter turns that into an empty named film
            // plus a read-only corrected bitmap, so both fields are non-null once construction
            // ends.
            Initialize();
        } //TreatmentObject_FilmCalibrationFromBitmap

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="From"></param>
        public TreatmentObject_FilmCalibrationFromBitmap(TreatmentObject_FilmCalibrationFromBitmap From) : base(From)
        {
            // Initialize runs first so the handlers and the default dependence exist before Film
            // is assigned, because the Film setter already calls CompleteData.
            Initialize();
            if (From.Film_ != null) Film = From.Film_.Clone() as BitmapManaged;
            // Done after assigning Film, because the setter replaces FilmCorr_ with a new empty
            // bitmap.
            if (From.FilmCorr_ != null) FilmCorr_ = From.FilmCorr_.Clone() as BitmapManaged;
            // Rebuilt here because FilmCorr_ was replaced after the setter had built the array.
            UpdateBitmapManagedArray();
        }

        void Initialize()
        {
            Film = null;
            // A change to the background dependence, to its object or to that object's content
            // regenerates the corrected film.
            DependenceChanged += new EventHandler(CompleteData);
            DependenceObjectChanged += new EventHandlerWithIndex(CompleteData);
            DependenceObjectContentChanged += new EventHandlerWithIndex(CompleteData);
            // One dependence slot that accepts any ITreatmentObject_FilmBackground and defaults to
            // the blank background type.
            Dependence = new ArrayReadOnlyScalar<TreatmentDependence>(new TreatmentDependence[] { new TreatmentDependence(typeof(ITreatmentObject_FilmBackground)) { TypeDefault = typeof(TreatmentObject_FilmBackgroundBlank) } });
            // The scanner header is refreshed both when the calibration function is replaced and
            // when its content changes.
            CalibrationFunctionChanged += new EventHandler(UpdateCalibrationFunctionScannerHeader);
            CalibrationFunctionContentChanged += new EventHandler(UpdateCalibrationFunctionScannerHeader);
        } //Initialize

        /// <summary>
        /// Serializes object.
        /// </summary>
        /// <param name="prefix">Prefix of serialized variables to guarantee uniqueness</param>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public override void GetObjectData(string prefix, SerializationInfo info, StreamingContext context)
        {
            // Keys are nested, so prefix "X" stores base data under
            // "X_TreatmentObject_FilmCalibrationFromTable" and the film under "X_Film_";
            // SetObjectData must build the same keys.
            prefix += "_";
            base.GetObjectData(prefix + nameof(TreatmentObject_FilmCalibrationFromTable), info, context);
            info.AddValue(prefix + nameof(Film_), Film_);
            info.AddValue(prefix + nameof(FilmCorr_), FilmCorr_);
        } //GetObjectData

        /// <summary>
        /// Deserializes object.
        /// </summary>
        /// <param name="prefix">Prefix of serialized variables to guarantee uniqueness</param>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public override void SetObjectData(string prefix, SerializationInfo info, StreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + nameof(TreatmentObject_FilmCalibrationFromTable), info, context);
            // Data is assigned into the existing instance rather than through the Film setter, so
            // the BitmapChanged subscription stays attached and no new corrected bitmap is
            // created.
            Film_.AssignFrom(info.GetValue(prefix + nameof(Film_), typeof(BitmapManaged)) as BitmapManaged);
            // FilmCorr_ is kept read-only outside short guarded writes: it is unlocked, assigned
            // and locked again.
            FilmCorr_.ReadOnly = false;
            FilmCorr_.AssignFrom(info.GetValue(prefix + nameof(FilmCorr_), typeof(BitmapManaged)) as BitmapManaged);
            FilmCorr_.ReadOnly = true;
            UpdateBitmapManagedArray();
            UpdateFilmFramesRegionTypesAvailable();
        }

        /// <summary>
        /// Updates BitmapManagedArray.
        /// </summary>
        protected virtual void UpdateBitmapManagedArray()
        {
            UpdateFilmFramesRegionTypesAvailable();
            // Film_ comes before FilmCorr_, so UpdateCalibrationFunctionScannerHeader prefers the
            // original film's source info.
            BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[] { Film_, FilmCorr_ });
        }

        private BitmapManaged Film_;
        private BitmapManaged FilmCorr_;

        /// <summary>
        /// BitmapRegionSelector.RegionTypes for Background and Frames available.
        /// </summary>
        static BitmapRegionSelector.RegionTypes[] FramesRegionTypesAvailableDefault = new BitmapRegionSelector.RegionTypes[] { BitmapRegionSelector.RegionTypes.Ellipse, BitmapRegionSelector.RegionTypes.FreeForm, BitmapRegionSelector.RegionTypes.Rectangle };

        /// <summary>
        /// Both bitmaps get the same region types, and Ellipse frames default to the absorbed dose
        /// unit.
        /// </summary>
        private void UpdateFilmFramesRegionTypesAvailable()
        {
            if (Film_ != null)
            {
                Film_.FramesRegionTypesAvailable = FramesRegionTypesAvailableDefault;
                Film_.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.Ellipse] = UnitId.RadiationAbsorbedDose;
            }
            if (FilmCorr_ != null)
            {
                FilmCorr_.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.Ellipse] = UnitId.RadiationAbsorbedDose;
                FilmCorr_.FramesRegionTypesAvailable = FramesRegionTypesAvailableDefault;
            }
        }

        const string txt_FilmCorr_Name = "Calibration film corrected";
        /// <summary>
        /// Film to be used for calibration.
        /// </summary>
        public BitmapManaged Film
        {
            get { return Film_; }
            protected set
            {
                // Null becomes an empty film named txt_Film_Name, so Film is never null after the
                // setter runs.
                if (value == null) value = BitmapManaged.New(txt_Film_Name);
                // Unsubscribing from the old film keeps a replaced film from still triggering
                // regeneration.
                if (Film_ != null) Film_.BitmapChanged -= new EventHandler(CompleteData);
                Film_ = value;
                if (Film_ != null) Film_.BitmapChanged += new EventHandler(CompleteData);
                // The corrected bitmap becomes a new instance of the film's runtime type, which
                // discards any previous corrected data.
                FilmCorr_ = Film_.GetType().New() as BitmapManaged;
                FilmCorr_.Name = txt_FilmCorr_Name;
                FilmCorr_.ReadOnly = true;
                CompleteData();
                // Runs after FilmCorr_ was replaced, so the array points to the new corrected
                // bitmap.
                UpdateBitmapManagedArray();
                FilmChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event indicating changed film.
        /// </summary>
        public event EventHandler FilmChanged;

        /// <summary>
        /// Film corrected by background.
        /// </summary>
        public BitmapManaged FilmCorrected => FilmCorr_;

        /// <summary>
        /// Checks if object helds all valid information.
        /// </summary>
        public override bool IsValid => FilmCorr_.IsNotNullOrEmpty() && Film_.IsNotNullOrEmpty();

        /// <summary>
        /// Event indicating change to indicate that data was generated from dependences
        /// </summary>
        public override event EventHandler ContentChanged;

        /// <summary>
        /// Provides list of context menu items.
        /// </summary>
        /// <param name="sender">Source requesting context menu strip items</param>
        public override ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
        {
            ArrayList mic = new ArrayList();
            // The label reads "Built" while the corrected film is empty and "Rebuilt" otherwise;
            // the item is enabled under the same conditions CompleteData needs to do any work.
            mic.Add(BaseControl.ToolStripMenuItemNew(icon: IconRebuilt.ToBitmap(size: TreatmentObject.ToolStripMenuItemIconSize), text: (FilmCorr_.IsEmpty ? "Built" : "Rebuilt") + " '" + txt_FilmCorr_Name + "'", onClick: (object ss, EventArgs ee) => { CompleteData(); }, enabled: Film.IsNotNullOrEmpty() && Dependence_AllValid));
            mic.Add(new ToolStripSeparator());
            // The Export submenu collects the save, universal calibration and color map items
            // supplied by the base type.
            var tsmi = BaseControl.ToolStripMenuItemNew(icon: ManagedResources.Icons.PreDef.DocExport.ToBitmap(size: TreatmentObject.ToolStripMenuItemIconSize), text: "Export"); mic.Add(tsmi);
            tsmi.DropDownItems.AddRange(ToolStripMenuItem_SaveFixedCalibration());
            tsmi.DropDownItems.AddRange(ToolStripMenuItem_AddAsUniversalCalibration());
            tsmi.DropDownItems.AddRange(ToolStripMenuItem_AddCalibrationAsColorMap());
            return mic.ToArray(typeof(ToolStripItem)) as ToolStripItem[];
        } //ContextMenuStripItems

        void CompleteData()
        {
            try
            {
                // An empty film leaves everything untouched; the corrected film is not cleared in
                // this case.
                if (Film.IsNotNullOrEmpty())
                {
                    if (Dependence_AllValid)
                    {
                        TreatmentDependence[] td = Dependence_Find(typeof(ITreatmentObject_FilmBackground), true);
                        // More than one background dependence found means nothing is queued and
                        // the corrected film keeps its current content.
                        if (td.Length <= 1)
                        {
                            // A task still pending from an earlier call is cancelled, so an older
                            // result cannot overwrite a newer one.
                            if (WorkerId != Guid.Empty) //Cancel potentially running previous task.
                            {
                                BitmapManagedCommandInvoker.Cancel(WorkerId);
                                WorkerId = Guid.Empty;
                            }
                            ITreatmentObject_FilmBackground Background = (td.Length == 1 ? td[0].Obj as ITreatmentObject_FilmBackground : null);
                            // The source info is read now, so the header written later matches the
                            // film as it was when the task was queued.
                            var SourceInfo = Film_.ImageContext.SourceInfo;
                            // Correction works on a clone, so Film_ itself is never altered by the
                            // background correction.
                            var FilmCorr = Film_.Clone() as BitmapManaged;
                            // Frames drawn on the previous corrected film survive a rebuild when
                            // the new clone has none. Each one is cloned, and null clones or
                            // frames not fully inside the image are dropped: on a 100x50 image, a
                            // frame at x=90 with width 20 is removed.
                            if (FilmCorr.Frames != null && FilmCorr.Frames.Length == 0 && FilmCorr_ != null && FilmCorr_.Frames.Length > 0)
                            {
                                var FilmCorrRectangleF = FilmCorr.Size.ToSizeF().ToRectangleF();
                                FilmCorr.Frames = (~FilmCorr_.Frames).Convert((BitmapRegionSelector brsx) => brsx.CloneSmart()).Filter((BitmapRegionSelector brsx) => brsx != null && FilmCorrRectangleF.Contains(brsx.Frame));
                            }
                            // Assign returns the task id kept in WorkerId; the delegate uses
                            // fields such as FilmCorr_ when it runs, not when it is queued.
                            WorkerId = BitmapManagedCommandInvoker.Assign(delegate (BitmapManagedCommandArgs args)
                            {
                                ProgressStatusRequest("Generating '" + txt_FilmCorr_Name + "' of '" + Name + "'.");
                                // With no background dependence, Background is null and the clone
                                // is copied uncorrected.
                                Background?.CorrectBackground(FilmCorr);
                                // WorkerId is cleared only if this task is still the latest,
                                // because a newer call has already replaced it.
                                if (WorkerId == args.TaskGuid) WorkerId = Guid.Empty;
                                FilmCorr_.ReadOnly = false;
                                // AssignFrom keeps the same FilmCorr_ instance, so
                                // BitmapManagedArray and FilmCorrected stay valid.
                                FilmCorr_.AssignFrom(FilmCorr);
                                FilmCorr_.Name = txt_FilmCorr_Name;
                                FilmCorr_.ReadOnly = true;
                                if (CalibrationFunction != null && SourceInfo != null)
                                    CalibrationFunction.ScannerHeader = SourceInfo.ToScannerHeader();
                                ProgressStatusRequest("Finished '" + txt_FilmCorr_Name + "' of '" + Name + "'.");
                                UpdateFilmFramesRegionTypesAvailable();
                                // Marks the object as changed before listeners are told through
                                // ContentChanged.
                                DataChanged = true;
                                if (ContentChanged != null)
                                {
                                    ContentChanged.Invoke(this, EventArgs.Empty);
                                }
                            });
                        }
                    }
                    else //indicate missing information needed for correct execution
                    {
                        // With invalid dependencies the corrected film is cleared and the change
                        // is raised, so consumers see that data is missing.
                        FilmCorr_.ReadOnly = false;
                        FilmCorr_.BitmapClear();
                        FilmCorr_.ReadOnly = true;
                        DataChanged = true;
                        if (ContentChanged != null) ContentChanged.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are reported through ExceptionRequest instead of being thrown into the
                // event handler that called this method.
                ExceptionRequest(nameof(TreatmentObject_FilmCalibrationFromBitmap) + ".CompleteData: Exception auto completing data.", e);
            }
        } //CompleteData

        /// <summary>
        /// Adapts CompleteData to the EventHandler signature used by BitmapChanged and the
        /// dependence events.
        /// </summary>
        private void CompleteData(object sender, EventArgs e)
        {
            CompleteData();
        }

        /// <summary>
        /// Clone.
        /// </summary>
        /// <returns></returns>
        public override object Clone() { return new TreatmentObject_FilmCalibrationFromBitmap(this); }

        /// <summary>
        /// Takes the first bitmap that has data and valid source info, normally the original film,
        /// and clears the header when no bitmap qualifies.
        /// </summary>
        private void UpdateCalibrationFunctionScannerHeader(object sender, EventArgs e)
        {
            try
            {
                var cfx = CalibrationFunction;
                if (cfx != null)
                {
                    var bm = BitmapManagedArray.First((bmx) => bmx.IsNotNullOrEmpty() && (bmx.ImageContext.SourceInfo.IsNotNullAndValid()));
                    if (bm != null) cfx.ScannerHeader = bm.ImageContext.SourceInfo.ToScannerHeader();
                    else cfx.ScannerHeader = null;
                }
            }
            catch (Exception ex)
            {
                // Errors are reported rather than thrown, so a failing header update does not stop
                // the calibration change from being handled.
                ExceptionRequest(base.GetType().Name + ".this_CalibrationFunctionChanged: Exception assigning scanner header.", ex);
            }
        }
    } //TreatmentObject_FilmCalibrationFromBitmap
} //namespace
