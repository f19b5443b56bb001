using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using Basics;
using BasicsWinCtrl;
using Resources;
using static Resources.Icons;
using Numerics;

namespace FilmQaWinCtrl {

	/// <summary>
	/// UserControl for the parameters of the calibration functions.
	/// </summary>
	[LicenseProvider(typeof(BaseLicenseProvider))]
	public partial class CalibrationFunctionParameterWinCtrl : BaseControl, IRecurSerializable, ICalibrationFunctionRef {

		/// <summary>
		/// Class version number.
		/// </summary>
		private const int ClassVersion = 0;

		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		public CalibrationFunctionParameterWinCtrl() {
			// The license key must equal the string form of this type's GUID; any other key stops
			// construction.
			if (LicenseManager.Validate(typeof(CalibrationFunctionParameterWinCtrl), this).LicenseKey.CompareTo(typeof(CalibrationFunctionParameterWinCtrl).GUID.ToString()) != 0) {
				throw new Exception("License for '" + GetType().FullName + "' was not granted.");
			}
			// create and set child objects
			pog_ParamR = new ParameterizedObjectGridWinCtrl();
			// Each grid is laid out by UpdateControl, so automatic sizing stays off and the grids
			// are display only.
			pog_ParamR.SizeAutoAdapt = false;
			pog_ParamR.ReadOnly = true;
			pog_ParamR.ShowObjReference = false;
			pog_ParamG = new ParameterizedObjectGridWinCtrl();
			pog_ParamG.SizeAutoAdapt = false;
			pog_ParamG.ReadOnly = true;
			pog_ParamG.ShowObjReference = false;
			pog_ParamB = new ParameterizedObjectGridWinCtrl();
			pog_ParamB.SizeAutoAdapt = false;
			pog_ParamB.ReadOnly = true;
			pog_ParamB.ShowObjReference = false;
			// The button is created and configured here but not added to this control's children;
			// its context menu is reached through Click.
			bt_ShownParameters = new ButtonWinCtrl();
			bt_ShownParameters.ImagePadding = ButtonImagePadding;
			bt_ShownParameters.PushButtonMode = true;
			Controls_Add(pog_ParamR);
			Controls_Add(pog_ParamG);
			Controls_Add(pog_ParamB);
			// Load, resize and font changes all re-run the layout so the shown grids always fill
			// the client area.
			Load += UpdateControl;
			SizeChanged += UpdateControl;
			FontChanged += UpdateControl;
			// ReadOnlyChanged is forwarded from the red grid, so this handler copies the red
			// grid's state to the green and blue grids.
			ReadOnlyChanged += this_ReadOnlyChanged;
			// add event handlers
			bt_ShownParameters.Click += bt_ShownParameters_Click;
			bt_ShownParameters.ContextMenuStrip = ContextMenuStripNew(bt_ShownParameters_ContextMenuStrip_Opening);
			pog_ParamR.ContextMenuStrip_Opening += pog_ParamX_ContextMenuStrip_Opening;
			pog_ParamG.ContextMenuStrip_Opening += pog_ParamX_ContextMenuStrip_Opening;
			pog_ParamB.ContextMenuStrip_Opening += pog_ParamX_ContextMenuStrip_Opening;
			// ReadOnly starts false, the same value the constructor gave the red grid, so the
			// setter returns early and raises no change.
			ReadOnly = false;
			// initialize data
			CalibrationFunction = null;
			// updating
			UpdateButtons();
			// Labels and grid data are set even with no calibration function, so the grids show
			// the right captions before any data arrives.
			UpdateData();
			UpdateControl();
		} // CalibrationFunctionParameterWinCtrl

		/// <summary>
		/// Serialize object; add object info to serialization data to be saved.
		/// </summary>
		/// <param name="prefix">String prefix for naming data items</param>
		/// <param name="info">Serialization info; holds data that is saved</param>
		/// <param name="context">Streaming context; context of streaming.</param>
		public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
			// The underscore separates this control's keys from the caller's prefix; SetObjectData
			// must append the same suffix to find them.
			prefix += "_";
			info.AddValue(prefix + Pos.ClassVersion.ToString(), ClassVersion);
			// Only the red grid is serialized, together with the display flags; the calibration
			// function and the button are not stored.
			pog_ParamR.GetObjectData(prefix + Pos.pog_ParamR.ToString(), info, context);
			// not save:
			//	- bt_ShownParameters
			//	- CalibrationFunction_
			info.AddValue(prefix + Pos.ShowInvers_.ToString(), ShowInvers_);
			// The flags enum is stored as an int and cast back in SetObjectData, so the numeric
			// values of ColorsRGB must stay stable.
			info.AddValue(prefix + Pos.ShownColorChannels_.ToString(), (int)ShownColorChannels_);
		} // GetObjectData

