/*
 * Keeps one scanned image and a background-corrected copy that is rebuilt whenever the scan, the
 * dependence list or the dependent object changes. The correction needs exactly one valid
 * ITreatmentObject_FilmBackground dependence. FilmScanToFilmCorr clones the scan, hands the
 * correction to BitmapManagedCommandInvoker under the id kept in WorkerId, and copies the result
 * into the existing FilmCorr_ object before raising ContentChanged. Serialization stores both
 * images and blocks rebuilds while loading. UpdateBitmapManagedArray must follow every change of
 * the scan or corrected reference so BitmapManagedArray lists the current objects.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using Basics;
using BasicsWinCtrl;

using Resources;

namespace FilmQaWinCtrl {
    [LicenseProvider(typeof(BaseLicenseProvider)), Description("Scanned image with background compensation."), DisplayName("Image background compensated")]
    public class TreatmentObject_ImageBackgroundCompensated : TreatmentObject, ITreatmentObject_ImageBackgroundCompensated, IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable, IContextMenuStripItemsRef	{

        /// <summary>
        /// Input image. Each time it is assigned, its BitmapChanged event is hooked to
        /// FilmScanToFilmCorr, so edits to the scan rebuild the correction.
        /// </summary>
        private BitmapManaged  FilmScan_;
        /// <summary>
        /// Output image. A finished rebuild copies into this same object with AssignFrom, so the
        /// reference held in BitmapManagedArray stays current without rebuilding the array.
        /// </summary>
        private BitmapManaged  FilmCorr_;

        public static Icon Icon { get { return Resources.Icons.PreDef.DocNew; } }

        /// <summary>
        /// Id of the pending correction task, or Guid.Empty when none is pending. A new rebuild
        /// cancels the pending one first.
        /// </summary>
        private Guid WorkerId = Guid.Empty;

        /// <summary>
        /// True only while SetObjectDataActive runs. FilmScanToFilmCorr returns at once during that
        /// time, so the loaded corrected image is kept as stored.
        /// </summary>
        private bool SetObjectDataActive = false;

        #region constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public TreatmentObject_ImageBackgroundCompensated() {
            // Construction fails unless the granted license key equals this type's GUID string.
            if (LicenseManager.Validate(typeof(TreatmentObject_ImageBackgroundCompensated), this).LicenseKey.CompareTo(typeof(TreatmentObject_ImageBackgroundCompensated).GUID.ToString()) != 0) {
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            }
            Initialize();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="From">The TreatmentObject_ImageBackgroundCompensated to be copied</param>
        public TreatmentObject_ImageBackgroundCompensated(TreatmentObject_ImageBackgroundCompensated From) : base(From) {
            // Initialize first installs a default scan and corrected image. The lines below
            // replace them only when the source has its own.
            Initialize();
            if(From.FilmScan_  != null) {
                // The handler is moved from the default scan to the clone, so only the clone's
                // changes trigger rebuilds.
                if (FilmScan_ != null) FilmScan_.BitmapChanged -= FilmScanToFilmCorr;
                FilmScan_  = From.FilmScan_.Clone() as BitmapManaged;
                if (FilmScan_ != null) FilmScan_.BitmapChanged += FilmScanToFilmCorr;
            }
            // If the source has no corrected image, the empty one made by Initialize stays.
            if(From.FilmCorr_  != null) FilmCorr_  = From.FilmCorr_.Clone() as BitmapManaged;
            UpdateBitmapManagedArray();
        }

        /// <summary>
        /// Setting FilmScan to null runs the setter, which creates a named empty scan and an empty
        /// corrected image. The three dependence events then route every dependence change to a
        /// rebuild.
        /// </summary>
        private void Initialize() {
            FilmScan = null;
            DependenceChanged           += FilmScanToFilmCorr;
            DependenceObjectChanged     += FilmScanToFilmCorr;
            DependenceObjectContentChanged += FilmScanToFilmCorr;
            Dependence = new ArrayReadOnlyScalar<TreatmentDependence>(new TreatmentDependence[] { new TreatmentDependence(typeof(ITreatmentObject_FilmBackground)) });
        }

        #endregion

        #region serialization

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            // Keys are built from the prefix. For prefix "T", the base data uses "T_0", the scan
            // "T_10" and the corrected image "T_11".
            prefix += "_";
            base.GetObjectData(prefix + (1 - 1).ToString(), info, context);
            info.AddValue(prefix + (10).ToString(),  FilmScan_);
            info.AddValue(prefix + (11).ToString(),  FilmCorr_);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            SetObjectDataActive = true;
            try {
                prefix += "_";
                base.SetObjectData(prefix + (1 - 1).ToString(), info, context);
                // The handler is detached from the old scan before it is replaced, so the
                // discarded image no longer triggers rebuilds.
                if (FilmScan_ != null) FilmScan_.BitmapChanged -= FilmScanToFilmCorr;
                FilmScan_  = info.GetValue(prefix + (10).ToString(),  typeof(BitmapManaged)) as BitmapManaged;
                FilmCorr_  = info.GetValue(prefix + (11).ToString(),  typeof(BitmapManaged)) as BitmapManaged;
                if (FilmScan_ != null) FilmScan_.BitmapChanged += FilmScanToFilmCorr;
                UpdateBitmapManagedArray();
            } finally { SetObjectDataActive = false; }
        }

        #endregion

        #region public properties

        /// <summary>
        /// Returns a new one-element array on each call. Edits to that array do not change the
        /// stored scan.
        /// </summary>
        public BitmapManaged[] FilmScan {
            get { return new BitmapManaged[] { FilmScan_ }; }
            protected set {
                // A null value becomes a single new scan, so FilmScan_ is not left null.
                if(value == null) value = new BitmapManaged[] { BitmapManaged.New(txt_Film_Name) };
                // Any length other than 1 is reported through ExceptionRequest, and the current
                // images stay unchanged.
                if(value.Length != 1) {
                    ExceptionRequest("TreatmentObject_ImageBackgroundCompensated.FilmScan: Number of scanned films = " + value.Length.ToString()  + ", must be 1.");
                } else {
                    if (FilmScan_ != null) FilmScan_.BitmapChanged -= FilmScanToFilmCorr;
                    FilmScan_ = value[0];
                    FilmScan_.Name = txt_Film_Name;
                    // A fresh empty corrected image is created on every scan assignment, so the
                    // old scan's correction is not shown while the new one is built.
                    FilmCorr_ = BitmapManaged.New();
                    FilmCorr_.Name = txt_FilmCorr_Name;
                    if (FilmScan_ != null) FilmScan_.BitmapChanged += FilmScanToFilmCorr;
                    // The rebuild runs after the new handler is hooked and before
                    // UpdateBitmapManagedArray, which publishes the new FilmCorr_ reference.
                    FilmScanToFilmCorr();
                    UpdateBitmapManagedArray();
                    if(FilmScanChanged != null) FilmScanChanged(this, new EventArgs());
                }
            }
        }
            private const string txt_Film_Name = "Image scan";

        public event EventHandler FilmScanChanged;

        public BitmapManaged[] FilmCorrected {
            get { return new BitmapManaged[] { FilmCorr_ }; }
            protected set {
                if(value == null) value = new BitmapManaged[] { BitmapManaged.New("Film corrected", true) };
                if(value.Length != 1) {
                    ExceptionRequest("TreatmentObject_ImageBackgroundCompensated.FilmCorrected: Number of corrected films = " + value.Length.ToString() + ", must be 1.");
                } else {
                    // Only the reference is replaced and no rebuild is started; the next scan or
                    // dependence change will overwrite it.
                    FilmCorr_  = value[ 0];
                    UpdateBitmapManagedArray();
                }
            }
        }

        #endregion public properties

        public override event EventHandler ContentChanged;

        #region evaluation functions

        /// <summary>
        /// A single menu item is offered. It is enabled only when all dependencies are valid and
        /// the scan is not empty.
        /// </summary>
        public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender) {
            return new ToolStripItem[] {
                BaseControl.ToolStripMenuItemNew(IconRebuilt.ToBitmap(BaseControl.ComboBoxItemIconSize), "Built '" + txt_FilmCorr_Name + "'",
                        (ss, ee) => {
                            // The old corrected image is cleared before it is built again.
                            FilmCorr_.BitmapClear();
                            FilmScanToFilmCorr();
                        }, false, Dependence_AllValid && FilmScan_.IsNotNullOrEmpty())
            };
        }

        #endregion

        protected virtual void UpdateBitmapManagedArray() {
            // Order is fixed: index 0 is the scan and index 1 the corrected image.
            BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[] { FilmScan_, FilmCorr_ });
        }

        #region background correction

        // Background corrected film
        private static readonly string txt_FilmCorr_Name = "Image scan corrected";

        // generates Output bitmap whenever Input (bitmap or dependency) is changed, or Serialization assigns valuea 
        private void FilmScanToFilmCorr() {
            // Rebuild requests are ignored during deserialization.
            if (SetObjectDataActive) return;

            if (FilmScan_.IsNotNullOrEmpty()) {
                // Invalid dependencies are reported through ExceptionRequest, and no correction is
                // made.
                if (Dependence_AllValid) {

                    // there is only one dependency found from a dependence array, whose types are implemented ITreatmentObject_FilmBackground
                    var FilmBackgrounds = Dependence_Find(typeof(ITreatmentObject_FilmBackground), true);
                    // With exactly one background source the scan is corrected. With none or
                    // several, the corrected image is reset to an empty bitmap.
                    if (FilmBackgrounds.Length == 1) {
                        if (WorkerId != Guid.Empty ) {
                            BitmapManagedCommandInvoker.Cancel(WorkerId);
                            WorkerId = Guid.Empty;
                        }
                        ITreatmentObject_FilmBackground Background = FilmBackgrounds[0].Obj as ITreatmentObject_FilmBackground;

                        // The clone is corrected, not the scan itself, so the input stays
                        // unchanged.
                        var FilmCorr  = FilmScan_.Clone() as BitmapManaged;
                        FilmCorr.Name = txt_FilmCorr_Name;

                        // invoker to react to the WorkerCommand on the queue till the end when the call does not return
                        WorkerId = BitmapManagedCommandInvoker.Assign(
                                (BitmapManagedCommandArgs args)=> {
                                        Background.CorrectBackground(FilmCorr);
                                        // WorkerId is cleared only if it still holds this task's
                                        // id. If a newer rebuild has replaced it, the newer id is
                                        // kept.
                                        if (WorkerId == args.TaskGuid) WorkerId = Guid.Empty;
                                        FilmCorr_.AssignFrom(FilmCorr);
                                        if(ContentChanged != null) {
                                            ContentChanged(this, new EventArgs());
                                        }
                                });
                    } else {
                        // The empty bitmap is made from the scan's runtime type and copied into
                        // the existing FilmCorr_ object, so its reference stays the same.
                        FilmCorr_.AssignFrom(FilmScan_.GetType().New() as BitmapManaged);
                        FilmCorr_.Name = txt_FilmCorr_Name;
                        if(ContentChanged != null) ContentChanged(this, new EventArgs());
                    }
                } else ExceptionRequest("'" + FilmScan_.Name + "' background correction cannot be generated since " + ((Dependence.Length == 1) ? "dependence is" : "dependencies are") + " not valid.");
            }
        }

        /// <summary>
        /// Adapter with the EventHandler signature, used for the dependence events and
        /// BitmapChanged.
        /// </summary>
        private void FilmScanToFilmCorr(object sender, EventArgs e) { FilmScanToFilmCorr(); }

        #endregion

        #region ICloneable

        public override object Clone() { return new TreatmentObject_ImageBackgroundCompensated(this); }

        #endregion
    }
}
