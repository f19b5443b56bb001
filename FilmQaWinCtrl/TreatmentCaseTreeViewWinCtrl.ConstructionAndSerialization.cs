/*
 * Builds and persists a case-tree control. The constructor assembles the pieces: a button bar and
 * an owner-drawn tree view wrapped in a labelled control, five drop-down combo boxes, context
 * menus and event wiring. It then loads the default configuration and assigns an empty treatment
 * case, whose setter fills the tree. GetObjectData and SetObjectData store the control's settings
 * under numbered keys appended to a prefix, and the stored version number decides which keys are
 * read back. A debounced node updater is created here and is shut down in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	public partial class TreatmentCaseTreeViewWinCtrl : BaseControlTreatmentCaseRef
	{
// License
#region License validation

		public TreatmentCaseTreeViewWinCtrl()
		{
			// Check LicenseKey
			if (LicenseManager.Validate(typeof(TreatmentCaseTreeViewWinCtrl), this).LicenseKey != typeof(TreatmentCaseTreeViewWinCtrl).GUID.ToString())
				throw new Exception("License for '" + GetType().FullName + "' was not granted.");

			// The field starts at (IconSize)(-1); the constructor assigns the default size here,
			// and SetObjectData later replaces it with the stored size.
			IconSizeImageListCaseTree = _iconSizeImageListCaseTreeDefault;

// Buttons
			//// Buttons left
			var margin = new Padding(1);
			// Every button uses a 1-pixel margin and an icon rendered at _iconSizeButton. The
			// file, new-case, TWAIN and tooltip buttons are created and get click handlers below,
			// but they are not placed in _caButtonBar here.
			_btBmpFile = CreateButton(margin, Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(_iconSizeButton));
			_btNewCaseFile = CreateButton(margin, Resources.Icons.PreDef.New1.ToBitmap(_iconSizeButton));
			_btOpenCaseFile = CreateButton(margin, Resources.Icons.PreDef.FolderOpenRadiation.ToBitmap(_iconSizeButton));
			_btSaveCaseFile = CreateButton(margin, Resources.Icons.PreDef.DiskSave.ToBitmap(_iconSizeButton));
			_btExpandTree = CreateButton(margin, Resources.Icons.PreDef.TreeNodeExpandedRadiation.ToBitmap(_iconSizeButton));
			_btUpdate = CreateButton(margin, Resources.Icons.PreDef.New1Blue.ToBitmap(_iconSizeButton));
			_btTwain = CreateButton(margin, Resources.Icons.PreDef.TwainArrows.ToBitmap(_iconSizeButton));
			_btToolTip = CreateButton(margin, Resources.Icons.PreDef.ToolTip.ToBitmap(_iconSizeButton));

			//// Buttons right
			_btConfiguration = CreateButton(margin, Resources.Icons.PreDef.Settings2.ToBitmap(_iconSizeButton));

			// The bar lays out five buttons horizontally with zero spacing and adapts its size to
			// them. ca_ButtonBar_Size_Update then sizes it once the initializer has set these
			// flags.
			_caButtonBar = new ControlArrayWinCtrl(Orientation.Horizontal,
				new Control[] { _btOpenCaseFile, _btSaveCaseFile, _btExpandTree, _btUpdate, _btConfiguration })
			               {
				               SizeAutoAdapt = true, dX = 0, dY = 0, dXYconst = true
			               };
			ca_ButtonBar_Size_Update();

			// OwnerDrawText makes the tree raise DrawNode for every node's text, so
			// tv_CaseTree_DrawNode (wired below) is responsible for painting labels.
			_tvCaseTree = new TreeView
			              {
				              CheckBoxes = false, LabelEdit = false, HideSelection = false,
				              DrawMode = TreeViewDrawMode.OwnerDrawText, FullRowSelect = true,
			              };

			// Only in Form startup mode does the tree get a 10-point font, keeping the family and
			// style of its current font.
			if (StartupMode == StartupMode.Form) _tvCaseTree.Font = new Font(_tvCaseTree.Font.FontFamily, 10, _tvCaseTree.Font.Style);

			// labelling
			_tvCaseTree.LabelEdit = true;
			// LabelEdit is turned back on after the initializer, and the BeforeLabelEdit and
			// AfterLabelEdit handlers run around every label edit.
			_tvCaseTree.BeforeLabelEdit += tv_CaseTree_BeforeLabelEdit;
			_tvCaseTree.AfterLabelEdit += tv_CaseTree_AfterLabelEdit;

			// Event Handler
			_tvCaseTree.BeforeSelect += tv_CaseTree_BeforeSelect;
			_tvCaseTree.AfterSelect += tv_CaseTree_AfterSelect;
			_tvCaseTree.DrawNode += tv_CaseTree_DrawNode;

			// The tree and the button bar are combined under one caption; the Text property below
			// reads and writes this caption.
			_bclCaseTree = new BaseControlLabelled(_tvCaseTree, _caButtonBar)
			               {
				               Text = "Case objects and dependencies", LabelCounterWinCtrl_AssignLabelHeight = false,
			               };

			// combo boxes for tool management
			_cbDependence = new ComboBoxImageWinCtrl
			                {
				                DropDownStyle = ComboBoxStyle.DropDownList, ImagePadding = _cbImagePadding,
				                Sorted = false
			                };

			// All five combo boxes share the same settings: drop-down list only, unsorted, same
			// image padding. Their items keep the order in which they are added.
			_cbTreatmentHeader = new ComboBoxImageWinCtrl
			                     {
				                     DropDownStyle = ComboBoxStyle.DropDownList, ImagePadding = _cbImagePadding,
				                     Sorted = false
			                     };


			_cbTreatmentCaseHeader = new ComboBoxImageWinCtrl
			                         {
				                         DropDownStyle = ComboBoxStyle.DropDownList, ImagePadding = _cbImagePadding,
				                         Sorted = false
			                         };

			_cbAddTreatmentObject = new ComboBoxImageWinCtrl
			                        {
				                        DropDownStyle = ComboBoxStyle.DropDownList, ImagePadding = _cbImagePadding,
				                        Sorted = false
			                        };

			_cbNewTreatmentCase = new ComboBoxImageWinCtrl
			                      {
				                      DropDownStyle = ComboBoxStyle.DropDownList, ImagePadding = _cbImagePadding,
				                      Sorted = false
			                      };


			// The combo boxes are added to the control before the labelled tree.
			Controls_Add(_cbAddTreatmentObject);
			Controls_Add(_cbNewTreatmentCase);
			Controls_Add(_cbDependence);
			Controls_Add(_cbTreatmentHeader);
			Controls_Add(_cbTreatmentCaseHeader);

			Controls_Add(_bclCaseTree);

			// The control's own menu and one menu per node kind are each built from an Opening
			// handler, which fills the menu when it is about to show.
			ContextMenuStrip = ContextMenuStripNew(TreatmentCaseTreeViewWinCtrl_ContextMenuStrip_Opening);

			_contextMenuStripNode = ContextMenuStripNew(this_ContextMenuStrip_Node_Opening);
			_contextMenuStripDataNode = ContextMenuStripNew(this_ContextMenuStrip_DataNode_Opening);
			_contextMenuStripDependenceNode = ContextMenuStripNew(TreatmentCaseTreeViewWinCtrl_ContextMenuStrip_DependenceNode_Opening);
			_contextMenuStripToolNode = ContextMenuStripNew(TreatmentCaseTreeViewWinCtrl_ContextMenuStrip_ToolNode_Opening);

			_btTwain.ContextMenuStrip = ContextMenuStripNew(bt_Twain_ContextMenuStrip_Opening);
			_btConfiguration.ContextMenuStrip = ContextMenuStripNew(bt_Configuration_ContextMenuStrip_Opening);
			_btOpenCaseFile.ContextMenuStrip = ContextMenuStripNew(bt_OpenCaseFile_ContextMenuStrip_Opening);
			_btUpdate.ContextMenuStrip = ContextMenuStripNew(bt_Update_ContextMenuStrip_Opening);
			_cbAddTreatmentObject.ContextMenuStrip = ContextMenuStripNew(cb_AddTreatmentObject_ContextMenuStrip_Opening);


			// own event handler
			UnitsWatched = new IUnitId[] { UnitId.Resolution, UnitId.Information, UnitId.Pixel };
			// The control reacts to its own load, size, font and color changes. The remaining
			// handlers react to case-level changes of bitmaps, dependences and selections.
			Load += this_Load;
			SizeChanged += UpdateControl;
			FontChanged += UpdateFont;
			BackColorChanged += UpdateColor; 
			TreatmentCaseSelectedIndexChanged += this_TreatmentCaseSelectedIndexChanged;

			TreatmentCaseTObjBitmapChanged += this_TreatmentCaseTObjBitmapChanged;
			TreatmentCaseTObjDependenceChanged += this_TreatmentCaseTObjDependenceChanged;
			TreatmentCaseTObjBitmapManagedArrayChanged += this_TreatmentCaseTObjBitmapManagedArrayChanged;
			TreatmentCaseTObjSelectedBitmapSelectedChanged += this_TreatmentCaseTObjSelectedBitmapSelectedChanged;
			ToolTip_Active_Changed += (sender, e) =>
			                          {
				                          // Node tooltips in the tree follow the control-wide
				                          // tooltip switch, and the tooltip button is refreshed to
				                          // match.
				                          _tvCaseTree.ShowNodeToolTips = ToolTip_Active;
				                          bt_ToolTip_Update(); 
			                          };
			UnitsWatchedStandardChanged += (sender, e) =>
			                               {
				                               bt_ToolTip_Update();
				                               // A change of the standard units refreshes the
				                               // tooltip button and the tooltips of the case
				                               // description nodes.
				                               RefreshCaseDescriptionNodes_ToolTips();
			                               };


			_tvCaseTree.MouseMove += tv_CaseTree_MouseMove;
			_tvCaseTree.MouseDown += tv_CaseTree_MouseDown;
			_tvCaseTree.NodeMouseHover += tv_CaseTree_NodeMouseHover;

			_cbDependence.SelectedIndexChanged += cb_Dependence_SelectedIndexChanged;
			_cbTreatmentHeader.SelectedIndexChanged += cb_TreatmentHeader_SelectedIndexChanged;
			_cbTreatmentCaseHeader.SelectedIndexChanged += cb_TreatmentCaseHeader_SelectedIndexChanged;
			_cbAddTreatmentObject.SelectedIndexChanged += cb_AddTreatmentObject_SelectedIndexChanged;
			_cbNewTreatmentCase.SelectedIndexChanged += cb_NewTreatmentCase_SelectedIndexChanged;

			// These collections raise change events that are routed here, so the header combo
			// boxes and type lists can follow them.
			TreatmentCaseHeaderColl.CollChanged += TreatmentCaseHeaderColl_CollChanged;
			TreatmentHeaderColl.CollChanged += TreatmentHeaderColl_CollChanged;
			TreatmentObjectTypes.TypesChanged += TreatmentObjectTypes_TypesChanged;

			_btBmpFile.Click += bt_BmpFile_Click;
			_btSaveCaseFile.Click += bt_SaveCaseFile_Click;
			_btOpenCaseFile.Click += bt_OpenCaseFile_Click;
			_btNewCaseFile.Click += bt_NewCaseFile_Click;
			_btExpandTree.Click += bt_ExpandTree_Click;
			_btUpdate.Click += bt_Update_Click;
			_btTwain.Click += bt_Twain_Click;
			_btConfiguration.Click += bt_Configuration_Click;
			_btToolTip.Click += bt_ToolTip_Click;

			// ToolTip active
			ToolTip_Active = true;

			// node updater
			_esNodeUpdater = new EventSynchronizer();
			// Node updates go through the synchronizer: its ValidationEvent calls
			// es_NodeUpdater_ValidationEvent, paced by NodeUpdaterValidationPeriod_ms.
			// EnableOnInvalidation lets an invalidation switch it on.
			_esNodeUpdater.ValidationEvent += es_NodeUpdater_ValidationEvent;
			_esNodeUpdater.ValidationPeriod_ms = NodeUpdaterValidationPeriodMs;
			_esNodeUpdater.EnableOnInvalidation = true;

			// The synchronizer is registered with the exception invoker, so its exceptions are
			// routed through this control's exception handling.
			ExceptionInvoker_Add(_esNodeUpdater);


			//// orientation XXX_Hide must follow initialization of buttons!!
			IgnoreResolutionLoadable = !IgnoreResolutionLoadable; // --> automatic process of buttons
			// The combo boxes are hidden, and the tooltip button and button bar are updated, only
			// after every button has been created above.
			cb_XXX_Hide();
			bt_ToolTip_Update();
			UpdateButtonBar();

			// default file
			try
			{
				// Loading the default configuration may fail, for example when no file exists. Any
				// exception is swallowed, so construction completes with the field defaults.
				ConfigurationFileLoadDefault(false);
			}
			catch
			{ }

			// Assigning through the TreatmentCase setter builds the tree for an empty case and
			// selects the treatment object management node.
			TreatmentCase = new TreatmentCase();

			// In ToolBar startup mode the EmptyWinCtrl buttons stay unconnected.
			if (StartupMode != StartupMode.ToolBar)
			{
				EmptyWinCtrl.ScanButtonClicked += EmptyWinCtrlOnScanButtonClicked;
				EmptyWinCtrl.FromFileButtonClicked += EmptyWinCtrlOnFromFileButtonClicked;
				EmptyWinCtrl.FromDicomFileButtonClicked += EmptyWinCtrlOnFromDicomFileButtonClicked;
				EmptyWinCtrl.TreatmentButtonClicked += EmptyWinCtrlTreatmentButtonClicked;
				EmptyWinCtrl.FromCalibrationButtonClicked += EmptyWinCtrOpenCalibrationDataButtonClicked;
			}
		}

		/// <summary>
		/// Like the two handlers below, this does nothing unless a bitmap node is currently
		/// selected.
		/// </summary>
		private void EmptyWinCtrlOnFromDicomFileButtonClicked(object sender, EventArgs eventArgs)
		{
			if (selectedNodeBitmap is null)
				return;

			BitmapManagedOpenDicomImageFileDialog(selectedNodeBitmap);
		}

		private void EmptyWinCtrlOnFromFileButtonClicked(object sender, EventArgs eventArgs)
		{
			if (selectedNodeBitmap is null)
				return;

			BitmapManagedOpenImageFileDialog(selectedNodeBitmap);
		}

		private void EmptyWinCtrlOnScanButtonClicked(object sender, EventArgs eventArgs)
		{
			if (selectedNodeBitmap is null)
				return;

			ScanImageToolStripMenuItemOnClick(selectedNodeBitmap);
		}

		private void EmptyWinCtrOpenCalibrationDataButtonClicked(object sender, EventArgs eventArgs)
		{
			// The dialog object is shared, so the directory set after a successful load becomes
			// the start directory for later openings.
			var fileDialog = FileDialogsFilmQa.TreatmentObjectFileSelectionDialog;

			if (fileDialog.ShowDialog() == DialogResult.OK)
			{ // open file
				try
				{
					// Update() lets pending painting and updates finish before the potentially
					// slow deserialization starts.
					Update(); // finishes current updates if mouse button was clicked down
					var obj = RecurSerializable.DeserializeFromFile(fileDialog.FileName);
					// InitialDirectory is set only after deserialization returned, so a file that
					// throws while loading does not change the start folder.
					fileDialog.InitialDirectory = Path.GetDirectoryName(fileDialog.FileName);

					// Only a treatment object whose Name equals FilmCalibrationNodeText replaces
					// the current calibration. Any other file content ends in an error request.
					if (obj is ITreatmentObject treatmentObject && treatmentObject.Name == FilmCalibrationNodeText)
					{ // replace current film calibration object

						// This reads the second root node as the current calibration object. If
						// that node is missing or of another type, the resulting exception is
						// caught below and reported as an opening error.
						var tObj = ((TreeNodeWithTreatmentObject) _tvCaseTree.Nodes[1]).TObj;

						// remove current film calibration
						// The removed calibration goes into history before the new one is
						// inserted, so the swap can be undone from history.
						TreatmentObjectRemove(tObj);

						// The loaded object is inserted at the top, and the first node is selected
						// so the tree shows it.
						InsertTreatmentObjectAtTop(obj as ITreatmentObject);
						SelectFirstNode();
					}
					else
					{ // no valid object found

						// A non-null object gets a type message naming the file; a null result
						// gets a generic message.
						if (obj != null)
							ExceptionRequest(GetType().Name + ".OpenTreatmentObject: Opened object has type '" +
							                 obj.GetType().Name + "' that is not assignable to '" +
							                 typeof(ITreatmentObject).Name + "', file location: '" + fileDialog.FileName + "'.");
						else
							ExceptionRequest(GetType().Name + ".OpenTreatmentObject: Unable to open treatment object from file '" +
							                 fileDialog.FileName + "'.");
					} // no valid object found
				}
				catch (Exception exception)
				{ // exception during opening
					// Every exception while opening, replacing or selecting is reported through
					// ExceptionRequest and not rethrown.
					ExceptionRequest(GetType().Name + ".OpenTreatmentObject: Exception opening treatment object file.",
						exception);
				} // exception during opening
			}
		}

		private void EmptyWinCtrlTreatmentButtonClicked(object sender, EventArgs eventArgs)
		{
			// Acts only when the selected node holds a dose-to-plan comparison; otherwise the
			// null-conditional operators skip the call.
			var comparison = (_tvCaseTree.SelectedNode as TreeNodeWithTreatmentObject)?.TObj as TreatmentObject_DoseToPlanComparison;
			comparison?.OpenTreatmentPlanMethod(this, null);
		}

		#endregion

// Serialization
		#region Serialization

		public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// Keys are formed by string concatenation, e.g. prefix "Cfg" gives "Cfg_1", "Cfg_10",
			// "Cfg_93". The base class and the TWAIN manager write nested blocks under "Cfg_1" and
			// "Cfg_2".
			prefix += "_";
			// Raise this when keys are added; SetObjectData reads keys 33 and up only when the
			// stored version is high enough.
			const int version = 8;

			// base
			base.GetObjectData(prefix + 1, info, context);
			TwainConfigurationManager.GetObjectData(prefix + 2, info, context);

			// data of this class
			info.AddValue(prefix + 10, _showTitleNodeData);
			info.AddValue(prefix + 11, _showTitleNodeDependence);
			info.AddValue(prefix + 12, _showTitleNodeTool);

			info.AddValue(prefix + 13, _suppressSingleToolLists);
			// Enums are stored as int and cast back on reading.
			info.AddValue(prefix + 14, (int) _iconSizeImageListCaseTree);

			info.AddValue(prefix + 15, AskBeforeClearImage);
			info.AddValue(prefix + 16, _showButtonBar);
			info.AddValue(prefix + 17, _comboBoxAutoPopup);
			info.AddValue(prefix + 18, AllowDrag);
			info.AddValue(prefix + 19, BitmapFileHistory);
			info.AddValue(prefix + 20, BitmapFileGroupHistory);
			info.AddValue(prefix + 21, IdFullScanImagesWithoutSourceInfo);
			// The TWAIN resolution is stored as a PointF, holding x and y dpi.
			info.AddPointF(prefix + 22, _twainResolutionDpi);
			info.AddValue(prefix + 23, (int) _twainLightPath);
			// These two BitmapManaged settings are written with this control's data, so loading a
			// configuration overwrites them for BitmapManaged as a whole.
			info.AddValue(prefix + 24, BitmapManaged.PixelFormatLoadable_16bppGray);
			info.AddValue(prefix + 25, BitmapManaged.PixelFormatLoadable_24bppRgb);
			info.AddValue(prefix + 26, _twainAutoRotate);
			info.AddValue(prefix + 27, _ignoreResolutionLoadable);
			info.AddValue(prefix + 28, _showToolTypeSpecificIcon);
			// Key 27 holds the backing field and key 29 the property. On reading, both are
			// assigned to the property, and key 29 is applied last.
			info.AddValue(prefix + 29, IgnoreResolutionLoadable);

			// version
			info.AddValue(prefix + 30, version);
			info.AddValue(prefix + 31, _showTreatmentHeaderComboBox);
			info.AddValue(prefix + 32, _showTreatmentCaseHeaderComboBox);
			info.AddValue(prefix + 33, _dicomPlane3DSelectorDialog != null);
			// Key 33 tells the reader whether a dialog block exists under key 34.
			if (_dicomPlane3DSelectorDialog != null) _dicomPlane3DSelectorDialog.GetObjectData(prefix + 34, info, context);

			// version 2
			info.AddValue(prefix + 35, ManageOnlyImageSelectionNotIgnoredTool);

			// version 3
			TreatmentObjectToolTypes.GetObjectData(prefix + 36, info, context);
			TreatmentObjectTypes.GetObjectData(prefix + 37, info, context);

			// version 5
			RecurSerializableStatic.GetObjectData(prefix + 38, info, context);

			// version 8
			TreatmentObject_DoseToPlanComparison.GetObjectDataStatic(prefix + 39, info, context);

			// version 4
			info.AddValue(prefix + 42, (int) TreatmentObjectAutoSortingMode);
			info.AddValue(prefix + 43, TreatmentObjectAutoSortingReverse);

			// window size and position
			var form = FindForm();
			// Window data is written only when the control sits on a form and has loaded. Key 90
			// records whether keys 91 and 92 follow.
			var saveWinSettings = form != null && Loaded;
			info.AddValue(prefix + 90, saveWinSettings);
			if (saveWinSettings)
			{
				// The state and size are stored separately so the reader can apply them in the
				// order WinForms needs.
				info.AddValue(prefix + 91, (int) form.WindowState);
				info.AddSize(prefix + 92, form.Size);
			}

			// FileDialogs
			FileDialogs.GetObjectData(prefix + 93, info, context);
		}

		public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// A nested call made while a load is running returns at once. The try/finally clears
			// the flag even when reading throws, so later loads are not blocked.
			if(_setObjectDataActive)
				return;

			_setObjectDataActive = true;

			try
			{
				prefix += "_";

				// base
				base.SetObjectData(prefix + 1, info, context);
				TwainConfigurationManager.SetObjectData(prefix + 2, info, context);

				// data of this class
				_showTitleNodeData = info.GetBoolean(prefix + 10);
				_showTitleNodeDependence = info.GetBoolean(prefix + 11);
				_showTitleNodeTool = info.GetBoolean(prefix + 12);

				_suppressSingleToolLists = info.GetBoolean(prefix + 13);
				// The icon size is read here but applied only at the end, after all other settings
				// are in place.
				var iconSize = (IconSize) info.GetInt32(prefix + 14);

				AskBeforeClearImage = info.GetBoolean(prefix + 15);
				// These settings are assigned through their properties, so any side effects of the
				// setters run during loading.
				ShowButtonBar = info.GetBoolean(prefix + 16);
				ComboBoxAutoPopup = info.GetBoolean(prefix + 17);
				AllowDrag = info.GetBoolean(prefix + 18);
				// The file histories are replaced with the stored instances.
				_bitmapFileHistory = info.GetValue<HistoryFileName>(prefix + 19);
				_bitmapFileGroupHistory = info.GetValue<HistoryFileNameGroup>(prefix + 20);
				IdFullScanImagesWithoutSourceInfo = info.GetBoolean(prefix + 21);
				_twainResolutionDpi = info.GetPointF(prefix + 22);
				_twainLightPath = (ImageInfo.LightPathModes) info.GetInt32(prefix + 23);
				BitmapManaged.PixelFormatLoadable_16bppGray = info.GetBoolean(prefix + 24);
				BitmapManaged.PixelFormatLoadable_24bppRgb = info.GetBoolean(prefix + 25);
				_twainAutoRotate = info.GetBoolean(prefix + 26);

				IgnoreResolutionLoadable = info.GetBoolean(prefix + 27);
				ShowToolTypeSpecificIcon = info.GetBoolean(prefix + 28);
				IgnoreResolutionLoadable = info.GetBoolean(prefix + 29);

				// version
				var version = info.GetInt32(prefix + 30);

				// Keys 31 and 32 are read without a version check; everything from key 33 on is
				// guarded. For example, data stored as version 3 reads keys 33 to 37 and reads key
				// 38 as DosePlanReaderTypes. It skips key 39, resets sorting, leaves the window
				// alone and skips the file dialogs.
				_showTreatmentHeaderComboBox = info.GetBoolean(prefix + 31);
				_showTreatmentCaseHeaderComboBox = info.GetBoolean(prefix + 32);

				// The dialog is reached through the DicomPlane3DSelectorDialog property, not the
				// field that GetObjectData checks.
				if (version >= 1)
				{
					var has3DDialog = info.GetBoolean(prefix + 33);

					if (has3DDialog)
						DicomPlane3DSelectorDialog.SetObjectData(prefix + 34, info, context);
				}

				if (version >= 2)
					ManageOnlyImageSelectionNotIgnoredTool = info.GetBoolean(prefix + 35);

				if (version >= 3)
				{
					TreatmentObjectToolTypes.SetObjectData(prefix + 36, info, context);
					TreatmentObjectTypes.SetObjectData(prefix + 37, info, context);

					// Key 38 holds RecurSerializableStatic data from version 5 on; before that it
					// holds DosePlanReaderTypes data.
					if (version >= 5)
						RecurSerializableStatic.SetObjectData(prefix + 38, info, context);
					else // move DosePlanReaderTypes.Types to RecurSerializableStatic.Types
						DosePlanReaderTypes.SetObjectData(prefix + 38, info, context);
				}

				if (version >= 8)
					TreatmentObject_DoseToPlanComparison.SetObjectDataStatic(prefix + 39, info, context);

				// Data older than version 4 sets sorting to None and not reversed, which differs
				// from the field's initial TypeManagementOrder.
				if (version >= 4)
				{
					TreatmentObjectAutoSortingMode = (TreatmentObjectTypes.SortingModes) info.GetInt32(prefix + 42);
					TreatmentObjectAutoSortingReverse = info.GetBoolean(prefix + 43);
				}
				else
				{
					TreatmentObjectAutoSortingMode = TreatmentObjectTypes.SortingModes.None;
					TreatmentObjectAutoSortingReverse = false;
				}

				// parameter of window size and location
				_loadWindowState = (FormWindowState) (-1);
				_loadWindowSize = Size.Empty;
				// Window keys exist only from version 6 on.
				if (version >= 6)
				{
					var saveWinSettings = info.GetBoolean(prefix + 90);

					if (saveWinSettings)
					{
						var windowState = (FormWindowState) info.GetInt32(prefix + 91);
						var windowSize = info.GetSize(prefix + 92);

						var form = FindForm();
						// If the form is not available or not loaded yet, the values are kept in
						// the pending fields instead of being applied.
						if (form != null && Loaded)
						{
							// apply window size
							// sequence of assignment is important to avoid problems that the window is maximized but restored to normal after a second or so (done in WinForms.Form code after maximization; apparently a timer checks for validity of WindowState)
							if (windowState == FormWindowState.Normal)
								form.Size = windowSize;
							// The state is assigned after the size, and form.Update() forces the
							// change to be shown at once.
							form.WindowState = windowState;
							form.Update();
						}
						else
						{
							_loadWindowState = windowState;
							// A size is kept only for the Normal state. A maximized or minimized
							// state stores Size.Empty, so no size is applied.
							_loadWindowSize = windowState == FormWindowState.Normal ? windowSize : Size.Empty;
						}
					}
				}

				// FileDialogs
				if (version >= 7) FileDialogs.SetObjectData(prefix + 93, info, context);

				// The icon size is applied last, after all other settings have been restored.
				IconSizeImageListCaseTree = iconSize;
			}
			finally
			{
				_setObjectDataActive = false;
			}
		}

		#endregion

// Properties
#region Properties


		private object _dataLock = new object();
		private object _dataHistoryLock = new object();
		/// <summary>
		/// The setter ignores an assignment made while another one is running. It rebuilds the
		/// tree, selects the management node and then passes the case to the base class. Failures
		/// are reported through ExceptionRequest instead of being thrown, and the guard is reset in
		/// finally.
		/// </summary>
		public override ITreatmentCase TreatmentCase
		{
			get { return _treatmentCase; }
			set
			{
				if (_treatmentCaseActive)
					return;
				try
				{

				_treatmentCaseActive = true;

				_treatmentCase = value;
				UpdateCaseTree(false);
				_tvCaseTree.SelectedNode = _nodeTreatmentObjectManagement;
				base.TreatmentCase = _treatmentCase;
				UpdateButtons();
				}
				catch (Exception exception)
				{
					ExceptionRequest(GetType().Name + ".set_TreatmentCase: Exception assigning treatment case.", exception);
				}
				finally
				{
					_treatmentCaseActive = false;
				}
			}
		}

		/// <summary>
		/// The tree view that displays the case objects.
		/// </summary>
		public TreeView TreeView => _tvCaseTree;

		/// <summary>
		/// The label above the case tree.
		/// </summary>
		public Label Label => _bclCaseTree.Label;

		/// <summary>
		/// The control's Text reads and writes the caption of the labelled tree.
		/// </summary>
		public override string Text
		{
			get { return _bclCaseTree.Text; }
			set { _bclCaseTree.Text = value; }
		}

		private ITreatmentObject[] _nodeUpdaterTObjChanged = new ITreatmentObject[0];
		private object _nodeUpdaterAccessLock = new object();
		/// <summary>
		/// The film calibration swap above relies on removed treatment objects being recorded in
		/// this history.
		/// </summary>
		private List<ITreatmentObject> _treatmentObjectHistory = new List<ITreatmentObject>();
		

		/// <summary>
		/// These special nodes stay null until the case tree is built.
		/// </summary>
		private TreeNode _nodeCaseDescription= null;
		private TreeNodeWithObject<TreatmentHeader> _nodeTreatmentHeader = null;
		private TreeNodeWithObject<TreatmentCaseHeader> _nodeTreatmentCaseHeader = null;
		private TreeNode _nodeTreatmentObjectManagement = null;
		private TreeNode _nodeTreatmentCaseManagement = null;

		/// <summary>
		/// The -1 value holds until the constructor assigns _iconSizeImageListCaseTreeDefault.
		/// </summary>
		private BasicsWinCtrl.IconSize _iconSizeImageListCaseTree = (IconSize)(-1);
		public bool AskBeforeClearImage = true;
		/// <summary>
		/// Button icons use the tool strip bar size; the tree image list defaults to the menu item
		/// icon size.
		/// </summary>
		private BasicsWinCtrl.IconSize _iconSizeButton = ToolStripBarIconSize;
		private BasicsWinCtrl.IconSize _iconSizeImageListCaseTreeDefault = ToolStripMenuItemIconSize;

		private bool _showTitleNodeData = false;
		private bool _showTitleNodeDependence = false;
		private bool _showTitleNodeTool = false;
		private bool _showToolTypeSpecificIcon = false;

		private bool _showButtonBar = true;
		private bool _comboBoxAutoPopup = false;
		private bool _selectSourceOnFailure = true;
		private bool _suppressSingleToolLists = true;

		/// <summary>
		/// The TWAIN defaults are 72 dpi on both axes, transmitted light and no auto-rotation; all
		/// three are saved and loaded with the configuration.
		/// </summary>
		private PointF _twainResolutionDpi = new PointF(72, 72);
		private ImageInfo.LightPathModes _twainLightPath = ImageInfo.LightPathModes.Transmission;
		private bool _twainAutoRotate = false;
		private bool _manageOnlyImageSelectionNotIgnoredTool = true;
		private bool _ignoreResolutionLoadable = true;
		private bool _showTreatmentCaseHeaderComboBox = false;
		private bool _showTreatmentHeaderComboBox = true;

		private TreatmentObjectTypes.SortingModes _treatmentObjectAutoSortingMode =
			TreatmentObjectTypes.SortingModes.TypeManagementOrder;
		private bool _treatmentObjectAutoSortingReverse = false;

		/// <summary>
		/// A state of -1 means no window state is waiting to be applied; SetObjectData fills these
		/// fields when the form is not loaded yet.
		/// </summary>
		private FormWindowState _loadWindowState = (FormWindowState) (-1);
		private Size _loadWindowSize = Size.Empty;

		#endregion

// Update
#region Data Change
		private bool _setObjectDataActive = false;

		/// <summary>
		/// Flags, if an object of this class is currently updating <see cref="_treatmentCase"/>.
		/// </summary>
		private bool _treatmentCaseActive = false;


		/// <summary>
		/// Flags, if the update of the case tree is currently active, used to suppress event handles initiated by the update its processed.
		/// </summary>
		private bool _updateCaseTreeActive = false;

		/// <summary>
		/// Starts false until the tree's first expansion has happened.
		/// </summary>
		private bool _initialExpandDone = false;
		#endregion

// Case tree
		#region Case Tree
		/* '_bclCaseTree' is a combination of a '_tvCaseTree' and an '_caButtonBar'. */

		private Dictionary<string, TreeNode[]> _internalNodeDictionary = new Dictionary<string, TreeNode[]>(); // contains nodes that are possibly detached from _tvCaseTree
		/// <summary>
		/// Holds the node the tree currently shows something over, or null when there is none.
		/// </summary>
		private TreeNode _tvCaseTreeNodeOverlayed = null;
		#endregion