		/// <summary>
		/// Deserialize object; set object info with deserialized data.
		/// </summary>
		/// <param name="prefix">String prefix for naming data items, same as in GetObjectData</param>
		/// <param name="info">Serialization info; holds data with property names as given in GetObjectData</param>
		/// <param name="context">Streaming context; context of streaming.</param>
		public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
			prefix += "_";
			// Unknown versions fall through to the version 0 reader, so later versions must keep
			// the version 0 keys readable.
			int version = info.GetInt32(prefix + Pos.ClassVersion.ToString());
			switch (version) {
				case 0:
				default:
					pog_ParamR.SetObjectData(prefix + Pos.pog_ParamR.ToString(), info, context);
					ShowInvers = info.GetBoolean(prefix + Pos.ShowInvers_.ToString());
					// Going through the property rejects stored values that are not a regular
					// channel combination and replaces them with RGB.
					ShownColorChannels = (ColorsRGB)info.GetInt32(prefix + Pos.ShownColorChannels_.ToString());
					// Before Load the data is filled by the constructor and by later property
					// changes, so a refresh is only needed once loaded.
					if (Loaded)
						InvokeSmart(UpdateData);
					break;
			}
		} // SetObjectData

		/// <summary>
		/// Subordinated calibration function object.
		/// </summary>
		public CalibrationFunction CalibrationFunction {
			get { return CalibrationFunction_; }
			set {
				// Reference comparison: assigning the same object again raises no event and does
				// not refresh the grids.
				if (CalibrationFunction_ == value) return;
				CalibrationFunction_ = value;
				InvokeSmart(UpdateData);
				CalibrationFunctionChange?.Invoke(this, EventArgs.Empty);
			} // set
		} // CalibrationFunction
		/// <summary>
		/// Event that is raised when the property CalibrationFunction is changed.
		/// </summary>
		public virtual event EventHandler CalibrationFunctionChange;

		/// <summary>
		/// Flag if inverse parameters 'Dose vs Color' should be shown rather than 'Color vs Dose'.
		/// </summary>
		public bool ShowInvers {
			get { return ShowInvers_; }
			set {
				if (ShowInvers_ == value) return;
				ShowInvers_ = value;
				UpdateButtons();
				UpdateData();
				ShowInversChanged?.Invoke(this, EventArgs.Empty);
			} // set
		} // ShowInvers
		/// <summary>
		/// Event that is raised when the property ShowInvers_ is changed.
		/// </summary>
		public event EventHandler ShowInversChanged;

		/// <summary>
		/// Color channels for which the parameters are shown.
		/// </summary>
		public ColorsRGB ShownColorChannels {
			get { return ShownColorChannels_; }
			set {
				// Any value that is not a regular channel combination is replaced by RGB, so at
				// least one grid is always shown.
				if (!value.IsRegularRGB()) value = ColorsRGB.RGB;
				if (ShownColorChannels_ == value) return;
				ShownColorChannels_ = value;
				UpdateButtons();
				UpdateData();
				UpdateControl();
				ShownColorChannelsChanged?.Invoke(this, EventArgs.Empty);
			} // set
		} // ShownColorChannels
		/// <summary>
		/// Event that is raised when the property ShownColorChannels_ is changed.
		/// </summary>
		public event EventHandler ShownColorChannelsChanged;

		/// <summary>
		/// Flag if GUI elements are read-only.
		/// </summary>
		public bool ReadOnly {
			get { return pog_ParamR.ReadOnly; }
			set {
				if (ReadOnly == value) return;
				pog_ParamR.ReadOnly = value;
			} // set
		} // ReadOnly
		/// <summary>
		/// Event that is raised when the property ReadOnly is changed.
		/// </summary>
		public event EventHandler ReadOnlyChanged {
			add { pog_ParamR.ReadOnlyChanged += value; }
			remove { pog_ParamR.ReadOnlyChanged -= value;}
		} // ReadOnlyChanged event

		/// <summary>
		/// Update controls and fonts.
		/// </summary>
		/// <param name="sender">Source of the event.</param>
		/// <param name="e">Event arguments.</param>
		private void UpdateControl(object sender, EventArgs e) {
			UpdateControl();
		} // UpdateControl

		/// <summary>
		/// Flag if dynamic controls update is activated.
		/// </summary>
		private bool UpdateControlActive = false;

		/// <summary>
		/// Update controls and fonts.
		/// </summary>
		private void UpdateControl() {
			// Setting Size and Location can raise SizeChanged again; the flag stops that
			// recursion.
			if (UpdateControlActive)
				return;
			try {
				UpdateControlActive = true;
				// Hidden grids are moved just past the right edge instead of being hidden, so they
				// keep their data and settings.
				Point outpos = new Point(Right + 1, 0); // out of ClientRectangle
				int left = ClientRectangle.Left;
				int n = ShownColorChannels_.NumberOfColorChannels();
				// The width is shared among the n shown grids less the gaps between them; e.g.
				// width 600, dX 6 and n 3 give (600 - 12) / 3 = 196 each.
				int w = (ClientRectangle.Width - (n - 1) * dX) / n;
				Size size = new Size(w, ClientRectangle.Height);
				List<Control> shownControls = new List<Control>();
				if (ShownColorChannels_.Contains(ColorChannel.Red))
					shownControls.Add(pog_ParamR);
				else
					pog_ParamR.Location = outpos;
				if (ShownColorChannels_.Contains(ColorChannel.Green))
					shownControls.Add(pog_ParamG);
				else
					pog_ParamG.Location = outpos;
				if (ShownColorChannels_.Contains(ColorChannel.Blue))
					shownControls.Add(pog_ParamB);
				else
					pog_ParamB.Location = outpos;
				for (int i = 0; i < shownControls.Count; ++i) {
					shownControls[i].Size = size;
					// The last grid is aligned to the right edge so the remainder of the integer
					// division is absorbed in the final gap.
					shownControls[i].Location = new Point((i < shownControls.Count - 1) ? left : ClientRectangle.Right - size.Width, ClientRectangle.Top);
					left += w + dX;
				}
			} catch (Exception exc) {
				ExceptionRequest("CalibrationFunctionParameterWinCtrl.UpdateControl: Exception updating controls size and locations.", exc);
			} finally {
				UpdateControlActive = false;
			} // try-catch-finally
		} // UpdateControl

		/// <summary>
		/// Update the displayed data.
		/// </summary>
		/// <param name="sender">Source of the event.</param>
		/// <param name="e">Event arguments.</param>
		private void UpdateData(object sender, EventArgs e) {
			UpdateData();
		} // UpdateData

		/// <summary>
		/// Flag if dynamic data update is activated.
		/// </summary>
		private bool UpdateDataActive = false;

		/// <summary>
		/// Update the displayed data.
		/// </summary>
		public void UpdateData() {
			// The flag is set while this method runs, so this guard stops re-entry.
			if (UpdateDataActive)
				return;
			try {
				UpdateDataActive = true;
				if (ShowInvers) {
					pog_ParamR.Label.Text = "Parameters 'Dose vs Red'";
					pog_ParamG.Label.Text = "Parameters 'Dose vs Green'";
					pog_ParamB.Label.Text = "Parameters 'Dose vs Blue'";
				} else {
					pog_ParamR.Label.Text = "Parameters 'Red vs Dose'";
					pog_ParamG.Label.Text = "Parameters 'Green vs Dose'";
					pog_ParamB.Label.Text = "Parameters 'Blue vs Dose'";
				}
				CalibrationFunction calfun = this.CalibrationFunction;
				if (calfun != null) {
					if (ShowInvers) {
						// A function that does not implement IParameterizedObject is shown as an
						// empty grid rather than raising an error.
						pog_ParamR.Data = calfun.FromRed as IParameterizedObject;
						pog_ParamG.Data = calfun.FromGreen as IParameterizedObject;
						pog_ParamB.Data = calfun.FromBlue as IParameterizedObject;
					} else {
						pog_ParamR.Data = calfun.ToRed as IParameterizedObject;
						pog_ParamG.Data = calfun.ToGreen as IParameterizedObject;
						pog_ParamB.Data = calfun.ToBlue as IParameterizedObject;
					}
				} else {
					pog_ParamR.Data = null;
					pog_ParamG.Data = null;
					pog_ParamB.Data = null;
				}
			} catch (Exception exc) {
				ExceptionRequest(GetType().Name + ".UpdateData: Exception assigning calibration data.", exc);
				// On failure a new empty calibration function is assigned; the property setter
				// calls UpdateData, which returns at once because of the guard.
				CalibrationFunction = new CalibrationFunction();
			} finally {
				UpdateDataActive = false;
			} // try-catch-finally
		} // UpdateData

		/// <summary>
		/// Update buttons content.
		/// </summary>
		/// <param name="sender">Source of the event.</param>
		/// <param name="e">Event arguments.</param>
		private void UpdateButtons(object sender, EventArgs e) {
			UpdateButtons();
		} // UpdateButtons

		/// <summary>
		/// Update buttons content.
		/// </summary>
		private void UpdateButtons() {
			bt_ShownParameters.Images[false] = ShownColorChannels.ToBitmap(ComboBoxItemIconSize, false, false);
			// The pressed-state image is the same bitmap with saturation scaled by 0.7.
			bt_ShownParameters.Images[true] = ShownColorChannels.ToBitmap(ComboBoxItemIconSize, false, false).TransformSaturation(0.7f);
			bt_ShownParameters.ToolTip_Caption = "Color channels for that the equation parameters are shown" +
				"\nSelected: " + ShownColorChannels.DisplayName() +
				"\nFunctions: " + "Color vs Dose".If(!ShowInvers) + "Dose vs Color".If(ShowInvers) +
				"\nClick to select color channels and parameter type.";
			bt_ShownParameters.Invalidate();
		} // UpdateButtons

		/// <summary>
		/// Add show parameter functions menu items.
		/// </summary>
		/// <param name="tsic">Tool strip item collection to which the menu re-arrangement menu item is added.</param>
		/// <param name="pos">Position, at which the menu items should be inserted.</param>
		/// <returns>Number of added menu items.</returns>
		public int AddMenuItem_ShownParameters(ToolStripItemCollection tsic, int pos) {
			int n0 = tsic.Count;
			// pos is clamped to 0..Count, so out-of-range positions insert at the start or end.
			pos = Math.Max(0, Math.Min(n0, pos));
			ColorsRGB[] cols = new ColorsRGB[] {
				ColorsRGB.RGB,
				ColorsRGB.Red,
				ColorsRGB.Green,
				ColorsRGB.Blue,
				ColorsRGB.RG,
				ColorsRGB.RB,
				ColorsRGB.GB,
			};
			for (int i = 0; i < cols.Length; ++i) {
				tsic.Insert(pos++, ToolStripMenuItemNew(cols[i].ToIcon().ToBitmap(ToolStripMenuItemIconSize), cols[i].DisplayName(), (object sss, EventArgs eee) => {
					// The clicked item is matched by its text against the display names, so every
					// entry in cols needs a distinct display name.
					ShownColorChannels = cols.First(colx => colx.DisplayName() == (sss as ToolStripMenuItem).Text);
				}, cols[i] == ShownColorChannels));
			}
			tsic.SeparatorAdd(pos++);
			tsic.Insert(pos++, ToolStripMenuItemNew("Dose vs Color", (object sss, EventArgs eee) => {
				// The item toggles the current mode; its check mark shows whether "Dose vs Color"
				// is active.
				ShowInvers = !ShowInvers;
			}, ShowInvers));
			AddMenuItem_CopyCalibrationFunctionParameters(tsic, pos++);
			// The count includes the separator and the copy item, not only the channel items.
			return tsic.Count - n0;
		} // AddMenuItem_ShownParameters

		/// <summary>
		/// Add copy parameter functions menu items.
		/// </summary>
		/// <param name="tsic">Tool strip item collection to which the menu re-arrangement menu item is added.</param>
		/// <param name="pos">Position, at which the menu items should be inserted.</param>
		/// <returns>Number of added menu items.</returns>
		public int AddMenuItem_CopyCalibrationFunctionParameters(ToolStripItemCollection tsic, int pos) {
			int n0 = tsic.Count;
			pos = Math.Max(0, Math.Min(n0, pos));
			tsic.Insert(pos++, ToolStripMenuItemNew(PreDef.DocDouble.ToBitmap(ToolStripBarIconSize), "Copy calibration function parameters", (object sss, EventArgs eee) => {
				// All six functions are written whatever channels are shown; each must implement
				// IParameterizedObject or the cast yields null.
				if (CalibrationFunction.IsNotNullAndValid()) {
					Clipboard.SetDataObject(
						"To Red: " + CalibrationFunction.ToRed.GetType().DisplayName() + "\n" + DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.ToRed as IParameterizedObject).ToDataTable(false, false)) +
						"\nFrom Red: " + CalibrationFunction.FromRed.GetType().DisplayName() + "\n" + DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.FromRed as IParameterizedObject).ToDataTable(false, false)) +
						"\n\nTo Green: " + CalibrationFunction.ToGreen.GetType().DisplayName() + "\n" + DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.ToGreen as IParameterizedObject).ToDataTable(false, false)) +
						"\nFrom Green: " + CalibrationFunction.FromGreen.GetType().DisplayName() + "\n" + DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.FromGreen as IParameterizedObject).ToDataTable(false, false)) +
						"\n\nTo Blue: " + CalibrationFunction.ToBlue.GetType().DisplayName() + "\n" + DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.ToBlue as IParameterizedObject).ToDataTable(false, false)) +
						"\nFrom Blue: " + CalibrationFunction.FromBlue.GetType().DisplayName() + "\n" + DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.FromBlue as IParameterizedObject).ToDataTable(false, false))
						, true);
				} else
					ExceptionRequest("Calibration function is not valid, unable to copy parameters.");
			}));
			return tsic.Count - n0;
		} // AddMenuItem_CopyCalibrationFunctionParameters

		/// <summary>
		/// Context menustrip opening; fills the menu for the shown parameters.
		/// </summary>
		/// <param name="sender">Source of the event.</param>
		/// <param name="e">Event arguments.</param>
		private void bt_ShownParameters_ContextMenuStrip_Opening(object sender, CancelEventArgs e) {
			ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
			// The menu is rebuilt on every opening so the check marks match the current channel
			// and mode settings.
			tsic.Clear();
			AddMenuItem_ShownParameters(tsic, 0);
			// An empty menu cancels opening instead of showing a blank strip.
			e.Cancel = tsic.Count == 0;
		} // bt_ShownParameters_ContextMenuStrip_Opening
		/// <summary>
		/// Grid context menu openings are forwarded to ContextMenuStrip_Opening so an owner can add
		/// its own items; nothing happens when no handler is set.
		/// </summary>
		private void pog_ParamX_ContextMenuStrip_Opening(object sender, CancelEventArgs e) {
			ContextMenuStrip_Opening?.Invoke(sender, e);
		}

		/// <summary>
		/// Click event for ShownParameters button. Opens context menu.
		/// </summary>
		/// <param name="sender">Source of the event.</param>
		/// <param name="e">Event arguments.</param>
		private void bt_ShownParameters_Click(object sender, EventArgs e) {
			bt_ShownParameters.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));
		} // bt_ShownParameters_Click

		/// <summary>
		/// Flag if the read-only state is currently propagated.
		/// </summary>
		private bool this_ReadOnlyChanged_Active = false;

		/// <summary>
		/// Propagate the read-only state to all parameter grids.
		/// </summary>
		/// <param name="sender">Source of the event.</param>
		/// <param name="e">Event arguments.</param>
		private void this_ReadOnlyChanged(object sender, EventArgs e) {
			// Setting the red grid's ReadOnly raises ReadOnlyChanged again; the flag stops that
			// recursion.
			if (this_ReadOnlyChanged_Active)
				return;
			this_ReadOnlyChanged_Active = true;
			try {
				bool readOnly = ReadOnly;
				pog_ParamR.ReadOnly = readOnly;
				pog_ParamG.ReadOnly = readOnly;
				pog_ParamB.ReadOnly = readOnly;
			} finally {
				this_ReadOnlyChanged_Active = false;
			} // try-finally
		} // this_ReadOnlyChanged
	} // class CalibrationFunctionParameterWinCtrl
} // namespace
