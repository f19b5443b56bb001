using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	/// <summary>
	/// Defines the complete set of parameters necessary to for a film calibration of film doses.
	/// </summary>
	[LicenseProvider(typeof(Basics.BaseLicenseProvider))]
	[Description("Lateral correction calibration defined by multiple film scans with multiple regions of known exposure merged to a correction factor.")]
	[DisplayName("Lateral Correction Strips")]
	public class TreatmentObject_MultipleStripLateralCorrectionCalibration : TreatmentObject, // Framework
		ITreatmentObject, // TreatmentObject
		BasicsWinCtrl.IBitmapManagedArrayRef, // Essential
		Basics.IRecurSerializable, Basics.IChangeable // Essential
		, ICloneable,
		IContextMenuStripItemsRef
	{
		#region Class Variables

		/// <summary>
		/// The default name for a correction strip.
		/// </summary>
		private const string txt_Film_Name_Default = "Correction Strip";

		/// <summary>
		/// Backing field of <see cref="FilmScan"/>.
		/// </summary>
		private BitmapManaged[] FilmScan_;

		/// <summary>
		/// Name of <see cref="FilmScan"/>, including index, assumed to be colour or single channel bitmap with radiation absorbed dose information.
		/// </summary>
		protected string txt_Film_Name = txt_Film_Name_Default;

		/// <summary>
		/// true to automatically add an additional empty <see cref="FilmScan"/> to the array when an initially empty image is ranged.
		/// </summary>
		private bool AutoAddEmptyBitmap = true;

		/// <summary>
		/// true while <see cref="UpdateBitmapManagedArray"/> is running.
		/// </summary>
		private bool UpdateBitmapManagedArrayActive = false;


		#endregion

		#region Initialization

		/// <summary>
		/// Defines the complete set of parameters necessary to for a film calibration of film doses from film.
		/// </summary>
		/// <remarks>
		/// Classes intended for object permanence use <see cref="TreatmentCaseTreeViewWinCtrl"/> functionality.
		/// </remarks>
		public TreatmentObject_MultipleStripLateralCorrectionCalibration()
			: base()
		{
			// The granted license key must equal this type's GUID string; any other key stops
			// construction.
			if (LicenseManager.Validate(typeof(TreatmentObject_MultipleStripLateralCorrectionCalibration), this).LicenseKey != typeof(TreatmentObject_MultipleStripLateralCorrectionCalibration).GUID.ToString())
				throw new Exception("License for '" + GetType().FullName + "' was not granted.");

			Initialize();
		}

		/// <summary>
		/// Defines the complete set of parameters necessary to for a film calibration of film doses from film.
		/// </summary>
		/// <param name="From">Instance to copy from.</param>
		public TreatmentObject_MultipleStripLateralCorrectionCalibration(TreatmentObject_MultipleStripLateralCorrectionCalibration From)
			: base(From)
		{
			Initialize();
			// Each bitmap is cloned so the copy and the source do not share bitmap instances; this
			// overwrites the single empty slot that Initialize created.
			if (From.FilmScan_ != null) FilmScan_ = From.FilmScan_.Convert(bmx => bmx.CloneSmart());
			UpdateBitmapManagedArray();
		}

		private void Initialize()
		{
			// Goes through the setter, so a new instance always starts with one empty, named
			// bitmap.
			FilmScan = null;
			BitmapChanged += new EventHandlerWithIndex(this_BitmapChanged);
		}

		#endregion

		#region Serialization/Deserialization

		/// <summary>
		/// <see cref="Basics.IRecurSerializable.GetObjectData"/> method serializes all properties added to a IRecurSerializable class
		/// inside a ISerializationInfo object.
		/// </summary>
		/// <param name="prefix">Generally class name using full <see cref="Type">Type</see> including <see cref="System.Type.Namespace"/>.</param>
		/// <param name="info">The object that holds the serialized object data.</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		public override void GetObjectData(string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
		{
			prefix += "_";
			// Prefix plus "1" for the base and "10" for the images; these keys must match in
			// SetObjectData or restoring fails.
			base.GetObjectData(prefix + 1, info, context);
			info.AddValue(prefix + 10, FilmScan_);
		}

		/// <summary>
		/// Default constructor required to satisfy <see cref="Basics.IRecurSerializable"/>.
		/// </summary>
		/// <param name="prefix">Generally class name using full <see cref="System.Type">Type</see> including <see cref="System.Type.Namespace"/>.</param>
		/// <param name="info">The object that holds the serialized object data.</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		public override void SetObjectData(string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
		{
			prefix += "_";
			base.SetObjectData(prefix + 1, info, context);
			// The field is assigned directly, skipping the setter, so restored bitmaps keep their
			// saved names and no change event fires during deserialization; the region types still
			// need to be reapplied.
			FilmScan_ = info.GetValue(prefix + 10, typeof(BitmapManaged[])) as BitmapManaged[];
			UpdateBitmapManagedArray();
			UpdateFilmFramesRegionTypesAvailable();
		}

		#endregion

		#region Class Properties

		/// <summary>
		/// Icon representing this class.
		/// </summary>
		public static Icon Icon
		{
			get
			{
				return Resources.Icons.PreDef.DocNew;
			}
		}

		/// <summary>
		/// Bitmap representing <see cref="RadiationAbsorbedDose"/>, assumed to be colour or single channel bitmap with radiation dose information.
		/// </summary>
		private BitmapManaged[] FilmScan
		{
			get
			{
				return FilmScan_;
			}
			set
			{
				// Null is never stored; it becomes a one-element array holding a single empty
				// bitmap, which is how reset works.
				if (value == null) value = new BitmapManaged[] { BitmapManaged.New() };
				FilmScan_ = value;

				// While UpdateFilmScan reassigns the array, the names it set on the trailing empty
				// bitmap are kept; renumbering here would overwrite them mid-update.
				if (!UpdateFilmScanActive) FilmScan_.Iterate((bmx, ix) => bmx.Name = txt_Film_Name + " #" + (ix + 1));

				// The setter order matters: the shared array view is rebuilt first, then region
				// types are assigned to the new bitmaps, and only then are listeners told of the
				// change.
				UpdateBitmapManagedArray();
				UpdateFilmFramesRegionTypesAvailable();
				if (FilmScanChanged != null) FilmScanChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Raised after <see cref="FilmScan"/> has been changed.
		/// </summary>
		private event EventHandler FilmScanChanged;


		#endregion

		#region Client Implementation

		/// <summary>
		/// Opens a group of bitmaps from files and assigns them to <see cref="FilmScan"/>.
		/// </summary>
		/// <param name="FileNames"></param>
		private void BitmapManagedOpenImageGroup(string[] FileNames)
		{
			// Opening happens before the count is taken; the count covers only the images already
			// present.
			var FilmScanOpenAdd = BitmapManaged.BitmapManagedOpenImageGroup(FileNames, this, null);

			var FilmScanNotBCX = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty());
			int len = FilmScanNotBCX.LengthSafe();
			// Uses >= 7 although the menu allows exactly seven, so reaching seven images
			// suppresses the trailing empty slot that AddBitmapManagedArray would otherwise
			// append.
			if (len + FileNames.Length >= 7) AutoAddEmptyBitmap = false;

			AddBitmapManagedArray(FilmScanOpenAdd);
		}

		/// <summary>
		/// Adds parameter bitmaps to bitmaps already in <see cref="FilmScan"/>.
		/// </summary>
		/// <remarks>
		/// Maintains optional additional empty <see cref="FilmScan"/> at end of array if <see cref="AutoAddEmptyBitmap"/> is true.
		/// </remarks>
		public void AddBitmapManagedArray(params BitmapManaged[] BitmapManagedNew)
		{
			// Null and empty bitmaps are discarded, so an open that yields nothing leaves
			// FilmScan, the history and the status text untouched.
			BitmapManagedNew = BitmapManagedNew.Filter(bmx => bmx.IsNotNullOrEmpty());
			if (BitmapManagedNew.Length == 0) return;
			ProgressStatusRequest(((BitmapManagedNew.Length).ToLongString()).CapitalizeFirst() + " bitmap" + "s".If(BitmapManagedNew.Length > 1) + " opened.");

			// Recorded in the shared recent-group history before the empty slot is appended, so
			// the history holds only real file paths.
			TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Add(BitmapManagedNew.Convert(bmx => bmx.Uri.AbsoluteOrFilePath()));

			if (AutoAddEmptyBitmap) BitmapManagedNew = BitmapManagedNew.Append(new BitmapManaged[] { BitmapManaged.New() });

			// Existing empty slots are dropped before appending, so at most the one new empty slot
			// ends up in the array.
			FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(BitmapManagedNew);
		}

		/// <summary>
		/// <see cref="Basics.IBitmapManagedArrayRef.UpdateBitmapManagedArray"/>.
		/// </summary>
		protected virtual void UpdateBitmapManagedArray()
		{
			// Prevents re-entry if assigning BitmapManagedArray triggers a callback that reaches
			// this method again.
			if (UpdateBitmapManagedArrayActive) return;
			UpdateBitmapManagedArrayActive = true;
			try
			{
				// FilmScan_ is wrapped in a read-only view; the backing field is used so that the
				// setter is not re-entered.
				BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(FilmScan_);
			}
			finally
			{
				UpdateBitmapManagedArrayActive = false;
			}
		}

		/// <summary>
		/// Assigns all available region types to every <see cref="FilmScan_"/> bitmap and sets radiation absorbed dose as the
		/// default unit of its <see cref="BitmapRegionSelector.RegionTypes.RadiationAbsorbedDose"/> regions.
		/// </summary>
		private void UpdateFilmFramesRegionTypesAvailable()
		{
			if (FilmScan_ != null)
			{
				var RegionTypesAll = Enum.GetValues(typeof(BitmapRegionSelector.RegionTypes)) as BitmapRegionSelector.RegionTypes[];
				FilmScan_.Iterate(bmx =>
				{
					bmx.FramesRegionTypesAvailable = RegionTypesAll;
					bmx.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.RadiationAbsorbedDose] = Basics.UnitId.RadiationAbsorbedDose;
                });
			}
		}

		/// <summary>
		/// true while <see cref="UpdateFilmScan"/> is running.
		/// </summary>
		private bool UpdateFilmScanActive = false;

		/// <summary>
		/// Ensures exactly one empty <see cref="FilmScan"/> bitmap is at the end of the array while fewer than seven images are present.
		/// </summary>
		private void UpdateFilmScan()
		{
			// Guards against recursion, since the FilmScan setter can raise events that call back
			// into this method.
			if (UpdateFilmScanActive) return;
			try
			{
				UpdateFilmScanActive = true;

				// The count of empty bitmaps decides the repair: none adds one trailing empty slot
				// if fewer than seven images exist, one leaves the array as is, and several keep
				// only the first empty bitmap and move it to the end.
				switch (FilmScan_.Count(bmx => bmx.IsEmpty))
				{
					case 0:
						// Assigning FilmScan below re-enters this method through the setter and
						// BitmapChanged; UpdateFilmScanActive makes that nested call return at
						// once.
						var FilmScanNotBC = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty());
						int len = FilmScanNotBC.LengthSafe();
						// Seven images is the ceiling, so with seven or more no empty slot is
						// added and AutoAddEmptyBitmap is switched off for later additions too.
						if (len >= 7) AutoAddEmptyBitmap = false;
						else AutoAddEmptyBitmap = true;
						if (AutoAddEmptyBitmap)
						{
							var bm1 = BitmapManaged.New();
							// The empty slot is numbered after the images, e.g. four images give
							// the name "Correction Strip #5".
							bm1.Name = txt_Film_Name + " #" + (FilmScanNotBC.LengthSafe() + 1);
							FilmScan = FilmScanNotBC.Append(new BitmapManaged[] { bm1 });
						}
						break;
					case 1:
						break;
					default:
						// With several empty bitmaps, the first one is reused and the others are
						// dropped by the filter below.
						var bm = FilmScan_.First(bmx => bmx.IsEmpty);
						var FilmScanNonEmpty = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty());
						bm.Name = txt_Film_Name + " #" + (FilmScanNonEmpty.LengthSafe() + 1);
						FilmScan = FilmScanNonEmpty.Append(new BitmapManaged[] { bm });
						break;
				}
			}
			catch (Exception ex)
			{
				// Failures are reported instead of rethrown, because this runs from an event
				// handler.
				ExceptionRequest(GetType().Name + ".UpdateFilmScan: Exception managing bitmaps.", ex);
			}
			finally
			{
				UpdateFilmScanActive = false;
			}
		}

		#endregion

		#region IContextMenuStripItemsRef Members

		public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
		{
			ArrayList RetVal = new ArrayList();

			#region ToolStripMenuItem_Open_FilmScan

			RetVal.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(ToolStripMenuItemIconSize), "Open multiple images from files",
				(ss, ee) =>
				{
					ProgressStatusRequest("Open image file dialog started.");

					// FileDialog
					var ofd = FileDialogs.BitmapFileSelectionDialog;
					ofd.Multiselect = true;
					ofd.Title = "Open image files";
					if (ofd.ShowDialog() != DialogResult.OK) { return; }

					// Maintain last used directory in the dialog.
					ofd.InitialDirectory = Path.GetDirectoryName(ofd.FileName);

					// If too many images would result, show a warning.
					var FilmScanNotEmpty = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty());
					int len = FilmScanNotEmpty.LengthSafe();
					// Checked before opening: existing non-empty images plus the selected files
					// may total at most seven.
					if (len + ofd.FileNames.Length > 7)
					{
						MessageBox.Show("You can only add up to seven images in total. Please try again.",
							"Too Many Images",
							MessageBoxButtons.OK,
							MessageBoxIcon.Exclamation);
						return;
					}

					// Otherwise, proceed as normal
					BitmapManagedOpenImageGroup(ofd.FileNames);
				}));

			#endregion

			#region ToolStripMenuItem_OpenRecentFileGroup

			if (TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Length > 0)
			{
				var ToolStripMenuItem_OpenRecentFileGroup = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocFilm.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Recent image file goups");
				ToolStripItemCollection ToolStripMenuItem_OpenRecentFileGroup_ToolStripItems = ToolStripMenuItem_OpenRecentFileGroup.DropDownItems;

				var tsi_files = TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray().Convert(fnex =>
				{
					var tool_strip_menu_item = BaseControl.ToolStripMenuItemNew(fnex.Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), fnex.Name,
						(ss, ee) =>
						{
							// The group is looked up by menu text when clicked, so the history
							// entry current at that moment is used.
							var FileNamesRecent = TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[(ss as ToolStripMenuItem).Text].FileNames;
							if (FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).LengthSafe() + FileNamesRecent.Length > 7)
							{
								MessageBox.Show("You can only add up to seven images in total. Please try again.",
									"Too Many Images",
									MessageBoxButtons.OK,
									MessageBoxIcon.Exclamation);
								return;
							}
							BitmapManagedOpenImageGroup(FileNamesRecent);
						});
					tool_strip_menu_item.ToolTipText = fnex.ToolTipText;
					return tool_strip_menu_item;
				});

				ToolStripMenuItem_OpenRecentFileGroup_ToolStripItems.AddRange(tsi_files);

				RetVal.Add(ToolStripMenuItem_OpenRecentFileGroup);
			}

			#endregion

			RetVal.Add(new ToolStripSeparator());

			#region ToolStripMenuItem_ResetBitmaps

			RetVal.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize), "Reset (remove images)",
				(ss, ee) =>
				{
					// The plural "s" depends on the array length, which includes empty slots, not
					// on the count shown.
					if (MessageBox.Show("Reset images, remove " + FilmScan_.Count(bmx => bmx.IsNotNullOrEmpty()).ToLongString() + " non-empty image" + "s".If(FilmScan_.Length > 1) + " from memory", "Reset images", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
					// Reset turns the empty trailing slot back on after a full set of seven had
					// switched it off.
					AutoAddEmptyBitmap = true;

					FilmScan = null; // Will add empty instance.
				}, false, FilmScan_.Length > 1));

			#endregion

			#region ToolStripMenuItem_AddNewImage

			// The add item is offered only when no null or empty bitmap is present.
			if (FilmScan.Filter(bmx => bmx.IsNullOrEmpty()).LengthSafe() == 0)
			{
				RetVal.Add(new ToolStripSeparator());

				RetVal.Add(BaseControl.ToolStripMenuItemNew(
					Resources.Icons.PreDef.BmpFilm.ToBitmap(ToolStripMenuItemIconSize).Overlay(
					Resources.Icons.PreDef.PlusBlue.ToBitmap(ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft), "Add empty image",
					(ss, ee) =>
					{
						int ix = FilmScan.Length;
						var bm = BitmapManaged.New();
						FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(new BitmapManaged[] { bm });

						int ix1 = FilmScan.Length;
						ProgressStatusRequest("Image array adjusted to have empty image at the end, new length = " + ix1 + ", old length = " + ix + ".");
					}));
			}

			#endregion

			return RetVal.ToArray(typeof(ToolStripItem)) as ToolStripItem[];
		}

		#endregion

		#region TreatmentObject Members

		/// <summary>
		/// <see cref="ContextMenuStrip.Opening"/> <see cref="ToolStripItem"/> updates.
		/// </summary>
		/// <param name="sender">The source of the event, a <see cref="ContextMenuStrip"/>.</param>
		/// <param name="args">A <see cref="CancelEventArgsWithObject{BitmapManaged}"/> that contains the event data that may be cancelled.</param>
		public override void TreatmentObject_BitmapManaged_ContextMenuStrip_Opening(object sender, CancelEventArgsWithObject<BitmapManaged> args)
		{
			var ToolStripItems = (sender as ContextMenuStrip).Items;
		}

		#endregion

		#region ICloneable Members

		/// <summary>
		/// Returns a deep copy of this instance.
		/// </summary>
		/// <returns>A deep copy of this instance.</returns>
		public override object Clone()
		{
			return new TreatmentObject_MultipleStripLateralCorrectionCalibration(this);
		}

		#endregion

		#region Event Handling

		/// <summary>
		/// Handles the BitmapChanged event.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="args">Arguments.</param>
		private void this_BitmapChanged(object sender, Basics.EventArgsWithIndex args)
		{
			UpdateFilmScan();
		}

		#endregion
	}
}