// ComboBoxes
		#region ComboBoxes
		private TreeNodeWithObject<TreatmentDependence> _cbDependenceNode = null;
		/// <summary>
		/// Set while a handler is showing a combo box for a node.
		/// </summary>
		private bool _treeNodeShowComboBoxEventHandlerActive = false;

		#endregion

// Event Handlers
		#region Event Handlers

		private CancelEventArgsWithObject<BitmapManaged> _treatmentObjectBitmapManagedEventArgs =
			new CancelEventArgsWithObject<BitmapManaged>();

		/// <summary>
		/// Event argument objects created once together with the control.
		/// </summary>
		private CancelEventArgsWithObject<TreatmentDependence> _treatmentObjectTreatmentDependenceEventArgs =
			new CancelEventArgsWithObject<TreatmentDependence>();

		private bool _tvCaseTreeMouseDownActive = false;

		/// <summary>
		/// The bitmap node that is the target of a TWAIN acquisition, or null.
		/// </summary>
		private TreeNodeWithObject<BitmapManaged> _twainAcquisitionTreeNode = null;

		#endregion

// Dispose
		#region Dispose

		protected override void Dispose(bool disposing)
		{
			// The synchronizer is disabled before it is disposed, so it no longer raises node
			// updates. Nulling it makes a second Dispose call skip this block.
			if (_esNodeUpdater != null)
			{
				_esNodeUpdater.Enabled = false;
				_esNodeUpdater.Dispose();
				_esNodeUpdater = null;
			}

			// The base class is disposed only after the updater has been stopped.
			base.Dispose(disposing);
		}

		#endregion
	}
}
