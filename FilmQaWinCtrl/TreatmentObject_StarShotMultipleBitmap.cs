using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using Basics;
using BasicsWinCtrl;


namespace FilmQaWinCtrl
{
    /// <summary>
    /// <see cref="TreatmentObject"/> for star shot image analysis with multiple bitmaps
    /// </summary>
    [LicenseProvider(typeof(Basics.BaseLicenseProvider))]
    [Description("Star shot MLC analysis with respect to gantry angle, couch and collimator rotation axes.")]
    [DisplayName("MLC Star shot physics QA")]
    [TreatmentToolPreference(typeof(TreatmentToolWinCtrl_StarShot))]
    public class TreatmentObject_StarShotMultipleBitmap : 
        TreatmentObject, 
        IBitmapManagedArrayRef, 
        ITreatmentObject_StarShot,
        IStarShotDataArrayRef,
        IContextMenuStripItemsRef
    {
        /// <summary>
        /// Recursive serilization version
        /// </summary>
        private const int ClassVersion = 0;

        /// <summary>
        /// Icon associated with <see cref="TreatmentObject_StarShotMultipleBitmap"/>
        /// </summary>
        public static Icon Icon { get { return Resources.Icons.PreDef.StarShot; } }
        /// <summary>
        /// Default parameter: Name of the images in <see cref="FilmScan_"/>
        /// </summary>
        private const string txt_Film_Name_Default = "Start shot";
        /// <summary>
        /// Label of this instance
        /// </summary>
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Ausstehend>")]
        protected string txt_Film_Name = txt_Film_Name_Default;
        /// <summary>
        /// Multiple bitmap image data to perform star shot analysis 
        /// </summary>
        private BitmapManaged[] FilmScan_;
        /// <summary>
        /// If <see langword="true"/> an empty image is automatically added
        /// </summary>
        private bool AutoAddEmptyBitmap = true;
        /// <summary>
        /// <see cref="StarShotData"/>
        /// </summary>
        private StarShotData[] StarShotData_;
        /// <summary>
        /// Get or set <see cref="StarShotData"/>.
        /// </summary>
        public StarShotData[] StarShotData
        {
            get
            {
                return StarShotData_;
            }
            set
            {
                // Assigning the same array instance again raises no notification; only a different
                // reference fires StarShotDataChanged.
                if (StarShotData_ == value)
                    return;
                StarShotData_ = value;
                StarShotDataChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Tests the validity of the license of this instance
        /// </summary>
        public TreatmentObject_StarShotMultipleBitmap()
        {
            // The license provider must hand back this type's GUID string as the key; any other
            // key aborts construction before Initialize runs.
            if (LicenseManager.Validate(typeof(TreatmentObject_StarShotMultipleBitmap), this).LicenseKey.CompareTo(typeof(TreatmentObject_StarShotMultipleBitmap).GUID.ToString()) != 0)
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            if (WorkerLicense.Valid<PhysicsQA_LicenseBlock>()) // differenz to plain WinCtrl
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            // Runs the FilmScan setter with null, so a new instance starts with exactly one empty
            // bitmap, a wired change handler and a filled BitmapManagedArray.
            Initialize();
        }
        /// <summary>
        /// Copy ctor
        /// </summary>
        public TreatmentObject_StarShotMultipleBitmap(TreatmentObject_StarShotMultipleBitmap From)
            : base(From)
        {
            // Initialize first installs the single empty slot; the copied scans then replace it
            // through the FilmScan property, so they are renamed, wired to FilmScan_BitmapChanged,
            // and BitmapManagedArray is refreshed.
            Initialize();
            // test if null is save
            if (From.FilmScan_ != null)
                FilmScan = From.FilmScan_.Convert(bmx => bmx.CloneSmart());
        }
        /// <summary>
        /// Initializes an instance with default values.
        /// </summary>
        private void Initialize()
        {
            FilmScan = null;
        }
        #region SerilizationData
        /// <summary>
        /// Structure of serialization data
        /// </summary>
        [SuppressMessage("Style", "IDE1006:Naming Styles")]
        protected enum tag { count = 10, FilmScan, StarShotData };
        /// <summary>
        /// Compiles data to serialize this instance
        /// </summary>
        /// <param name="info">Arranges storage of objects to be serialized.</param>
        /// <param name="context">Describes source and destination of a given serialized steam</param>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys are built as prefix plus "_" plus a tag number, and the base class writes under
            // prefix_1, so the local tags start at 10 to stay clear of the base keys.
            prefix += "_";
            // clientwinctrl
            base.GetObjectData(prefix + 1.ToString(), info, context);
            // local
            info.AddValue(prefix + ((int)tag.count).ToString(), 0);
            // The whole array is stored, including the trailing empty slot.
            info.AddValue(prefix + ((int)tag.FilmScan).ToString(), FilmScan_);
            info.AddValue(prefix + ((int)tag.StarShotData).ToString(), StarShotData_);
        }
        /// <summary>
        /// Restores <see cref="TreatmentObject"/> from previously serialized data.
        /// </summary>
        /// <param name="info">Source of serialized data.</param>
        /// <param name="context"><inheritdoc cref="GetObjectData"/></param>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Must build the same prefix as GetObjectData or none of the keys will be found.
            prefix += "_";
            base.SetObjectData(prefix + 1.ToString(), info, context);
            // The count value is read only to keep the key layout symmetric; it is always written
            // as 0 and is not used afterwards.
            int count = info.GetInt32(prefix + ((int)tag.count).ToString());

            //  deconstruct to allow notification calls
            FilmScanDisconnect();
            FilmScan_ = info.GetValue(prefix + ((int)tag.FilmScan).ToString(), typeof(BitmapManaged[])) as BitmapManaged[];
            FilmScanConnect();
            // Goes through the property so StarShotDataChanged listeners are notified on restore,
            // while FilmScan_ is set through the field and skips renaming.
            StarShotData = info.GetValue(prefix + ((int)tag.StarShotData).ToString(), typeof(StarShotData[])) as StarShotData[];
            // Without this call BitmapManagedArray would keep showing the images that existed
            // before the restore.
            UpdateBitmapManagedArray();
        }
        #endregion
        #region event StarShotDataChanged
        /// <summary>
        /// Allows notifications if <see cref="StarShotData"/> property changes.
        /// </summary>
        public event EventHandler StarShotDataChanged;
        #endregion event StarShotDataChanged
        #region FilmScan
        /// <summary>
        /// Gets or sets multi bitmap image <see cref="BitmapManaged[]"/> data representing star shot analysis.  
        /// </summary>
        private BitmapManaged[] FilmScan
        {
            get
            {
                return FilmScan_;
            }
            set
            {
                // Null always becomes a one-element array holding a single empty bitmap, so
                // FilmScan_ is never null after any assignment through this property.
                if (value == null)
                    value = new BitmapManaged[] { BasicsWinCtrl.BitmapManaged.New() };
                // Handlers must be detached from the old array before the field is replaced,
                // otherwise bitmaps from the old array would keep calling FilmScan_BitmapChanged.
                FilmScanDisconnect();
                FilmScan_ = value;
                FilmScanConnect();
                // iterate required to replace default name
                FilmScan_.Iterate((bmx, ix) => bmx.Name = txt_Film_Name + " #" + (ix + 1).ToString());

                // BitmapManagedArray is refreshed before FilmScanChanged fires, so listeners
                // already see the new images.
                UpdateBitmapManagedArray();
                FilmScanChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Event to allow notifications when <see cref="FilmScan_"/> is replaced.
        /// </summary>
        private event EventHandler FilmScanChanged;
        /// <summary>
        /// Redirects change of bitmaps into <see cref="BitmapChanged"/>
        /// </summary>
        private void FilmScanConnect()
        {
            // Each bitmap reports its changes so that the number of empty slots can be corrected
            // in FilmScan_BitmapChanged.
            if (FilmScan_ != null)
                for (int i = 0; i < FilmScan_.Length; i++)
                    FilmScan_[i].BitmapChanged += FilmScan_BitmapChanged;
        }
        /// <summary>
        /// Removes wiring of <see cref="BitmapChanged"/> 
        /// </summary>
        private void FilmScanDisconnect()
        {
            if (FilmScan_ != null)
                for (int i = 0; i < FilmScan_.Length; i++)
                    FilmScan_[i].BitmapChanged -= FilmScan_BitmapChanged;
        }
        /// <summary>
        /// Add a folder of bitmaps
        /// </summary>
        /// <param name="FileNames"></param>
        private void BitmapManagedOpenImageGroup(string[] FileNames)
        {
            BitmapManaged[] BitmapManagedNew = BitmapManaged.BitmapManagedOpenImageGroup(FileNames, this, null);
            // A null result or an empty result leaves FilmScan unchanged.
            if (BitmapManagedNew.LengthSafe() > 0) AddBitmapManagedArray(BitmapManagedNew);
        }
        /// <summary>
        /// Adds <see cref="BitmapManaged"/> to <see cref="TreatmentObject.BitmapManagedArray"/>
        /// </summary>
        /// <param name="BitmapManagedNew"></param>
        private void AddBitmapManagedArray(BitmapManaged[] BitmapManagedNew)
        {
            // Null and empty entries are dropped, so only loaded images are counted, reported and
            // added to the history.
            BitmapManagedNew = BitmapManagedNew.Filter(bmx => bmx.IsNotNullOrEmpty());
            if (BitmapManagedNew.Length > 0)
            {

                // For example, 3 images give the message "3 bitmaps opened." and a single image
                // gives "1 bitmap opened.".
                ProgressStatusRequest(BitmapManagedNew.Length.ToLongString()
                    + " bitmap" + "s".If(BitmapManagedNew.Length > 1)
                    + " opened.");

                // add file group to history
                TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Add(BitmapManagedNew.Convert(bmx => bmx.Uri.AbsoluteOrFilePath()));

                // add new and non-empty images
                // automatically add empty bitmpa
                if (AutoAddEmptyBitmap) BitmapManagedNew = BitmapManagedNew.Append(BasicsWinCtrl.BitmapManaged.New());

                // do not overlook, this will tigger notifications and certain event which depend on FolderFiles neing set
                FilmScan
                    = FilmScan
                    .Filter(bmx => bmx.IsNotNullOrEmpty())
                    .Append(BitmapManagedNew);

            }
        }
        #endregion FilmScan
        /// <summary>
        /// Update <see cref="BitmapManagedArray"/> from updated <see cref="FilmScan_"/>.
        /// </summary>
        protected virtual void UpdateBitmapManagedArray()
        {
            // Wraps the current array as a read-only view; it must be called again whenever
            // FilmScan_ is replaced.
            BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(FilmScan_);
        }

        #region WiredEvents
        /// <summary>
        /// Prevents re-entrant handling in <see cref="FilmScan_BitmapChanged"/>
        /// </summary>
        private bool Film_BitmapChangedActive = false;

        #region ContextMenuStripItems
        /// <summary>
        /// <inheritdoc cref="BasicsWinCtrl.IContextMenuStripItemsRef.ContextMenuStripItems"/>
        /// </summary>
        /// <param name="sender"></param>
        /// <returns></returns>
        public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
        {
            ArrayList IList = new ArrayList();

            IList.Add(BaseControl.ToolStripMenuItemNew(
                Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(ToolStripMenuItemIconSize),
                "Open multiple images from files",
                (ss, ee) =>
                {
                    ProgressStatusRequest("Open image file dialog started.");
                    OpenFileDialog dlg = FileDialogs.BitmapFileSelectionDialog;
                    dlg.Multiselect = true;
                    dlg.Title = "Open image files";
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        // The next dialog starts in the folder of the files just chosen.
                        dlg.InitialDirectory = System.IO.Path.GetDirectoryName(dlg.FileName);
                        BitmapManagedOpenImageGroup(dlg.FileNames);
                    }
                }
            ));
            IList.Add(BaseControl.ToolStripMenuItemNew("Open multiple images from Dicom file", (ss, ee) =>
                {
                    ProgressStatusRequest("Open Dicom image file dialog started.");
                    // open file
                    OpenDicomFileDialog dialog = TreatmentCaseTreeViewWinCtrl.OpenDicomImageFileDialog();
                    dialog.BitmapManagedMultiSelection = true;
                    dialog.Text = "Open images from Dicom file";
                    if (dialog.ShowDialog() == DialogResult.OK)
                        AddBitmapManagedArray((~dialog.BitmapManagedArray).Filter(~dialog.OpenDicomFileWinCtrl.BitmapManagedSelectedIndices));
                }
            ));
            // add history list if available
            if (TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Length > 0)
            {
                ToolStripMenuItem historyItem = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocFilm.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Recent image file goups");
                var dropDownItems = historyItem.DropDownItems;
                var entries = TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray().Convert(fnex =>
                  {
                      var item = BaseControl.ToolStripMenuItemNew(fnex.Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize),
                                fnex.Name,
                                (ss, ee) => BitmapManagedOpenImageGroup(TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[(ss as ToolStripMenuItem).Text].FileNames)
                            );
                      item.ToolTipText = fnex.ToolTipText;
                      return item;
                  }
                );
                dropDownItems.AddRange(entries);
                IList.Add(historyItem);
            }

            // add functions
            IList.Add(new ToolStripSeparator());
            IList.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize), "Reset (remove images)", (ss, ee) =>
            {
                // The count in the message covers only the non-empty images, while the plural
                // check uses the array length, which includes the empty slot.
                if (MessageBox.Show("Reset images, remove " + FilmScan_.Count(bmx => bmx.IsNotNullOrEmpty()).ToLongString()
                + " non-empty image" + "s".If(FilmScan_.Length > 1) + " from memory",
                    "Reset images", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    FilmScan = null;
            }, false, FilmScan_.Length > 1));

            // adjust image array - with laatest added image
            if (FilmScan.Filter(bmx => bmx.IsNullOrEmpty()).LengthSafe() != 1)
            {
                IList.Add(new ToolStripSeparator());
                IList.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.BmpFilm.ToBitmap(ToolStripMenuItemIconSize)
                    .Overlay(Resources.Icons.PreDef.PlusBlue.ToBitmap(ToolStripMenuItemIconSize), 0.5f, System.Drawing.ContentAlignment.BottomLeft),
                    "Normalize image data",
                    (ss, ee) =>
                    {
                        int length = FilmScan.Length;
                        // remove all empty bitmpas and one to end
                        BitmapManaged bitmapEmpty = BasicsWinCtrl.BitmapManaged.New();
                        // For example, the slots [A, empty, B, empty] become [A, B, empty], so the
                        // old length is 4 and the new length is 3.
                        FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty())
                        .Append(bitmapEmpty);
                        var length1 = FilmScan.Length;
                        ProgressStatusRequest("Image array adjusted to have empty image at the end, new length = " + length1.ToString() +
                            ", old length = " + length.ToString() + ".");
                    },
                    false, true,
                    "Realigns all images and assures an empty image at the end."));
            }

            // ArrayList.ToArray with a type gives a ToolStripItem[], so the cast does not produce
            // null.
            return IList.ToArray(typeof(ToolStripItem)) as ToolStripItem[];
        }
        #endregion ContextMenuStripItems
        #region Clone
        public override object Clone() { return new TreatmentObject_StarShotMultipleBitmap(this); }
        #endregion Clone
        /// <summary>
        /// Wired to bitmap change events of <see cref="FilmScan_"/> 
        /// </summary>
        /// <remarks>Monitors number of empty bitmaps and assures that there is at least on still available.</remarks>
        private void FilmScan_BitmapChanged(object sender, EventArgs args)
        {
            // Reassigning FilmScan in this handler can fire bitmap changes again; the flag stops
            // this handler from running recursively.
            if (Film_BitmapChangedActive) return;
            try
            {
                Film_BitmapChangedActive = true;
                // The aim is to keep exactly one empty slot at the end of the array.
                switch (FilmScan_.Count(bmx => bmx.IsEmpty))
                {
                    // This happens when the last empty slot has just been filled; a fresh empty
                    // bitmap is appended so that another image can still be loaded.
                    case 0:
                        if (AutoAddEmptyBitmap)
                        {
                            BitmapManaged newBitmap = BasicsWinCtrl.BitmapManaged.New();
                            FilmScan
                            = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty())
                            .Append(newBitmap);
                        }
                        break;
                    case 1:
                        break;
                    // With two or more empty slots, the filter drops every empty slot and the
                    // first empty bitmap found is appended again, leaving exactly one at the end.
                    default:
                        // remove one instance (arbitrary) bitmap to an non-empty position
                        BitmapManaged removedBitmap = FilmScan_.First(bmx => bmx.IsEmpty);
                        FilmScan
                        = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty())
                        .Append(removedBitmap);
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception is reported rather than rethrown, so a failure while rearranging
                // never escapes to the bitmap that raised the event.
                ExceptionRequest("TreatmentObject_StarShotMultipleBitmap.FilmScan_BitmapChanged: Exception managing bitmaps.", ex);
            }
            finally
            {
                // The flag is reset even after an exception, so later changes are still handled.
                Film_BitmapChangedActive = false;
            }
        }
        #endregion WiredEvents
    }
}
