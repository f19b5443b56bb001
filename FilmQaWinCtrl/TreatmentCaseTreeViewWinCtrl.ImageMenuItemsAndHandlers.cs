/*
 * Builds the context-menu items for image nodes of the treatment case tree, and handles the
 * Opening events of several context menus and the SelectedIndexChanged events of the tree's combo
 * boxes. Each image item captures the node's BitmapManaged in its click lambda. Its enabled state
 * comes from ReadOnly, Locked, IsEmpty or TwainIsBusy as they stand when the menu is built, not
 * when it is clicked. Click failures go to ExceptionRequest and successes to
 * ProgressStatusRequest. Each Opening handler clears its strip, rebuilds it and cancels when
 * nothing was added. The remaining handlers react to case changes by queuing node updates,
 * rebuilding the tree or publishing the tool for the selected image.
 */
using Basics;
using BasicsWinCtrl;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FilmQaWinCtrl
	{
	public partial class TreatmentCaseTreeViewWinCtrl : BaseControlTreatmentCaseRef
		{
		/// <summary>
		/// ToolStripMenuItem to paste image from Clipboard to BitmapManaged.
		/// </summary>
		/// <param name="bitmapManaged"></param>
		/// <param name="dobAvailable"></param>
		/// <returns></returns>
		private ToolStripMenuItem PasteImageToolStripMenuItem(BitmapManaged bitmapManaged, IDataObject dobAvailable)
			{
			// The lambda captures dobAvailable, so the paste reads the data object handed in when
			// the menu was built, not the clipboard at click time.
			return ToolStripMenuItemNew((Resources.Icons.PreDef.Paste.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				("Paste image to '" + bitmapManaged.Name + "'"),
				((a, b) =>
					{
						try
							{
							Update();
							// If the data object has no BitmapManaged format or yields some other
							// type, the else branch reports the failure instead of throwing.
							if((dobAvailable.GetRecurSerializable(BitmapManaged.DataFormats_BitmapManaged) is BitmapManaged bitmapManaged_))
								{
								// The name is read before AssignFrom so that the status message
								// names the pasted source, not the overwritten target.
								string nameBitmapManagedLoad = bitmapManaged_.ToString();
								// The target object is changed in place, not replaced, so every
								// holder of this reference, such as its tree node, sees the new
								// data.
								bitmapManaged.AssignFrom(bitmapManaged_); // assign new data
								ProgressStatusRequest("Image '" + nameBitmapManagedLoad + "' pasted to " + bitmapManaged?.ToString() + ".");
								}
							else ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Unable to convert clipboard data to managed bitamp");
							}
						catch(Exception e)
							{
							ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception pasting bitmap data from clipboard.", e);
							}
					}), false,	// dTSI
				enabled: !bitmapManaged.ReadOnly && !bitmapManaged.Locked);
			}

		/// <summary>
		/// ToolStripMenuItem to copy image to Clipboard.
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		private ToolStripMenuItem CopyImageToolStripMenuItem(TreeNodeWithObject<BitmapManaged> node)
			{
			// Copying doesn't modify the image, so ReadOnly does not disable this item; only an
			// empty or locked image does.
			BitmapManaged bitmapManaged = node.Object;
			string name = bitmapManaged.Name.DefaultIfEmpty("unnamed");
			return ToolStripMenuItemNew((Resources.Icons.PreDef.DocDouble.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				"Copy image '" + name + "'",
				((a, b) =>
					{
						try
							{
							Update();
							// Passing true for the copy flag keeps the data on the clipboard after
							// the application exits.
							Clipboard.SetDataObject(bitmapManaged.ToDataObject(), true); // copy master BitmapManaged to clipboard (DataObject)
							ProgressStatusRequest("Image '" + bitmapManaged?.ToString() + "' copied to clipboard.");
							}
						catch(Exception e)
							{
							ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception copying data to clipboard.", e);
							}
					}), false,	// dTS
				enabled: !bitmapManaged.IsEmpty && !bitmapManaged.Locked);
			}

		/// <summary>
		/// Shares its enable rule with the copy item; the file dialog and the writing are left to
		/// BitmapManagedSaveImageFileDialog.
		/// </summary>
		private ToolStripMenuItem SaveImageFileToolStripMenuItem(TreeNodeWithObject<BitmapManaged> node)
			{
			BitmapManaged bitmapManaged = node.Object;
			string name = bitmapManaged.Name.DefaultIfEmpty("unnamed");
			return ToolStripMenuItemNew((Resources.Icons.PreDef.DiskSave.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				"Save image '" + name + "' as ...",
				((sender, b) => { BitmapManagedSaveImageFileDialog(bitmapManaged); }), false,  // dTS
				enabled: !bitmapManaged.IsEmpty && !bitmapManaged.Locked);
			}


		/// <summary>
		/// ToolStripMenuItem to remove image from memory.
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		private ToolStripMenuItem RemoveImageToolStripMenuItem(TreeNodeWithObject<BitmapManaged> node)
			{
			BitmapManaged bitmapManaged = node.Object;
			string name = bitmapManaged.Name.DefaultIfEmpty("unnamed");
			// Removal changes the image, so it needs an image that is writable, unlocked and
			// non-empty.
			return ToolStripMenuItemNew((Resources.Icons.PreDef.DeleteRed.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				"Remove image '" + name + "'",
				((a, b) => { RemoveImageToolStripMenuItemOnClick(bitmapManaged); }), false, // dTS
				enabled: !bitmapManaged.ReadOnly && !bitmapManaged.Locked && !bitmapManaged.IsEmpty);
			}

		/// <summary>
		/// Clears the in-memory bitmap of bitmapManaged, asking first only when AskBeforeClearImage
		/// is set.
		/// </summary>
		private void RemoveImageToolStripMenuItemOnClick(BitmapManaged bitmapManaged)
			{
			string name = bitmapManaged.Name.DefaultIfEmpty("unnamed");
			if(AskBeforeClearImage)
				{
				DialogResult result = MessageBox.Show(
					"Remove image '" + name + "' from memory (does not remove any files)?",
					"Image removal",
					MessageBoxButtons.YesNo,
					MessageBoxIcon.None);
				// Any answer other than Yes, such as No, leaves the image untouched.
				if(result != DialogResult.Yes)
					return;
				}
			// A failure while clearing is reported and swallowed, so the menu click never throws.
			try { bitmapManaged.BitmapClear(); }
			catch(Exception e)
				{
				ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception deleting bitmap.", e);
				}
			}

		private ToolStripMenuItem ScanImageToolStripMenuItem(TreeNodeWithObject<BitmapManaged> node)
			{
			BitmapManaged bitmapManaged = node.Object;
			string name = bitmapManaged.Name.DefaultIfEmpty("unnamed");
			// The label appends the reasons the item is disabled; a locked image during a busy
			// scan reads "Scan image 'x' (image Not accessible) (Twain busy)".
			return ToolStripMenuItemNew((Resources.Icons.PreDef.ScannerBlue.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				"Scan image '" + name + "'"
					+ (bitmapManaged.ReadOnly || bitmapManaged.Locked ? " (image Not accessible)" : string.Empty)
					+ (TwainIsBusy ? " (Twain busy)" : string.Empty),
				((a, b) => { ScanImageToolStripMenuItemOnClick(node); }), false, // dTS
				enabled: !bitmapManaged.ReadOnly && !bitmapManaged.Locked && !TwainIsBusy);
			}

		/// <summary>
		/// Starts a TWAIN acquisition for the node's image. It selects the node, sets the target
		/// image info and rotation, then opens the source and acquires. It does not wait for the
		/// scanned image.
		/// </summary>
		private void ScanImageToolStripMenuItemOnClick(TreeNodeWithObject<BitmapManaged> node)
			{
			Update();
			ITwain twain = Twain;
			try
				{
				// This has to happen before Acquire, because the acquired image is later matched
				// to the selected node.
				_tvCaseTree.SelectedNode = node; // to assign target bitamp after acquire
				// The target is always requested as 48 bpp RGB, with resolution and light path
				// taken from the control's fields.
				twain.ImageInfoTarget = new ImageInfo // based on targed bitmap information
					{
					PixelFormat = PixelFormat.Format48bppRgb,
					Resolution = _twainResolutionDpi,
					LightPathMode = _twainLightPath
					};

				// The user's auto-rotate default applies only when the device does not detect
				// rotation itself.
				if(!twain.DetectDeviceAutoRotate)
					{
					twain.AutoRotate = _twainAutoRotate;
					} // TWAIN Contex user default

				// If the source cannot be opened, nothing is acquired in this click; the source
				// selection dialog is offered only when _selectSourceOnFailure is set.
				if(twain.OpenSource())
					twain.Acquire();
				else if(_selectSourceOnFailure)
					twain.SelectSourceDialog();
				}
			catch(Exception e)
				{
				ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception initiating twain acquisition.", e);
				}
			}

		/// <summary>
		/// Builds a submenu with one entry per path in BitmapFileHistory; each entry's Text is the
		/// full file path.
		/// </summary>
		private ToolStripMenuItem RecentImageFilesToolStripMenuItem(TreeNodeWithObject<BitmapManaged> node)
			{
			BitmapManaged bitmapManaged = node.Object;
			ToolStripMenuItem mnuToolStripMenuItem =
				ToolStripMenuItemNew_NameSelector((Resources.Icons.PreDef.DocFilm.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				 "Recent image files", BitmapFileHistory.ToArray(), string.Empty, (ss, ee) =>
					 { // inner lambda, Name = fullPath
						 // Only after a successful open is the shared file dialog set to that
						 // folder and file, so the next Open dialog starts there.
						 if(BitmapManagedOpenImage((ss as ToolStripMenuItem).Text, node))
							 {
							 OpenFileDialog fileDialog = FileDialogs.BitmapFileSelectionDialog;
							 fileDialog.InitialDirectory = Path.GetDirectoryName((ss as ToolStripMenuItem).Text);
							 fileDialog.FileName = (ss as ToolStripMenuItem).Text;
							 }
					 });
			// The whole submenu is disabled for read-only or locked images.
			mnuToolStripMenuItem.Enabled = !bitmapManaged.ReadOnly && !bitmapManaged.Locked;
			return mnuToolStripMenuItem;
			}

		/// <summary>
		/// The label shows only the file name of the image's Uri, while the click reopens the full
		/// path.
		/// </summary>
		private ToolStripMenuItem ReloadImageFromToolStripMenuItem(TreeNodeWithObject<BitmapManaged> node) // forced reload, not related to file date or size
			{
			BitmapManaged bitmapManaged = node.Object;
			return ToolStripMenuItemNew((Resources.Icons.PreDef.Undo.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				"Reload image from '" + Path.GetFileName(bitmapManaged.Uri.AbsoluteOrFilePath()) + "'",
				((a, b) =>
					{
						// Same dialog priming as the recent-files entries, done only when the
						// reload succeeds.
						if(BitmapManagedOpenImage(bitmapManaged.Uri.AbsoluteOrFilePath(), node))
							{
							OpenFileDialog fileDialog = FileDialogs.BitmapFileSelectionDialog;
							fileDialog.InitialDirectory = Path.GetDirectoryName(bitmapManaged.Uri.AbsoluteOrFilePath());
							fileDialog.FileName = bitmapManaged.Uri.AbsoluteOrFilePath();
							}
					}), false,	// dTS
				enabled: !bitmapManaged.ReadOnly && !bitmapManaged.Locked);
			}

		/// <summary>
		/// The tooltip joins fixed format notes with the caller's toolTipImageRestrictions text.
		/// </summary>
		private ToolStripMenuItem OpenImageFileToolStripMenuItem(TreeNodeWithObject<BitmapManaged> node, string toolTipImageRestrictions) // exclude existing file paths
			{
			BitmapManaged bitmapManaged = node.Object;
			string name = bitmapManaged.Name.DefaultIfEmpty("unnamed");
			return ToolStripMenuItemNew((Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
				"Open image '" + name + "' from file",
				((a, b) => { BitmapManagedOpenImageFileDialog(node); }), false, // dTS
				enabled: !bitmapManaged.ReadOnly && !bitmapManaged.Locked,
				toolTipText: "Opens single image from file.\n16 bpch formats: tif, png, fit, dcm\nDicom reader only opens first image, to select image plane use 'Open image from Dicom file'."
					+ toolTipImageRestrictions);
			}

		/// <summary>
		/// Same enable rule as the plain open item, but built without an icon; the work is left to
		/// BitmapManagedOpenDicomImageFileDialog.
		/// </summary>
		private ToolStripMenuItem OpenDicomImageFileToolStripMenuItem(TreeNodeWithObject<BitmapManaged> node, string toolTipImageRestrictions) // exclude existing file paths
			{
			BitmapManaged bitmapManaged = node.Object;
			string name = bitmapManaged.Name.DefaultIfEmpty("unnamed");
			return ToolStripMenuItemNew(
				"Open image '" + name + "' from Dicom file",
				((a, b) => { BitmapManagedOpenDicomImageFileDialog(node); }), false, // dTS
				enabled: !bitmapManaged.ReadOnly && !bitmapManaged.Locked,
				toolTipText: "Opens Dicom file and interpolate image surface."
					+ toolTipImageRestrictions);
			}

		/// <summary>
		/// CancelEventArgs.Cancel = true does not open contex menu.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void TreatmentCaseTreeViewWinCtrl_ContextMenuStrip_DependenceNode_Opening(object sender, CancelEventArgs e)
			{

			// Rebuilds the dependence-node menu on each opening. It adds the default items first,
			// then, for a dependence node, a submenu that copies an image's scaling range. The
			// treatment object may then extend or cancel the menu, and after it the external
			// subscribers.
			ContextMenuStrip cmsender = sender as ContextMenuStrip;
			ToolStripItemCollection toolStripItemCollection = cmsender.Items;
			toolStripItemCollection.Clear();
			// Finds the tree node under the mouse cursor, which decides the node-specific items.
			TreeViewHitTestInfo hitTestInfo = HitTestMousePosition();

			AddMenuItem_Defaults(toolStripItemCollection);

			// node specific treatment object context menu extension
			if(hitTestInfo.Node is TreeNodeWithObject<TreatmentDependence>)
				{
				TreatmentDependence td = (hitTestInfo.Node as TreeNodeWithObject<TreatmentDependence>).Object;
				ITreatmentObject to = td.Obj;
				// With no treatment object the array is null; otherwise only non-null, non-empty
				// bitmaps are kept.
				BitmapManaged[] bitmapManaged = to != null
					? (~((IBitmapManagedArrayRef)to).BitmapManagedArray).Filter(bm => bm.IsNotNullOrEmpty())
					: null;
				// Both null and zero-length arrays skip the scaling submenu.
				if(!bitmapManaged.IsNullOrEmpty())
					{
					toolStripItemCollection.SeparatorAddIfNonEmpty();
					var tsmiBMScale = ToolStripMenuItemNew((Resources.Icons.PreDef.DocDouble.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
						 "Copy scaling range from '" + to.Name + "'");
					// Each image becomes one submenu entry with its own thumbnail. Clicking it
					// puts the image's serialized ImageInfo on the clipboard under
					// DataFormatsImageInfo.
					bitmapManaged.Convert<BitmapManaged, ToolStripMenuItem>
						(bm => ToolStripMenuItemNew(
							(bm.BitmapUserSize(FormFromControl.ToolStripMenuItemIconSize.ToSize())),
							"'" + bm.Name + "'",
							((a, b) =>
								{
									try
										{
										Update();
										Clipboard.SetData(
											DataFormatsImageInfo,
											bm.ImageContext.ImageInfo.SerializeToMem()); // ti: set ImageInfo on clipboard
										ProgressStatusRequest("Scaling range of image '" + bm?.ToString() + "' copied to clipboard.");
										}
									catch(Exception ex)
										{
										ExceptionRequest(
										GetType().Name + ".this_ContextMenuStrip_DependenceNode_Opening: Exception copying image scaling range to clipboard.", ex);
										}
									}), false, // dTS
							enabled: !bm.IsEmpty)) // tsi
						.AddTo(tsmiBMScale); // tsi
					toolStripItemCollection.Add(tsmiBMScale);
					}

				// The shared args object carries Cancel in and out, so the treatment object can
				// veto the menu; Object tells it which dependence was hit.
				_treatmentObjectTreatmentDependenceEventArgs.Cancel = e.Cancel;
				_treatmentObjectTreatmentDependenceEventArgs.Object = td;
				// Without a treatment object the call is skipped, and e.Cancel is written back
				// unchanged.
				to?.TreatmentObject_Dependence_ContextMenuStrip_Opening(sender, _treatmentObjectTreatmentDependenceEventArgs);
				e.Cancel = _treatmentObjectTreatmentDependenceEventArgs.Cancel;
				}

			// External handlers run after the built-in items, so they can add to or cancel the
			// finished menu.
			ContextMenuStripDependenceNodeOpening?.Invoke(sender, e);

			// An empty strip cancels opening even when no handler asked for it.
			if(toolStripItemCollection.Count == 0) // implicitly cancels
				e.Cancel = true;
			}

		private void TreatmentCaseTreeViewWinCtrl_ContextMenuStrip_ToolNode_Opening(object sender, CancelEventArgs e)
			{
			ContextMenuStrip cmsender = sender as ContextMenuStrip;
			ToolStripItemCollection toolStripItemCollection = cmsender.Items;
			toolStripItemCollection.Clear();
			// Only the side effect of the hit test is needed here; its result is discarded.
			HitTestMousePosition();

			// The management entry appears only when tool-type management is permitted, and it
			// comes before the default items.
			if(TreatmentObjectToolTypes.TypeManagementPermission_TreatmentTool)
				toolStripItemCollection.Add
					(ToolStripMenuItemNew(
						(Resources.Icons.PreDef.DocSettings.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)), // image
						"Treatment object management",
						((a, b) => { TreatmentObjectToolTypes.TypeDialogEdit(this); })));                              //ti

			AddMenuItem_Defaults(toolStripItemCollection);

			ContextMenuStripToolNodeOpening?.Invoke(sender, e);

			if(toolStripItemCollection.Count == 0) // implicitly cancels
				e.Cancel = true;
			}

		private void bt_Twain_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
			{
			ContextMenuStrip cmsender = sender as ContextMenuStrip;
			ToolStripItemCollection toolStripItemCollection = cmsender.Items;
			toolStripItemCollection.Clear();

			// The scanner option items are added anew on each opening from
			// MenuItemsScannerOptions.
			MenuItemsScannerOptions.Iterate(tsix => toolStripItemCollection.Add(tsix)); // warning! tag object .Clone not implemented

			e.Cancel = toolStripItemCollection.Count == 0;
			}

		private void bt_Configuration_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
			{
			ContextMenuStrip cmsender = sender as ContextMenuStrip;
			ToolStripItemCollection toolStripItemCollection = cmsender.Items;
			toolStripItemCollection.Clear();

			// Builds the configuration history inside a throwaway item. It then lifts the entries
			// nested under that item's first dropdown entry to the top level of this strip.
			var tsmi_Temporary = ToolStripMenuItemNew("Temporary"); // per current() config file
			AddMenuItems_ConfigurationHistory(tsmi_Temporary.DropDownItems, 0);
			// Requires AddMenuItems_ConfigurationHistory to put a ToolStripMenuItem at index 0;
			// otherwise the next lines fail.
			var t_t1 = tsmi_Temporary.DropDownItems[0] as ToolStripMenuItem;
			var t_t2 = t_t1.DropDownItems;
			// The nested items are removed from their dropdown and returned, then added to this
			// strip.
			var dd = t_t2.RemoveAll();
			toolStripItemCollection.AddRange(dd);
			e.Cancel = toolStripItemCollection.Count == 0;
			}

		/// <summary>
		/// Lets the default items be built first, then inserts at the top: Open, Append when the
		/// case has objects, and the partial-object items, followed by a separator. idx tracks the
		/// next insert position.
		/// </summary>
		private void bt_OpenCaseFile_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
			{
			ContextMenuStrip cmsender = sender as ContextMenuStrip;
			ToolStripItemCollection toolStripItemCollection = cmsender.Items;
			toolStripItemCollection.Clear();
			// include default items
			TreatmentCaseTreeViewWinCtrl_ContextMenuStrip_Opening(sender, e);
			int idx = 0;
			// prepend Open/Append items
			toolStripItemCollection.Insert(idx++,
				ToolStripMenuItemNew(
					(Resources.Icons.PreDef.FolderOpenRadiation.ToBitmap(_iconSizeButton)), // image
					"Open case file",
					((a, b) => { OpenTreatmentCase(); }), false, true,  // dTS
					toolTipText: "Reads case data from file. If current data are changed, dialog is desplayed before deletion."));
			// Append is offered only when a case exists with at least one treatment object.
			if(TreatmentCase != null && TreatmentCase.TObj.LengthSafe() > 0)
				toolStripItemCollection.Insert(idx++,
				ToolStripMenuItemNew(
					// image
						(Resources.Icons.PreDef.FolderOpenRadiation.ToBitmap(_iconSizeButton)
						.MakeTransparent(0.5f)) // DrawingFormsExtensions
						.Overlay((Resources.Icons.PreDef.PlusBlue.ToBitmap(_iconSizeButton)), 0.5f, wpfContentAlignment_: System.Drawing.ContentAlignment.BottomLeft),  // DrawingFormsExtensions
					"Append case file",
					((a, b) => { OpenTreatmentCase(true); }), false, true,  // dTS
					toolTipText: "Reads case data from file and appends current case."));
			// The return value is added to idx, so it must be the number of items inserted. With
			// Open, Append and one partial item, idx goes 0, 1, 2 and then 3, where the separator
			// lands.
			idx += TreatmentObjectContainerWinCtrl.AddMenuItem_TreatmentCase_AllowPartialTObj(toolStripItemCollection, idx);
			// This separator divides the prepended items from the default items below them.
			toolStripItemCollection.SeparatorAdd(idx++);
			e.Cancel = toolStripItemCollection.Count == 0;
			}

		private void bt_Update_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
			{
			ContextMenuStrip cmsender = sender as ContextMenuStrip;
			ToolStripItemCollection toolStripItemCollection = cmsender.Items;
			toolStripItemCollection.Clear();
			toolStripItemCollection.Add(
				ToolStripMenuItemNew(
				// image
				(Resources.Icons.PreDef.New1Blue.ToBitmap(ToolStripBarIconSize).MakeTransparent(0.5f))                           // DrawingFormsExtensions
				.Overlay(Resources.Icons.PreDef.All.ToBitmap(ToolStripBarIconSize), 0.6f, wpfContentAlignment_: System.Drawing.ContentAlignment.BottomLeft), // DrawingFormsExtensions
					"Update all treatment objects",
					((a, b) => { Update_TreatmentCase_TObj(false); }), false, true, // dTS
					toolTipText: "Starts update of all treatment objects."));
			// One item is always added above, so this never cancels.
			e.Cancel = toolStripItemCollection.Count == 0;
			}

		/// <summary>
		/// Offers entries "1 x" to "10 x" that add that many objects of the type selected in the
		/// combo box.
		/// </summary>
		private void cb_AddTreatmentObject_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
			{
			ContextMenuStrip cmsender = sender as ContextMenuStrip;
			ToolStripItemCollection toolStripItemCollection = cmsender.Items;
			toolStripItemCollection.Clear();

			int selectedIndex = _cbAddTreatmentObject.SelectedIndex;
			if(selectedIndex >= 0)
				{
				object obj_temp = _cbAddTreatmentObject.Items_Tag(selectedIndex);
				// Tags of any other type, or no selection, leave the strip empty, and opening is
				// cancelled below.
				if(obj_temp is TypeLoaderWinCtrl.NamedType)
					{
					TypeLoaderWinCtrl.NamedType nt = obj_temp as TypeLoaderWinCtrl.NamedType;
					int[] n_list = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

					n_list.Convert(ix => ToolStripMenuItemNew(ix + " x",
																	(a, b) =>
																		{
																		// Adds ix objects one at a time, then rebuilds the
																		// tree once instead of after each add.
																		for (int i = 0; i < ix; i++)
																			_treatmentCase.TObjAdd(nt.Type);
																		UpdateCaseTree(false);
																		ProgressStatusRequest(
																			 ix.ToLongString().CapitalizeFirst() + " '" + nt.DisplayName + "' object" + ix.IsPlural("s") + " added.");
																		// After adding, the selection moves to the treatment
																		// object management node.
																		_tvCaseTree.SelectedNode = _nodeTreatmentObjectManagement;
																		})).AddTo(toolStripItemCollection); //ti
					}
				}

			if(toolStripItemCollection.Count == 0)
				e.Cancel = true;
			}

		/// <summary>
		/// Load other ComboBox items and assign 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void cb_TreatmentHeader_SelectedIndexChanged(object sender, EventArgs e)
			{
			// The combo box is hidden before the guard, so it hides even while
			// _treeNodeShowComboBoxEventHandlerActive suppresses the rest.
			_cbTreatmentHeader.Visible = false;

			if(_treeNodeShowComboBoxEventHandlerActive) return;

			int idx = _cbTreatmentHeader.SelectedIndex;
			if(idx < 0) return;

			object tag = _cbTreatmentHeader.Items_Tag(idx);
			// A TreatmentHeader tag becomes the case header's Id. The header is read, changed and
			// written back through the TreatmentCase.Header setter, and then the node text is
			// refreshed.
			if(tag is TreatmentHeader)
				{
				TreatmentHeader th = tag as TreatmentHeader;
				// Picking the current header returns early, so the Items are not cleared on this
				// path.
				if(th == _treatmentCase.Header.Id) return;
				TreatmentCaseHeader tch = TreatmentCase.Header;
				tch.Id = th;
				TreatmentCase.Header = tch;
				_nodeTreatmentHeader.Object = th;
				_nodeTreatmentHeader.Text = ToStringConverter_TreatmentHeader(th);
				RefreshCaseDescriptionNodes();
				}          // other Items_Tag 
			else
				{
				(tag as Action)?.Invoke();
				}
			// Clearing the Items means the combo box must be refilled before it is shown again.
			_cbTreatmentHeader.Items.Clear();
			}

		/// <summary>
		/// Load other ComboBox items and assign 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void cb_TreatmentCaseHeader_SelectedIndexChanged(object sender, EventArgs e)
			{
			_cbTreatmentCaseHeader.Visible = false;

			if(_treeNodeShowComboBoxEventHandlerActive) return;

			int idx = _cbTreatmentCaseHeader.SelectedIndex;
			if(idx < 0) return;

			object tag = _cbTreatmentCaseHeader.Items_Tag(idx);
			if(tag is TreatmentCaseHeader)
				{
				TreatmentCaseHeader th = tag as TreatmentCaseHeader;
				// Choosing the current case header returns early and skips the refresh and the
				// clearing of the Items.
				if(th == _treatmentCase.Header) return;
				TreatmentCase.Header = th;
				_nodeTreatmentCaseHeader.Object = th;
				_nodeTreatmentCaseHeader.Text = ToStringConverter_TreatmentCaseHeader(th);
				RefreshCaseDescriptionNodes();
				}          // other Items_Tag 
			else
				{
				(tag as Action)?.Invoke();
				}
			_cbTreatmentCaseHeader.Items.Clear();
			}
		/// <summary>
		/// Debugging with exception checking.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void cb_Dependence_SelectedIndexChanged(object sender, EventArgs e)
			{
			try
				{
				// Hidden before any check, so a later node can reuse the combo box.
				_cbDependence.Visible = false;    // make available for next node

				if(_treeNodeShowComboBoxEventHandlerActive) return;

				// Nothing is applied without a selection or without a dependence node to receive
				// it.
				if(_cbDependence.SelectedIndex < 0 || _cbDependenceNode == null)
					return;

				// A tag that does not resolve to an ITreatmentObject goes to the else branch,
				// which reports the raw tag.
				ITreatmentObject to = _cbDependence.Items_Tag<ITreatmentObject>(_cbDependence.SelectedIndex);

				if(to != null)
					{
					// Retargets the dependence to the chosen object, then redraws only that node.
					_cbDependenceNode.Object.Obj = to;
					RefreshTreeNode(_cbDependenceNode);
					}
				else
					ExceptionRequest(GetType().Name + ".cb_Dependence_SelectedIndexChanged: Selected item tag is Not an 'ITreatmentObject', Item_Tag = '" + _cbDependence.Items_Tag(_cbDependence.SelectedIndex) + "'.");
				}
			catch(Exception ex)
				{
				ExceptionRequest(GetType().Name + ".cb_Dependence_SelectedIndexChanged: Exception executing Dependence ComboBox delegate.", ex);
				}
			}

		/// <summary>
		/// Load loaded treatment case tree.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void this_Load(object sender, EventArgs e)
			{
			// Ensures a non-null TreatmentCase. For a valid FormWindowState, it applies the saved
			// state and size to the owning form. For an invalid value it calls UpdateControl
			// instead, and the button bar is refreshed in every case.
			try
				{
				if(TreatmentCase == null)
					TreatmentCase = new TreatmentCase();

				// Enum.IsDefined rejects any value that is not a named FormWindowState member.
				if(Enum.IsDefined(typeof(FormWindowState), _loadWindowState))
					{
					System.Windows.Forms.Form ownerForm = FindForm();
					// When the state is valid but no form is found or Loaded is false, neither the
					// window nor UpdateControl is touched.
					if(ownerForm != null && Loaded)
						{
						// An empty saved size keeps the form's current size.
						if(!_loadWindowSize.IsEmpty) ownerForm.Size = _loadWindowSize;
						ownerForm.WindowState = _loadWindowState;
						ownerForm.Update();
						ProgressStatusRequest(GetType().Name + ": Windows state = " + _loadWindowState.ToString() + (!_loadWindowSize.IsEmpty ? ",  size = " + _loadWindowSize.ToString() : string.Empty) + ".");
						}
					}
				else
					UpdateControl();

				UpdateButtonBar();
				}
			catch(Exception ex)
				{
				ExceptionRequest(GetType().Name + ".this_Load: Exception loading control.", ex);
				}
			}

		private void this_TreatmentCaseSelectedIndexChanged(object sender, EventArgs e)
			{
			UpdateButtons();
			}

		[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Canceled>")]
		private void this_TreatmentCaseTObjBitmapChanged(object sender, TreatmentCaseBitmapEventArgs e)
			{
			// A negative index names no particular object, so nothing is queued.
			if(e.IndexTobj >= 0)
				NodeUpdater_TObjChanged_Add(TreatmentCase.TObj[e.IndexTobj]);
			}

		private void this_TreatmentCaseTObjBitmapManagedArrayChanged(object sender, TreatmentCaseTreatmentObjectEventArgs e)
			{
			// Any change to the bitmap arrays rebuilds the whole case tree through InvokeSmart.
			InvokeSmart(new EventHandler(UpdateCaseTree));
			}

		/// <summary>
		/// Updates of Dependences removes and rebuilds of Dependence node and others.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void this_TreatmentCaseTObjDependenceChanged(object sender, TreatmentCaseDependenceEventArgs e)
			{
			// Same rule as for bitmap changes: only a non-negative index queues an update of that
			// object's nodes.
			if(e.IndexTobj >= 0)
				NodeUpdater_TObjChanged_Add(TreatmentCase.TObj[e.IndexTobj]);
			}

		private void this_TreatmentCaseTObjSelectedBitmapSelectedChanged(object sender, EventArgs e)
			{
			// No display name is known for this event, so an empty name is published.
			PublishBitmapNodeSelection(""); // name may not be available
			}

		/// <summary>
		/// Tells TreatmentObjectToolChanged subscribers which tool fits the selected treatment
		/// object. It keeps the tool types applicable to the object's runtime type and drops those
		/// marked with TreatmentToolImageSelectionIgnoredAttribute. ChangeTool is true only when
		/// exactly one remains, and the first one remaining, or null, is reported. With two
		/// applicable tools and one ignoring, ChangeTool is true; with two non-ignoring tools, it
		/// is false and the first is reported.
		/// </summary>
		private void PublishBitmapNodeSelection(string displayName)
			{
			ITreatmentObject to = TreatmentCase.SelectedTreatmentObject;
			// Nothing is published unless the flag is set, someone is subscribed and an object is
			// selected.
			if(ManageOnlyImageSelectionNotIgnoredTool && TreatmentObjectToolChanged != null && to != null)
				{
				Type tobjType = to.GetType();
				TreatmentObjectToolTypes.NamedTypeWithControlObj[] objNtox = TreatmentObjectToolTypes.Types.Filter(ntwcox => ntwcox.IsApplicableTo(tobjType));
				TreatmentObjectToolTypes.NamedTypeWithControlObj[] objNtoxNotIgnoring =
					objNtox.Filter(ntx => !ntx.Type.AttributeAssigned<TreatmentToolImageSelectionIgnoredAttribute>());
				TreatmentObjectToolChanged(this, new TreatmentObjectToolTypes.NamedTypeWithControlObjEventArgs
					{
						ChangeTool = objNtoxNotIgnoring.LengthSafe() == 1,
						Name = displayName,
						TreatmentObjectToolType = objNtoxNotIgnoring.LengthSafe() > 0 ? objNtoxNotIgnoring[0] : null,
					});
				}
			}
		}
	}
