/*
 * Holds a film calibration function that converts color channel values to dose and back, and
 * exposes it as a treatment object with menu items that save it, turn it into color maps, or
 * register it as a universal calibration type. The CalibrationFunction setter moves the
 * ContentChanged subscription to each new function, so edits inside the function come out as
 * ContentChanged and CalibrationFunctionContentChanged on this object. The hyper-scan source
 * object is hooked the same way through its DataModified event. Serialization writes a version
 * tag, the function and the hyper-scan source under prefixed keys. Reading accepts both that
 * tagged layout and one where the function sits directly in the tag slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Basics;

using Numerics;

using Resources;

using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	/// <summary>
	/// <see cref="ITreatmentObject_FilmCalibration"/> object based on explicitly defined equations that
	/// translate color values into dose values and vice versa.
	/// </summary>
	[LicenseProvider(typeof(BaseLicenseProvider))]
	[Description("Film calibration defined by explicit equations for dose vs color channel and vice versa.")]
	[DisplayName("Film calibration (equation)")]
	[TreatmentToolPreference(typeof(TreatmentToolWinCtrl_Calibrator))]
	public class TreatmentObject_FilmCalibration
		: TreatmentObject
		, ITreatmentObject_FilmCalibration
		, ITreatmentObject_FilmCalibrationHyperScan
	{
		/// =======================================================================
		// Editor

		new public static Icon Icon { get => Icons.PreDef.FilmCalibration; }

		/// <summary>
		/// Single dialog shared by all instances, built lazily on the first call and reused by
		/// every later call.
		/// </summary>
		static private InputDialog CalibrationFunctionNameDialog_ = null;

		/// <summary>
		/// Form to enter calibration name.
		/// </summary>
		static public InputDialog CalibrationFunctionNameDialog(TypeLoaderWinCtrl.NamedType nt_CalibrationFunction)
		{
			// Built once; the editor inside it resizes to fit whatever item is later assigned.
			if (CalibrationFunctionNameDialog_ == null)
			{
				var uiiwc = new UserInterfaceItemWinCtrl("Calibration function")
				{
					SizeAutoAdapt = true
				};
				CalibrationFunctionNameDialog_ = new InputDialog(uiiwc, "Enter name and assign icon for the calibration function")
				{
					Text = "Add Scalable Universal Calibration",
					Icon = Icons.PreDef.ColorMapCalibration
				};
				// When any form is open, the first entry of Application.OpenForms supplies the
				// dialog's appearance and its centering; with no form open the dialog keeps its
				// defaults.
				var formcoll = Application.OpenForms;
				if (formcoll.Count > 0)
				{
					var form = formcoll[0];
					CalibrationFunctionNameDialog_.CopyFrom(form);
					CalibrationFunctionNameDialog_.CenterToForm(form);
				}
			}
			(CalibrationFunctionNameDialog_.InputWinCtrl.ClientControl as UserInterfaceItemWinCtrl).UserInterfaceItem = nt_CalibrationFunction.ToUserInterfaceItem;

			((CalibrationFunctionNameDialog_.InputWinCtrl.ClientControl as UserInterfaceItemWinCtrl).UserInterfaceItem).DataModified += (sss, eee) =>
			{
				// Runs after each edit: OK stays enabled only while the entered name is not null,
				// empty or whitespace, so a name of "  " disables it.
				string uii_name = (CalibrationFunctionNameDialog_.InputWinCtrl.ClientControl as UserInterfaceItemWinCtrl).UserInterfaceItem.Name;
				bool ok = !uii_name.IsNullOrTrimmedEmpty();
				CalibrationFunctionNameDialog_.InputWinCtrl.ButtonOK_Enabled = ok;
			};
			// The caller shows the returned dialog and reads the edited item back through
			// InputWinCtrl.ClientControl.
			return CalibrationFunctionNameDialog_;
		}

		/// =======================================================================
		/// File IO

		private const int ClassVersion = 1;

		/// <summary>
		/// Starts with the fresh CalibrationFunction from the field initializer and no hyper-scan
		/// source.
		/// </summary>
		public TreatmentObject_FilmCalibration()
			: base()
		{
		}
		/// <summary>
		/// The function is cloned via CloneSmart into the backing field rather than through the
		/// CalibrationFunction setter, so no change events are raised during copying.
		/// </summary>
		public TreatmentObject_FilmCalibration(TreatmentObject_FilmCalibration From)
			: base(From)
		{
			cf = From.cf.CloneSmart() as CalibrationFunction;
		}
		/// <summary>
		/// Keys extend the prefix with "_": the base class gets ClassVersion appended, and this
		/// class adds 10, 11 and 12. For prefix "obj" the keys are "obj_1" for the base, then
		/// "obj_10" for the version, "obj_11" for the function and "obj_12" for the hyper-scan
		/// source.
		/// </summary>
		public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";
			base.GetObjectData(prefix + ClassVersion.ToString(), info, context);
			// The version is stored as an int array so SetObjectData can tell this layout from one
			// whose slot holds a CalibrationFunction.
			info.AddValue(prefix + "10", new int[] { ClassVersion });
			info.AddValue(prefix + "11", cf);
			info.AddValue(prefix + "12", CalibrationFromHyperScan_);
		}
		/// <summary>
		/// Must use the same key scheme as GetObjectData, including the version-suffixed base
		/// prefix.
		/// </summary>
		public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";
			base.SetObjectData(prefix + ClassVersion.ToString(), info, context);
			int tagv = 0;
			var tagvobj = info.GetValue(prefix + "10", typeof(object));
			// Tagged layout: read the version, then the function from key 11. Assigning through
			// the setter subscribes to the function and raises both change events.
			if (tagvobj is int[] tagvobj_int)
			{
				tagv = tagvobj_int[0];
				CalibrationFunction = info.GetValue<CalibrationFunction>(prefix + "11");
			}
			else if (tagvobj is CalibrationFunction cf)
			{
				// Layout with the function stored directly under key 10; tagv stays 0.
				CalibrationFunction = tagvobj as CalibrationFunction;
			}
			else
			{
				// Any other content is reported, and the current function is left unchanged.
				ExceptionRequest(GetType().Name + ".SetObjectData: Read unexpected data '" + (tagvobj == null ? "null" : tagvobj.GetType().ToString()) + "'.");
			}
			// The hyper-scan source is read only from version 1 on, so the untagged layout (tagv
			// 0) sets it to null.
			if (tagv >= 1)
			{
				CalibrationFromHyperScan = info.GetValue<CalibrationFromHyperScanBase>(prefix + "12");
			}
			else CalibrationFromHyperScan = null;
		}
		/// <summary>
		/// Raised when the function is replaced, when it reports a content change, and when the
		/// hyper-scan source reports modified data.
		/// </summary>
		public override event EventHandler ContentChanged;

		/// ====================================================================================
		/// TreatmentObject specific

		/// <summary>
		/// Description of the content of this object.
		/// </summary>
		public override string Description
		{
			get
			{
				var ff = CalibrationFunction;
				string description = GetType().DisplayName() + "\n\n";
				if (ff.IsNotNullAndValid())
				{
					try
					{
						// The reported dose range is the ToRed range restricted in turn by the
						// ToGreen range, the ToBlue range and the zero-to-positive-infinity range.
						var from_dose_range = ff.ToRed.Range.Restrict(ff.ToGreen.Range).Restrict(ff.ToBlue.Range).Restrict(RangeScalar.Zero2PosInf);
						var csh = ff.ScannerHeader;
						// Without a valid scanner header the scanner is shown as "N/A".
						string description_scanner = csh.IsNotNullAndValid() ? csh.ProductName + " (" + csh.Manufacturer + ")" : "N/A";
						// Dose is formatted in the standard unit for the function's UnitId, while
						// channel ranges use the standard ColorChannel unit.
						var udunitc = UnitSystem.Default[ff.UnitId].Standard;
						description +=
							"Calibration scanner: " + description_scanner + "\n" +
							"Dose range: " + from_dose_range.ToString(udunitc) + "\n" +
							"Range R: " + ff.FromRed.Range.ToString(UnitSystem.Default[UnitId.ColorChannel].Standard) + " - (" + ff.FromRed.GetType().DisplayName() + ")\n" +
							"Range G: " + ff.FromGreen.Range.ToString(UnitSystem.Default[UnitId.ColorChannel].Standard) + " - (" + ff.FromGreen.GetType().DisplayName() + ")\n" +
							"Range B: " + ff.FromBlue.Range.ToString(UnitSystem.Default[UnitId.ColorChannel].Standard) + " - (" + ff.FromBlue.GetType().DisplayName() + ")"
							;
					}
					catch (Exception exp)
					{
						// The whole string is built before the += assignment, so after an
						// exception the returned text is only the display name header.
						ExceptionRequest("TreatmentObject_FilmCalibration.Description: Exception collecting description data.", exp);
					}
				}
				else
				{
					// A null or invalid function gives the header followed by the not initialized
					// note.
					description += "Calibration: not initialized";
				}
				return description;
			}
		}
		public virtual CalibrationFunction CalibrationFunction
		{
			get => cf;
			set
			{
				// Null is replaced by a new empty function, so cf is never null after a set and
				// IsValid can read it without a check.
				if (value == null) value = new CalibrationFunction();
				// Unsubscribe from the old function first so its later edits no longer reach this
				// object.
				if (cf != null)
					cf.ContentChanged -= cf_ContentChanged;
				cf = value;
				if (cf != null)
					cf.ContentChanged += cf_ContentChanged;

				// The setter has no equality check, so both events fire on every assignment, even
				// when the same instance is assigned again.
				CalibrationFunctionChanged?.Invoke(this, EventArgs.Empty);
				ContentChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		/// <summary>
		/// Raised by the CalibrationFunction setter whenever a function is assigned.
		/// </summary>
		public virtual event EventHandler CalibrationFunctionChanged;
		/// <summary>
		/// Raised from cf_ContentChanged after ContentChanged, when the current function reports a
		/// content change.
		/// </summary>
		public virtual event EventHandler CalibrationFunctionContentChanged;

		/// <summary>
		/// Valid if the calibration function is valid.
		/// </summary>
		public override bool IsValid
		{
			get
			{
				// Relies on cf being non-null, which the field initializer and the setter
				// maintain.
				return cf.IsValid;
			}
		}
		private CalibrationFunction cf = new CalibrationFunction();

		/// <summary>
		///  Point coordinates
		/// </summary>
		public virtual ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints { get => new ArrayOfAnyType<CalibrationPointIndices, double[]>(); }
		/// <summary>
		/// Status if calibration point is to be used.
		/// </summary>
		public virtual bool[] CalibrationPointEnable { get => new bool[] { }; }
		/// <summary>
		/// Event for update of the content of <see cref="CalibrationPoints"/> or <see cref="CalibrationPointEnable"/>.
		/// </summary>
		public virtual event EventHandler CalibrationPointsChanged;
		/// <summary>
		/// Assign calibration points including enable flags.
		/// </summary>
		public virtual void CalibrationPointsAssign(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints, bool[] CalibrationPointEnable)
		{

		}

		/// <summary>
		/// Calibration data and object that generates this calibration
		/// It is important to keep the relationship between calibration data and this calibration!
		/// </summary>
		public virtual CalibrationFromHyperScanBase CalibrationFromHyperScan
		{
			get { return CalibrationFromHyperScan_; }
			set
			{
				// Assigning the same reference does nothing, and CalibrationFromHyperScanChanged
				// is not raised.
				if (CalibrationFromHyperScan_ == value) return;
				if (CalibrationFromHyperScan_ != null) CalibrationFromHyperScan_.DataModified -= CalibrationFromHyperScan_DataModified;
				CalibrationFromHyperScan_ = value;
				if (CalibrationFromHyperScan_ != null) CalibrationFromHyperScan_.DataModified += CalibrationFromHyperScan_DataModified;
				// Only CalibrationFromHyperScanChanged is raised here; ContentChanged is not
				// raised by a replacement of the source.
				CalibrationFromHyperScanChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		public virtual event EventHandler CalibrationFromHyperScanDataModified;
		/// <summary>
		/// Reentrancy guard: if a listener changes the source again and DataModified arrives
		/// synchronously, the nested call returns at once. The finally block resets the flag even
		/// after an exception.
		/// </summary>
		private bool CalibrationFromHyperScan_DataModified_Active = false;
		private void CalibrationFromHyperScan_DataModified(object sender, EventArgs e)
		{
			if (CalibrationFromHyperScan_DataModified_Active) return;
			CalibrationFromHyperScan_DataModified_Active = true;
			try
			{
				ContentChanged?.Invoke(this, EventArgs.Empty);
				CalibrationFromHyperScanDataModified?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception exp)
			{
				ExceptionRequest(GetType().Name + ".CalibrationFromHyperScan_DataModified: Exception handling CalibrationFromHyperScan event.", exp);
			}
			finally
			{
				CalibrationFromHyperScan_DataModified_Active = false;
			}
		}
		/// <summary>
		/// Backing field, written and read under key 12 by the serialization methods.
		/// </summary>
		private CalibrationFromHyperScanBase CalibrationFromHyperScan_ = null;
		public virtual event EventHandler CalibrationFromHyperScanChanged;

		/// =======================================================================
		/// Menu generation
			
		public ToolStripMenuItem[] ToolStripMenuItem_SaveCalibration()
		{
			var mis = new ArrayList();
			// Enabled only when cf is non-null and valid at the moment the menu is built; the
			// click handler uses cf as it is at click time.
			mis.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.DiskSave.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Save calibration function only", (ss, ee) =>
			{
				try
				{
					var sfd = FileDialogsFilmQa.CalibrationFunctionFileSaveDialog;
					sfd.FileName = FileDialogsFilmQa.CalibrationFunctionFileNameDefault(cf);
					if (sfd.ShowDialog() == DialogResult.OK)
					{
						try
						{
							// The function's Name is overwritten with this object's Name before
							// writing, so the saved file carries the treatment object's name.
							cf.Name = Name;
							RecurSerializable.SerializeToFile(sfd.FileName, cf);
							// Stores the chosen folder so the shared save dialog opens there next
							// time.
							sfd.InitialDirectory = System.IO.Path.GetDirectoryName(sfd.FileName);
							ProgressStatusRequest("'" + Name + "' object saved as calibration and table.");
						}
						catch (Exception exp)
						{
							// The inner handler catches serialization failures; the outer one
							// catches failures while preparing or showing the dialog.
							ExceptionRequest("TreatmentObject_FilmCalibration.ToolStripMenuItem_SaveCalibration: Exception saving calibration with table.", exp);
						}
					}
				}
				catch (Exception exp)
				{
					ExceptionRequest("TreatmentObject_FilmCalibration.ToolStripMenuItem_SaveCalibration: Exception saving object '" + Name + "'.", exp);
				}
			}, false, (cf != null) && cf.IsValid));
			return mis.ToArray(typeof(ToolStripMenuItem)) as ToolStripMenuItem[];
		}

		public ToolStripMenuItem[] ToolStripMenuItem_SaveFixedCalibration()
		{
			var mis = new ArrayList();
			mis.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.DiskSave.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Save as fixed calibration", (ss, ee) =>
			{
				try
				{
					// Looks for background objects through Dependence; with more than one found,
					// nothing is saved.
					var bgrs = TreatmentObject.Dependence_Find(typeof(ITreatmentObject_FilmBackground), true, Dependence);
					if (bgrs.Length > 1)
					{
						ExceptionRequest("TreatmentObject_FilmCalibrationFromTable.AddMenuItem_SaveCalibration: More than one background object, unable to create calibration object.");
						return;
					}
					// No background leaves bgr null and the fixed calibration is saved without
					// one; a background that is present but not valid stops the save.
					var bgr = bgrs.Length == 1 ? bgrs[0].Obj as ITreatmentObject_FilmBackground : null;
					if (bgr != null)
						if (!bgr.IsValid)
						{
							ExceptionRequest("Background object '" + bgr.Name + "' is not valid, unable to create calibration object.");
							return;
						}

					var sfd = FileDialogsFilmQa.TreatmentObjectFileSaveDialog;
					sfd.FileName = FileDialogsFilmQa.TreatmentObjectFileNameDefault(this);
					if (sfd.ShowDialog() == DialogResult.OK)
					{
						try
						{
							// The snapshot combines the current function, the background,
							// CalibrationPoints and this Description, with the background's
							// description appended when one exists.
							RecurSerializable.SerializeToFile(sfd.FileName,
								new TreatmentObject_FilmCalibrationReadOnly(cf, bgr, CalibrationPoints, Description + (bgr != null ? "\n\nBackground: " + bgr.Description : string.Empty)));
							ProgressStatusRequest("'" + Name + "' object saved as fixed calibration.");
						}
						catch (Exception exp)
						{
							ExceptionRequest("TreatmentObject_FilmCalibrationFromTable.AddMenuItem_SaveCalibration: Exception saving fixed calibration.", exp);
						}
					}
				}
				catch (Exception exp)
				{
					ExceptionRequest("TreatmentObject_FilmCalibrationFromTable.AddMenuItem_SaveCalibration: Exception saving object '" + Name + "'.", exp);
				}
			},
			false,
			(cf != null) && cf.IsValid,
			"Save calibration file as treatment object that includes only the calibration data (without images) and cannot changed anymore." +
			"This fixed calibration can be used in other treatment cases as calibration."));
			// Writes the same cf as a calibration file without first copying this object's Name
			// into it.
			mis.Add(BaseControl.ToolStripMenuItemNew(
				Icons.PreDef.GafChromicFramedXR.ToBitmap(ToolStripMenuItemIconSize).Overlay(Icons.PreDef.OverlayDiskSave.ToBitmap(ToolStripMenuItemIconSize)),
				"Save as FilmQA XR calibration", (ss, ee) =>
			{
				try
				{
					var sfd = FileDialogsFilmQa.CalibrationFunctionFileSaveDialog;
					sfd.FileName = FileDialogsFilmQa.CalibrationFunctionFileNameDefault(cf);
					if (sfd.ShowDialog() == DialogResult.OK)
					{
						try
						{
							RecurSerializable.SerializeToFile(sfd.FileName, cf);
							ProgressStatusRequest("'" + Name + "' saved as FilmQA XR calibration.");
						}
						catch (Exception exp)
						{
							ExceptionRequest("TreatmentObject_FilmCalibrationFromTable.AddMenuItem_SaveCalibration: Exception saving FilmQA XR calibration.", exp);
						}
					}
				}
				catch (Exception exp)
				{
					ExceptionRequest("TreatmentObject_FilmCalibrationFromTable.AddMenuItem_SaveCalibration: Exception saving object '" + Name + "'.", exp);
				}
			},
			false,
			(cf != null) && cf.IsValid,
			"Save calibration as file that can be imprted in FilmQA XR."));
			return mis.ToArray(typeof(ToolStripMenuItem)) as ToolStripMenuItem[];
		}
		public ToolStripMenuItem[] ToolStripMenuItem_AddCalibrationAsColorMap()
		{
			var mis = new ArrayList();
			var mi_AddCalibrationAsColorMap = BaseControl.ToolStripMenuItemNew(Icons.PreDef.ColorMapCalibration.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Add calibration as color mapping");
			mi_AddCalibrationAsColorMap.ToolTipText = "Generates a color translation function that converts color value into dose values using current calibration.";
			// Enabled state comes from the WorkerLicense check for
			// CalibrationEquation_LicenseBlock; the submenu is populated only when the item is
			// enabled.
			mi_AddCalibrationAsColorMap.Enabled = !WorkerLicense.Valid<CalibrationEquation_LicenseBlock>();
			if (mi_AddCalibrationAsColorMap.Enabled)
				TreatmentObject_DoseFromFilm.BitmapColorMapTypes_Default
					.Convert(tx =>
					{ // one per color map transformation type
						// One map per color map type is created when the menu is built. It
						// receives a clone of cf and a name of this Name plus the current time to
						// the hour, but only if cf is valid.
						var bcm = tx.New() as BitmapColorMapFromCalibrationFunction;
						if ((cf != null) && cf.IsValid)
						{
							bcm.CalibrationFunction = cf.CloneSmart() as CalibrationFunction; 
							bcm.Name = Name + DateTime.Now.ToString(" yyyy-MM-dd-HH");
						}
						var mi_tx = BaseControl.ToolStripMenuItemNew(bcm.Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), tx.DisplayName(), null, false, (cf != null) && cf.IsValid);

						// Shows a new dialog editing whichever object the bcm variable holds at
						// click time, and on OK stores it in the shared collection.
						EventHandler OnAssign = (ss, ee) =>
						{
							var uiwc = new UserInterfaceItemWinCtrl("Color map")
							{
								UserInterfaceItem = bcm,
								SizeAutoAdapt = true
							};
							var inputform = new InputDialog(uiwc, "Enter name and assign icon for the color translation map")
							{
								Text = "Add Calibration As Color Mapping",
								Icon = Icons.PreDef.ColorMapCalibration
							};
							var forms = Application.OpenForms;
							if (forms.Count > 0)
							{
								var form = forms[0];
								inputform.CopyFrom(form);
								inputform.CenterToForm(form);
							}
							if (inputform.ShowDialog() == DialogResult.OK)
							{
								// Any existing map with the same name is removed before appending,
								// so adding "X" twice leaves one "X", the latest one.
								BitmapColorMapFromCalibrationFunction.BitmapColorMapFromCalibrationFunctionColl = BitmapColorMapFromCalibrationFunction.BitmapColorMapFromCalibrationFunctionColl
									.Filter(bcmx => bcmx.Name != bcm.Name)
									.Append(new BitmapColorMapFromCalibrationFunction[] { bcm });
								ProgressStatusRequest("Calibration color translation map '" + bcm.Name + "' added.");
							}
						};
						// The base name is taken before the channel items can reassign bcm, so
						// each channel map is named base name plus channel display name.
						var bcm_Name = bcm.Name;
						// Types implementing IBitmapColorDoseMapExtension get one submenu entry
						// per RGB channel. Each click creates a fresh map bound to that reference
						// channel and reassigns the captured bcm, which OnAssign then reads.
						if (typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(tx))
						{
							ColorsRGB.RGB.ToColorChannels() // create RGB map items for calibration reference
								.Convert(ccx => BaseControl.ToolStripMenuItemNew(ccx.ToIcon().ToBitmap(FormFromControl.ToolStripMenuItemIconSize), ccx.DisplayName() + " calibration reference", (ss, ee) =>
							{
								bcm = tx.New() as BitmapColorMapFromCalibrationFunction;
								bcm.CalibrationFunction = cf.CloneSmart() as CalibrationFunction;
								bcm.Name = bcm_Name + " " + ccx.DisplayName();
								(bcm as IBitmapColorDoseMapExtension).ColorChannel_CalibrationReference = ccx;
								OnAssign(this, EventArgs.Empty);
							}))
								.Iterate(tsmix => mi_tx.DropDownItems.Add(tsmix));
						}
						else
						{
							// Other types assign on a click of the type item itself.
							mi_tx.Click += OnAssign;
							mi_tx.Enabled = (cf != null) && cf.IsValid;
						}
						return mi_tx;
					})
					.Iterate(tsmix => mi_AddCalibrationAsColorMap.DropDownItems.Add(tsmix));

			mis.Add(mi_AddCalibrationAsColorMap);
			return mis.ToArray(typeof(ToolStripMenuItem)) as ToolStripMenuItem[];
		}
		public ToolStripMenuItem[] ToolStripMenuItem_AddAsUniversalCalibration()
		{
			var mis = new ArrayList();
			try
			{
				var mi_AddCalibrationTypes = BaseControl.ToolStripMenuItemNew(Icons.PreDef.CalibrationEquationScaledCompositeGeneral.ToBitmap(ToolStripMenuItemIconSize), "Add as universal calibration");
				mi_AddCalibrationTypes.ToolTipText =
@"Use current calibration as base for an an universal calibration 
and add it to the list of known calibration types.
Universal calibration is a calibration that merely uses scaling to correlate data, 
i.e. the shape of the calibration does not change anymore.
Universal calibrations are of the form  X( D ) = a + b x( A + B D ), 
where a, b, A, B are parameters, D is the adsorbed dose and X, x = RGB.";
				mis.Add(mi_AddCalibrationTypes);
				((CalibrationEquationScaledCompositeModes[])Enum.GetValues(typeof(CalibrationEquationScaledCompositeModes)))
					.Filter(cmx => cmx.ToCalibrationEquationType() != null)
					.Convert(cmx =>
					BaseControl.ToolStripMenuItemNew(
						cmx.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
						cmx.DisplayName().CapitalizeFirst(),
						(ss, ee) =>
						{
							try
							{
								// Constructs the mode's equation type through its constructor that
								// takes a CalibrationFunction, passing the current cf.
								var ce = cmx.ToCalibrationEquationType().New(
									new[] { typeof(CalibrationFunction) },
									new object[] { cf }
									) as CalibrationEquation;
								// The default name combines the scanner product name (or
								// "Scanner"), the mode's display name and today's date, and the
								// user can edit it in the dialog.
								ce.Name = "EBT Lot @ " + ((CalibrationFunction.ScannerHeader != null) ? CalibrationFunction.ScannerHeader.ProductName : "Scanner") + " - " + cmx.DisplayName().CapitalizeFirst() + " - " + DateTime.Now.ToString("yyyy-MM-dd");
								var nt_New = new TypeLoaderWinCtrl.NamedType(ce);
								// Uses the shared name dialog, which enables OK only for a
								// non-blank name.
								var inputform = CalibrationFunctionNameDialog(nt_New);
								if (inputform.ShowDialog() == DialogResult.OK)
								{
									var uii = (inputform.InputWinCtrl.ClientControl as UserInterfaceItemWinCtrl).UserInterfaceItem;
									string nt_New_Name = uii.Name;

									bool Replace = false;
									// A display name equal to the entered name asks whether to
									// override it; any answer but Yes returns and leaves the list
									// unchanged.
									if (CalibrationFunctionEquationWinCtrl.CalibrationEquationTypes_Default.IndexOfFirst(ntx => nt_New_Name.CompareTo(ntx.DisplayName) == 0) >= 0)
									{ // name already known
										var dlgres = System.Windows.Forms.MessageBox.Show("Calibration type with name '" + nt_New_Name + "' already exists in list.\nOverride  '" + nt_New_Name + "'?", "Override Calibration type", MessageBoxButtons.YesNo);
										if (dlgres != DialogResult.Yes) return;
										// remove old type with same name
										CalibrationFunctionEquationWinCtrl.CalibrationEquationTypes_Default = CalibrationFunctionEquationWinCtrl.CalibrationEquationTypes_Default.Remove(ntx => nt_New_Name.CompareToSafe(ntx.DisplayName) == 0);
										Replace = true;
									}
									// Copies the name and icon edited in the dialog into the new
									// NamedType before it is appended.
									nt_New.CopyFrom(uii);
									CalibrationFunctionEquationWinCtrl.CalibrationEquationTypes_Default = CalibrationFunctionEquationWinCtrl.CalibrationEquationTypes_Default.Append(new[] { nt_New });
									ProgressStatusRequest("Calibration function type '" + uii.Name + "' " + (Replace ? "replaced" : "added") + ".");
								}
							}
							catch (Exception exp)
							{
								ExceptionRequest(this.GetType().Name + ".ToolStripMenuItem_AddAsUniversalCalibration: Exception adding alibration function type.", exp);
							}
						},
						false,
						CalibrationFunction.IsNotNullAndValid(),
						cmx.Description() + "\nwhere f is the currently used \n'" + CalibrationFunction.Name + "' calibration\nincluding all parameters.")).AddTo(mi_AddCalibrationTypes);
			}
			catch (Exception exp)
			{
				// A failure while building items still returns the array, which holds the parent
				// item if it was added before the failure.
				ExceptionRequest(GetType().Name + ".ToolStripMenuItem_AddAsUniversalCalibration: Exception generating menu items.", exp);
			}
			return mis.ToArray(typeof(ToolStripMenuItem)) as ToolStripMenuItem[];
		}

		/// <summary>
		/// Creates a clone/deep copy.
		/// </summary>
		public override Object Clone()
		{
			// Delegates to the copy constructor, which clones the calibration function.
			return new TreatmentObject_FilmCalibration(this);
		}

		/// <summary>
		/// Reentrancy guard: a listener that changes cf again during ContentChanged does not start
		/// a nested round of events.
		/// </summary>
		private bool cf_ContentChangedActive = false;
		private void cf_ContentChanged(object sender, EventArgs e)
		{
			if (cf_ContentChangedActive) return;
			cf_ContentChangedActive = true;
			try
			{
				ContentChanged?.Invoke(this, EventArgs.Empty);
				CalibrationFunctionContentChanged?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception exp)
			{
				ExceptionRequest(GetType().Name + ".cf_ContentChanged: Exception handling CalibrationFunction event.", exp);
			}
			finally
			{
				// Cleared in finally so a listener's exception does not leave later change
				// notifications blocked.
				cf_ContentChangedActive = false;
			}
		}
	}
}
