/*
 * Holds a list of scanned images and a matching list of background-corrected copies that uses the
 * same indexes. By default the list keeps exactly one empty placeholder scan at the end.
 * FilmScan_BitmapChanged reassigns FilmScan whenever a scan's bitmap changes, so the placeholder
 * is added or trimmed as images are filled. Each reassignment rebuilds the corrected list.
 * FilmScanToFilmCorr clones all scans and corrects the non-empty ones through
 * BitmapManagedCommandInvoker, then copies them into the matching corrected entries. The context
 * menu opens image groups, rebuilds the corrections and resets the list.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;

using Basics;
using BasicsWinCtrl;

using Resources;

namespace FilmQaWinCtrl {

    [LicenseProvider(typeof(BaseLicenseProvider)), Description("Scanned image with background compensation."), DisplayName("Images background compensated (multiple scans)")]
    public class TreatmentObject_ImageBackgroundCompensatedMultipleBitmap : TreatmentObject, ITreatmentObject_ImageBackgroundCompensated, IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable, IContextMenuStripItemsRef	{

        /// <summary>
        /// Scans. Each element's BitmapChanged is connected while it is in the array and
        /// disconnected before the array is replaced.
        /// </summary>
        private BitmapManaged[] FilmScan_;
        /// <summary>
        /// Corrected images. The FilmScan setter keeps this array the same length as FilmScan_, and
        /// FilmScanToFilmCorr copies results into it by the same index.
        /// </summary>
        private BitmapManaged[] FilmCorr_;

        public static Icon Icon { get { return Resources.Icons.PreDef.DocNew; } }

        /// <summary>
        /// When true, FilmScan keeps one empty placeholder entry that can receive a new image.
        /// </summary>
        private bool AutoAddEmptyBitmap = true;

        /// <summary>
        /// Id of the pending correction task, cancelled before a new one is started.
        /// </summary>
        private Guid WorkerId = Guid.Empty;

        private bool SetObjectDataActive = false;
        /// <summary>
        /// Guard against re-entry: FilmScan_BitmapChanged itself reassigns FilmScan, and this flag
        /// stops those nested changes from running the handler again.
        /// </summary>
        private bool Film_BitmapChangedActive = false;

        #region constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public TreatmentObject_ImageBackgroundCompensatedMultipleBitmap() {
            // Construction fails unless the granted license key equals this type's GUID string.
            if (LicenseManager.Validate(typeof(TreatmentObject_ImageBackgroundCompensatedMultipleBitmap), this).LicenseKey.CompareTo(typeof(TreatmentObject_ImageBackgroundCompensatedMultipleBitmap).GUID.ToString()) != 0) {
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            }
            Initialize();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="From">The TreatmentObject_ImageBackgroundCompensatedMultipleBitmap to be copied</param>
        public TreatmentObject_ImageBackgroundCompensatedMultipleBitmap(TreatmentObject_ImageBackgroundCompensatedMultipleBitmap From) : base(From) {
            Initialize();
            // The handlers are removed from the placeholder that Initialize created before the
            // cloned arrays replace it. The handlers are then reconnected to the clones.
            FilmScanDisconnect();
            if(From.FilmScan_  != null) FilmScan_  = From.FilmScan_.Convert(bmx=>bmx.CloneSmart());
            if(From.FilmCorr_  != null) FilmCorr_  = From.FilmCorr_.Convert(bmx=>bmx.CloneSmart());
            FilmScanConnect();
            UpdateBitmapManagedArray();
        }

        private void Initialize() {
            // Through the setter, a null value gives one placeholder scan with a matching
            // corrected entry. The dependence events then send every dependence change to
            // FilmScanToFilmCorr.
            FilmScan = null;
            DependenceChanged           += this_DependenceChanged;
            DependenceObjectChanged     += this_DependenceChanged;
            DependenceObjectContentChanged += this_DependenceChanged;
            Dependence = new ArrayReadOnlyScalar<TreatmentDependence>(new TreatmentDependence[] { new TreatmentDependence(typeof(ITreatmentObject_FilmBackground)) });
        }

        #endregion

        #region serialization

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            // For prefix "T", the base data uses "T_0", the scan array "T_10" and the corrected
            // array "T_11".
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
                // Handlers move from the old scans to the loaded ones, and no rebuild runs while
                // SetObjectDataActive is set.
                FilmScanDisconnect();
                FilmScan_  = info.GetValue(prefix + (10).ToString(),  typeof(BitmapManaged[])) as BitmapManaged[];
                FilmCorr_  = info.GetValue(prefix + (11).ToString(),  typeof(BitmapManaged[])) as BitmapManaged[];
                FilmScanConnect();
                UpdateBitmapManagedArray();
            } finally { SetObjectDataActive = false; }
        }

        #endregion

        #region public properties

        public BitmapManaged[] FilmScan {
            get { return FilmScan_; }
            protected set {
                // A null value becomes a single named placeholder, or an empty array when
                // AutoAddEmptyBitmap is false.
                if(value == null) value = AutoAddEmptyBitmap ? new BitmapManaged[] { BitmapManaged.New(txt_FilmScan_Name) } : new BitmapManaged[] { };
                FilmScanDisconnect();
                FilmScan_ = value;
                // Scans are renamed by position. Three scans become "Image scan #1" to "Image scan
                // #3".
                FilmScan_.Iterate((bmx, ix)=>bmx.Name = "Image scan #" + (ix + 1).ToString());
                Type BitmapManagedType = value[0].GetType();
                // A new corrected array of the same length is made. Each entry is a new bitmap of
                // the first scan's runtime type, so the old corrections are dropped.
                FilmCorr_ = new BitmapManaged[FilmScan_.Length].Assign((ix)=> BitmapManagedType.New() as BitmapManaged);
                FilmCorr_.Iterate((bmx, ix)=>bmx.Name = txt_FilmCorr_Name + " #" + (ix + 1).ToString());
                FilmScanConnect();
                // The rebuild runs after the handlers are connected and before the new arrays are
                // published through UpdateBitmapManagedArray.
                FilmScanToFilmCorr();
                UpdateBitmapManagedArray();
                if(FilmScanChanged != null) FilmScanChanged(this, new EventArgs());
            }
        }
            private const string txt_FilmScan_Name = "Image scan";

        public event EventHandler FilmScanChanged;

        public BitmapManaged[] FilmCorrected {
            get { return FilmCorr_; }
            protected set {
                if(value == null) value = new BitmapManaged[] { BitmapManaged.New(txt_FilmScan_Name, true) };
                // Only the reference is replaced, with no length check against FilmScan_ and no
                // rebuild.
                FilmCorr_  = value;
                UpdateBitmapManagedArray();
            }
        }

        #endregion public properties

        public override event EventHandler ContentChanged;

        #region evaluation functions

        public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender) {
            var Res = new List<ToolStripItem>();

            Res.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(ToolStripMenuItemIconSize), "Open multiple images from files", (ss, ee) => {
                    ProgressStatusRequest("Open image file dialog started.");
                    var FileDialog = FileDialogs.BitmapFileSelectionDialog;
                    // Multiple selection lets a whole group be loaded in one step.
                    FileDialog.Multiselect = true;
                    FileDialog.Title = "Open image files";
                    if(FileDialog.ShowDialog() == DialogResult.OK) {
                        // The next dialog opens in the directory of the first selected file.
                        FileDialog.InitialDirectory = Path.GetDirectoryName(FileDialog.FileName);
                        BitmapManagedOpenImageGroup(FileDialog.FileNames);
                    }}));

            // The recent-groups submenu is added only when the history has entries.
            if(TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Length > 0) {
                var ToolStripMenuItem = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocFilm.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Recent image file goups");
                var DropDownItems = ToolStripMenuItem.DropDownItems;
                ToolStripItem[] ToolStripItems = TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray().Convert(fnex=> {
                    var MenuItem = BaseControl.ToolStripMenuItemNew(((UserInterfaceItem)fnex).Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), ((UserInterfaceItem)fnex).Name, 
                                    (ss, ee)=>BitmapManagedOpenImageGroup(TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[(ss as ToolStripMenuItem).Text].FileNames)
                              );
                    MenuItem.ToolTipText = ((UserInterfaceItem)fnex).ToolTipText;
                    return MenuItem;
                });
                DropDownItems.AddRange(ToolStripItems);
                Res.Add(ToolStripMenuItem);
            }

            Res.Add(new ToolStripSeparator());

            // The label and the enabled state both use the number of non-empty scans. Building
            // needs valid dependencies and at least one image.
            Res.Add(BaseControl.ToolStripMenuItemNew(IconRebuilt.ToBitmap(BaseControl.ComboBoxItemIconSize), "Built '" + txt_FilmCorr_Name + "' (" + FilmScan_.Count(bmx=>bmx.IsNotNullOrEmpty()).ToString() + ")",
                    (ss, ee) => FilmScanToFilmCorr(), false, Dependence_AllValid && FilmScan_.Count(bmx=>bmx.IsNotNullOrEmpty()) > 0));

            Res.Add(new ToolStripSeparator());

            Res.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize), "Reset (remove images)",
                        (ss,ee) => {
                            // Confirming sets FilmScan to null, which brings the list back to a
                            // single placeholder. The item is enabled only while the list has more
                            // than one entry.
                            if(MessageBox.Show("Reset images, remove " + FilmScan_.Count(bmx=>bmx.IsNotNullOrEmpty()).ToLongString() + " non-empty image" + "s".If(FilmScan_.Length > 1) + " from memory", 
                                        "Reset images", MessageBoxButtons.OKCancel) == DialogResult.OK) {
                                FilmScan = null;
                            }
                        }, false, (FilmScan_.Length > 1)));

            return Res.ToArray();
        }

        /// <summary>
        /// Links the BitmapChanged event of each scanned image to <see cref="FilmScan_BitmapChanged"/>.
        /// </summary>
        private void FilmScanConnect() {
            if (FilmScan_ != null) {
                // Each scan in the array gets one subscription, so a change in any scan reaches
                // FilmScan_BitmapChanged.
                for (int i = 0; i < FilmScan_.Length; ++i)
                    FilmScan_[i].BitmapChanged += FilmScan_BitmapChanged;
            }
        }

        /// <summary>
        /// Removes the BitmapChanged event links from the current <see cref="FilmScan_"/> images.
        /// </summary>
        private void FilmScanDisconnect() {
            // Must run before FilmScan_ is replaced, while the old array is still referenced, so
            // the discarded scans stop raising the handler.
            if (FilmScan_ != null) {
                for (int i = 0; i < FilmScan_.Length; ++i)
                    FilmScan_[i].BitmapChanged -= FilmScan_BitmapChanged;
            }
        }

        private void BitmapManagedOpenImageGroup(string[] FileNames) {
            // Nothing changes when no bitmap is opened.
            var bmus = BitmapManaged.BitmapManagedOpenImageGroup(FileNames, this, null);
            if (bmus.LengthSafe() > 0) {
                ProgressStatusRequest(bmus.Length.ToLongString() + " bitmap" + "s".If(bmus.Length > 1) + " opened.");
                // The opened files' paths are stored as one group for the recent-groups menu.
                TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Add(bmus.Convert(bmx=>bmx.Uri.AbsoluteOrFilePath()));
                if(AutoAddEmptyBitmap) bmus = bmus.Append(new BitmapManaged[] { BitmapManaged.New() });
                // Existing non-empty scans come first, then the opened ones, then the placeholder.
                // For example, [A, empty] plus opened [B, C] gives [A, B, C, empty].
                FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(bmus);
            }
        }

        protected virtual void UpdateBitmapManagedArray() {
            // Scans come first, then the corrected images. With n scans, scan ix is at index ix
            // and its correction is at index n + ix.
            BitmapManagedArray = FilmScan_.Append(FilmCorr_);
        }

        #region parameter analysis

        // Background corrected film
        private static readonly string txt_FilmCorr_Name = "Image scan corrected";

        // generates Output bitmap whenever Input (bitmap or dependency) is changed, or Serialization assigns valuea 
        private void FilmScanToFilmCorr() {
            // Rebuild requests are ignored during deserialization.
            if (SetObjectDataActive) return;

            // A rebuild starts if at least one scan holds an image. Empty placeholders alone
            // trigger nothing.
            if (FilmScan_.Count(bmx => bmx.IsNotNullOrEmpty()) > 0) {
                if (Dependence_AllValid) {

                    // there is only one dependency found from a dependence array, whose types are implemented ITreatmentObject_FilmBackground
                    var FilmBackgrounds = Dependence_Find(typeof(ITreatmentObject_FilmBackground), true);
                    // With exactly one background source, the scans are corrected. With none or
                    // several, the corrected list is replaced by empty bitmaps.
                    if (FilmBackgrounds.Length == 1) {
                        if (WorkerId != Guid.Empty ) {
                            BitmapManagedCommandInvoker.Cancel(WorkerId);
                            WorkerId = Guid.Empty;
                        }
                        ITreatmentObject_FilmBackground Background = FilmBackgrounds[0].Obj as ITreatmentObject_FilmBackground;

                        // All scans are cloned, empty ones included, so the clone indexes match
                        // FilmScan_ and FilmCorr_.
                        var FilmCorr  = FilmScan_.Convert(bmx=>bmx.CloneSmart());
                        FilmCorr.Iterate((bmx, ix)=>bmx.Name = txt_FilmCorr_Name + " #" + (ix+1).ToString());

                        // invoker to react to the WorkerCommand on the queue till the end when the call does not return
                        WorkerId = BitmapManagedCommandInvoker.Assign(
                                        (args)=> { FilmCorr.Iterate((bmx, ix)=>{ if (bmx.IsNotNullOrEmpty()) Background.CorrectBackground(bmx); });
                                                    // The id is cleared only if no newer rebuild has
                                                    // replaced it.
                                                    if (WorkerId == args.TaskGuid) WorkerId = Guid.Empty;
                                                    // Results are copied into the existing corrected
                                                    // objects, so the published array remains valid.
                                                    // Entries whose clone is empty keep their current
                                                    // content.
                                                    FilmCorr_.Iterate((bmx, ix) => { if (FilmCorr[ix].IsNotNullOrEmpty()) bmx.AssignFrom(FilmCorr[ix]); });
                                                    if(ContentChanged != null) {
                                                        ContentChanged(this, new EventArgs());
                                                     }
                                        });
                    } else {
                        // Here new objects replace the array itself, so UpdateBitmapManagedArray
                        // must follow to publish them.
                        FilmCorr_ = new BitmapManaged[FilmScan_.Length].Assign((ix)=> BitmapManaged.New());
                        FilmCorr_.Iterate((bmx, ix) => bmx.Name = txt_FilmCorr_Name + " #" + (ix + 1).ToString());
                        UpdateBitmapManagedArray();
                        if(ContentChanged != null) ContentChanged(this, new EventArgs());
                    }
                } else ExceptionRequest("Background corrections cannot be generated since " + ((Dependence.Length == 1) ? "dependence is" : "dependencies are") + " not valid.");
            }
        }

        #endregion

        #endregion

        #region ICloneable

        public override object Clone() { return new TreatmentObject_ImageBackgroundCompensatedMultipleBitmap(this); }

        #endregion

        #region bitmap management

        /// <summary>
        /// Handles <see cref="FilmScan_"></see> changed event.<br/>
        /// - If several empty objects are found, one is kept, the rest are removed.<br/>
        /// - If no empty objects are found, a new one is added.<br/>
        /// </summary>
        private void FilmScan_BitmapChanged(object sender, EventArgs args) {
            if (Film_BitmapChangedActive) return;
            try {
                Film_BitmapChangedActive = true;
                // The list is rebuilt according to the number of empty scans, so it ends with a
                // single empty placeholder.
                switch(FilmScan_.Count(bmx=>bmx.IsEmpty)) {
                    case 0:     // new object -> add an empty set
                        if(AutoAddEmptyBitmap) {
                            BitmapManaged bmNew = BitmapManaged.New();
                            // Every scan now holds an image, so an empty placeholder is appended
                            // at the end.
                            FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(new BitmapManaged[] { bmNew });
                        }
                        break;
                    case 1:     // changed event occured in a new object that was added in #0 case, all right, nothing to do
                        break;
                    default:    // changed event occured in on of the existing objects, remove those empty
                        // With two or more empty entries, only the first is kept and moved to the
                        // end. For example, [empty, A, empty] becomes [A, empty].
                        BitmapManaged bmE = FilmScan_.First(bmx => bmx.IsEmpty);
                        FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(new BitmapManaged[] { bmE });
                        break;
            }
            } catch (Exception ex) {
                // Errors are reported through ExceptionRequest and not thrown to the code that
                // raised the event. The guard is still reset in finally.
                ExceptionRequest("TreatmentObject_ImageOnlyMultipleBitmap.FilmScan_BitmapChanged: Exception managing bitmaps.", ex);
            } finally {
                Film_BitmapChangedActive = false;
            }
        }

        /// <summary>
        /// Any dependence or dependent-object change rebuilds the corrections.
        /// </summary>
        private void this_DependenceChanged(object sender, EventArgs e) { FilmScanToFilmCorr(); }

        #endregion
    }
}
