/*
 * Builds the context menu items for an object that derives dose maps from several film images. The
 * single method fills a temporary tool strip with commands for loading and resetting images,
 * copying region frames between images, and choosing the dose mapping method and dose range. It
 * adds further commands for the uniformity and consistency maps, the three filter stages, fiducial
 * detection and image naming, then returns the items as an array. Most handlers only capture local
 * values in closures and set properties of this object when clicked. Check marks, enabled flags
 * and faded icons show the state at build time, so the menu has to be rebuilt to show later
 * changes. Any exception while building is reported through ExceptionRequest, and the items
 * created up to that point are still returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
	public partial class TreatmentObject_DoseFromMultipleFilm01 : TreatmentObject, ITreatmentObject_DoseDistribution
	{
		/// <summary>
		/// Every call builds a new set of items from the object's current state. The calibration
		/// function, the selected image index and the selected frame are read once here and shared
		/// by the handlers through closures, so a click acts on the values taken when the menu was
		/// built.
		/// </summary>
		public virtual ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
		{
			// The tool strip is only a holder that supplies a ToolStripItemCollection; the
			// collected items are turned into an array at the end so they can be placed into
			// another menu.
			ToolStrip cms = new ToolStrip();
			ToolStripItemCollection cmsi = cms.Items;

			try
			{
				#region Retrieve calibration function
				// A calibration function is used only when exactly one film calibration dependency
				// is found. With zero or several, cf stays null, and the handlers that need it
				// report an invalid calibration instead of acting.
				TreatmentDependence[] td_Calibration = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), true);
				CalibrationFunction cf	=	td_Calibration.Length != 1 ? null :
					(td_Calibration[0].Obj as ITreatmentObject_FilmCalibration).CalibrationFunction.Clone() as CalibrationFunction;
				// Without a calibration function the dose unit falls back to absorbed dose, so the
				// default dose label can still format its value.
				IUnitId uid_Dose =
					cf != null ? cf.UnitId :
					UnitId.RadiationAbsorbedDose;
				IUnit unit_Dose = UnitSystem.Default[uid_Dose];
				#endregion

				#region Retrieve selector bitmaps
				BitmapRegionSelector[] tmpl_DoseRegions = null;
				#endregion

				#region Registration template
				RegistrationTemplate rt_manuel = BitmapRegistrationTemplate;
				#endregion

				// A negative index means the selected image was not found in Film_. SelectedFrame
				// is then null and the frame-based dose scaling submenu stays empty.
				int Film_SelectedIndex = Film_.IndexOf(this.BitmapManagedSelected());
				cmsi.Add(BaseControl.ToolStripMenuItemNew(
					IconRebuilt.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize),
					"Rebuilt dose maps",
					(ss, ee) => UpdateData()));
				cmsi.SeparatorAdd();

				#region Image files open
				cmsi.Add(BaseControl.ToolStripMenuItemNew(
					Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(
						TreatmentObject.ToolStripMenuItemIconSize),
					"Open multiple images from files",
					new EventHandler((ss, ee) =>
					{
						ProgressStatusRequest("Open image file dialog started.");
						// The shared bitmap file dialog is switched to multi-selection. After OK,
						// its initial directory is set to the folder of the first chosen file, so
						// the next open starts there.
						OpenFileDialog ofd = FileDialogs.BitmapFileSelectionDialog;
						ofd.Multiselect = true;
						ofd.Title = "Open image files";
						if (ofd.ShowDialog() == DialogResult.OK)
						{
							ofd.InitialDirectory = Path.GetDirectoryName(ofd.FileName);
							// All chosen paths are passed in one call, so they are opened as one
							// image group.
							BitmapManagedOpenImageGroup(ofd.FileNames);
						}
					})));

				cmsi.Add(BaseControl.ToolStripMenuItemNew(
					"Open multiple images from Dicom file",
					new EventHandler((ss, ee) =>
					{
						ProgressStatusRequest("Open Dicom image file dialog started.");
						// Several images can be picked from the Dicom dialog; only those whose
						// indices are selected in the dialog's control are added.
						OpenDicomFileDialog ofd = TreatmentCaseTreeViewWinCtrl.OpenDicomImageFileDialog();
						ofd.BitmapManagedMultiSelection = true;
						ofd.Text = "Open images from Dicom file";
						if (ofd.ShowDialog() == DialogResult.OK)
							AddBitmapManagedArray((~ofd.BitmapManagedArray).Filter(~ofd.OpenDicomFileWinCtrl.BitmapManagedSelectedIndices));
					})));

				// The recent groups submenu is added only when the history holds at least one
				// entry.
				if (TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Length > 0)
				{
					ToolStripMenuItem tsmi_recentFileGroup = BaseControl.ToolStripMenuItemNew(
						Resources.Icons.PreDef.DocFilm.ToBitmap(
						ToolStripMenuItemIconSize),
						"Recent image file goups");

					tsmi_recentFileGroup.DropDownItems.AddRange((TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray().Convert(
							(HistoryFileNameGroup.FileNameEntry fnex) =>
							{
								// The handler does not capture fnex. At click time it looks up the
								// history by the clicked item's Text, so the item text must stay
								// equal to the history key fnex.Name.
								ToolStripMenuItem tsmi = BaseControl.ToolStripMenuItemNew(
									fnex.Icon.ToBitmap(
									ToolStripMenuItemIconSize),
									fnex.Name,
									(ss, ee) => this.BitmapManagedOpenImageGroup(TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[(ss as ToolStripMenuItem).Text].FileNames));
								tsmi.ToolTipText = fnex.ToolTipText;
								return tsmi;
							})));
					cmsi.Add(tsmi_recentFileGroup);
				}
				#endregion

				#region Reset
				cmsi.Add(BaseControl.ToolStripMenuItemNew(
					Resources.Icons.PreDef.Film.MakeTransparent(0.5f).ToBitmap(
					ToolStripMenuItemIconSize).Overlay(
						Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize)),

					"Reset all (remove images and related data)",
					(ss, ee) =>
					{
						// Film is set to null only after OK is pressed; Cancel leaves the images
						// and derived data untouched.
						if (MessageBox.Show(
							"Reset images, remove " + Film_.Count(bmx => bmx.IsNotNullOrEmpty()).ToLongString() + " non-empty image" + (Film_.Length > 1 ? "s" : string.Empty) + " from memory",
							"Reset images",
							MessageBoxButtons.OKCancel) == DialogResult.OK)
						{
							Film = null;
						}
					},
					enabled: Film_.Length > 1));
				cmsi.Add(new ToolStripSeparator());
				#endregion

				#region Duplicate frames
				// Only images that already carry at least one frame are offered as copy sources.
				// When no image has a frame, both duplicate submenus are left out.
				BitmapManaged[] FilmWithFrame = Film_.Filter(bmx => bmx.Frames != null && bmx.Frames.Length > 0);
				if (FilmWithFrame.Length > 0)
				{
					cmsi.Add(BaseControl.ToolStripMenuItemNew_NameSelector(
						Resources.Icons.PreDef.FrameShapeRectangle.ToBitmap(
						ToolStripMenuItemIconSize).Overlay(
						Resources.Icons.PreDef.OverlayDocDouble.ToBitmap(
						ToolStripMenuItemIconSize)),

						"Duplicate first or selected frame from",
						FilmWithFrame.Convert(bmx => bmx.Name),
						string.Empty,
						(ss, ee) =>
						{
							// The source is found by matching the clicked item's text against
							// image names. If names repeat, First picks the earliest match, and
							// every image with that name is skipped as a target.
							string BitmapManagedName = (ss as ToolStripItem).Text;
							BitmapManaged bmSource = FilmWithFrame.First(bmx => bmx.Name == BitmapManagedName);
							// The frame that is copied is the first frame flagged as selected; if
							// none is flagged, frame 0 is used.
							BitmapRegionSelector brs = bmSource.Frames.First(brsx => brsx.IsSelected()) ?? bmSource.Frames[0];

							// Each other image has its whole frame array replaced by a one-element
							// array with its own clone, so any frames it had before are discarded.
							for (int i = 0; i < Film_.Length; i++)
								if (Film_[i].Name != BitmapManagedName)
									Film_[i].Frames = new BitmapRegionSelector[] { brs.Clone() as BitmapRegionSelector };
						}));
					cmsi.Add(BaseControl.ToolStripMenuItemNew_NameSelector(
						"Duplicate all frames from",
						FilmWithFrame.Convert(bmx => bmx.Name),
						string.Empty,
						(ss, ee) =>
						{
							string BitmapManagedName = (ss as ToolStripItem).Text;
							BitmapManaged bmSource = FilmWithFrame.First(bmx => bmx.Name == BitmapManagedName);
							// Here every frame of the source is copied. Each target gets its own
							// CloneArray result in place of its previous frames.
							BitmapRegionSelector[] brs = ~bmSource.Frames;

							for (int i = 0; i < Film_.Length; i++)
								if (Film_[i].Name != BitmapManagedName)
									Film_[i].Frames = brs.CloneArray();
						}));
				}
				#endregion

				cmsi.SeparatorAdd();
				#region Dose derivation
				// These colour channels are offered as calibration reference channels for colour
				// map types that have channel submenus.
				ColorChannel[] ColorChannels = ColorsRGB.YWHC.ToColorChannels();

				// The top item's icon shows the current colour map when the type is a
				// BitmapColorMap, or a generic calibration icon otherwise. A range scaling mark is
				// overlaid whenever a recalibration mode other than None is set.
				ToolStripMenuItem mi_DoseCalculationMode = BaseControl.ToolStripMenuItemNew(
					typeof(BitmapColorMap).IsAssignableFrom(this.BitmapColorMapType) ?
					(this.BitmapColorMapType.New() as BitmapColorMap).Icon.ToBitmap(ToolStripMenuItemIconSize).Overlay(
					(this.CalibrationEquationScaledCompositeMode == CalibrationEquationScaledCompositeModes.None) ?
					Resources.Icons.PreDef.Empty.ToBitmap(ToolStripMenuItemIconSize) : Resources.Icons.PreDef.OverlayRangeScaling.ToBitmap(ToolStripMenuItemIconSize)) :
					Resources.Icons.PreDef.ColorMapCalibration.ToBitmap(ToolStripMenuItemIconSize).Overlay(
					(this.CalibrationEquationScaledCompositeMode == CalibrationEquationScaledCompositeModes.None) ?
					Resources.Icons.PreDef.Empty.ToBitmap(ToolStripMenuItemIconSize) : Resources.Icons.PreDef.OverlayRangeScaling.ToBitmap(ToolStripMenuItemIconSize)),

					"Dose mapping method");
				// Each available colour map type becomes a menu entry, with the current type's
				// icon at full saturation and the others faded to 0.1. Plain types are single
				// checkable items. Types that implement IBitmapColorDoseMapExtension get a submenu
				// with one item per colour channel, and picking a channel sets both the reference
				// channel and the map type.
				BitmapColorMapTypes.Convert
				(
					(Type bcmtx) =>
					{
						if (typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(bcmtx) == false)
						{
							return BaseControl.ToolStripMenuItemNew(
								(bcmtx.New() as BitmapColorMap).Icon.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(this.BitmapColorMapType == bcmtx ? 1f : 0.1f),
								bcmtx.DisplayName(),
								(ss, ee) => this.BitmapColorMapType = bcmtx,
								isChecked: this.BitmapColorMapType == bcmtx);
						}
						else
						{
							ToolStripMenuItem mi = BaseControl.ToolStripMenuItemNew(
								(bcmtx.New() as BitmapColorMap).Icon.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(this.BitmapColorMapType == bcmtx ? 1f : 0.1f),
								bcmtx.DisplayName());
							ColorChannels.Convert
							(
								ccx => BaseControl.ToolStripMenuItemNew(
									ccx.ToIcon().ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(ccx == this.ColorChannel_CalibrationReference ? 1f : 0.1f),
									ccx.DisplayName(),
									(ss, ee) =>
									{
										this.ColorChannel_CalibrationReference = ccx;
										this.BitmapColorMapType = bcmtx;
									})
							).Iterate(tsmix => mi.DropDownItems.Add(tsmix));
							return mi;
						}
					}).Iterate(tsmix => mi_DoseCalculationMode.DropDownItems.Add(tsmix));

				mi_DoseCalculationMode.DropDownItems.SeparatorAdd();

				ToolStripMenuItem mi_Recalibration = BaseControl.ToolStripMenuItemNew(
					this.CalibrationEquationScaledCompositeMode.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
					"Recalibration using reference regions");
				// Whether recalibration can be chosen depends on the result of the license check
				// for CalibrationEquation_LicenseBlock. The list of modes is built only when the
				// item ends up enabled.
				mi_Recalibration.Enabled = !Basics.WorkerLicense.Valid<CalibrationEquation_LicenseBlock>();
				mi_Recalibration.ToolTipText = 
					"Reference regions with known exposure are used to adjust (rescaled) the calibration functions.," + "\n" +
					"Pro: Compensates the dose map for temperature, post exposure time, humidity, inter-scan variations." + "\n" +
					"Con: Any error of the reference patches increases the dose map error and reduces the consistency.";
				mi_DoseCalculationMode.DropDownItems.Add(mi_Recalibration);
				// The listed modes are all enum values that map to a calibration equation type,
				// with None inserted first. The enabled condition therefore holds for every listed
				// item. The check mark follows the current mode, and the tooltip shows each mode's
				// description.
				if (mi_Recalibration.Enabled)
				{
					((IEnumerable<CalibrationEquationScaledCompositeModes>)Enum.GetValues(typeof(CalibrationEquationScaledCompositeModes)) as CalibrationEquationScaledCompositeModes[]).
						Filter(cmx => cmx.ToCalibrationEquationType() != null).Insert(0, CalibrationEquationScaledCompositeModes.None).Convert
					(
						cmx => BaseControl.ToolStripMenuItemNew(
							cmx.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
							cmx.DisplayName().CapitalizeFirst(),
							(ss, ee) => this.CalibrationEquationScaledCompositeMode = cmx,
							isChecked: this.CalibrationEquationScaledCompositeMode == cmx,
							enabled: cmx.ToCalibrationEquationType() != null || cmx == CalibrationEquationScaledCompositeModes.None,
							toolTipText: cmx.Description())
					).AddTo(mi_Recalibration);

					mi_Recalibration.DropDownItems.SeparatorAdd(1);
				}
				mi_DoseCalculationMode.DropDownItems.SeparatorAdd();

				// This handler only switches AutoRangeDose on; it has no branch that switches it
				// off.
				mi_DoseCalculationMode.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
					"Auto scale dose range",
					new EventHandler((ss, ee) => this.AutoRangeDose = true),
					this.AutoRangeDose));

				// The user range item is enabled only while auto scaling is off. User dose ranges
				// are stored per unit name, so the dialog starts with the range kept under the
				// calibration unit's name.
				mi_DoseCalculationMode.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
					"User defined dose range",
					new EventHandler((ss, ee) =>
					{
						if (cf != null)
						{
							InputDialog id = RangeInputDialog(this.RangeDose_UserDef[cf.UnitId.Name], cf.UnitId);
							if (id.ShowDialog() == DialogResult.OK)
							{
								// The new range is written into the backing collection under the
								// unit name. A clone is then assigned through the
								// RangeDose_UserDef property, so the property setter runs instead
								// of the change staying only in the field.
								this.RangeDose_UserDef_[cf.UnitId.Name] =
								(
									(id.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl
								).Value;
								RangeDose_UserDef = this.RangeDose_UserDef_.Clone() as ArrayOfAnyType<string, IRangeScalar>;
							}
						}
						else
							ExceptionRequest(Name + ": Calibration function is not valid.");
					}),
					enabled: !AutoRangeDose));

				#region Dose map auto scaling
				// If no image is selected, there is no frame. If the image has exactly one frame,
				// that frame is used; otherwise the first frame flagged as selected is used.
				// Example: with three frames where the second is selected, the second frame is
				// used.
				BitmapRegionSelector SelectedFrame =
					Film_SelectedIndex < 0 ? null :
						(Film_[Film_SelectedIndex].Frames.LengthSafe() == 1 ? Film_[Film_SelectedIndex].Frames[0] :
						(~Film_[Film_SelectedIndex].Frames).First(brsx => brsx.IsSelected()));
				ToolStripMenuItem tsmi_ScaleRangeSeelected = BaseControl.ToolStripMenuItemNew(
					(SelectedFrame != null ? SelectedFrame.Shape : 0).ToIcon().ToBitmap(ToolStripMenuItemIconSize).Overlay(
					Resources.Icons.PreDef.OverlayRadiation.ToBitmap(ToolStripMenuItemIconSize)),
					"Scale dose using range of selected frame");
				// The item is disabled without a frame, but its submenu is still filled whenever
				// an image is selected; each submenu item carries the same enabled condition.
				tsmi_ScaleRangeSeelected.Enabled = SelectedFrame != null;

				mi_DoseCalculationMode.DropDownItems.Add(tsmi_ScaleRangeSeelected);
				if (Film_SelectedIndex >= 0)
				{
					// DoseRange is shared by the DoseRangeAssign closure and the three handlers
					// below. Each handler calls DoseRangeAssign first and uses DoseRange only when
					// it is not null.
					IRangeScalar DoseRange = null;

					Action DoseRangeAssign = () =>
					{
						// Without a valid calibration the closure reports the problem and returns
						// without touching DoseRange.
						if (!ClassExtensions.IsNotNullAndValid(cf))
						{
							ExceptionRequest("Calibration not valid, unable to calculate dose range.");
							return;
						}
						try
						{
							ArrayOfAnyType<ColorChannel, IRangeScalar> ci =
								Film_[Film_SelectedIndex].RangeColorOf(SelectedFrame);
							if (ci == null)
							{
								ExceptionRequest("Calculation of color range failed.");
								return;
							}

							// Each channel's colour range inside the selected frame is mapped
							// through that channel's calibration function into a dose range. The
							// red, green and blue dose ranges are then combined with Max.
							DoseRange =
								ci[ColorChannel.Red].Map(cf.FromRed.Fct).Max(
								ci[ColorChannel.Green].Map(cf.FromGreen.Fct).Max(
								ci[ColorChannel.Blue].Map(cf.FromBlue.Fct)));

							// A positive relative extension widens the computed range with
							// WidenRelative; zero or a negative value leaves the range as
							// computed.
							if (RangeDose_ScalFromFrameExtensionRelative > 0)
							{
								DoseRange = DoseRange.WidenRelative(RangeDose_ScalFromFrameExtensionRelative);
							}
						}
						catch(Exception ex)
						{
							ExceptionRequest("Exception calculating color range.", ex);
						}
					};
					tsmi_ScaleRangeSeelected.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
						Resources.Icons.PreDef.RangeMaxOnlyRight.ToBitmap(ToolStripMenuItemIconSize),
						"Dose maximum only",
						(ss, ee) =>
						{
							DoseRangeAssign();
							if (DoseRange != null)
							{
								// Only the maximum is taken from the frame and the minimum is set
								// to 0. Example: a computed 1.2–3.5 is stored as 0–3.5 under the
								// calibration unit's name.
								DoseRange = new RangeScalar(0, DoseRange.Max);
								RangeDose_UserDef_[cf.UnitId.Name] = DoseRange;
								RangeDose_UserDef = RangeDose_UserDef_.CloneSmart();
							}
						}, 
						enabled: SelectedFrame != null));
					tsmi_ScaleRangeSeelected.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
						Resources.Icons.PreDef.RangeMaximize.ToBitmap(ToolStripMenuItemIconSize),
						"Entire dose range",
						(ss, ee) =>
						{
							DoseRangeAssign();
							if (DoseRange != null)
							{
								// The whole computed range is stored under the calibration unit's
								// name and pushed through the property setter.
								RangeDose_UserDef_[cf.UnitId.Name] = DoseRange;
								RangeDose_UserDef = RangeDose_UserDef_.CloneSmart();
							}
						}, 
						enabled: SelectedFrame != null));
					tsmi_ScaleRangeSeelected.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
						Resources.Icons.PreDef.RangeMinOnlyLeft.ToBitmap(ToolStripMenuItemIconSize),
						"Dose minimum only",
						new EventHandler((ss, ee) =>
						{
							DoseRangeAssign();
							if (DoseRange != null)
							{
								// The minimum comes from the frame and the maximum is kept from
								// the range already stored under the unit name. Example: stored
								// 0–4 and computed 1.2–3.5 give 1.2–4.
								DoseRange = new RangeScalar(DoseRange.Min, RangeDose_UserDef_[cf.UnitId.Name].Max);
								RangeDose_UserDef_[cf.UnitId.Name] = DoseRange;
								RangeDose_UserDef = RangeDose_UserDef_.CloneSmart();
							}
						}), 
						enabled: SelectedFrame != null));
					tsmi_ScaleRangeSeelected.DropDownItems.SeparatorAdd();
					// The icon is fully greyed when the extension is zero or less. The label uses
					// the "0 %" format, which multiplies by 100, so an extension of 0.1 is shown
					// as "10 %".
					ToolStripMenuItem tsmi_FrameRangeExtensionRelative = BaseControl.ToolStripMenuItemNew(
							Resources.Icons.PreDef.RangeInner.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(RangeDose_ScalFromFrameExtensionRelative > 0 ? 1f : 0f),
							"Dose range extension (" + RangeDose_ScalFromFrameExtensionRelative.ToString("0 %") + ")");
						tsmi_FrameRangeExtensionRelative.ToolTipText = "Calculated dose range across frame is widened by the selected relative amount.";
						tsmi_ScaleRangeSeelected.DropDownItems.Add(tsmi_FrameRangeExtensionRelative);
					// Each predefined fraction gets its own item. An item is checked only when it
					// exactly equals the current extension value.
					RangeDose_ScalFromFrameExtensionRelative_PreDef.
						Convert(dx => BaseControl.ToolStripMenuItemNew(
							dx.ToString("0 %"), 
							(ss, ee) => RangeDose_ScalFromFrameExtensionRelative = dx,
							isChecked: RangeDose_ScalFromFrameExtensionRelative == dx)).AddTo(tsmi_FrameRangeExtensionRelative);
				}
				#endregion

				#region Common dose range
				// Each click flips the current EnforceSameDoseRangeRGB value.
				mi_DoseCalculationMode.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
					"Enforce same dose range for RGB",
					(ss, ee) => EnforceSameDoseRangeRGB = !EnforceSameDoseRangeRGB,
					isChecked: this.EnforceSameDoseRangeRGB));
				#endregion

				mi_DoseCalculationMode.DropDownItems.SeparatorAdd();
				mi_DoseCalculationMode.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
					"Update available region types",
					(ss, ee) => this.UpdateFilmFramesRegionTypesAvailable()));
				cmsi.Add(mi_DoseCalculationMode);
				#endregion

				#region Uniformity 
				// The uniformity submenu appears when the setting may be changed or is already on.
				// The on/off toggle itself is offered only when the setting may be changed.
				if (this.AssignRelThicknessBitmapUserChangable || this.AssignRelThicknessBitmap)
				{
					ToolStripMenuItem mi_UniformityMap = BaseControl.ToolStripMenuItemNew(
						(this.AssignRelThicknessBitmap ? Resources.Icons.PreDef.FilmRelThicknessVariable : Resources.Icons.PreDef.FilmRelThicknessConst).ToBitmap(ToolStripMenuItemIconSize),
						"Uniformity map");
					if (this.AssignRelThicknessBitmapUserChangable)
					{
						mi_UniformityMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
							"Calculate uniformity map (relative thickness)",
							new EventHandler((ss, ee) => this.AssignRelThicknessBitmap = !this.AssignRelThicknessBitmap),
							isChecked: this.AssignRelThicknessBitmap));
					}
					mi_UniformityMap.DropDownItems.SeparatorAdd();

					mi_UniformityMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
						"Auto scale relative thickness range",
						new EventHandler((ss, ee) => this.AutoRangeRelThickness = true),
						this.AutoRangeRelThickness));

					mi_UniformityMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
						"User defined relative thickness range ",
						new EventHandler((ss, ee) =>
						{
							// The relative thickness range is edited in relative length units and
							// is stored only when the dialog returns OK.
							InputDialog id = RangeInputDialog(this.RangeRelThickness_UserDef, UnitId.RelativeLength);
							if (id.ShowDialog() == DialogResult.OK)
								this.RangeRelThickness_UserDef =
								(
									(id.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl
								).Value;
						}),
						enabled: !AutoRangeRelThickness));

					cmsi.Add(mi_UniformityMap);
				}
				#endregion
				
				#region Consistency
				// The consistency submenu follows the same rule as the uniformity submenu: it is
				// shown when the setting may be changed or is already on.
				if (this.AssignConsistencyBitmapUserChangable || this.AssignConsistencyBitmap)
				{
					// The icon shows the current consistency colour map only when the consistency
					// map is on and a map type is set; otherwise an empty icon is used.
					ToolStripMenuItem mi_ConsistencyMap = BaseControl.ToolStripMenuItemNew(
						(this.AssignConsistencyBitmap && this.BitmapColorMapType_Consistency != null ? (this.BitmapColorMapType_Consistency.New() as BitmapColorMap).Icon.ToBitmap(ToolStripMenuItemIconSize) : Resources.Icons.PreDef.Empty.ToBitmap(ToolStripMenuItemIconSize)).ToBitmap(ToolStripMenuItemIconSize),
						"Consistency map");
					if (this.AssignConsistencyBitmapUserChangable)
					{
						mi_ConsistencyMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
							"None",
							new EventHandler((ss, ee) => this.AssignConsistencyBitmap = false),
							isChecked: !this.AssignConsistencyBitmap));
					}
					// Choosing a consistency colour map also switches the consistency map on,
					// while "None" switches it off. An item is checked only when it is the current
					// type and the map is on.
					this.BitmapColorMapTypes_Consistency.Convert
					(bcmtx => BaseControl.ToolStripMenuItemNew(
						(bcmtx.New() as BitmapColorMap).Icon.ToBitmap(ToolStripMenuItemIconSize),
						bcmtx.DisplayName(),
						(ss, ee) => { this.BitmapColorMapType_Consistency = bcmtx; this.AssignConsistencyBitmap = true; },
						this.AssignConsistencyBitmap && this.BitmapColorMapType_Consistency == bcmtx)
					).Iterate(tsmix => mi_ConsistencyMap.DropDownItems.Add(tsmix));

					mi_ConsistencyMap.DropDownItems.SeparatorAdd();

					// Each click flips the RelativeConsistency flag of
					// BitmapColorMapFromDoseMapToConsistencyNorm; this flag decides the unit and
					// target of the range dialog below.
					mi_ConsistencyMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
						"Relative consistency",
						(ss, ee) => BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency = !BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency,
						isChecked: BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency));

					mi_ConsistencyMap.DropDownItems.SeparatorAdd();

					mi_ConsistencyMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
						"Auto scale relative consistency range",
						new EventHandler((ss, ee) => this.AutoRangeConsistency = true),
						this.AutoRangeConsistency));

					mi_ConsistencyMap.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
						"User defined relative consistency range ",
						new EventHandler((ss, ee) =>
						{
							// In relative mode the range is edited in relative error units and
							// stored in RangeConsistencyRelative_UserDef. Otherwise it uses the
							// calibration dose unit and goes to RangeConsistency_UserDef, so each
							// mode keeps its own range. The item is enabled only with auto scaling
							// off and a calibration function present.
							InputDialog id = RangeInputDialog(this.RangeConsistency_UserDef, BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency ? UnitId.RelativeError : cf.UnitId);
							if (id.ShowDialog() == DialogResult.OK)
								if (BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency)
									this.RangeConsistencyRelative_UserDef =
									(
										(id.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl
									).Value;
								else
									this.RangeConsistency_UserDef =
									(
										(id.ClientControl as InputWinCtrl).ClientControl as RangeScalarWinCtrl
									).Value;
						}),
						enabled: !this.AutoRangeConsistency && cf != null));

					cmsi.Add(mi_ConsistencyMap);
				}
				#endregion

				#region Filtering
				// A fully desaturated colour block icon stands for "no filter" in the menus below.
				Image ii = Resources.Icons.PreDef.ColorBlocksRGBYW.ToBitmap(
					ToolStripMenuItemIconSize).TransformSaturation(0f);
				Image ii_Tool;
				// The icon depends on how many of the three filter stages are set. With none, the
				// grey icon is used. With one, that filter's icon gets an arrow marking its stage:
				// prior for the radiation image, middle blue for the uniformity map, after for the
				// dose map. With two or three, a half-saturated icon gets one arrow per active
				// stage; for example, pre and post filters give a count of 2 and both arrows.
				switch (
					((BitmapFilterPreMap != null) ? 1 : 0) +
					((BitmapFilterRelThickness != null) ? 1 : 0) +
					((BitmapFilterPostMap != null) ? 1 : 0))
				{
					case 0: ii_Tool = ii; break;
					case 1:
						if (BitmapFilterPreMap != null)
							ii_Tool = BitmapFilterPreMap.Icon.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.OverlayArrowPrior.ToBitmap(ToolStripMenuItemIconSize));
						else if (BitmapFilterRelThickness != null)
							ii_Tool = BitmapFilterRelThickness.Icon.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.OverlayArrowMiddleBlue.ToBitmap(ToolStripMenuItemIconSize));
						else if (BitmapFilterPostMap != null)
							ii_Tool = BitmapFilterPostMap.Icon.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.OverlayArrowAfter.ToBitmap(ToolStripMenuItemIconSize));
						else
							ii_Tool = null;
						break;

					default:
						ii_Tool = Resources.Icons.PreDef.ColorBlocksRGBYW.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0.5f);
						if (BitmapFilterPostMap != null)
							ii_Tool = ii_Tool.Overlay(Resources.Icons.PreDef.OverlayArrowAfter.ToBitmap(ToolStripMenuItemIconSize));
						if (BitmapFilterRelThickness != null)
							ii_Tool = ii_Tool.Overlay(Resources.Icons.PreDef.OverlayArrowMiddleBlue.ToBitmap(ToolStripMenuItemIconSize));
						if (BitmapFilterPreMap != null)
							ii_Tool = ii_Tool.Overlay(Resources.Icons.PreDef.OverlayArrowPrior.ToBitmap(ToolStripMenuItemIconSize));
						break;
				}
				ToolStripMenuItem mi_filter = BaseControl.ToolStripMenuItemNew(ii_Tool, "Filtering");

				// Each of the three stage submenus has a "None" item and then one item per
				// available filter. An item is checked when CompareTo against that stage's current
				// filter returns 0.
				ToolStripMenuItem mi_PreFiltering = BaseControl.ToolStripMenuItemNew(BitmapFilterPreMap != null ? BitmapFilterPreMap.Icon.ToBitmap(ToolStripMenuItemIconSize) : ii, "Radiation image");
				mi_PreFiltering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(ii, "None", (ss, ee) => this.BitmapFilterPreMap = null, this.BitmapFilterPreMap == null));
				mi_PreFiltering.DropDownItems.SeparatorAdd();
				(~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert
				(bfx => BaseControl.ToolStripMenuItemNew(
					bfx.Icon.ToBitmap(ToolStripMenuItemIconSize), 
					bfx.Name, (ss, ee) => this.BitmapFilterPreMap = bfx, 
					bfx.CompareTo(this.BitmapFilterPreMap) == 0)
				).Iterate(tsmix => mi_PreFiltering.DropDownItems.Add(tsmix));
				mi_filter.DropDownItems.Add(mi_PreFiltering);

				ToolStripMenuItem mi_RelThicknessFiltering = BaseControl.ToolStripMenuItemNew(BitmapFilterRelThickness != null ? BitmapFilterRelThickness.Icon.ToBitmap(ToolStripMenuItemIconSize) : ii, "Uniformity map");
				mi_RelThicknessFiltering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(ii, "None", (ss, ee) => this.BitmapFilterRelThickness = null, this.BitmapFilterRelThickness == null));
				mi_RelThicknessFiltering.DropDownItems.SeparatorAdd();
				(~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert
				(bfx => BaseControl.ToolStripMenuItemNew(
					bfx.Icon.ToBitmap(ToolStripMenuItemIconSize),
					bfx.Name,
					(ss, ee) => this.BitmapFilterRelThickness = bfx,
					bfx.CompareTo(this.BitmapFilterRelThickness) == 0)
				).Iterate(tsmix => mi_RelThicknessFiltering.DropDownItems.Add(tsmix));
				mi_filter.DropDownItems.Add(mi_RelThicknessFiltering);

				ToolStripMenuItem mi_PostFiltering = BaseControl.ToolStripMenuItemNew(BitmapFilterPostMap != null ? BitmapFilterPostMap.Icon.ToBitmap(ToolStripMenuItemIconSize) : ii, "Dose map");
				mi_PostFiltering.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(ii, "None", (ss, ee) => this.BitmapFilterPostMap = null, this.BitmapFilterPostMap == null));
				mi_PostFiltering.DropDownItems.SeparatorAdd();
				(~BitmapManagedTool_BitmapFilter.BitmapFilters).Convert
				(bfx => BaseControl.ToolStripMenuItemNew(
					bfx.Icon.ToBitmap(ToolStripMenuItemIconSize),
					bfx.Name, (ss, ee) => this.BitmapFilterPostMap = bfx,
					bfx.CompareTo(this.BitmapFilterPostMap) == 0)
				).Iterate(tsmix => mi_PostFiltering.DropDownItems.Add(tsmix));
				mi_filter.DropDownItems.Add(mi_PostFiltering);

				// The "No filtering" item appears only when at least one stage has a filter, and
				// it clears all three stages together.
				if ((this.BitmapFilterPreMap != null || this.BitmapFilterRelThickness != null || this.BitmapFilterPostMap != null))
				{
					mi_filter.DropDownItems.SeparatorAdd();
					mi_filter.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
						"No filtering",
						(ss, ee) =>
						{
							this.BitmapFilterPreMap = null;
							this.BitmapFilterPostMap = null;
							this.BitmapFilterRelThickness = null;
						}));
				}

				cmsi.Add(mi_filter);
				#endregion

				#region Fiducials
				ToolStripMenuItem mi_Fiducials = BaseControl.ToolStripMenuItemNew(
					Resources.Icons.PreDef.RegistrationTemplate.ToBitmap(
					ToolStripMenuItemIconSize).Overlay(
					Resources.Icons.PreDef.New1Blue.ToBitmap(
					ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft),

					"Fiducial detection");
				cmsi.Add(mi_Fiducials);
				// The label names the image type only when a template is assigned. The item is
				// enabled when either an assigned template or a default template for the X-ray
				// transmission image type exists.
				mi_Fiducials.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
					Resources.Icons.PreDef.RegistrationTemplate.ToBitmap(
					ToolStripMenuItemIconSize).Overlay(
					Resources.Icons.PreDef.New1Blue.ToBitmap(
					ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft),

					"Detect fiducials" + (BitmapRegistrationTemplate != null ? " at '" + BitmapRegistrationTemplate.RegionTemplateBitmapType.DisplayName() + "' now" : string.Empty),
					(ss, ee) =>
					{
						// When no template is assigned, the default template for X-ray
						// transmission images is assigned and reported first, so DetectFiducials
						// always runs with a template.
						if (BitmapRegistrationTemplate == null)
						{
							BitmapRegistrationTemplate = BitmapRegistrationTemplate_Default[BitmapTypes.XrayTransmission];
							ProgressStatusRequest("Default registration template '" + BitmapRegistrationTemplate_Default[BitmapTypes.XrayTransmission] + "' assigned.");
						}
						DetectFiducials();
					},
					enabled: BitmapRegistrationTemplate != null || BitmapRegistrationTemplate_Default[BitmapTypes.XrayTransmission] != null,
					toolTipText:
						(BitmapRegistrationTemplate != null ?
						"Detects fiducials using '" + BitmapRegistrationTemplate.Name + "' at '" + BitmapRegistrationTemplate.RegionTemplateBitmapType.DisplayName() + "' image." :
						(BitmapRegistrationTemplate_Default[BitmapTypes.XrayTransmission] != null ?
						"Detects fiducials using '" + BitmapRegistrationTemplate_Default[BitmapTypes.XrayTransmission].Name + "' (default) at '" + BitmapTypes.XrayTransmission.DisplayName() + "' image." :
						"Detects fiducials (no registration template assigned)") +
						"\n" + "To edit registration template use '" + typeof(BitmapManagedTool_BitmapPointSelector).DisplayName() + "' of Image viewer and editor tool.")));
				
				// Each known template gets an item. Picking one assigns a CloneSmart copy as the
				// registration template and runs detection straight away. An item is checked when
				// SameAs matches the template currently assigned.
				if (RegistrationTemplate.KnownTemplates.Length > 0)
				{
					mi_Fiducials.DropDownItems.SeparatorAdd();
					RegistrationTemplate.KnownTemplates.Objects.Convert
					(rtx => BaseControl.ToolStripMenuItemNew(
						rtx.Icon.ToBitmap(ToolStripMenuItemIconSize),
						rtx.Name,
						(ss, ee) =>
						{
							BitmapRegistrationTemplate = rtx.CloneSmart<RegistrationTemplate>();
							DetectFiducials();
						},
						isChecked: (BitmapRegistrationTemplate != null && rtx.SameAs(BitmapRegistrationTemplate)))
					).AddTo(mi_Fiducials);
				}

				mi_Fiducials.DropDownItems.SeparatorAdd();
				mi_Fiducials.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
					Resources.Icons.PreDef.DeleteRed.ToBitmap(
					ToolStripMenuItemIconSize),
					"Delete fiducials in all images",
					(ss, ee) => DeleteFiducials(true, null),
					enabled: false,
					visible: true,
					toolTipText: "Deletes all fiducials in all imnages - film, dose, uniformity and consistency map."));

				// This call comes after all fiducial items and separators have been added, so it
				// sees the submenu's final layout.
				mi_Fiducials.DropDownItems.SeparatorRemoveAllOdds();
				#endregion

				#region Default dose
				if (tmpl_DoseRegions.LengthSafe() > 0)
				{
					ToolStripMenuItem tsmi_No_DoseMin =
						BaseControl.ToolStripMenuItemNew(
						BitmapRegionSelector.RegionTypes.NoEntry.ToIconBitmap(ToolStripMenuItemIconSize),
						"Default dose value (" + Unit.UnitStringFromSI(ValueDoseOutOfRegion, unit_Dose) + ")",
						(ss, ee) =>
						{
							if (cf != null)
							{
								// The value dialog is given the user dose range stored under the
								// calibration unit's name, and its number control starts at the
								// current default dose value.
								InputDialog id = ValueDoseOutOfRegionInputDialog(RangeDose_UserDef[cf.UnitId.Name], cf.UnitId);
								id.Text = BitmapRegionSelector.RegionTypes.NoEntry.DisplayName().CapitalizeFirst() + " default value";
								((id.ClientControl as InputWinCtrl).ClientControl as UnitNumberWinCtrl).Value = ValueDoseOutOfRegion;
								if (id.ShowDialog() == DialogResult.OK)
								{
									// The value is assigned and the data rebuilt with UpdateData
									// only when it actually changed; an unchanged value only
									// produces a status message.
									if (ValueDoseOutOfRegion != ((id.ClientControl as InputWinCtrl).ClientControl as UnitNumberWinCtrl).Value)
									{
										ValueDoseOutOfRegion = ((id.ClientControl as InputWinCtrl).ClientControl as UnitNumberWinCtrl).Value;
										ProgressStatusRequest("Default dose value = " + Unit.UnitStringFromSI(ValueDoseOutOfRegion, unit_Dose) + " assigned.");
										this.UpdateData();
									}
									else
										ProgressStatusRequest("Default dose value = " + Unit.UnitStringFromSI(ValueDoseOutOfRegion, unit_Dose) + " unchanged.");
								}
							}
							else
								ExceptionRequest(Name + ": Calibration function is not valid.");
						});
					cmsi.Add(tsmi_No_DoseMin);
				}
				#endregion

				cmsi.SeparatorAdd();
				#region Reset
				cmsi.Add(BaseControl.ToolStripMenuItemNew(
					Resources.Icons.PreDef.New1.ToBitmap(ToolStripMenuItemIconSize),
					"Reset (remove images)",
					(ss, ee) =>
					{
						// The confirmation text counts images with CountNoneEmptyBitmaps. Film is
						// set to null only on OK.
						if (MessageBox.Show(
							"Reset dose map object, remove " + Film_.CountNoneEmptyBitmaps().ToLongString() + " non-empty image" + (Film_.CountNoneEmptyBitmaps() > 1 ? "s" : string.Empty) + " from memory",
							"Reset dose map",
							MessageBoxButtons.OKCancel) == DialogResult.OK)
						{
							Film = null;
						}
					},
					enabled: Film_.Length > 1));
				#endregion

				cmsi.Add(BaseControl.ToolStripMenuItemNew(
					Resources.Icons.PreDef.Numbering.ToBitmap(ToolStripMenuItemIconSize),
					"Assign default image names",
					(ss, ee) =>
					{
						// Each image array is renamed from its base name plus a one-based index;
						// for example, the third film image becomes txt_Film_Name + " #3".
						// UpdateBitmapManagedArray then runs once after all four arrays are
						// renamed.
						Film_.Iterate((bmx, ix) => bmx.Name = txt_Film_Name + " #" + (ix + 1));
						Dose_.Iterate((bmx, ix) => bmx.Name = txt_Dose_Name + " #" + (ix + 1));
						Consistency_.Iterate((bmx, ix) => bmx.Name = txt_Consistency_Name + " #" + (ix + 1));
						RelThickness_.Iterate((bmx, ix) => bmx.Name = txt_RelThickness_Name + " #" + (ix + 1));
						UpdateBitmapManagedArray();
					},
					enabled: Film_.Length > 1));

				// This call runs after every item and separator has been added to the top-level
				// collection, so it works on the final layout.
				cmsi.SeparatorRemoveAllOdds();
			}
			catch (Exception ex)
			{
				// The class name is put in front of the message so the report shows which object
				// type failed. The partly built collection is still returned below.
				ExceptionRequest(GetType().Name + ".ContextMenuStripItems: Exception generating tool strip menu items.", ex);
			}
			return cmsi.ToArray();
		}
	}
}
