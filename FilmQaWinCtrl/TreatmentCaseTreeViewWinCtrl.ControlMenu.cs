/*
 * Builds the context menu of the treatment case tree by appending or inserting ToolStripMenuItems
 * into a caller-supplied ToolStripItemCollection. Each AddMenuItem_ method records the
 * collection's count on entry and returns how many items it added, so callers can chain them and
 * track positions. Click handlers act on the shared control state: the current treatment case, the
 * removed-object history, the auto-sorting settings and the Twain scanner fields. The
 * ContextMenuStrip Opening handler clears and rebuilds the whole menu on every opening. It then
 * lets subscribers of ContextMenuStripOpening add items before separators are tidied and an empty
 * menu is cancelled.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

using Button = System.Windows.Forms.Button;			// Overrides definition in System.Data.Linq.Mapping
using CheckBox = System.Windows.Forms.CheckBox;		// Overrides definition in System.Data.Linq.Mapping
using Clipboard = System.Windows.Forms.Clipboard;	// Overrides definition in System.Data.Linq.Mapping.AssociationAttribute;
#endregion

namespace FilmQaWinCtrl
{
	public partial class TreatmentCaseTreeViewWinCtrl: BaseControlTreatmentCaseRef
	{
		#region Construction /Initialization (3)
			/// <summary>
			/// Inserts the patient-header and case-header edit items one after the other at pos and
			/// returns the number added, which is always 2. A negative pos means append, and a pos
			/// beyond the end is clamped to the end.
			/// </summary>
			public int		AddMenuItem_TreatmentHeaders(ToolStripItemCollection tsic, int pos)
			{
				int							num					= tsic.Count;

				// Normalises the insert position: for a collection of 5 items, pos -1 becomes 5
				// and pos 9 is clamped to 5, so Insert never goes out of range.
				if (pos < 0)
					pos											= num;
				pos												= Math.Min(pos, num);

				// Header edit item
				tsic.Insert(pos++, ToolStripMenuItemNew(
					Resources.Icons.PreDef.User1.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Edit patient data",
					delegate(object s, EventArgs ea)
					{
						TreatmentHeaderEdit();
					} ));

				// Plan Case edit item
				tsic.Insert(pos++, ToolStripMenuItemNew(
					Resources.Icons.PreDef.Radiation.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Edit case data",
					delegate(object s, EventArgs ea)
					{
						TreatmentCaseHeaderEdit();
					} ));

				return tsic.Count - num;
			}
			/// <summary>
			/// Adds one item that calls tv_CaseTree_ExpandNodes_FirstLevel; the caller uses it when
			/// the button bar is hidden.
			/// </summary>
			public int		AddMenuItem_ExpandCollaps(ToolStripItemCollection tsic, int pos)
			{
				int								num								= tsic.Count;

				if (pos < 0)
					pos													= num;
				pos														= Math.Min(pos, num);

				tsic.Insert(pos++, ToolStripMenuItemNew(
					Resources.Icons.PreDef.TreeNodeExpandedRadiation.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Expand selected treatment object nodes only",
					(ss, ee) => tv_CaseTree_ExpandNodes_FirstLevel() ));

				return tsic.Count - num;
			}
			/// <summary>
			/// Adds the refresh item, whose click calls UpdateCaseTree with true, unlike the
			/// handlers after edits, which pass false.
			/// </summary>
			public int		AddMenuItem_RefreshTree(ToolStripItemCollection tsic, int pos)
			{
				int								num								= tsic.Count;

				if (pos < 0)
					pos													= num;
				pos														= Math.Min(pos, num);

				tsic.Add(ToolStripMenuItemNew(
					Resources.Icons.PreDef.Refresh.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Refresh treatment case tree",
					delegate(object s, EventArgs ea)
					{
						UpdateCaseTree(true);
					} ));

				return tsic.Count - num;
			}
			/// <summary>
			/// Adds a "Recover removed object" submenu only when the removed-object history is
			/// non-empty, otherwise nothing is added and 0 is returned.
			/// </summary>
			public int		AddMenuItem_RecoverRemovedObject(ToolStripItemCollection tsic, int pos)
			{
				int								num							= tsic.Count;

				if (pos < 0)
					pos												= num;
				pos													= Math.Min(pos, num);

				if (TreatmentObjectHistoryLength > 0)
				{
					// The history array is captured at menu build time, so the click handler
					// indexes this snapshot rather than the history as it is when clicked.
					ITreatmentObject[]			objHist						= TreatmentObjectHistory;
					ToolStripMenuItem			miRecoverRemovedObject		= ToolStripMenuItemNew(
						Resources.Icons.PreDef.Undo.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Recover removed object");

					object[]					caption						= objHist.ToStringWithObject(new ToStringConverter<ITreatmentObject>(ToStringConverter_ITreatmentObject));
					ToolStripMenuItemsFromObjects(caption, null,
						(ss, ee) =>
						{
							int							idx									= -1;
							// The clicked subitem's Name is parsed as an index into the captured
							// history; if it does not parse, the click does nothing.
							if (int.TryParse(((ToolStripMenuItem)ss).Name, out idx))
							{
								ITreatmentObject				objFromHist							= objHist[idx];
								// Re-adds the object to the case and then drops it from the
								// history, so it cannot be recovered twice; the tree is rebuilt
								// and the object-management node is selected.
								_treatmentCase.TObjAdd(objFromHist);
								TreatmentObjectHistory_Remove(objFromHist);
								ProgressStatusRequest("'" + objFromHist.Name + "' object recovered.");
								UpdateCaseTree(false);
								_tvCaseTree.SelectedNode					= _nodeTreatmentObjectManagement;
							}
						} ).Iterate(tsmix => miRecoverRemovedObject.DropDownItems.Add(tsmix));

					tsic.Insert(pos++, miRecoverRemovedObject);
				}

				return tsic.Count - num;
			}
			/// <summary>
			/// Adds two submenus, manual sorting and auto sorting, only when a case is loaded and
			/// holds more than one object, since ordering fewer objects has no effect.
			/// </summary>
			public int		AddMenuItem_SortObjects(ToolStripItemCollection tsic, int pos)
			{
				int								num							= tsic.Count;

				if (pos < 0)
					pos												= num;
				pos													= Math.Min(pos, num);

				// Standard sorting

				if ((TreatmentCase != null) && (TreatmentCase.TObj.Length > 1))
				{
					// The manual sort submenu lists every sorting mode except None, each sorting
					// once without reversal, followed by a Reverse item.
					ToolStripMenuItem			miSortSubmenu				= ToolStripMenuItemNew(
						Resources.Icons.PreDef.SortAsc.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Sort objects");
					
					(((TreatmentObjectTypes.SortingModes[])Enum.GetValues(typeof(TreatmentObjectTypes.SortingModes)))
						.Remove(TreatmentObjectTypes.SortingModes.None))
						.Convert(
							smx =>
								ToolStripMenuItemNew(
									smx.ToIcon(true).ToBitmap(ToolStripMenuItemIconSize),
									smx.DisplayName().CapitalizeFirst(),
									(ss, ee) => SortCaseTree(smx, false),
									false, true, smx.Description())
						).AddTo(miSortSubmenu);

					miSortSubmenu.DropDownItems.SeparatorAdd();

					miSortSubmenu.DropDownItems.Add(ToolStripMenuItemNew(
						Resources.Icons.PreDef.SortReverse.ToBitmap(ToolStripMenuItemIconSize), "Reverse",
						(a, b) =>
						{
							try
							{
								// Reverses the current object order and assigns it back to the
								// case; any exception is reported through ExceptionRequest rather
								// than thrown from the click.
								TreatmentCase.TObj					= (ArrayReadOnlyScalar<ITreatmentObject>)(~TreatmentCase.TObj).Reverse();
								ProgressStatusRequest(TreatmentCase.TObj.Length.ToLongString().CapitalizeFirst() + " objects order reversed.");
								UpdateCaseTree(false);
								_tvCaseTree.SelectedNode			= _nodeTreatmentObjectManagement;
							}
							catch (Exception ex)
							{
								ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_Node_Opening: Exception sorting objects.", ex);
							}
						} ));

					tsic.Insert(pos++, miSortSubmenu);
				}

				// Auto sorting
				if ((TreatmentCase != null) && (TreatmentCase.TObj.Length > 1))
				{
					// The auto sort submenu includes None, so automatic sorting can be switched
					// off; its icon shows the current mode and direction at half transparency.
					ToolStripMenuItem			miSortAutoSubmenu				= ToolStripMenuItemNew(
						TreatmentObjectAutoSortingMode.ToIcon(!TreatmentObjectAutoSortingReverse).ToBitmap(FormFromControl.ToolStripMenuItemIconSize).MakeTransparent(0.5f), "Auto sort objects");
					
					(((TreatmentObjectTypes.SortingModes[])Enum.GetValues(typeof(TreatmentObjectTypes.SortingModes)))).Convert(
						smx =>
							ToolStripMenuItemNew(
								smx.ToIcon(true).ToBitmap(ToolStripMenuItemIconSize),
								smx.DisplayName().CapitalizeFirst(),
								(ss, ee) => TreatmentObjectAutoSortingMode	= smx,
								TreatmentObjectAutoSortingMode == smx,
								true, smx.Description())
					).AddTo(miSortAutoSubmenu);

					miSortAutoSubmenu.DropDownItems.SeparatorAdd();

					// The Reverse item toggles the auto-sorting direction and is shown checked
					// while reversal is on.
					miSortAutoSubmenu.DropDownItems.Add(ToolStripMenuItemNew(
						Resources.Icons.PreDef.SortReverse.ToBitmap(ToolStripMenuItemIconSize), "Reverse",
						(ss, ee) => TreatmentObjectAutoSortingReverse	= !TreatmentObjectAutoSortingReverse,
						TreatmentObjectAutoSortingReverse) );

					tsic.Insert(pos++, miSortAutoSubmenu);
				}

				return tsic.Count - num;
			}

			/// <summary>
			/// Forwards to the two-argument overload with true.
			/// </summary>
			public int		AddMenuItem_Options(ToolStripItemCollection tsic)
			{
				return AddMenuItem_Options(tsic, true);
			}
			/// <summary>
			/// Forwards with pos -1, so the scanner submenu goes at the end.
			/// </summary>
			public int		AddMenuItem_ScannerOptions(ToolStripItemCollection tsic)
			{
				return AddMenuItem_ScannerOptions(tsic, -1);
			}
			public int		AddMenuItem_ScannerOptions(ToolStripItemCollection tsic, int pos)
			{
				int								num							= tsic.Count;

				if (pos < 0)
					pos												= num;
				pos													= Math.Min(pos, num);

				// The Twain submenu appears only when a Twain object exists, and it is disabled as
				// a whole while Twain is busy.
				if (Twain != null)
				{
					ToolStripMenuItem			miOptions					= ToolStripMenuItemNew(
						Resources.Icons.PreDef.TwainArrows.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Twain scanner");
					MenuItemsScannerOptions
						.Iterate(tsmix => miOptions.DropDownItems.Add(tsmix));
					miOptions.Enabled									= !TwainIsBusy;

					tsic.Add(miOptions);
				}

				return tsic.Count - num;
			}
			/// <summary>
			/// Builds a fresh array of scanner option items on each read, capturing the busy flag
			/// once so every item uses the same enabled state.
			/// </summary>
			private ToolStripItem[]	MenuItemsScannerOptions
			{
				get
				{
					List<ToolStripItem>			menuItems					= new List<ToolStripItem>();
					bool						isBusy						= TwainIsBusy;

					// Twain source select
					menuItems.Add(ToolStripMenuItemNew(
						Resources.Icons.PreDef.TwainArrows.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Select Twain source",
						(ss, ee) => Twain.SelectSourceDialog(),
						false, !isBusy) );

					// Twain interface auto acquire select
					menuItems.Add(ToolStripMenuItemNew(
						"Show Twain parameter panel before each scan",
						(ss, ee) => TwainConfigurationManager.AcquireUsingInterfaceAlways	= !TwainConfigurationManager.AcquireUsingInterfaceAlways,
						TwainConfigurationManager.AcquireUsingInterfaceAlways, !isBusy));

					// Twain resolution options
					IUnit							unitRes					= UnitSystem[UnitId.Resolution];
					// Offers the predefined resolutions as unit strings; the currently marked
					// value is the mean of the X and Y dpi, e.g. 300 and 600 give 450.
					ToolStripMenuItem				tsmiExpResolution		= ToolStripMenuItemNew_NameSelector(
						Resources.Icons.PreDef.ResolutionDotsSalmon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Twain resolution",
						TwainResolutionDefaultDpiPreDef.Convert(ix => Unit.UnitStringFromSI(ix, unitRes)),
						Unit.UnitStringFromSI(.5f * (_twainResolutionDpi.X + _twainResolutionDpi.Y), unitRes), 
						(ss, ee) =>
						{
							// The clicked item's text is converted back to SI and truncated to
							// int, then used for both axes.
							int	res							= (int)Unit.SI_FromUnitString(((ToolStripMenuItem)ss).Text, unitRes);
							PointF	resDpi					= new PointF(res, res);
							// Nothing happens when the selected resolution equals the current one,
							// so no status or warning is raised.
							if (resDpi.Equals(_twainResolutionDpi) == false)
							{
								_twainResolutionDpi			= resDpi;
								// Looks for case bitmaps whose resolution differs from the new
								// one; without a case the list is empty.
								BitmapManaged[] bmsWrong	= (TreatmentCase != null) ? TreatmentCase.BitmapsWithoutResolution(resDpi, true) : new BitmapManaged[0];
								string							sRes					= "Twain resolution changed to " + Unit.UnitStringFromSI(res, UnitSystem[UnitId.Resolution]) + ".";
								if (bmsWrong.Length > 0)
								{
									sRes							+= " Number of bitmaps with different resolution = " + bmsWrong.Length.ToString() + ", e.g.";							
									// At most three names are listed as examples: with 5
									// mismatching bitmaps the message gives the count 5 and the
									// first three names, and is sent as an exception request
									// instead of a status message.
									int								numBmsWrongList			= 3;
									for (int x = 0; x < Math.Min(bmsWrong.Length, numBmsWrongList); x++)
										sRes						+= " '" + bmsWrong[x].Name + "'";
									ExceptionRequest(sRes);
								}
								else
									// No images with different resolution
									ProgressStatusRequest(sRes);
							}
						} );
					tsmiExpResolution.Enabled						= !isBusy;
					menuItems.Add(tsmiExpResolution);

					// Twain light path options
					ImageInfo.LightPathModes[]		lightPaths				= new ImageInfo.LightPathModes[]
					{ ImageInfo.LightPathModes.Reflection, ImageInfo.LightPathModes.Transmission };
					ToolStripMenuItem				miTwainLightPath		=  ToolStripMenuItemNew(
						_twainLightPath.ToIcon().ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Light path");
					lightPaths.Convert(
						lpmx =>
							ToolStripMenuItemNew(
								lpmx.ToIcon().ToBitmap(FormFromControl.ToolStripMenuItemIconSize), lpmx.DisplayName().CapitalizeFirst(),
								(ss, ee) => _twainLightPath = lpmx,
								_twainLightPath == lpmx) )
						.Iterate(tsmix => miTwainLightPath.DropDownItems.Add(tsmix));
					menuItems.Add(miTwainLightPath);

					// Scanner orientation
					menuItems.Add(new ToolStripSeparator());
					string							strAppendDriverArtifact	= "Some driver auto rotate the image without rotating the device information, e.g. Epson @ 32-bit Windows";
					// Reads the auto-detect flag from the live Twain object when there is one,
					// else from the configuration manager.
					bool							twainIsAutoModeOn		= ((_twain != null) ? _twain.DetectDeviceAutoRotate : TwainConfigurationManager.DetectDeviceAutoRotate);
					menuItems.Add(ToolStripMenuItemNew(
						"Auto detect whether scanner rotates image",
						(a, b) =>
						{
							// Toggles against the value captured when the menu was built and
							// writes it to the configuration first, then copies it to the live
							// Twain object.
							TwainConfigurationManager.DetectDeviceAutoRotate					= !twainIsAutoModeOn;
							if (_twain != null)
								_twain.DetectDeviceAutoRotate									= TwainConfigurationManager.DetectDeviceAutoRotate;
						},
						twainIsAutoModeOn, true,
						strAppendDriverArtifact + ",\nSelect this option to auto detect whether scanner rotates images.\nIf enabled first scan is forced to be a full scan."));
					menuItems.Add(ToolStripMenuItemNew(
						"Detect whether scanner rotates image now",
						(a, b) =>
						{
							try
							{
								// The item is disabled when no Twain object exists; the null check
								// keeps the click harmless even so.
								if (_twain != null)
									_twain.DetectDeviceAutoRotateNow();
							}
							catch (Exception ex)
							{
								ExceptionRequest(GetType().Name + ".MenuItems_ScannerOptions: Exception detecting Twain parameter.", ex);
							}
						},
						false, _twain != null));

					// While auto detection is off or there is no Twain object, the stored flag is
					// used; otherwise the device's own AutoRotate value is shown.
					bool						parAutoRotate			= ((!TwainConfigurationManager.DetectDeviceAutoRotate || _twain == null) ? _twainAutoRotate : _twain.AutoRotate);
					menuItems.Add(ToolStripMenuItemNew(
						(parAutoRotate ? Resources.Icons.PreDef.RotateRight90 : Resources.Icons.PreDef.RotateNone).ToBitmap(ToolStripMenuItemIconSize),
						"Scanner rotates image",
						(a, b) =>
						{
							// Toggles the stored flag from the value captured at build time and
							// pushes it to the live Twain object when present.
							_twainAutoRotate			= !parAutoRotate;
							if (_twain != null)
								_twain.AutoRotate		= _twainAutoRotate;
						},
						parAutoRotate, true,
						strAppendDriverArtifact + ",\nSelect this option only to compensate for such driver artifact."));

					return menuItems.ToArray();
				}
			}


			/// <summary>
			/// Appends the standard block: a separator only if items already exist, then refresh
			/// and sort items, a separator, scanner options and general options.
			/// </summary>
			public int		AddMenuItem_Defaults(ToolStripItemCollection tsic)
			{
				int								num							= tsic.Count;

				tsic.SeparatorAddIfNonEmpty();

				AddMenuItem_RefreshTree(tsic, -1);
				AddMenuItem_SortObjects(tsic, -1);

				tsic.SeparatorAdd();

				AddMenuItem_ScannerOptions(tsic);
				AddMenuItem_Options(tsic);

				return tsic.Count - num;
			}


			/// <summary>
			/// Adds the save-all-images item when a case is loaded; the case is captured so the
			/// click uses the case present when the menu opened.
			/// </summary>
			public int		AddMenuItem_CaseImages(ToolStripItemCollection tsic)
			{
				int								num							= tsic.Count;

				ITreatmentCase						TCase						= TreatmentCase;
				// The item is enabled only if at least one object holds a bitmap for which
				// IsNotNullOrEmpty is true; every object is cast to IBitmapManagedArrayRef for
				// this test.
				if (TCase != null)
					tsic.Add(ToolStripMenuItemNew(
						Resources.Icons.PreDef.DiskSave.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Save all images of the treatment case as ...",
						(s, ea) => BitmapManagedSaveImageFileDialog(TCase),
						false, (TCase.TObj != null) && (TCase.TObj.Filter(tox => ((IBitmapManagedArrayRef)tox).BitmapManagedArray.Filter(bmx => bmx.IsNotNullOrEmpty()).Length > 0).Length > 0) ));

				return tsic.Count - num;
			}


			public int		AddMenuItem_PasteTreatmentObject(ToolStripItemCollection tsic)
			{
				int								num							= tsic.Count;

				// The clipboard is read while the menu is built; the paste item appears only if it
				// holds treatment object data, and the click uses this captured data object.
				IDataObject						dobAvailable				= Clipboard.GetDataObject();
				if ((dobAvailable != null) && dobAvailable.GetDataPresent(TreatmentObject.DataFormats_TreatmentObject))
					tsic.Add(ToolStripMenuItemNew(
						Resources.Icons.PreDef.Paste.ToBitmap(FormFromControl.ToolStripMenuItemIconSize)
							.Overlay(Resources.Icons.PreDef.Radiation.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft),
						"Paste treatment object",
						(a, b) =>
						{
							try
							{
								Update();
							
								ITreatmentObject			objPaste						= RecurSerializableDrawing.GetRecurSerializable(
									dobAvailable, TreatmentObject.DataFormats_TreatmentObject) as ITreatmentObject;
								if (objPaste != null)
								{
									// Handles name clashes: an existing "A" turns the pasted name
									// into "A <", and while that name is taken, "<" is appended,
									// so "A <" existing as well gives "A <<".
									if (TreatmentCase.TObj.First(tox => (tox.Name == objPaste.Name)) != null)
									{
										objPaste.Name				+= " <";
										// The list of clashing names is taken once, before the
										// loop, from names starting with the first suffixed name.
										string[]				lstObjNames		 =  TreatmentCase.TObj.Filter(tox => tox.Name.StartsWith(objPaste.Name)).Convert(tox => tox.Name);
										if (lstObjNames.LengthSafe() > 0)
											while (lstObjNames.IndexOf(objPaste.Name) >= 0)
												objPaste.Name		+= "<";
									}
								
									_treatmentCase.TObjAdd(objPaste);
									ProgressStatusRequest("'" + objPaste.Name + "' object pasted.");

									// With auto sorting on, the new object is placed by the
									// current mode and direction; otherwise the tree is just
									// rebuilt, and in both cases the pasted node is selected.
									if (TreatmentObjectAutoSortingMode != TreatmentObjectTypes.SortingModes.None)
										SortCaseTree(TreatmentObjectAutoSortingMode, TreatmentObjectAutoSortingReverse);
									else
										UpdateCaseTree(false);
									_tvCaseTree.SelectedNode					= DataNodeFromTreatmentCaseTObj(objPaste);
								}
								else
									ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Unable to convert clipboard data to managed bitamp");
							}
							catch (Exception e)
							{
								ExceptionRequest(GetType().Name + ".this_ContextMenuStrip_DataNode_Opening: Exception pasting treatment object data from clipboard.", e);
							}
						} ));

				return tsic.Count - num;
			}
		#endregion

		#region Methods (1)
			// Private methods (1)

				private void TreatmentCaseTreeViewWinCtrl_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
				{
					ToolStripItemCollection	tsc					= ((ContextMenuStrip)sender).Items;

					// The menu is rebuilt from scratch on every opening, so the items reflect the
					// current case, clipboard, history and Twain state.
					tsc.Clear();

					AddMenuItem_CaseImages(tsc);
					tsc.SeparatorAdd();
					AddMenuItem_PasteTreatmentObject(tsc);
					tsc.SeparatorAdd();

					if (ShowButtonBar == false)
					{
						AddMenuItem_ExpandCollaps(tsc, -1);
						tsc.SeparatorAdd();
					}

					AddMenuItem_Defaults(tsc);

						// Subscribers run after the built-in items are added and before separators
						// are tidied, so items they add take part in that cleanup and they may
						// cancel the opening.
						if (ContextMenuStripOpening != null)
							ContextMenuStripOpening(sender, e);

					tsc.SeparatorRemoveAllOdds();
					// Cancels the opening when nothing is left, so an empty menu is never shown.
					if (tsc.Count == 0)
						e.Cancel				= true;
				}
		#endregion

		#region Eventsä (5)
			/// <summary>
			/// Raised from the context menu Opening handler with the same sender and
			/// CancelEventArgs.
			/// </summary>
			public event System.ComponentModel.CancelEventHandler ContextMenuStripOpening;
			public event System.ComponentModel.CancelEventHandler ContextMenuStripNodeOpening;
			public event System.ComponentModel.CancelEventHandler ContextMenuStripDataNodeOpening;
			public event System.ComponentModel.CancelEventHandler ContextMenuStripDependenceNodeOpening;
			public event System.ComponentModel.CancelEventHandler ContextMenuStripToolNodeOpening;
		#endregion
	}
}
