/*
 * Three license-checked treatment objects that hold flatness and symmetry results for a flat
 * field, each storing a FlatnessSymmetryData array and raising FlatnessSymmetryDataChanged when it
 * is replaced. The dose-map variant adds nothing else to its base. The double-scan variant keeps a
 * two-bitmap pair (BitmapManagedDoubleScan) in step with the selected managed bitmap. The
 * multiple-bitmap variant owns its own FilmScan array: it subscribes to each bitmap's
 * BitmapChanged, keeps one empty slot at the end, and republishes the array as BitmapManagedArray
 * whenever it changes. All three save and restore state through GetObjectData/SetObjectData under
 * an underscore-extended prefix, with base-class values nested one level deeper.
 */
namespace FilmQaWinCtrl
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using Basics;
    using BasicsWinCtrl;
    using Resources;

    #region Single bitmap files.

    /// <summary>
    /// Single dose-map variant: everything except the results array and its change event comes from
    /// TreatmentObject_DoseFromFilm02.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Flatness and symmetry of a flat field.")]
    [DisplayName("Flatness and symmetry physics QA (dose map)")]
    [TreatmentToolPreference(typeof(TreatmentToolWinCtrl_FlatnessSymmetry))]
    public class TreatmentObject_FlatnessSymmetry : TreatmentObject_DoseFromFilm02, ITreatmentObject_FlatnessSymmetry, IFlatnessSymmetryDataArrayRef
    {
	    private const int ClassVersion = 0;

        #region Icon

        public static new Icon Icon
        {
            get => Icons.PreDef.FlatnessSymmetryDoseMap;
        }

        #endregion

        #region Constructors.

        public TreatmentObject_FlatnessSymmetry()
        {
            // The parameterless constructor runs only if the license key granted for this type
            // equals the type's GUID string; otherwise construction fails with an exception.
            if (LicenseManager.Validate(typeof(TreatmentObject_FlatnessSymmetry), this).LicenseKey.CompareTo(typeof(TreatmentObject_FlatnessSymmetry).GUID.ToString()) != 0)
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
        }

        /// <summary>
        /// The copy constructor does no license check and leaves FlatnessSymmetryData_ unset here;
        /// any copying is left to the base constructor.
        /// </summary>
        public TreatmentObject_FlatnessSymmetry(TreatmentObject_FlatnessSymmetry From) : base(From)
        { }

        #endregion

        #region Record serialization.

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // The underscore is appended before anything is written, so base keys become prefix +
            // "_" + baseclass name + "_" ... and never collide with this class's own keys.
            prefix += "_";
            base.GetObjectData(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.baseclass), info, context);
            info.AddValue(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.ClassVersion), ClassVersion);
            info.AddValue(prefix + nameof(FlatnessSymmetryData), FlatnessSymmetryData);
        }

        /// <summary>
        /// Must read keys in the same layout GetObjectData wrote them: base values first under the
        /// nested prefix, then the version, then the results array.
        /// </summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.baseclass), info, context);
            int ClassDeserializationVersion = info.GetInt32(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.ClassVersion));
            FlatnessSymmetryData = (FlatnessSymmetryData[])info.GetValue(prefix + nameof(FlatnessSymmetryData), typeof(FlatnessSymmetryData[]));
        }

        #endregion

        #region Properties.

        public FlatnessSymmetryData[] FlatnessSymmetryData
        {
            get => FlatnessSymmetryData_;
            set
            {
                FlatnessSymmetryData_ = value;
                // This setter has no equality check, so assigning the same array again still
                // raises FlatnessSymmetryDataChanged.
                if(FlatnessSymmetryDataChanged != null) FlatnessSymmetryDataChanged(this, EventArgs.Empty);
            }
        }
        private FlatnessSymmetryData[] FlatnessSymmetryData_;
        #region Event FlatnessSymmetryDataChanged.

        public event EventHandler FlatnessSymmetryDataChanged;

        #endregion

        #endregion

        #region Clone.

        public override object Clone() => new TreatmentObject_FlatnessSymmetry(this);

        #endregion
    }

    #endregion

    #region Two bitmap scan files.

    /// <summary>
    /// Variant for two scans of the same field taken 90° apart; the base manages a film list and a
    /// dose list, and this class exposes the leading pair as BitmapManagedDoubleScan.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Flatness and symmetry of a flat field using two scans (90° rotated).")]
    [DisplayName("Flatness and symmetry physics QA (double scan)")]
    [TreatmentToolPreference(typeof(TreatmentToolWinCtrl_FlatnessSymmetry))]
    public class TreatmentObject_FlatnessSymmetryDoubleScan : TreatmentObject_DoseFromMultipleFilm01, ITreatmentObject_FlatnessSymmetryDoubleScan, IFlatnessSymmetryDataArrayRef
    {
	    private const int ClassVersion = 0;

        #region Icon

        public static new Icon Icon
        {
            get => Icons.PreDef.FlatnessSymmetryDoubleScan;
        }

        #endregion

        #region Constructors.

        public TreatmentObject_FlatnessSymmetryDoubleScan()
        {
            // Initialize runs only after the license check passes, so a refused instance never
            // subscribes to the selection event.
            if (LicenseManager.Validate(typeof(TreatmentObject_FlatnessSymmetryDoubleScan), this).LicenseKey.CompareTo(typeof(TreatmentObject_FlatnessSymmetryDoubleScan).GUID.ToString()) != 0)
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");

            Initialize();
        }

        public TreatmentObject_FlatnessSymmetryDoubleScan(TreatmentObject_FlatnessSymmetryDoubleScan From) : base(From)
        {
            // The copy is assigned to the backing field, so no FlatnessSymmetryDataChanged is
            // raised during construction; Initialize then reapplies defaults and subscribes this
            // instance's own handler.
            FlatnessSymmetryData_ = From.FlatnessSymmetryData_.CloneArray();

            Initialize();
        }

        /// <summary>
        /// Shared by both constructors: fixes the film count at two, turns off the base's automatic
        /// empty bitmap, names the managed bitmaps and hooks selection changes.
        /// </summary>
        private void Initialize()
        {
            {
                Film_Length = FilmLengthDefaultMax;
                AutoAddEmptyBitmap = false;

                var bm = ~BitmapManagedArray;
                // Names are applied by position from the four defaults, e.g. index 1 becomes
                // "Landscape scan"; this needs the managed array to hold at least four entries at
                // this point.
                BitmapManagedArrayNameDefault.Iterate((sx, ix) => bm[ix].Name = sx);
            }

            BitmapManagedSelectedIndexChanged += this_BitmapManagedSelectedIndexChanged;
        }
        const int FilmLengthDefaultMax = 2;

        /// <summary>
        /// Order matters: indices 0–1 name the two scans and 2–3 the two dose maps, matching the
        /// positions Initialize writes them to.
        /// </summary>
        public override string[] BitmapManagedArrayNameDefault => new string[]
        {
            "Portrait scan", "Landscape scan",
            "Portrait dose map", "Landscape dose map",
        };

        #endregion

        #region Record serialization.

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.GetObjectData(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.baseclass), info, context);
            info.AddValue(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.ClassVersion), ClassVersion);
            info.AddValue(prefix + nameof(FlatnessSymmetryData), FlatnessSymmetryData);
            // The double-scan pair is stored alongside the results so a restored object shows the
            // same pair without waiting for a selection change.
            info.AddValue(prefix + nameof(BitmapManagedDoubleScan), BitmapManagedDoubleScan);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.baseclass), info, context);
            int ClassDeserializationVersion = info.GetInt32(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.ClassVersion));
            FlatnessSymmetryData = info.GetValue<FlatnessSymmetryData[]>(prefix + nameof(FlatnessSymmetryData));
            BitmapManagedDoubleScan = info.GetValue<BitmapManaged[]>(prefix + nameof(BitmapManagedDoubleScan));
        }

        #endregion

        #region Properties.

        public FlatnessSymmetryData[] FlatnessSymmetryData
        {
            get => FlatnessSymmetryData_;
            set
            {
                // Reference comparison: only a different array instance (or null versus non-null)
                // raises the event.
                if (FlatnessSymmetryData_ == value) return;
                FlatnessSymmetryData_ = value;
                if (FlatnessSymmetryDataChanged != null) FlatnessSymmetryDataChanged(this, EventArgs.Empty);
            }
        }
        private FlatnessSymmetryData[] FlatnessSymmetryData_;
        #region Event FlatnessSymmetryDataChanged.

        public event EventHandler FlatnessSymmetryDataChanged;

        #endregion

        // Created in: Update_BitmapManagedDoubleScan(), declared at: ITreatmentObject_FlatnessSymmetryDoubleScan.
        public BitmapManaged[] BitmapManagedDoubleScan
        {
            get => BitmapManagedDoubleScan_;
            set
            {
                if (BitmapManagedDoubleScan_ == value) return;
                BitmapManagedDoubleScan_ = value;
                if (BitmapManagedDoubleScanChanged != null) BitmapManagedDoubleScanChanged(this, EventArgs.Empty);
            }
        }
        private BitmapManaged[] BitmapManagedDoubleScan_;
        #region Event BitmapManagedDoubleScanChanged.

        public event EventHandler BitmapManagedDoubleScanChanged;

        #endregion

        #endregion

        #region Clone.

        public override object Clone() => new TreatmentObject_FlatnessSymmetryDoubleScan(this);

        #endregion

        #region Update.

        /// <summary>
        /// Picks which pair to publish from the type of the selected bitmap; the result is null
        /// whenever no suitable pair exists.
        /// </summary>
        private void Update_BitmapManagedDoubleScan()
        {
            var bma = ~BitmapManagedArray;

            // With one managed bitmap or fewer there is no pair to show, so the else branch clears
            // the pair.
            if (bma.LengthSafe() > 1)
            {
                // An invalid selection, e.g. -1 or an index past the end, falls back to entry 0
                // instead of throwing.
                var ix = bma.IndexValid(BitmapManagedSelectedIndex) ? BitmapManagedSelectedIndex : 0;
                var bma_ix = bma[ix];

                var film = Film;
                var dose = Dose;

                // A selected film shows Section(0, 2) of Film and a selected dose map shows
                // Section(0, 2) of Dose; each needs at least two entries or the pair becomes null.
                switch (bma_ix.BitmapType)
                {
                    case BitmapTypes.Film:
                        BitmapManagedDoubleScan = film.LengthSafe() >= 2 ? film.Section(0, 2) : null;
                        break;

                    case BitmapTypes.Dose:
                        BitmapManagedDoubleScan = dose.LengthSafe() >= 2 ? dose.Section(0, 2) : null;
                        break;

                    // Any other bitmap type prefers the dose section and falls back to the film
                    // section, e.g. with one dose map and two films the film section is used.
                    default:
                        BitmapManagedDoubleScan = dose.LengthSafe() >= 2 ? dose.Section(0, 2)
                            : film.LengthSafe() >= 2 ? film.Section(0, 2) : null;
                        break;
                }
            }

            else BitmapManagedDoubleScan = null;
        }

        /// <summary>
        /// Every selection change rebuilds the pair, so BitmapManagedDoubleScan follows the user's
        /// choice between film and dose views.
        /// </summary>
        private void this_BitmapManagedSelectedIndexChanged (object sender, EventArgs e) => Update_BitmapManagedDoubleScan();
        #endregion
    }

    #endregion

    #region Multiple bitmap files.

    /// <summary>
    /// Variant that holds any number of flat-field scans in FilmScan rather than a fixed film/dose
    /// layout, and adds its own context-menu commands for loading and tidying them.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Flatness and symmetry of a flat field.")]
    [DisplayName("Flatness and symmetry physics QA")]
    [TreatmentToolPreference(typeof(TreatmentToolWinCtrl_FlatnessSymmetry))]
    public class TreatmentObject_FlatnessSymmetryMultipleBitmap : TreatmentObject, ITreatmentObject_FlatnessSymmetry, IFlatnessSymmetryDataArrayRef, IContextMenuStripItemsRef
    {
	    private const int ClassVersion = 0;

        #region Icon

        public static new Icon Icon
        {
            get => Icons.PreDef.FlatnessSymmetry;
        }

        #endregion

        #region Constructors.

        public TreatmentObject_FlatnessSymmetryMultipleBitmap()
        {
            if (LicenseManager.Validate(typeof(TreatmentObject_FlatnessSymmetryMultipleBitmap), this).LicenseKey.CompareTo(typeof(TreatmentObject_FlatnessSymmetryMultipleBitmap).GUID.ToString()) != 0)
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");

            // A second check: construction also fails whenever WorkerLicense.Valid reports true
            // for PhysicsQA_LicenseBlock.
            if (Basics.WorkerLicense.Valid<PhysicsQA_LicenseBlock>())
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");

            Initialize();
        }

        /// <summary>
        /// Initialize first installs a single empty bitmap; if the source has scans, they are then
        /// replaced with CloneSmart copies, so the setter renames and rewires them for this
        /// instance.
        /// </summary>
        public TreatmentObject_FlatnessSymmetryMultipleBitmap(TreatmentObject_FlatnessSymmetryMultipleBitmap From) : base(From)
        {
            Initialize();

            if (From.FilmScan_ != null) FilmScan = From.FilmScan_.Convert(bmx => bmx.CloneSmart());
        }

        private const string txt_Film_Name_Default = "Flat field";

        protected string txt_Film_Name = txt_Film_Name_Default;

        /// <summary>
        /// Going through the FilmScan setter with null guarantees a one-element array, event wiring
        /// and a matching BitmapManagedArray from the start.
        /// </summary>
        private void Initialize()
        {
            FilmScan = null;
        }

        #endregion

        #region Record serialization.

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.GetObjectData(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.baseclass), info, context);
            info.AddValue(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.ClassVersion), ClassVersion);

            {
                // The backing field is written, not the property, so whatever array is stored,
                // including trailing empty slots, is saved as is.
                info.AddValue(prefix + nameof(FilmScan), FilmScan_);
                info.AddValue(prefix + nameof(FlatnessSymmetryData), FlatnessSymmetryData);
            }
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.baseclass), info, context);
            int ClassDeserializationVersion = info.GetInt32(prefix + Basics.ClassExtensions.ToInvString(Basics.SerializationInfoNames.ClassVersion));

            {
                // Bypasses the setter: handlers are moved by hand, no renaming is done and
                // FilmScanChanged is not raised; a value of another type leaves FilmScan_ null
                // through the as-cast.
                FilmScanDisconnect();
                FilmScan_ = info.GetValue(prefix + nameof(FilmScan), typeof(BitmapManaged[])) as BitmapManaged[];
                FilmScanConnect();
                FlatnessSymmetryData = info.GetValue(prefix + nameof(FlatnessSymmetryData), typeof(FlatnessSymmetryData[])) as FlatnessSymmetryData[];
            }

            // Needed because the setter was skipped, so BitmapManagedArray would otherwise still
            // wrap the old scans.
            UpdateBitmapManagedArray();
        }

        #endregion

        #region Properties.

        // Created in: FlatnessSymmetry, declared at: ITreatmentObject_FlatnessSymmetry.
        public FlatnessSymmetryData[] FlatnessSymmetryData
        {
            get => FlatnessSymmetryData_;
            set
            {
                if (FlatnessSymmetryData_ == value) return;
                FlatnessSymmetryData_ = value;
                if(FlatnessSymmetryDataChanged != null) FlatnessSymmetryDataChanged(this, EventArgs.Empty);
            }
        }
        private FlatnessSymmetryData[] FlatnessSymmetryData_;
        #region Event FlatnessSymmetryDataChanged.

        public event EventHandler FlatnessSymmetryDataChanged;

        #endregion

        /// <summary>
        /// Central point for replacing the scans: every assignment renames them, republishes
        /// BitmapManagedArray and raises FilmScanChanged, in that order.
        /// </summary>
        private BitmapManaged[] FilmScan
        {
            get => FilmScan_;
            set
            {
                // Null never reaches the backing field; it becomes one new empty bitmap, which is
                // what a reset produces.
                if (value == null) value = new BitmapManaged[] { BitmapManaged.New() };

                // Handlers are detached from the old array before the swap and attached to the new
                // one after, so a bitmap is never left subscribed once it leaves the array.
                FilmScanDisconnect();
                FilmScan_ = value;
                FilmScanConnect();
                // Names are 1-based and follow array order, e.g. three scans become "Flat field
                // #1", "#2" and "#3"; reordering therefore renames them.
                FilmScan_.Iterate((bmx, ix) => bmx.Name = txt_Film_Name + " #" + (ix + 1).ToString());
                UpdateBitmapManagedArray();
                if (FilmScanChanged != null) FilmScanChanged(this, EventArgs.Empty);
            }
        }

        #region Connect/disconnect.

        /// <summary>
        /// Subscribes FilmScan_BitmapChanged to every entry; null entries are not skipped, so the
        /// array must hold no nulls here.
        /// </summary>
        private void FilmScanConnect()
        {
            if (FilmScan_ != null)
                for (int i = 0; i < FilmScan_.Length; i++)
                {
                    FilmScan_[i].BitmapChanged += FilmScan_BitmapChanged;
                }
        }
        private void FilmScanDisconnect()
        {
            if (FilmScan_ != null)
                for (int i = 0; i < FilmScan_.Length; i++)
                {
                    FilmScan_[i].BitmapChanged -= FilmScan_BitmapChanged;
                }
        }

        #endregion

        // Created in: FilmScan, declared at: TreatmentObject_FlatnessSymmetryMultipleBitmap.
        private BitmapManaged[] FilmScan_;
        #region Event FilmScanChanged.

        private event EventHandler FilmScanChanged;

        #endregion

        #endregion

        #region Clone.

        public override object Clone() => new TreatmentObject_FlatnessSymmetryMultipleBitmap(this);

        // Created in: FilmScanConnect(), declared at: TreatmentObject_FlatnessSymmetryMultipleBitmap.
        private void FilmScan_BitmapChanged(object sender, EventArgs args)   // Make always available scan multi-bitmap.
        {
            // The handler reassigns FilmScan itself, and the flag makes any BitmapChanged raised
            // meanwhile return at once instead of reordering again.
            if (Film_BitmapChangedActive) return;

            try
            {
                Film_BitmapChangedActive = true;

                // Counts empty entries: with none, a fresh empty bitmap is appended only when
                // AutoAddEmptyBitmap is set; exactly one empty entry is left where it is.
                switch (FilmScan_.Count(bmx => bmx.IsEmpty))
                {
                    case 0:
                        if (AutoAddEmptyBitmap) FilmScan = FilmScan_.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(BitmapManaged.New());
                        break;

                    case 1: break;

                    // With two or more empties, the first is kept and moved to the end and the
                    // rest dropped, e.g. [A, e1, B, e2] becomes [A, B, e1].
                    default: // Move  empty bitmap to the end.               
                        var bmanew = FilmScan_.First(bmx => bmx.IsEmpty);
                        FilmScan = FilmScan_.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(bmanew);
                        break;
                }
            }

            catch (Exception excep)
            {
                // Failures are reported through ExceptionRequest instead of being rethrown to the
                // bitmap that raised the event.
                ExceptionRequest(nameof(TreatmentObject_FlatnessSymmetryMultipleBitmap) + "." + nameof(FilmScan_BitmapChanged) + ": Exception managing bitmaps.", excep);
            }

            finally
            {
                // Cleared in finally so an exception cannot leave the guard set and block all
                // later reordering.
                Film_BitmapChangedActive = false;
            }
        }

        private bool Film_BitmapChangedActive = false;

        #endregion

        #region Context menu strip.

        /// <summary>
        /// Opens the files as one group; an empty or null result adds nothing.
        /// </summary>
        private void BitmapManagedOpenImageGroup(string[] FileNames)
        {
            var bmaOpened = BitmapManaged.BitmapManagedOpenImageGroup(FileNames, this, null);
            if (bmaOpened.LengthSafe() > 0) AddBitmapManagedArray(bmaOpened);
        }

        /// <summary>
        /// Appends newly opened bitmaps after the existing non-empty scans, e.g. [A, empty] plus
        /// [B, C] gives [A, B, C, empty] when AutoAddEmptyBitmap is set.
        /// </summary>
        private void AddBitmapManagedArray(BitmapManaged[] BitmapManagedNew)
        {
            // Null and empty bitmaps from the caller are dropped first, so the count reported
            // below and the history entry cover only usable images.
            BitmapManagedNew = BitmapManagedNew.Filter(bmx => bmx.IsNotNullOrEmpty());

            if (BitmapManagedNew.Length != 0)
            {
                // Reports "1 bitmap opened." or, for more, e.g. "3 bitmaps opened.", and records
                // the file paths as a group in the shared history.
                ProgressStatusRequest(BitmapManagedNew.Length.ToLongString() + " bitmap" + "s".If(BitmapManagedNew.Length > 1) + " opened.");
                TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Add(BitmapManagedNew.Convert(bmx => bmx.Uri.AbsoluteOrFilePath()));

                if (AutoAddEmptyBitmap) BitmapManagedNew = BitmapManagedNew.Append(BitmapManaged.New());
                FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(BitmapManagedNew);
            }
        }

        /// <summary>
        /// Wraps the current FilmScan_ array directly; callers must invoke this after every change
        /// to FilmScan_ so that BitmapManagedArray stays current.
        /// </summary>
        protected virtual void UpdateBitmapManagedArray()
        {
            BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(FilmScan_);
        }
        private bool AutoAddEmptyBitmap = true;

        /// <summary>
        /// Builds the menu afresh on each call, so item visibility and enablement reflect the scans
        /// at that moment.
        /// </summary>
        public System.Windows.Forms.ToolStripItem[] ContextMenuStripItems(System.Windows.Forms.ToolStripItem sender)
        {
            var tsiArraylist = new System.Collections.ArrayList();

            {
                tsiArraylist.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(ToolStripMenuItemIconSize),
                    "Open multiple images from files", (ss, ee) =>
                    {
                        ProgressStatusRequest("Open image file dialog started.");

                        var ofd = BasicsWinCtrl.FileDialogs.BitmapFileSelectionDialog;
                        ofd.Multiselect = true;
                        ofd.Title = "Open image files";

                        if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // Setting InitialDirectory to the folder of the chosen file makes that
                            // dialog start there the next time it is shown.
                            ofd.InitialDirectory = System.IO.Path.GetDirectoryName(ofd.FileName);
                            BitmapManagedOpenImageGroup(ofd.FileNames);
                        }
                    }));

                tsiArraylist.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(
                    "Open multiple images from Dicom file", (ss, ee) =>
                    {
                        ProgressStatusRequest("Open Dicom image file dialog started.");

                        var ofd = TreatmentCaseTreeViewWinCtrl.OpenDicomImageFileDialog();
                        ofd.BitmapManagedMultiSelection = true;
                        ofd.Text = "Open images from Dicom file";

                        if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // Only the images the user ticked in the Dicom dialog are added,
                            // picked by their selected indices.
                            AddBitmapManagedArray((~ofd.BitmapManagedArray).Filter(~ofd.OpenDicomFileWinCtrl.BitmapManagedSelectedIndices));
                        }
                    }));

                // The recent-groups submenu appears only when the shared history has entries.
                if (TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Length > 0)
                {
                    var mitemHistory = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(
                        Resources.Icons.PreDef.DocFilm.ToBitmap(BasicsWinCtrl.FormFromControl.ToolStripMenuItemIconSize), "Recent image file goups");

                    mitemHistory.DropDownItems.AddRange(
                        TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray()
                        .Convert(fnex =>
                        {
                            // The click handler looks up the history group by the clicked item's
                            // Text, which is fnex.Name, so the displayed name serves as the key.
                            var tsmi = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(
                                fnex.Icon.ToBitmap(BasicsWinCtrl.FormFromControl.ToolStripMenuItemIconSize), fnex.Name, (ss, ee) =>
                                BitmapManagedOpenImageGroup(TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[(ss as System.Windows.Forms.ToolStripMenuItem).Text].FileNames));
                            tsmi.ToolTipText = fnex.ToolTipText;
                            return tsmi;
                        }));

                    tsiArraylist.Add(mitemHistory);
                }

                tsiArraylist.Add(new System.Windows.Forms.ToolStripSeparator());

                tsiArraylist.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize),
                    "Reset (remove images)", (ss, ee) =>
                    {
                        // The prompt counts only non-empty images; confirming sets FilmScan to
                        // null, which leaves a single empty bitmap.
                        if (System.Windows.Forms.MessageBox.Show("Reset images, remove " + FilmScan_.Count(bmx => bmx.IsNotNullOrEmpty()).ToLongString() +
                            " non-empty image" + (FilmScan_.Length > 1 ? "s" : null) + " from memory",
                            "Reset images", System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK)
                        {
                            FilmScan = null;
                        }
                    }, false, FilmScan_.Length > 1));

                // Normalize is offered only when the number of null-or-empty slots is not exactly
                // one, i.e. none or several.
                if (FilmScan.Filter(bmx => bmx.IsNullOrEmpty()).LengthSafe() != 1)
                {
                    tsiArraylist.Add(new System.Windows.Forms.ToolStripSeparator());

                    tsiArraylist.Add(BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.BmpFilm.ToBitmap(ToolStripMenuItemIconSize).Overlay(
                        Resources.Icons.PreDef.PlusBlue.ToBitmap(ToolStripMenuItemIconSize), 0.5f, System.Drawing.ContentAlignment.BottomLeft),
                        "Normalize image data", (ss, ee) =>
                        {
                            // Rebuilds the array as all non-empty scans plus one new empty bitmap,
                            // e.g. [A, e, e] of length 3 becomes [A, new] of length 2, then
                            // reports both lengths.
                            var ixOldLength = FilmScan.Length;

                            var bmanew = BasicsWinCtrl.BitmapManaged.New();
                            FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(bmanew);

                            var ixNewLength = FilmScan.Length;
                            ProgressStatusRequest("Image array adjusted to have empty image at the end, new length = "
                                + ixNewLength + ", old length = " + ixOldLength + ".");
                        }, false, true, "Realigns all images and assures an empty image at the end."));
                }
            }

            // The untyped ArrayList is converted to a ToolStripItem array, matching the order in
            // which the items were added.
            return tsiArraylist.ToArray(typeof(System.Windows.Forms.ToolStripItem)) as System.Windows.Forms.ToolStripItem[];
        }

        #endregion
    }

    #endregion
}
