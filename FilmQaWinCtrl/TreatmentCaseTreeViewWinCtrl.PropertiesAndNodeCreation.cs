/*
 * Holds the case tree control's public settings, its image acquisition device and the builders of
 * its tree nodes. The Twain getter creates the device on first use from a configured type, and the
 * private setter wires the device's events and registrations, undoing them for any device it
 * replaces. Most display settings store the new value, then rebuild the tree or re-sort it, and
 * raise a matching Changed event. The case-selection methods offer to save unsaved changes before
 * a case is replaced. Node builders that add icons append each icon to the shared ImageList and
 * use the count taken just before the add as the node's image index, so an icon and its node are
 * always created together.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using File = System.IO.File;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// TreatmentCase Tree control.
    /// </summary>
    public partial class TreatmentCaseTreeViewWinCtrl : BaseControlTreatmentCaseRef
    {
        #region Public properties
        /// <summary>
        /// Twain scanner or similar image acquisition device.
        /// </summary>
        public ITwain Twain
        {
            // Creation is tried only while no device exists, the control is Loaded and a device
            // type is configured; until one succeeds, every read tries again. A failed attempt is
            // reported through ExceptionRequest instead of being thrown, and the getter then
            // returns null. That includes an instantiated object that is not an ITwain, because
            // the `as` cast turns it into null.
            get
            {
                if (_twain == null && Loaded && TwainAcquisitionWinCtrl.TwainType != null)
                    try
                    {
                        // Assigned through the private setter rather than the field, so the new
                        // device gets its event handlers and registrations at once.
                        Twain = RecurType.Instantiate(TwainAcquisitionWinCtrl.TwainType, this) as ITwain;
                        if (_twain == null)
                            ExceptionRequest(this.GetType().Name + @".Twain: Unable to instantiate object using type '" + TwainAcquisitionWinCtrl.TwainType.Name + @"'.");
                    }
                    catch (Exception ex)
                    {
                        ExceptionRequest(this.GetType().Name + @".Twain: Exception instantiating object of type '" + TwainAcquisitionWinCtrl.TwainType.Name + @"'.", ex);
                    }
                return _twain;
            }
            // Detaches the old device from the configuration manager, its four acquisition events
            // and the exception and progress relays before the field changes. Assigning null
            // therefore only detaches. Assigning the current instance again removes and then
            // re-adds everything.
            private set
            {
                if (_twain != null)
                {
                    TwainConfigurationManager.Remove(_twain);
                    _twain.AcquireCancelled -= Twain_AcquireCancelled;
                    _twain.AcquireStarting -= Twain_AcquireStarting;
                    _twain.AcquiredImage -= Twain_AcquiredImage;
                    _twain.AcquireFinished -= Twain_AcquireFinished;
                    ExceptionInvoker_Remove(_twain);
                    ProgressReporter_Remove(_twain as IProgressReporter);
                }
                _twain = value;
                if (_twain != null)
                {
                    // The device takes the control's stored auto-rotate setting before it is
                    // registered and starts raising events.
                    _twain.AutoRotate = _twainAutoRotate;
                    TwainConfigurationManager.Add(_twain);
                    _twain.AcquireCancelled += Twain_AcquireCancelled;
                    _twain.AcquireStarting += Twain_AcquireStarting;
                    _twain.AcquiredImage += Twain_AcquiredImage;
                    _twain.AcquireFinished += Twain_AcquireFinished;
                    ExceptionInvoker_Add(_twain);
                    // The cast gives null for a device that does not report progress; removal uses
                    // the same cast, so add and remove always pass the same value.
                    ProgressReporter_Add(_twain as IProgressReporter);
                }
            }
        }

        /// <summary>
        /// Check, if any Acquire operation is in progress.
        /// </summary>
        private bool TwainIsBusy => Twain == null ? false : Twain.IsBusy;

        /// <summary>
        /// Types of acceptable pixel formats.
        /// </summary>
        public EnumSet<PixelFormat> PixelFormatAcceptable
        {
            // Built fresh on each read from a clone of the default set, so the additions never
            // build up in the default set itself.
            get
            {
                EnumSet<PixelFormat> esPxf = _pixelFormatAcceptableDefault.Clone();
                if (BitmapManaged.PixelFormatLoadable_16bppGray)
                    esPxf.Add(PixelFormat.Format16bppGrayScale);
                // One loader capability unlocks three formats. With only 24-bit RGB loadable, the
                // result is the defaults plus Format24bppRgb, Format32bppRgb and Format32bppArgb.
                if (BitmapManaged.PixelFormatLoadable_24bppRgb)
                {
                    esPxf.Add(PixelFormat.Format24bppRgb);
                    esPxf.Add(PixelFormat.Format32bppRgb);
                    esPxf.Add(PixelFormat.Format32bppArgb);
                }
                return esPxf;
            }
        }
        #endregion

        #region Event handlers of internal changes
        /// <summary>
        /// Adapter that lets the parameterless UpdateControl be hooked to EventHandler events.
        /// </summary>
        void UpdateControl(object sender, EventArgs e) { UpdateControl(); }

        void UpdateControl()
        {
            // The inner case-tree control always fills the whole client area of this control.
            _bclCaseTree.Size = ClientSize;
        }

        void UpdateFont(object sender, EventArgs e)
        {
            // A font change alters the row height, so the tree's item height is worked out again.
            tv_CaseTree_UpdateItemHeight();
        }

        void UpdateColor(object sender, EventArgs e)
        {
            // Repaints the bitmap-file button so it shows the new colors.
            _btBmpFile.Invalidate();
        }
        #endregion


        #region Case tree properties
        /// <summary>
        /// Set all title nodes.
        /// </summary>
        public bool ShowTitleNodeAll
        {
            // True only when all three title-node flags are set; mixed flags read as false.
            get
            {
                return _showTitleNodeData && _showTitleNodeDependence && _showTitleNodeTool;
            }
            // Unlike the single-flag setters, this one has no equality check, so every assignment
            // rebuilds the tree whenever a case with at least one treatment object is loaded.
            set
            {
                _showTitleNodeData = value;
                _showTitleNodeDependence = value;
                _showTitleNodeTool = value;
                // Update tree display
                if (_treatmentCase != null)
                    if (_treatmentCase.TObj.Length > 0)
                        UpdateCaseTree(false);
            }
        }
        /// <summary>
        /// Show tool type specific node icons.
        /// </summary>
        public bool ShowToolTypeSpecificIcon
        {
            get
            {
                return _showToolTypeSpecificIcon;
            }
            set
            {
                // The stored flag is read by AddToolNodes, so it only takes effect through the
                // rebuild below. Without a case, or with no treatment objects, nothing is redrawn
                // until the next rebuild.
                if (_showToolTypeSpecificIcon == value)
                    return;
                _showToolTypeSpecificIcon = value;
                if (_treatmentCase != null)
                    if (_treatmentCase.TObj.Length > 0)
                        UpdateCaseTree(false);
            }
        }
        /// <summary>
        /// The "Data" title node is shown.
        /// </summary>
        public bool ShowTitleNodeData
        {
            get
            {
                return _showTitleNodeData;
            }
            set
            {
                // The flag decides in AddTitleNodes whether bitmaps sit under a "Data" title node
                // or appear flat with a "Data - " prefix.
                if (_showTitleNodeData == value) return;
                _showTitleNodeData = value;
                // Update tree display
                if (_treatmentCase != null)
                    if (_treatmentCase.TObj.Length > 0)
                        UpdateCaseTree(false);
            }
        }
        /// <summary>
        /// The "Dependency" title node is shown.
        /// </summary>
        public bool ShowTitleNodeDependence
        {
            get
            {
                return _showTitleNodeDependence;
            }
            set
            {
                // The flag decides in AddDependencyNodes whether dependencies sit under a title
                // node or appear flat with a "Dependence - " prefix.
                if (_showTitleNodeDependence == value) return;
                _showTitleNodeDependence = value;
                // Update tree display
                if (_treatmentCase != null)
                    if (_treatmentCase.TObj.Length > 0)
                        UpdateCaseTree(false);
            }
        }
        /// <summary>
        /// The "Tools" title node is shown.
        /// </summary>
        public bool ShowTitleNodeTool
        {
            get
            {
                return _showTitleNodeTool;
            }
            set
            {
                // The flag decides in AddToolNodes whether tools sit under a "Tools" title node or
                // appear flat with a "Tool - " prefix.
                if (_showTitleNodeTool == value) return;
                _showTitleNodeTool = value;
                // Update tree display
                if (_treatmentCase != null)
                    if (_treatmentCase.TObj.Length > 0)
                        UpdateCaseTree(false);
            }
        }
        /// <summary>
        /// Button bar on top is shown.
        /// </summary>
        public bool ShowButtonBar
        {
            get
            {
                return _showButtonBar;
            }
            set
            {
                if (_showButtonBar == value)
                    return;
                _showButtonBar = value;
                // The button bar is updated through InvokeSmart before listeners hear of the
                // change.
                InvokeSmart(UpdateButtonBar);
                ShowButtonBarChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// ShowButtonBar property changed event.
        /// </summary>
        public event EventHandler ShowButtonBarChanged;
        /// <summary>
        /// Suppress list node selection lists if only one tool type is applicable.
        /// </summary>
        public bool SuppressSingleToolLists
        {
            get
            {
                return _suppressSingleToolLists;
            }
            set
            {
                if (_suppressSingleToolLists == value)
                    return;
                _suppressSingleToolLists = value;
                // AddToolNodes reads this flag: when it is set and exactly one tool type applies,
                // no tool node is shown at all. The rebuild runs through InvokeSmart.
                InvokeSmart(UpdateCaseTree);
                SuppressSingleToolListsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// SuppressSingleToolLists property changed event.
        /// </summary>
        public event EventHandler SuppressSingleToolListsChanged;

        /// <summary>
        /// Ignore the resolution of the loaded images and assume 96 dpi as default.
        /// </summary>
        public bool IgnoreResolutionLoadable
        {
            get
            {
                return _ignoreResolutionLoadable;
            }
            set
            {
                if (_ignoreResolutionLoadable == value) return;
                // These bounds are static members of BitmapManaged, so the setting affects every
                // later bitmap load, not only this control's loads.
                _ignoreResolutionLoadable = value;
                // Image reading
                if (_ignoreResolutionLoadable)
                {
                    // A range from 0 to float.MaxValue in both axes lets an image of any
                    // resolution pass the loadable check.
                    BitmapManaged.ResolutionDpiMinLoadable = new PointF(0, 0);
                    BitmapManaged.ResolutionDpiMaxLoadable = new PointF(float.MaxValue, float.MaxValue);
                }
                else
                {
                    // Turning the setting off restores the library's default loadable bounds.
                    BitmapManaged.ResolutionDpiMinLoadable = BitmapManaged.ResolutionDpiMinLoadableDefault;
                    BitmapManaged.ResolutionDpiMaxLoadable = BitmapManaged.ResolutionDpiMaxLoadableDefault;
                }
                IgnoreResolutionLoadableChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// IgnoreResolutionLoadable property changed event.
        /// </summary>
        public event EventHandler IgnoreResolutionLoadableChanged;

        /// <summary>
        /// Show text box list automatically after ComboBox change.
        /// </summary>
        public bool ComboBoxAutoPopup
        {
            get
            {
                return _comboBoxAutoPopup;
            }
            set
            {
                if (_comboBoxAutoPopup == value) return;
                // Only stored and announced; no rebuild or sort is triggered here.
                _comboBoxAutoPopup = value;
                ComboBoxAutoPopupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// ComboBoxAutoPopup property changed event.
        /// </summary>
        public event EventHandler ComboBoxAutoPopupChanged;

        /// <summary>
        /// Sort newly inserted objects in descending order.
        /// </summary>
        public bool TreatmentObjectAutoSortingReverse
        {
            get
            {
                return _treatmentObjectAutoSortingReverse;
            }
            set
            {
                if (_treatmentObjectAutoSortingReverse == value) return;
                // A change of direction re-sorts the tree at once with the current mode; with mode
                // None nothing is re-sorted.
                _treatmentObjectAutoSortingReverse = value;
                if (TreatmentObjectAutoSortingMode != TreatmentObjectTypes.SortingModes.None)
                    SortCaseTree(TreatmentObjectAutoSortingMode, TreatmentObjectAutoSortingReverse);
                TreatmentObjectAutoSortingReverseChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// TreatmentObjectAutoSortingReverse property changed event.
        /// </summary>
        public event EventHandler TreatmentObjectAutoSortingReverseChanged;

        /// <summary>
        /// Sort mode for newly inserted objects.
        /// </summary>
        public TreatmentObjectTypes.SortingModes TreatmentObjectAutoSortingMode
        {
            get
            {
                return _treatmentObjectAutoSortingMode;
            }
            set
            {
                // Values outside the enum, such as a cast integer, are coerced to None before the
                // equality check, so invalid input switches auto-sorting off.
                if (!Enum.IsDefined(typeof(TreatmentObjectTypes.SortingModes), value))
                    value = TreatmentObjectTypes.SortingModes.None;
                if (_treatmentObjectAutoSortingMode == value) return;
                _treatmentObjectAutoSortingMode = value;
                // The tree is re-sorted with the new mode and the current direction flag.
                if (TreatmentObjectAutoSortingMode != TreatmentObjectTypes.SortingModes.None)
                    SortCaseTree(TreatmentObjectAutoSortingMode, TreatmentObjectAutoSortingReverse);
                TreatmentObjectAutoSortingModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// TreatmentObjectAutoSortingMode property changed event.
        /// </summary>
        public event EventHandler TreatmentObjectAutoSortingModeChanged;

        /// <summary>
        /// Only allow image selection tool.
        /// </summary>
        public bool ManageOnlyImageSelectionNotIgnoredTool
        {
            get
            {
                return _manageOnlyImageSelectionNotIgnoredTool;
            }
            set
            {
                if (_manageOnlyImageSelectionNotIgnoredTool == value)
                    return;
                _manageOnlyImageSelectionNotIgnoredTool = value;
                // AddToolNodes reads this flag, so the tree is rebuilt through InvokeSmart to
                // apply it.
                InvokeSmart(UpdateCaseTree);
                ManageOnlyImageSelectionNotIgnoredToolChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// ManageOnlyImageSelectionNotIgnoredTool property changed event.
        /// </summary>
        public event EventHandler ManageOnlyImageSelectionNotIgnoredToolChanged;
        #endregion

        #region Treatment case functions - CASE SELECTION
        /// <summary>
        /// When the current case has unsaved changes, the user is asked first. Yes saves through a
        /// dialog and aborts if that save does not succeed, Cancel aborts, and any other answer
        /// drops the changes. Only after that is the case replaced by a new empty one.
        /// </summary>
        void NewTreatmentCase()
        {
            // New measurement series or check existing measurement series for changes
            if (TreatmentCase.DataChanged)
                switch (TreatmentObjectContainerWinCtrl.TreatmentCase_FileSaveMessageBox(TreatmentCase))
                {
                    case DialogResult.Yes:
                        if (!TreatmentObjectContainerWinCtrl.TreatmentCase_FileSaveWithDialog(TreatmentCase, this))
                            return;
                        break; // Save successful > continue with new measurement series
                    case DialogResult.Cancel:
                        return;
                }
            // Create new (empty) measurement series
            ProgressStatusRequest("New (empty) case created.");
            TreatmentCase = new TreatmentCase();
        }

        /// <summary>
        /// Select path name and open treatment case from file.
        /// </summary>
        public void OpenTreatmentCase()
        {
            // Replaces the current case and never appends.
            OpenTreatmentCase(false);
        }

        /// <summary>
        /// Select path name and open treatment case from file or append treatment objects from file to existing treatment case.
        /// </summary>
        public void OpenTreatmentCase(bool append)
        {
            OpenFileDialog openFileDialog = FileDialogsFilmQa.TreatmentCaseFileSelectionDialog;
            if (TreatmentCase != null)
            {
                // An empty last-known name leaves the dialog's file name as it is. Otherwise the
                // path manager turns the name into the path preselected in the dialog.
                String s = TreatmentCase.Header.LastKnownFileName;
                if (s.Length > 0)
                    openFileDialog.FileName = FileDialogsFilmQa.PathManagerTreatmentCase.Path(s);
                // Appending keeps the current case, so the save prompt appears only when the case
                // would be replaced.
                if (!append && TreatmentCase.DataChanged)
                    switch (TreatmentObjectContainerWinCtrl.TreatmentCase_FileSaveMessageBox(TreatmentCase))
                    {
                        case DialogResult.Yes:
                            if (!TreatmentObjectContainerWinCtrl.TreatmentCase_FileSaveWithDialog(TreatmentCase, this))
                                return;
                            break;
                        case DialogResult.Cancel:
                            return;
                    }
            }
            // A cancelled dialog leaves the case and the tree untouched.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                Refresh();
                // Opening or appending is done by
                // TreatmentObjectContainerWinCtrl.TreatmentCase_Access; the tree is rebuilt
                // afterwards so it shows the result.
                TreatmentObjectContainerWinCtrl.TreatmentCase_Access(openFileDialog.FileName, this, append);
                UpdateCaseTree(false);
            }
        }

        /// <summary>
        /// Select path name and load a treatment object from file.
        /// </summary>
        void OpenTreatmentObject()
        {
            // Deserializes whatever object the chosen file holds. Only an ITreatmentObject is
            // inserted; a result of another type and a null result are each reported with the file
            // name. Exceptions are reported and not thrown.
            OpenFileDialog openFileDialog = FileDialogsFilmQa.TreatmentObjectFileSelectionDialog;
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    Update();
                    Object obj = RecurSerializable.DeserializeFromFile(openFileDialog.FileName);
                    // The folder is remembered for the next open only when deserializing did not
                    // throw.
                    openFileDialog.InitialDirectory = Path.GetDirectoryName(openFileDialog.FileName);
                    if (obj is ITreatmentObject)
                        InsertTreatmentObject(obj as ITreatmentObject);
                    else if (obj != null)
                        ExceptionRequest(
                            GetType().Name + ".OpenTreatmentObject: Opened object has type '" + obj.GetType().Name +
                            @"' that is not assignable to '" + typeof(ITreatmentObject).Name +
                            @"', file location: '" + openFileDialog.FileName + @"'.");
                    else
                        ExceptionRequest(
                            GetType().Name + ".OpenTreatmentObject: Unable to open treatment object from file '" + openFileDialog.FileName + @"'.");
                }
                catch (Exception exc)
                {
                    ExceptionRequest(
                        GetType().Name + ".OpenTreatmentObject: Exception opening treatment object file.", exc);
                }
            }
        }
        #endregion

        #region Treatment case functions - SWITCH TO EDIT MODE
        /// <summary>
        /// Insert treatment object at end of list.
        /// </summary>
        /// <param name="obj">Object.</param>
        void InsertTreatmentObject(ITreatmentObject obj)
        {
            // A null object is ignored without any report.
            if (obj == null) return;    // Creation failed
            try
            {
                // Insert new tool
                _treatmentCase.TObjAdd(obj);
                UpdateCaseTree(false);
                ProgressStatusRequest("'" + obj.Name + @"' treatment object added.");
                // Searches the tree's nodes for the one whose treatment object Equals the inserted
                // object; nodes that carry no treatment object never match.
                _tvCaseTree.SelectedNode = _tvCaseTree.Nodes.ToNodeArray().First(
                    tnx => tnx is TreeNodeWithTreatmentObject
                        ? Equals((tnx as TreeNodeWithTreatmentObject).TObj, obj)
                        : false);
            }
            catch (Exception exc)
            {
                ExceptionRequest(
                    GetType().Name + ".InsertTreatmentObject: Exception inserting treatment object '" + obj.Name + "'.",
                    exc);
            }
        }

        /// <summary>
        /// Inserts through TObjInsert instead of appending, then rebuilds the tree. Unlike
        /// InsertTreatmentObject, this method does not select the new node.
        /// </summary>
        void InsertTreatmentObjectAtTop(ITreatmentObject obj)
        {
            if (obj == null) return;    // Creation failed
            try
            {
                // Insert new tool
                _treatmentCase.TObjInsert(obj);
                UpdateCaseTree(false);
                ProgressStatusRequest("'" + obj.Name + @"' treatment object added.");
            }
            catch (Exception exc)
            {
                ExceptionRequest(
                    GetType().Name + ".InsertTreatmentObject: Exception inserting treatment object '" + obj.Name + "'.",
                    exc);
            }
        }

        /// <summary>
        /// Event fired when current tool of any type is changed.
        /// </summary>
        public event TreatmentObjectToolTypes.NamedTypeWithControlObjEventHandler TreatmentObjectToolChanged;
        #endregion
        #region Treatment case functions - UPDATE TREE
        /// <summary>
        /// Adapter that lets UpdateCaseTree(false) be hooked to EventHandler events.
        /// </summary>
        void UpdateCaseTree(object sender, EventArgs e) => UpdateCaseTree(false);
        #endregion

        #region Case description node
        TreeNode NewCaseDescriptionNode(TreatmentCaseHeader caseHeader, int imageIndex)
        {
            // The node is stored in _nodeCaseDescription before its children are built, and the
            // tooltips are refreshed only after both child nodes and their fields exist.
            _nodeCaseDescription = new TreeNodeWithObject<TreatmentCaseHeader>(
                "Case description", caseHeader, imageIndex) { Name = NodeNameCaseDescription, ContextMenuStrip = _contextMenuStripNode };
            // The first child holds the treatment header taken from the case header's Id; the
            // second holds the case header itself.
            _nodeCaseDescription.Nodes.Add(NewTreatmentHeaderNode(caseHeader.Id));
            _nodeCaseDescription.Nodes.Add(NewTreatmentCaseHeader(caseHeader));
            RefreshCaseDescriptionNodes_ToolTips();
            return _nodeCaseDescription;
        }

        TreeNodeWithObject<TreatmentHeader> NewTreatmentHeaderNode(TreatmentHeader header)
        {
            // The node is kept in _nodeTreatmentHeader so later code can reach it without
            // searching the tree; each call replaces the stored reference.
            _nodeTreatmentHeader = new TreeNodeWithObject<TreatmentHeader>(
                ToStringConverter_TreatmentHeader(header), header, _imgPatient) {
                ContextMenuStrip = _contextMenuStripNode };
            return _nodeTreatmentHeader;
        }

        /// <summary>
        /// Creates a new node and fills it with values.
        /// </summary>
        /// <returns>Created control object, its node and subnodes.</returns>
        TreeNodeWithObject<TreatmentCaseHeader> NewTreatmentCaseHeader(TreatmentCaseHeader header)
        {
            // The node is kept in _nodeTreatmentCaseHeader, and each call replaces the stored
            // reference in the same way.
            _nodeTreatmentCaseHeader = new TreeNodeWithObject<TreatmentCaseHeader>(
                ToStringConverter_TreatmentCaseHeader(header), header, _imgCase) {
                ContextMenuStrip = _contextMenuStripNode };
            return _nodeTreatmentCaseHeader;
        }
        #endregion

        #region Bitmap node
        TreeNode[] AddTitleNodes(ArrayReadOnlyScalar<BitmapManaged> bitmapManagedArray, ImageList caseTreeImageList)
        {
            // The count in the title includes null entries, so three bitmaps of which one is null
            // still read "Data (3)".
            TreeNode tnTitle = new TreeNode("Data (" + bitmapManagedArray.Length + ")", _imgData, _imgData) { ContextMenuStrip = _contextMenuStripNode };// Title for bitmaps
            String sData = "Data - ";
            // The "Data - " prefix is used only when bitmaps appear flat without a title node and
            // the control is not in Basic startup mode.
            if (ShowTitleNodeData) sData = String.Empty;
            if (StartupMode == StartupMode.Basic) sData = String.Empty;
            for (int i = 0; i < bitmapManagedArray.Length; i++)
            {
                TreeNode tn;
                if (bitmapManagedArray[i] != null)
                {
                    // Icon index is the list count before the add. With ten images already present
                    // and three non-null bitmaps, the nodes get indices 10, 11 and 12.
                    int ii = caseTreeImageList.Images.Count;
                    caseTreeImageList.Images.Add(BitmapManaged.Image_BitmapMangedIcon(bitmapManagedArray[i], _iconSizeImageListCaseTree));
                    tn = new TreeNodeWithObject<BitmapManaged>(sData + bitmapManagedArray[i].Name, bitmapManagedArray[i], ii) {
                        Name = NodeNameBitmap, ToolTipText = bitmapManagedArray[i].Name };
                    // Collects state words for the node text. An empty, read-only bitmap named "A"
                    // becomes "A (empty read only)".
                    string t = string.Empty;
                    if (bitmapManagedArray[i].IsEmpty)
                    {
                        t += " empty";
                        tn.ToolTipText += "\nBitmap not assigned.";
                    }
                    if (bitmapManagedArray[i].ReadOnly)
                    {
                        t += " read only";
                        tn.ToolTipText += "\nRead only";
                    }
                    if (!bitmapManagedArray[i].IsEmpty)
                    {
                        // Image context details go into the tooltip only for bitmaps that hold an
                        // image.
                        tn.ToolTipText += "\n" + ToToolTipConverter_ImageContext(bitmapManagedArray[i], UnitSystem);
                    }
                    if (t.Length > 0)
                    {
                        tn.Text += " (" + t.Trim() + ")";
                    }
                    // In Basic startup mode each data node gets a newly created menu; otherwise
                    // all data nodes share one menu.
                    tn.ContextMenuStrip = StartupMode == StartupMode.Basic
                        ? ContextMenuStripNew(BasicModeContextMenuStrip_Opening)
                        : _contextMenuStripDataNode;
                }
                else
                    tn = new TreeNode(sData + "Image " + i + " (error)", _imgNone, _imgNone);
                tnTitle.Nodes.Add(tn);
            }
            // With the title hidden, the bitmap nodes are returned flat, to be placed at the
            // caller's level.
            return ShowTitleNodeData ? new [] { tnTitle } : tnTitle.Nodes.ToNodeArray();
        }
        #endregion

        #region Tool nodes
        TreeNode[] AddToolNodes(ImageList caseTreeImageList, Type objType)
        {
            var tnList = new System.Collections.Generic.List<TreeNode>();

            // The second array keeps only the applicable tool types that lack
            // TreatmentToolImageSelectionIgnoredAttribute, and it is used only for the single-tool
            // filter below.
            TreatmentObjectToolTypes.NamedTypeWithControlObj[] toolTypes = TreatmentObjectToolTypes.Types.Filter(tool => tool.IsApplicableTo(objType));
            TreatmentObjectToolTypes.NamedTypeWithControlObj[] toolTypesImageSelectionIncluded = toolTypes.Filter(ntx
                => !ntx.Type.AttributeAssigned<TreatmentToolImageSelectionIgnoredAttribute>());

            // The count in the title covers all applicable tool types, even when the filter below
            // later removes nodes.
            TreeNode tnTitle = new TreeNode("Tools (" + toolTypes.Length + ")", _imgTool, _imgTool) {
                ContextMenuStrip = _contextMenuStripNode };
            String sData = "Tool - ";
            // Add extra title
            if (ShowTitleNodeTool) sData = String.Empty;
            // Add nodes for all tools
            tnList.Clear();
            foreach (TreatmentObjectToolTypes.NamedTypeWithControlObj toolType in toolTypes)
            {
                int ii = caseTreeImageList.Images.Count;
                // Each tool node gets its own image-list entry, even when every node shows the
                // same generic tool icon.
                caseTreeImageList.Images.Add((Image)(ShowToolTypeSpecificIcon
                    ? toolType.Icon
                    : Resources.Icons.PreDef.PanelTool).ToBitmap(_iconSizeImageListCaseTree));
                TreeNode tn = new TreeNodeWithObject<TreatmentObjectToolTypes.NamedTypeWithControlObj>(sData + ToStringConverter_TreatmentTool(toolType), toolType, ii) {
                    Name = NodeNameTool };
                // The tooltip uses the description of the tool entry's runtime type, with the node
                // text as the fallback argument.
                tn.ToolTipText = BasicsWinCtrl.ClassExtensions.Description(toolType.GetType(), tn.Text);
                tn.ContextMenuStrip = _contextMenuStripToolNode;
                tnList.Add(tn);
            }
            // Remove all but tool CaseTool_ImageSelection if 'ManageOnlyImageSelectionNotIgnoredTool' is true
            if (ManageOnlyImageSelectionNotIgnoredTool && toolTypesImageSelectionIncluded.Length == 1)
            {
                // The match is by reference to the type entry; every node whose entry differs is
                // removed.
                tnList.RemoveAll(tnx
                    => (tnx as TreeNodeWithObject<TreatmentObjectToolTypes.NamedTypeWithControlObj>).Object
                        != toolTypesImageSelectionIncluded[0]);
            }
            // The filter above runs only when exactly one tool type is not marked as ignored; with
            // none or several, every node is kept. Nodes are returned when two or more tools
            // apply, or when exactly one applies and SuppressSingleToolLists is off; otherwise the
            // result is empty.
            tnTitle.Nodes.AddRange(tnList.ToArray());
            // Show nodes
            return toolTypes.Length > 1 || (!SuppressSingleToolLists && toolTypes.Length > 0)
                ? ShowTitleNodeTool ? new [] { tnTitle } : tnTitle.Nodes.ToNodeArray()
                : new TreeNode[] { };
        }
        #endregion

        #region 'Case Management' node
        /// <summary>
        /// Create the case management node with its subnodes.
        /// </summary>
        TreeNode CaseObjectManagementNode()
        {
            // A new node tree is built on each call. The two child nodes are also kept in fields
            // so later code can find the add-object and new-case nodes directly.
            TreeNode tn = new TreeNode("Case object management", _imgEdit, _imgEdit)
            {
                ContextMenuStrip = _contextMenuStripNode,
                Name = NodeNameCaseManagement,
                ToolTipText = "Edit case structure, add objects"
            };
            _nodeTreatmentObjectManagement = new TreeNode(NodeTextAddCaseObject, _imgNew, _imgNew)
            {
                Name = NodeNameAddCaseObject,
                ContextMenuStrip = _contextMenuStripNode,
                ToolTipText = "Add new object to treatment case.\nSelect type of the new object from combo box list."
            };

            // The add-object node comes first and the new-case node second.
            tn.Nodes.Add(_nodeTreatmentObjectManagement);

            _nodeTreatmentCaseManagement = new TreeNode(NodeTextNewCase, _imgNewCase, _imgNewCase)
            {
                Name = NodeNameNewCase,
                ContextMenuStrip = _contextMenuStripNode,
                ToolTipText = "Create new treatment case.\nSelect template from combo box list to create new treatment case.\nDouble click icon to manage treatment case template collection.\nRight click to create case template from current treatment case."
            };

            tn.Nodes.Add(_nodeTreatmentCaseManagement);
            // The management node is expanded so both actions are visible without a click.
            tn.Expand();
            tn.EnsureVisible();
            return tn;
        }
        #endregion

        #region Report node
        TreeNode CaseReportNode()
        {
            // Unlike most nodes here, the report node gets no context menu and adds no image-list
            // entry.
            var treeNode = new TreeNode(
                "QA Report",
                _imgReport,
                _imgReport)
            {
                Name = DoseToPlanComparisonReportTreeNodeName,
                ToolTipText = "Show report",
            };
            return treeNode;
        }
        #endregion

        #region Create Left/Right Lateral Correction nodes
        TreeNode CreateLateralCorrectionNode()
        {
            // Uses the tool icon and, like the report node, has no context menu.
            var treeNode = new TreeNode(
                "Create Lateral Correction",
                _imgTool,
                _imgTool)
            {
                Name = CreateLateralCorrectionButtonTreeNodeName,
                ToolTipText = "Create a lateral correction for your scanner.",
            };

            treeNode.Expand();
            treeNode.EnsureVisible();

            return treeNode;
        }
        #endregion

        #region Dependency nodes
        TreeNode[] AddDependencyNodes(ITreatmentObject treatmentObj, ImageList caseTreeImageList)
        {
            // A read-only dependence, or one with no entries, produces no nodes. The `~` operator
            // is used to get the dependency array, and it is applied again on the next line.
            if (treatmentObj.DependenceReadOnly || (~treatmentObj.Dependence).Length == 0)
                return new TreeNode[] { };
            TreatmentDependence[] dep = ~treatmentObj.Dependence;
            TreeNode tnTitle = new TreeNode("Dependencies (" + dep.Length + ")", _imgDepend, _imgDepend) {
                Name = NodeNameDependence, ContextMenuStrip = _contextMenuStripNode};// Title for dependencies
            String sData = "Dependence - ";
            // Add extra title
            if (ShowTitleNodeDependence) sData = String.Empty;
            // Each dependency appends its own icon, so the index is taken just before the add, as
            // with the bitmap and tool nodes.
            foreach (TreatmentDependence tdp in dep)
            {
                int ii = caseTreeImageList.Images.Count;
                caseTreeImageList.Images.Add(Image_Dependence(tdp, _iconSizeImageListCaseTree));
                TreeNode tn = new TreeNodeWithObject<TreatmentDependence>(sData + ToStringConverter_TreatmentDependence(tdp), tdp, ii) {
                    Name = NodeNameDependence };
                // The tooltip is the description of the type the dependency requires, with the
                // node text as the fallback argument.
                tn.ToolTipText = BasicsWinCtrl.ClassExtensions.Description(tdp.TypeRequired, tn.Text);
                // An unassigned dependency is marked in both the node text and the tooltip. A
                // read-only one is marked only in the tooltip.
                if (tdp.Obj == null)
                {
                    tn.Text += " (not assigned)";
                    tn.ToolTipText += "\nData not assigned.";
                }
                if (tdp.ReadOnly) tn.ToolTipText += "\nRead only";
                tn.ContextMenuStrip = _contextMenuStripDependenceNode;
                tnTitle.Nodes.Add(tn);
            }
            // With the title hidden, the dependency nodes are returned flat, in the same way as
            // the bitmap and tool nodes.
            return ShowTitleNodeDependence ? new[] { tnTitle } : tnTitle.Nodes.ToNodeArray();
        }
        #endregion
    }
}
