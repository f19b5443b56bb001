/*
 * Keeps a growing list of film scan images, plus one empty placeholder bitmap that is normally
 * kept at the end, and exposes that list to the base treatment object as a read-only array. Images
 * arrive through the context-menu entries (file dialog, Dicom dialog, recent file groups) and pass
 * through AddBitmapManagedArray into the FilmScan setter. The setter names the entries, rebuilds
 * BitmapManagedArray, sets the region types allowed on each bitmap and raises FilmScanChanged. A
 * change to any bitmap raises BitmapChanged, which runs UpdateFilmScan to restore the single
 * trailing empty slot. Two guard flags stop these steps from re-entering each other. A per-bitmap
 * menu can also load a treatment plan into one chosen bitmap while keeping that bitmap's name.
 */
namespace FilmQaWinCtrl
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using Basics;

    using BasicsWinCtrl;

    using ClassExtensions = BasicsWinCtrl.ClassExtensions;
    using Resources;

    /// <summary>
    /// The license provider named here is the one LicenseManager.Validate consults in the
    /// parameterless constructor.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Images without specification.")]
    [DisplayName("Images only (multiple scans)")]
    public class TreatmentObject_ImageOnlyMultipleBitmap
           : TreatmentObject, ITreatmentObject, IBitmapManagedArrayRef, IContextMenuStripItemsRef
    {   //
        // Constructor(s)
        //
        public TreatmentObject_ImageOnlyMultipleBitmap()
        {   if (!LicenseManager.Validate(typeof(TreatmentObject_ImageOnlyMultipleBitmap), this).LicenseKey.CompareTo(typeof(TreatmentObject_ImageOnlyMultipleBitmap).GUID.ToString()).IsZero()){
                // Construction fails unless the granted license key compares equal to this type's
                // GUID string.
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            }
            // Initialize goes through the FilmScan setter, so a new object starts with exactly one
            // empty bitmap named "Image scan #1".
            Initialize();
        }
        public TreatmentObject_ImageOnlyMultipleBitmap(TreatmentObject_ImageOnlyMultipleBitmap From)
                                      : base(From)
        {   Initialize();
            // Initialize has already installed one empty bitmap; that default is replaced only
            // when the source holds an array.
            if (From.FilmScan_ != null)
                FilmScan_ = From.FilmScan_.Convert((bmx) => bmx.CloneSmart());
            // The read-only wrapper must be rebuilt because the field was replaced behind the
            // setter's back.
            UpdateBitmapManagedArray();
        }
        private void Initialize()
        {   FilmScan = null;
            BitmapChanged += this_BitmapChanged;
        }

        //
        // Methods
        //
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {   prefix += "_";
            // The keys nest under the caller's prefix: for prefix "T", the base class writes under
            // "T_1" and the bitmap array is stored as "T_10".
            base.GetObjectData(prefix + 1, info, context);
            info.AddValue(prefix +10, FilmScan_);
        }
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {   prefix += "_";
            base.SetObjectData(prefix + 1, info, context);
            // The stored array is assigned straight to the field, bypassing the setter, so the
            // saved names are not overwritten and no change event fires. Because of that, the two
            // update calls below have to be made by hand.
            FilmScan_ = info.GetValue(prefix+10, typeof(BasicsWinCtrl.BitmapManaged[])) as BasicsWinCtrl.BitmapManaged[];
            UpdateBitmapManagedArray();
            UpdateFilmFramesRegionTypesAvailable();
        }

        /// <summary>
        /// This static icon is independent of any instance.
        /// </summary>
        static public Icon Icon => Icons.PreDef.DocNew;

        private BasicsWinCtrl.BitmapManaged[] FilmScan_;
        /// <summary>
        /// The setter is the normal way to replace the whole list. It runs every step that keeps
        /// the derived state in step with the array.
        /// </summary>
        private BasicsWinCtrl.BitmapManaged[] FilmScan
        {   get{
                return FilmScan_;
            }

            set
            {   if (value == null)
                    value = new BasicsWinCtrl.BitmapManaged[]{ BasicsWinCtrl.BitmapManaged.New() };
                FilmScan_ = value;
                // Renumbering is skipped while UpdateFilmScan is running, because that method
                // names the entry it moves or adds itself and leaves the other names alone.
                // Otherwise, with three entries, they become "Image scan #1", "#2" and "#3".
                if (!UpdateFilmScanActive)
                    FilmScan_.Iterate((bmx, ix) => bmx.Name = $"{txt_Film_Name} #{ix+1}");
                UpdateBitmapManagedArray();
                UpdateFilmFramesRegionTypesAvailable();
                // FilmScanChanged is raised last, after the wrapper and the region types already
                // reflect the new array.
                FilmScanChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private const string txt_Film_Name_Default = "Image scan";
        /// <summary>
        /// Derived classes can change this prefix. It is used by every generated "&lt;prefix&gt;
        /// #n" name.
        /// </summary>
        protected string txt_Film_Name = txt_Film_Name_Default;
        /// <summary>
        /// When true, both adding images and UpdateFilmScan keep an empty bitmap at the end of the
        /// list.
        /// </summary>
        private bool AutoAddEmptyBitmap = true;
        /// <summary>
        /// Re-entry guard for UpdateBitmapManagedArray.
        /// </summary>
        bool UpdateBitmapManagedArrayActive = false;
        /// <summary>
        /// Set while UpdateFilmScan runs. It prevents nested calls and suppresses renaming in the
        /// FilmScan setter.
        /// </summary>
        bool UpdateFilmScanActive = false;

        private event EventHandler FilmScanChanged;

        void BitmapManagedOpenImageGroup(string[] FileNames)
        {   var bma = BasicsWinCtrl.BitmapManaged.BitmapManagedOpenImageGroup(FileNames, this, null);
            // When the group reader returns nothing, the current list is left unchanged.
            if (!bma.IsNullOrEmpty())
                 AddBitmapManagedArray(bma);
        }
        public void AddBitmapManagedArray(params BasicsWinCtrl.BitmapManaged[] BitmapManagedNew)
        {   BitmapManagedNew = BitmapManagedNew.Filter(bmx => bmx.IsNotNullOrEmpty());
            if (BitmapManagedNew.Length == 0)
                return;
            // The message is built from the count, with "s" appended when more than one bitmap was
            // opened.
            ProgressStatusRequest (BitmapManagedNew.Length.ToLongString().CapitalizeFirst() + 
                                    " bitmap" + ("s").If(BitmapManagedNew.Length > 1) + 
                                    " opened.");
            // The file paths of the new group are recorded, and the "Recent image file groups"
            // submenu is built from these records.
            TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Add(BitmapManagedNew.Convert(
                                              bmx => bmx.Uri.AbsoluteOrFilePath()));
            if (AutoAddEmptyBitmap)
                BitmapManagedNew = BitmapManagedNew.Append (new[]{ BasicsWinCtrl.BitmapManaged.New() }); 
            // Existing empty entries are discarded and the new ones are appended after the
            // non-empty ones. For example, [A, empty] plus [B, C] becomes [A, B, C, empty], which
            // the setter then renames #1 to #4.
            FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(BitmapManagedNew);
        }

        /// <summary>
        /// This publishes the current array to the base class through BitmapManagedArray. The flag
        /// returns early on a nested call, and the finally block clears it even if the wrapper's
        /// construction throws.
        /// </summary>
        protected virtual void UpdateBitmapManagedArray()
        {   if (UpdateBitmapManagedArrayActive)
                return;
            UpdateBitmapManagedArrayActive = true;
            try
            {
                BitmapManagedArray = new ArrayReadOnlyScalar<BasicsWinCtrl.BitmapManaged>(FilmScan_);
            }
            finally
            {
                UpdateBitmapManagedArrayActive = false;
            }
        }
        void UpdateFilmFramesRegionTypesAvailable()
        {
            // A null array is skipped. Otherwise every bitmap is allowed all RegionTypes values.
            if (FilmScan_ != null)
            {
                var RegionTypesAll = Enum.GetValues(typeof(BitmapRegionSelector.RegionTypes)) as BasicsWinCtrl.BitmapRegionSelector.RegionTypes[];
                FilmScan_.Iterate(bmx => {
                    bmx.FramesRegionTypesAvailable = (ArrayReadOnlyScalar<BasicsWinCtrl.BitmapRegionSelector.RegionTypes>)RegionTypesAll;
                    // Radiation regions on each bitmap default to absorbed-dose units.
                    bmx.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.Radiation] = UnitId.RadiationAbsorbedDose;
                });
            }
        }

        /// <summary>
        /// Restores the rule of exactly one trailing empty bitmap after any bitmap change. The
        /// switch is on the number of empty entries, and the guard flag makes the setter calls
        /// inside it neither rename entries nor re-enter this method.
        /// </summary>
        void UpdateFilmScan()
        {   if (UpdateFilmScanActive)
                return;
            try
            {
                UpdateFilmScanActive = true;
                {   switch (FilmScan_.Count(bmx => bmx.IsEmpty))
                    {
                    // No empty entry: a new one is appended, named after the non-empty count. [A,
                    // B] becomes [A, B, "#3"].
                    case 0:
                        if (AutoAddEmptyBitmap)
                        {   var bmn = BasicsWinCtrl.BitmapManaged.New();
                            var bmaNonEmpty = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty());
                            bmn.Name = $"{txt_Film_Name} #{bmaNonEmpty.LengthSafe() + 1}";
                            FilmScan = bmaNonEmpty.Append (new[]{bmn});
                        }
                        break;
                    // One empty entry already satisfies the rule, even if it is not at the end.
                    case 1:
                        break;
                    // Several empty entries: the first one is reused and moved to the end, and the
                    // others are dropped. [A, E1, B, E2] becomes [A, B, E1], with E1 renamed "#3".
                    default:
                        var bme = FilmScan_.First(bmx => bmx.IsEmpty);
                        var bma = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty());
                        bme.Name = $"{txt_Film_Name} #{bma.LengthSafe() + 1}";
                        FilmScan = bma.Append (new[]{bme});
                        break;
                    }
                }
            }
            catch (Exception exc)
            {   ExceptionRequest (GetType().Name + ".UpdateFilmScan: Exception managing bitmaps.", exc);
                // The error is reported instead of propagated. The return still runs the finally
                // block, so the guard flag is cleared.
                return;
            }
            finally
            {
                UpdateFilmScanActive = false;
            }
        }

        /// <summary>
        /// Builds the object's context-menu items in order: open files, open Dicom, recent groups,
        /// reset, and "Add empty image" when needed. Item handlers change the list only through
        /// AddBitmapManagedArray or the FilmScan setter.
        /// </summary>
        public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
        {   var tsmis = new ArrayList();

            //  Open image
            tsmis.Add (BaseControl.ToolStripMenuItemNew (Icons.PreDef.FolderOpenFilm.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize),
                                                 "Open multiple images from files", 
                                                 (ss,ee) => {
                ProgressStatusRequest ("Open image file dialog started.");
                var ofd = FileDialogs.BitmapFileSelectionDialog;
                // The shared bitmap dialog is switched to multi-selection for this use.
                ofd.Multiselect = true;
                ofd.Title = "Open image files";
                if (ofd.ShowDialog() == DialogResult.OK)
                {   ofd.InitialDirectory = System.IO.Path.GetDirectoryName (ofd.FileName);
                    BitmapManagedOpenImageGroup(ofd.FileNames);
                }
           }));

            //  Open Dicom file 
            tsmis.Add (BaseControl.ToolStripMenuItemNew ("Open multiple images from Dicom file", 
                                                 (ss,ee) => {
                ProgressStatusRequest ("Open Dicom image file dialog started.");
                var fd = TreatmentCaseTreeViewWinCtrl.OpenDicomImageFileDialog();
                fd.BitmapManagedMultiSelection = true;
                fd.Text = "Open images from Dicom file";
                if (fd.ShowDialog() == DialogResult.OK)
                    AddBitmapManagedArray ((~fd.BitmapManagedArray).Filter (~fd.OpenDicomFileWinCtrl.BitmapManagedSelectedIndices));
            }));
		
		    // The recent-groups submenu is added only when at least one group has been recorded.
		    if (TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Length > 0)
            {   var tsmi = BaseControl.ToolStripMenuItemNew (Icons.PreDef.DocFilm.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), 
                                                     "Recent image file goups");
                var dds = tsmi.DropDownItems;
                var e1 = TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray().Convert(
                        fnex => {
                            var tsmx = BaseControl.ToolStripMenuItemNew(fnex.Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), 
                                                    fnex.Name, (ss,ee) => 
                                           BitmapManagedOpenImageGroup(
                                           TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[(ss as ToolStripMenuItem).Text].FileNames));
                            tsmx.ToolTipText = fnex.ToolTipText;
                            return tsmx;
                });
                dds.AddRange(e1);
                tsmis.Add(tsmi);
            }

            tsmis.Add(new ToolStripSeparator());
            tsmis.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.DeleteRed.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize),
                                               "Reset (remove images)", 
                                               (ss,ee) => {
                // The prompt counts the non-empty images, while the plural "s" depends on the
                // total array length.
                if (MessageBox.Show (
                        $"Reset images, remove {FilmScan_.Count(bmx => bmx.IsNotNullOrEmpty()).ToLongString()} non-empty image" + 
                        ("s").If(FilmScan_.Length > 1) + " from memory", 
                                     "Reset images", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {   FilmScan = null;
                }
            }, false, FilmScan_.Length > 1));

            //  Add empty image, if none present
            if (FilmScan.Filter(bmx => bmx.IsNullOrEmpty()).LengthSafe() == 0)
            {   tsmis.Add(new ToolStripSeparator());
                // This entry appears only when the list has no null or empty entry, for example
                // after UpdateFilmScan was skipped or failed.
                tsmis.Add(BaseControl.ToolStripMenuItemNew(
                        Icons.PreDef.BmpFilm.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize).Overlay(Icons.PreDef.PlusBlue.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft), 
                        "Add empty image", (ss,ee) => {
                    int ols = FilmScan.Length;
                    // Non-empty entries are kept and one fresh empty bitmap is appended. [A, B]
                    // becomes [A, B, new], and the status reports new length 3 and old length 2.
                    var FilmScanBn = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty());
                    var bmn = BasicsWinCtrl.BitmapManaged.New();
                    FilmScan = FilmScanBn.Append(new[]{bmn});
                    int sns = FilmScan.Length;
                    ProgressStatusRequest($"Image array adjusted to have empty image at the end, new length = {sns}, old length = {ols}."); 
                }));
            }

            // The untyped ArrayList is converted to the ToolStripItem array that the interface
            // returns.
            return (tsmis.ToArray (typeof(ToolStripItem)) as ToolStripItem[]);
        }

        /// <summary>
        /// Inserts the treatment-plan entries at the top of a bitmap's context menu, but only when
        /// the event identifies which bitmap was clicked.
        /// </summary>
        public override void TreatmentObject_BitmapManaged_ContextMenuStrip_Opening(
            object sender, CancelEventArgsWithObject<BasicsWinCtrl.BitmapManaged> args)
        {   var tsic = (sender as ContextMenuStrip).Items;
            int pos = 0;
            if (args.Object != null)
                pos += AddMenuItem_OpenPlan (tsic, pos, args.Object);
        }
        public int AddMenuItem_OpenPlan (ToolStripItemCollection tsic, int pos, BasicsWinCtrl.BitmapManaged TargetBitmap)
        {   int dpcx = tsic.Count;
            // The insertion position is clamped to the valid range. With four items, -3 becomes 0
            // and 50 becomes 4.
            pos = Math.Min (Math.Max (pos, 0), tsic.Count);
            var DosePlanFileHistory = DosePlanReaderTypes.DosePlanFileHistory;
            // The type history is indexed in parallel with the file history, so index ix selects
            // both a file and its reader type.
            var DosePlanTypeHistory = DosePlanReaderTypes.DosePlanTypeHistory;
            if (DosePlanFileHistory.Length > 0)
                tsic.Insert (pos++, BaseControl.ToolStripMenuItemNew("Recent treatment plans", 
                                                             DosePlanFileHistory.Convert((sx,ix) => {
                        return BaseControl.ToolStripMenuItemNew (DosePlanTypeHistory[ix].DisplayIcon().ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), 
                                                         System.IO.Path.GetFileName (sx), (ss,ee)=>{
                            try {
                                // The plan is read again using history entry ix, not the path text
                                // shown on the item.
                                var bma = DosePlanReaderTypes.ReadFromFile(ix, this);
                                if (bma.IsNotNullOrEmpty())
                                {   var name = TargetBitmap.Name;
                                    TargetBitmap.Uri = bma.Uri;
                                    TargetBitmap.AssignFrom(bma);
                                    TargetBitmap.Name = name;
                                    ProgressStatusRequest ($"'{bma.Name}' plan loaded ('{DosePlanTypeHistory [ix].DisplayName()}') from {sx}, size = {bma.Size.ToLength(bma.Resolution)}.");

                                }
                                else
                                {   ExceptionRequest($"'{DosePlanTypeHistory [ix].DisplayName()}' plan not read.");
                                }
                            }
                            catch (Exception exc)
                            {   ExceptionRequest($"Exception reading treatment plan using '{DosePlanTypeHistory [ix].DisplayName()}' reader.", exc);
                            }
                        }, false, true, 
                        DosePlanTypeHistory[ix].DisplayName() + " - " + sx);
                    })));
            
            //  Open dose plan menu
            var tsmi = BaseControl.ToolStripMenuItemNew(
                        Resources.Icons.PreDef.FolderOpenRadiation.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), 
                        "Open treatment plan", 
                        (ss,ee)=>{
                            // With the preselection menu turned off, clicking the item itself asks
                            // for a file and reader. With it turned on, this handler does nothing
                            // and the reader submenu below is used instead.
                            if (!TreatmentObject_DoseToPlanComparison.DosePlanReaderPreselectionMenu)
                            {   try {
                                    var bma = DosePlanReaderTypes.ReadFromFile(this);
                                    // Plans loaded through this path are marked as signal bitmaps.
                                    bma.BitmapType = BasicsWinCtrl.BitmapTypes.Signal;
                                    if (bma.IsNotNullOrEmpty())
                                    {   var name = TargetBitmap.Name;
                                        TargetBitmap.Uri = bma.Uri;
                                        TargetBitmap.AssignFrom(bma);
                                        TargetBitmap.Name = name;
                                        ProgressStatusRequest ($"'{bma.Name}' plan loaded ('{DosePlanReaderTypes.DosePlanFileSelectionDialog_LasetSelected.DisplayName()}'), size = {bma.Size.ToLength(bma.Resolution)}.");
                                    }
                                    else
                                    {   ExceptionRequest("Plan data not read.");
                                    }
                                }
                                catch (Exception exc)
                                {   ExceptionRequest("Exception reading treatment plan.", exc);
                                }
                            }
                        });
            // Builds one submenu item per registered reader type. Each tooltip uses the type's
            // description, or a default text, followed by its file extensions.
            if (TreatmentObject_DoseToPlanComparison.DosePlanReaderPreselectionMenu)
            {   DosePlanReaderTypes.Types.Convert(ntwox => ntwox.Type).Convert(tx => BaseControl.ToolStripMenuItemNew(tx.DisplayIcon().ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), 
                            tx.DisplayName(), (ss,ee) => {
                                    try {
                                        var bma = DosePlanReaderTypes.ReadFromFile(tx, this);
                                        if (bma.IsNotNullOrEmpty())
                                        {   var name = TargetBitmap.Name;
                                            TargetBitmap.Uri = bma.Uri;
                                            TargetBitmap.AssignFrom(bma);
                                            TargetBitmap.Name = name;
                                            ProgressStatusRequest ($"'{bma.Name}' plan loaded ('{tx.DisplayName()}'), size = {bma.Size.ToLength(bma.Resolution)}.");
                                        }
                                        else
                                        {   ExceptionRequest($"'{tx.DisplayName()}' plan not read.");
                                        }                                                
                                    }
                                    catch (Exception exc)
                                    {   ExceptionRequest($"Exception reading treatment plan using '{tx.DisplayName()}' reader.", exc);
                                    }
                            }, false, true, 
                                tx.Description().DefaultIfEmpty(tx.DisplayName() + " reader format.") + 
                                                        "\n\nFile extensions: '" + 
                                                        FileExtensionAttribute.GetExtensions(tx).Concat("', '") + "'"))
                    .AddTo(tsmi.DropDownItems);
                // The separator is added only when reader items exist; it is followed by the
                // reader management entry.
                tsmi.DropDownItems.SeparatorAddIfNonEmpty();
                tsmi.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
                    Resources.Icons.PreDef.DoseReader.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), 
                    "Reader type management", (ss,ee) => DosePlanReaderTypes.TypeDialogEdit(null)));
            }
            tsic.Insert (pos++, tsmi);
            // The return value is the number of items inserted, one or two, so the caller can move
            // its own insert position forward.
            return tsic.Count - dpcx;
        }
        /// <summary>
        /// Every bitmap change triggers the empty-slot maintenance in UpdateFilmScan.
        /// </summary>
        private void this_BitmapChanged(object sender, EventArgsWithIndex args)
        {   UpdateFilmScan();
        }
        /// <summary>
        /// Clones through the copy constructor, which passes each bitmap through CloneSmart.
        /// </summary>
        public override object Clone() => new TreatmentObject_ImageOnlyMultipleBitmap(this);
    }
}
