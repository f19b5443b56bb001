/*
 * Saves, restores and keeps in sync the state of a film-scan control that shows one exposed
 * bitmap, a selected region on it, charts of that region and a calibration that converts color
 * values into a target quantity. GetObjectData and SetObjectData write and read the child controls
 * and settings under numbered keys, and the two must use the same keys in the same order. Most
 * property setters store a backing field, push the new value into child controls or schedule a
 * recomputation, and then raise a matching Changed event. SetObjectDataActive guards against
 * re-entry during a restore. CalibrationPoints keeps the red, green, blue and target rows aligned
 * by index, and every reordering applies one permutation to all of them.
 */
using Numerics;
using Basics;
using BasicsWinCtrl;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
	[LicenseProvider(typeof(BaseLicenseProvider))]
	public partial class SingleExposureQuickScanWinCtrl : BaseControl, IBitmapManagedRef, IRecurSerializable
	{
		#region IRecurSerializable
		/// <summary>
		/// Writes each value under prefix + "_" + number. Child controls use keys 1 to 11 and
		/// scalar settings use 20 to 42. For example, prefix "Main" stores un_DoseAve under
		/// "Main_1" and CalibrationFunction under "Main_20". Enums are stored as int, and the
		/// equation type and target unit are stored by Name, so SetObjectData must look them up
		/// again.
		/// </summary>
		public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";
			un_DoseAve.GetObjectData(prefix + 1.ToString(), info, context);
			un_DoseMin.GetObjectData(prefix + 2.ToString(), info, context);
			un_DoseMax.GetObjectData(prefix + 3.ToString(), info, context);
			un_DoseStdDev.GetObjectData(prefix + 4.ToString(), info, context);
			hg_Histogram.GetObjectData(prefix + 5.ToString(), info, context);
			ct_CalibrationTable.GetObjectData(prefix + 6.ToString(), info, context);
			cf_CalibrationChart.GetObjectData(prefix + 7.ToString(), info, context);
			TwainConfigurationManager.GetObjectData(prefix + 8.ToString(), info, context);
			bc2d_Contour.GetObjectData(prefix + 9.ToString(), info, context);
			bim_IsoMap.GetObjectData(prefix + 10.ToString(), info, context);
			iwa_Image.GetObjectData(prefix + 11.ToString(), info, context);

			info.AddValue(prefix + 20.ToString(), CalibrationFunction);
			info.AddValue(prefix + 21.ToString(), CalibrationEquationType.Name);
			info.AddValue(prefix + 22.ToString(), CalibrationFunctionFileNameLastKnown);
			info.AddValue(prefix + 23.ToString(), BitmapRegionSelector);
			info.AddValue(prefix + 24.ToString(), (int)Calibration_ColorChannel);
			info.AddValue(prefix + 25.ToString(), CalibrationAutoSynchronize);
			info.AddValue(prefix + 26.ToString(), UnitIdTarget.Name);
			info.AddValue(prefix + 27.ToString(), UnitIdTargetLocked);
			info.AddValue(prefix + 28.ToString(), (int)sc_SplitPanelImage.Orientation);
			info.AddValue(prefix + 29.ToString(), (int)DisplayMode);
			info.AddValue(prefix + 30.ToString(), (bool)LockCalibration);
			info.AddValue(prefix + 31.ToString(), (bool)LockColorChannel);
			info.AddValue(prefix + 32.ToString(), (bool)ColorRangeSpreading);
			info.AddValue(prefix + 40.ToString(), 0);
			info.AddValue(prefix + 41.ToString(), UsePatientId);
			info.AddValue(prefix + 42.ToString(), UsePixelStatMinMax);
		}

		/// <summary>
		/// Reads back the keys written by GetObjectData. The new display mode is kept in a local
		/// and applied only after the guard flag is cleared and the UI refresh has been queued. If
		/// a read throws, the finally block clears the flag and the exception propagates, so the
		/// later steps are skipped.
		/// </summary>
		public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			#region Guard (SetObjectDataActive)
			// A nested call, for example one triggered by a property setter during the restore,
			// returns at once without reading anything.
			if (SetObjectDataActive) return;
			SetObjectDataActive = true;
			var DisplayMode_new = DisplayMode;
			#endregion
			try
			{
				// The prefix is extended exactly as in GetObjectData, so every key has the same
				// form in both methods.
				prefix += "_";
				un_DoseAve.SetObjectData(prefix + 1.ToString(), info, context);
				un_DoseMin.SetObjectData(prefix + 2.ToString(), info, context);
				un_DoseMax.SetObjectData(prefix + 3.ToString(), info, context);
				un_DoseStdDev.SetObjectData(prefix + 4.ToString(), info, context);
				hg_Histogram.SetObjectData(prefix + 5.ToString(), info, context);
				ct_CalibrationTable.SetObjectData(prefix + 6.ToString(), info, context);
				cf_CalibrationChart.SetObjectData(prefix + 7.ToString(), info, context);
				TwainConfigurationManager.SetObjectData(prefix + 8.ToString(), info, context);
				bc2d_Contour.SetObjectData(prefix + 9.ToString(), info, context);
				bim_IsoMap.SetObjectData(prefix + 10.ToString(), info, context);
				iwa_Image.SetObjectData(prefix + 11.ToString(), info, context);

				// The "as" cast gives null when the stored object is not a CalibrationFunction.
				// The setter accepts null and then leaves UnitIdTarget unchanged.
				CalibrationFunction = info.GetValue(prefix + 20.ToString(), typeof(CalibrationFunction)) as CalibrationFunction;
				var CalibrationEquationType_Name = info.GetString(prefix + 21.ToString());

				// Restore CalibrationEquationType:
				var EquationType = CalibrationEquationTypes.First(tx => (tx.Name == CalibrationEquationType_Name));

				// A null lookup result keeps the current equation type, so an unknown stored name
				// does not clear it.
				if (EquationType != null)
					CalibrationEquationType = EquationType;

				CalibrationFunctionFileNameLastKnown = info.GetString(prefix + 22.ToString());
				BitmapRegionSelector = info.GetValue(prefix + 23.ToString(), typeof(BitmapRegionSelector)) as BitmapRegionSelector;
				Calibration_ColorChannel = (ColorChannel)info.GetInt32(prefix + 24.ToString());
				CalibrationAutoSynchronize = info.GetBoolean(prefix + 25.ToString());
				var UnitIdTarget_Name = info.GetString(prefix + 26.ToString());

				// Restore UnitIdTarget:
				var UnitId = UnitIdTarget_Allowed.First(uix => (uix.Name == UnitIdTarget_Name));

				// A null lookup result keeps the current target unit, just as for the equation
				// type.
				if (UnitId != null)
					UnitIdTarget = UnitId;

				UnitIdTargetLocked = info.GetBoolean(prefix + 27.ToString());
				// The split orientation and, below, the display mode were stored as int and are
				// cast back to their enums without a range check.
				sc_SplitPanelImage.Orientation = (SplitContainerWinCtrl.PanelOrientation)info.GetInt32(prefix + 28.ToString());
				DisplayMode_new = (DisplayModes)info.GetInt32(prefix + 29.ToString());
				LockCalibration = info.GetBoolean(prefix + 30.ToString());
				LockColorChannel = info.GetBoolean(prefix + 31.ToString());
				ColorRangeSpreading = info.GetBoolean(prefix + 32.ToString());
				var TabPageIndex = info.GetInt32(prefix + 40.ToString());
				UsePatientId = info.GetBoolean(prefix + 41.ToString());
				UsePixelStatMinMax = info.GetBoolean(prefix + 42.ToString());
			}
			finally
			{
				// Clearing the flag in finally keeps a failed restore from blocking every later
				// SetObjectData call.
				SetObjectDataActive = false;
			}

			// The UI refresh runs only once the control is loaded, and it goes through
			// InvokeSmart. Measured data are invalidated only when a non-empty bitmap is assigned.
			if (Loaded)
			{
				InvokeSmart
				(
					(ss, ee) =>
					{
						UpdateUnitIdTarget();
						UpdateOperationMode();
						UpdateColor();
						if (!BitmapManaged.IsNullOrEmpty())
							es_UpdateMeasuredData.Invalidate();
					}
				);
			}

			// This is assigned outside the guard, so the DisplayMode setter runs its full layout
			// switch. If the mode is unchanged, the setter returns early.
			DisplayMode = DisplayMode_new;

			// The last-known calibration file is reopened only when the path is set and the file
			// still exists. Otherwise the deserialized function is left in place.
			if (CalibrationFunctionFileNameLastKnown != null && File.Exists(CalibrationFunctionFileNameLastKnown))
				OpenCalibrationFile(CalibrationFunctionFileNameLastKnown);

			// A lock without a valid calibration function is released, so the user can calibrate
			// again.
			if (!CalibrationFunction_.IsNotNullAndValid())
				LockCalibration = false; // Calibration is locked, but calibration file is not given.
		}
		#endregion

		#region Properties
		#region BitmapManaged
		/// <summary>
		/// Reference to BitmapManaged of the class.
		/// </summary>
		public BitmapManaged BitmapManaged
		{
			get => BitmapManaged_;
			set
			{
				// Reference equality: assigning the same object again neither reruns the setup nor
				// raises BitmapManagedChanged.
				if (BitmapManaged_ == value) return;
				BitmapManaged_ = value;
				if (!BitmapManaged_.IsNullOrEmpty())
				{
					// If the bitmap has no frames, or all of its frames are null or empty, it gets
					// a clone of the current region selector, so Frames[0] exists for the steps
					// below.
					if (BitmapManaged_.Frames == null
						|| (~BitmapManaged_.Frames).Filter(brsx => !brsx.IsNullOrEmpty()).Length == 0)
					{
						RectangleF RectangleFPrev = BitmapRegionSelector_.FrameClientControl;
						BitmapManaged_.Frames = new[] { BitmapRegionSelector.Clone() as BitmapRegionSelector, };
					}
					// An empty first frame is replaced by a rectangle derived from the bitmap size
					// through ShrinkRelative(0.30f, 0.30f). A frame that reaches outside the
					// bitmap is restricted to the bitmap rectangle shrunk by 5.
					if (BitmapManaged_.Frames[0].Frame.IsEmpty)
						BitmapManaged_.Frames[0].Frame = BitmapManaged_.Size.ToSizeF().ToRectangleF().ShrinkRelative(0.30f, 0.30f);
					else if (!BitmapManaged_.Size.ToRectangle().ToRectangleF().Contains(BitmapManaged_.Frames[0].Frame))
						BitmapManaged_.Frames[0].Frame = BitmapManaged_.Frames[0].Frame.Restrict(BitmapManaged_.Size.ToRectangle().Shrink(5));
					Bitmap64 = BitmapManaged_.Bitmap64;
					BitmapManaged_Resolution_dpi = BitmapManaged_.ImageContext.ImageInfo.Resolution;
					if (BitmapManaged_.ImageContext.SourceInfo.IsNotNullAndValid())
						BitmapManaged_ScannerHeader = BitmapManaged_.ImageContext.SourceInfo.ToScannerHeader();
					// The selector becomes the bitmap's own first frame, so region edits in the
					// image view act on that frame. The BitmapRegionSelector setter rewires the
					// event handlers for it.
					BitmapRegionSelector = BitmapManaged_.Frames[0];
					ProgressStatusRequest("Bitmap '" + BitmapManaged_.Name + "' assigned" + (BitmapManaged_.Uri != null && BitmapManaged_.Uri.IsFile ? " (" + Path.GetFileName(BitmapManaged_.Uri.AbsoluteOrFilePath()) + ")" : "") + ".");
				}
				else
				{
					// A null or empty bitmap clears the derived bitmap values and detaches the
					// selector's coordinate transition.
					Bitmap64 = null;
					BitmapManaged_Resolution_dpi = PointF.Empty;
					BitmapRegionSelector_.CoordinateTransition = null;
				}
				// UpdateBitmapManaged runs in both branches before subscribers hear of the change.
				UpdateBitmapManaged();
				if (BitmapManagedChanged != null)
					BitmapManagedChanged.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler BitmapManagedChanged;
		#endregion

		#region PixelFormat_Acceptable
		/// <summary>
		/// BitmapManaged pixel formats which are acceptable. 
		/// Because Format16bppGrayScale images are not properly supported, they are rejected unless BitmapManaged.PixelFormatLoadable_16bppGray is set.
		/// </summary>
		public EnumSet<PixelFormat> PixelFormat_Acceptable
		{
			get
			{
				// The default set is cloned so that adding formats here never changes the
				// defaults. The 24bpp flag admits three RGB formats at once.
				var Result = PixelFormat_Acceptable_Default.Clone();
				if (BitmapManaged.PixelFormatLoadable_16bppGray)
					Result.Add(PixelFormat.Format16bppGrayScale);
				if (BitmapManaged.PixelFormatLoadable_24bppRgb)
				{
					Result.Add(PixelFormat.Format24bppRgb);
					Result.Add(PixelFormat.Format32bppRgb);
					Result.Add(PixelFormat.Format32bppArgb);
				}
				return Result;
			}
		}
		#endregion

		#region CalibrationFunction_Name
		private string CalibrationFunction_Name_Get()
		{
			// An empty or whitespace-only text box falls back to a default name built from the
			// user name and the current time.
			return !tb_Calibration.Text.IsNullOrTrimmedEmpty() ? tb_Calibration.Text : CalibrationFunctionNameDefault; // Do not use CalibrationFunction.Name; the user might have renamed it by direct editing.
		}
		#endregion

		#region CalibrationPointsSortAscending
		/// <summary>
		/// Sorts the calibration measurements by the active color channel in ascending order. The
		/// same permutation is then applied to the calibration bitmaps and to the red, green, blue
		/// and target rows, so each position still describes one exposure. For example, red values
		/// 0.8, 0.2, 0.5 become 0.2, 0.5, 0.8, and the bitmap and other entries at those positions
		/// move with them.
		/// </summary>
		private void CalibrationPointsSortAscending()
		{
			// Calibration_ColorChannel is coerced to red, green or blue, so this always yields one
			// of the three channel rows.
			var CalibrationPointIndex_SortColor = CalibrationPointIndexSyncColorChannel(Calibration_ColorChannel);
			var NumPoints = 0;
			if (CalibrationPoints[CalibrationPointIndex_SortColor] != null)
				NumPoints = CalibrationPoints[CalibrationPointIndex_SortColor].Length;
			var Indices = CalibrationPoints[CalibrationPointIndex_SortColor].SortIndex(NumPoints, (dx1, dx2) => dx1.CompareTo(dx2));
			BitmapManagedCalibration = BitmapManagedCalibration.SortFromIndex(Indices);
			bms_ImageHistory.BitmapManagedArray = BitmapManagedCalibration;
			// The selection is looked up again after the reorder, because the current bitmap's
			// position may have changed.
			bms_ImageHistory.BitmapManagedSelectedIndex = BitmapManagedCalibration.IndexOf(BitmapManaged);
			CalibrationPoints[CalibrationPointIndices.Red] = CalibrationPoints[CalibrationPointIndices.Red].SortFromIndex(Indices);
			CalibrationPoints[CalibrationPointIndices.Green] = CalibrationPoints[CalibrationPointIndices.Green].SortFromIndex(Indices);
			CalibrationPoints[CalibrationPointIndices.Blue] = CalibrationPoints[CalibrationPointIndices.Blue].SortFromIndex(Indices);
			CalibrationPoints[CalibrationPointIndices.Target] = CalibrationPoints[CalibrationPointIndices.Target].SortFromIndex(Indices);
			// A new container is built from the sorted rows before it is handed to the calibration
			// table.
			CalibrationPoints = new Basics.ArrayOfAnyType<CalibrationPointIndices, double[]>(CalibrationPoints.ToIndexArray(), CalibrationPoints.ToObjectArray());
			ct_CalibrationTable.CalibrationPointsAssign(CalibrationPoints, null);
		}
		#endregion

		#region Calibration_ColorChannel
		/// <summary>
		/// Color channel for calibration.
		/// Valid values are ColorChannel.Red, ColorChannel.Green and ColorChannel.Blue. 
		/// All others are converted to ColorChannel.Red.
		/// </summary>
		public ColorChannel Calibration_ColorChannel
		{
			get => Calibration_ColorChannel_;
			set
			{
				// Any value other than red, green or blue becomes red before the equality check.
				// For example, assigning a non-RGB channel while red is already set returns
				// without raising an event.
				switch (value)
				{
					case ColorChannel.Red:
					case ColorChannel.Green:
					case ColorChannel.Blue:
						break;
					default:
						value = ColorChannel.Red;
						break;
				}
				if (Calibration_ColorChannel_ == value)
					return;
				Calibration_ColorChannel_ = value;
				UpdateButtons();
				// Points are re-sorted only in calibrate mode, with auto-synchronization on, and
				// only when the table reports that all points are assigned.
				if (OperationMode == OperationModes.Calibrate && CalibrationAutoSynchronize && CalibrationTableWinCtrl.CalibrationPointsFullyAssigned(CalibrationPoints))
					CalibrationPointsSortAscending();
				es_UpdateMeasuredData.Invalidate();
				// The contour and iso-map channels are set through InvokeSmart.
				InvokeSmart
				(
					(ss, ee) =>
					{
						bc2d_Contour.ColorChannel = Calibration_ColorChannel_;
						bim_IsoMap.ColorChannel = Calibration_ColorChannel_;
					}
				);
				if (Calibration_ColorChannel_Changed != null)
					Calibration_ColorChannel_Changed.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler Calibration_ColorChannel_Changed;
		#endregion

		#region CalibrationFunction
		public CalibrationFunction CalibrationFunction
		{
			get => CalibrationFunction_;
			set
			{
				try
				{
					// object.Equals handles null on either side, so assigning null twice is a
					// no-op.
					if (object.Equals(CalibrationFunction_, value)) return;
					CalibrationFunction_ = value;
					// A null function keeps the current target unit. A non-null function imposes
					// its own unit.
					if (value != null) // Preserve any specific target quantity
						UnitIdTarget = value.UnitId;
					cf_CalibrationChart.CalibrationFunction = CalibrationFunction_;
					// When the calibration table's change handler is active, the bitmap and
					// operation-mode refresh is skipped here.
					if (!ct_CalibrationTable_CalibrationPointsChangedActive)
					{
						UpdateBitmapManaged();
						UpdateOperationMode();
					}
					if (CalibrationFunctionChanged != null)
						CalibrationFunctionChanged.Invoke(this, EventArgs.Empty);
				}
				catch (Exception ex)
				{
					// Failures are reported rather than thrown. The backing field may already hold
					// the new value at that point.
					ExceptionRequest("SingleExposureQuickScanWinCtrl.CalibrationFunction_set: Exception assigning calibration function '" + value + "'.", ex);
				}
			}
		}
		public event EventHandler CalibrationFunctionChanged;
		#endregion

		#region CalibrationFunctionNameDefault
		private string CalibrationFunctionNameDefault
		{
			// The name is built afresh on every read from the user name and the current time, at
			// minute resolution.
			get => "Calibration (" + Environment.UserName + ") " + DateTime.Now.ToString("yyyy-MM-dd HH-mm");
		}
		#endregion

		#region CalibrationFunctionFileNameLastKnown
		public string CalibrationFunctionFileNameLastKnown
		{
			get => CalibrationFunctionFileNameLastKnown_;
			set
			{
				// The value is compared as a string, and the event fires only on an actual change.
				if (CalibrationFunctionFileNameLastKnown_ == value)
					return;
				CalibrationFunctionFileNameLastKnown_ = value;
				if (CalibrationFunctionFileNameLastKnownChanged != null)
					CalibrationFunctionFileNameLastKnownChanged.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler CalibrationFunctionFileNameLastKnownChanged;
		#endregion

		#region LockColorChannel
		public bool LockColorChannel
		{
			get => LockColorChannel_;
			set
			{
				if (LockColorChannel_ == value)
					return;
				LockColorChannel_ = value;
				UpdateButtons();
				if (LockColorChannelChanged != null)
					LockColorChannelChanged.Invoke(this, EventArgs.Empty);
			}
		}
		public event EventHandler LockColorChannelChanged;
		#endregion

		#region LockCalibration
		public bool LockCalibration
		{
			get => LockCalibration_;
			set
			{
				if (LockCalibration_ == value)
					return;
				LockCalibration_ = value;
				// Refreshes the calibration button so it reflects the lock.
				bt_Calibration_Update();
				if (LockCalibrationChanged != null)
					LockCalibrationChanged.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler LockCalibrationChanged;
		#endregion

		#region CalibrationEquationType
		public Type CalibrationEquationType
		{
			get => CalibrationEquationType_;
			// There is no equality check, so every assignment, including one during a restore,
			// reruns the calibration-table handler when the control is loaded and raises the
			// event.
			private set
			{
				CalibrationEquationType_ = value;
				if (Loaded)
					InvokeSmart(ct_CalibrationTable_CalibrationPointsChanged);
				UpdateButtons();
				if (CalibrationEquationTypeChanged != null)
					CalibrationEquationTypeChanged.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler CalibrationEquationTypeChanged;
		#endregion

		public BitmapRegionSelector BitmapRegionSelector
		{
			get => BitmapRegionSelector_;
			set
			{
				// A null value is replaced by a fresh selector with a yellow, empty frame, so the
				// backing field is never null after assignment.
				if (value == null)
				{
					value = new BitmapRegionSelector();
					value.FrameColor = Color.Yellow;
					value.Frame = RectangleF.Empty;
				}
				// The old selector's handlers, client control and exception forwarding are removed
				// first, so it stops reacting once it is replaced.
				if (BitmapRegionSelector_ != null)
				{
					BitmapRegionSelector_.FrameChanged -= BitmapRegionSelector_FrameChanged;
					BitmapRegionSelector_.ShapeChanged -= BitmapRegionSelector_ShapeChanged;
					BitmapRegionSelector_.ClientControl = null;
					ExceptionInvoker_Remove(BitmapRegionSelector_);
				}
				BitmapRegionSelector_ = value;
				if (BitmapRegionSelector_ != null)
				{
					// The new selector takes its stretch factor and client control from the image
					// view. Frame dragging is turned off.
					BitmapRegionSelector_.StretchFactor = iwa_Image.StretchFactor;
					BitmapRegionSelector_.CursorControlInFrameOnly = false;
					BitmapRegionSelector_.FrameDraggingAllowed = false;
					BitmapRegionSelector_.ClientControl = iwa_Image.ClientControl;
					ExceptionInvoker_Add(BitmapRegionSelector_);
					BitmapRegionSelector_.FrameChanged += BitmapRegionSelector_FrameChanged;
					BitmapRegionSelector_.ShapeChanged += BitmapRegionSelector_ShapeChanged;
				}
				if (BitmapRegionSelectorChanged != null)
					BitmapRegionSelectorChanged.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler BitmapRegionSelectorChanged;

		/// <summary>
		/// Defines the operation mode, either OperationMode.Measure or OperationMode.Calibrate.
		/// Setting this will enable/disable proper pages in the tab control.
		/// </summary>
		public OperationModes OperationMode
		{
			get => OperationMode_;
			private set
			{
				// Undefined enum values fall back to Measure.
				if (!Enum.IsDefined(typeof(OperationModes), value))
					value = OperationModes.Measure;
				// When the mode was Calibrate, the name in the text box is copied into the
				// function before the mode changes, so edits to the name are kept.
				if (OperationMode_ == OperationModes.Calibrate && CalibrationFunction_ != null)
					CalibrationFunction_.Name = CalibrationFunction_Name_Get(); // Preserve any calibration function name
				OperationMode_ = value;
				// Entering calibrate mode with no calibration points clears the calibration data.
				// Every assignment refreshes the UI, even if the mode is unchanged.
				if (OperationMode_ == OperationModes.Calibrate && CalibrationPoints.Length == 0)
					ClearCalibrationData();
				InvokeSmart(UpdateOperationMode);
				if (OperationModeChanged != null)
					OperationModeChanged.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler OperationModeChanged;

		#region UnitIdTarget
		/// <summary>
		/// Calibration target volume measure.
		/// </summary>
		public IUnitId UnitIdTarget
		{
			get => UnitIdTarget_;
			set
			{
				// A null value falls back to the calibration function's default unit.
				if (value == null)
					value = CalibrationFunction.UnitIdDefault;
				// Units are compared by Guid, so a different instance with the same Guid is
				// treated as unchanged. UnitIdTarget_ must be non-null before the first
				// assignment.
				if (UnitIdTarget_.Guid == value.Guid)
					return;
				UnitIdTarget_ = value;
				UpdateUnitIdTarget();
				ProgressStatusRequest("Calibration target quantity changed to '" + UnitIdTarget.Name + "' (" + UnitIdTarget.SI.ShortName + ").");
				if (UnitIdTargetChanged != null)
					UnitIdTargetChanged.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler UnitIdTargetChanged;
		#endregion

		#region UnitIdTargetLocked
		/// <summary>
		/// Locks the calibration target quantity.
		/// </summary>
		public bool UnitIdTargetLocked
		{
			get => UnitIdTargetLocked_;
			set
			{
				// The status message says "locked" or "unlocked" according to the new value.
				if (UnitIdTargetLocked_ != value)
				{
					UnitIdTargetLocked_ = value;
					ProgressStatusRequest("Calibration target quantity '" + UnitIdTarget.Name+ "' (" + UnitIdTarget.SI.ShortName + ") " + (UnitIdTargetLocked_ ? "" : "un") + "locked.");
					if (UnitIdTargetLockedChanged != null)
						UnitIdTargetLockedChanged.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler UnitIdTargetLockedChanged;
		#endregion

		#region ColorRangeSpreading
		public bool ColorRangeSpreading
		{
			get => ColorRangeSpreading_;
			set
			{
				if (ColorRangeSpreading_ == value)
					return;
				ColorRangeSpreading_ = value;
				// Keeps the toggle button in step with the value and schedules an image redraw.
				bt_ImageColorRangeSpreading.State = ColorRangeSpreading;
				UpdateButtons();
				es_UpdateImage.Invalidate();
				if (ColorRangeSpreadingChanged != null)
					ColorRangeSpreadingChanged.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler ColorRangeSpreadingChanged;
		#endregion

		#region ImageAutoFitMode
		public BitmapManagedTool_AutoFitModes ImageAutoFitMode
		{
			// Both the value and its change event are forwarded to the image view, so subscribers
			// attach directly to iwa_Image.
			get => iwa_Image.AutoFitMode;
			set => iwa_Image.AutoFitMode = value;
		}
		public event System.EventHandler ImageAutoFitModeChanged
		{
			add => iwa_Image.AutoFitModeChanged += value;
			remove => iwa_Image.AutoFitModeChanged -= value;
		}
		#endregion

		#region DisplayMode
		public DisplayModes DisplayMode
		{
			get => DisplayMode_;
			set
			{
				try
				{
					if (DisplayMode_ == value)
						return;
					DisplayMode_ = value;
					// Single-chart modes put bc_Dummy into the unused panel and hide that panel.
					// Two-chart modes show both panels.
					switch (DisplayMode_)
					{
						case DisplayModes.Histogram:
							sc_Charts.Panel2 = bc_Dummy;
							sc_Charts.Panel1 = hg_Histogram;
							sc_Charts.HidePanel2 = true;
							sc_Charts.HidePanel1 = false;
							break;
						case DisplayModes.Contour:
							sc_Charts.Panel1 = bc_Dummy;
							sc_Charts.Panel2 = bc2d_Contour;
							sc_Charts.HidePanel1 = true;
							sc_Charts.HidePanel2 = false;
							break;
						case DisplayModes.IsoMap:
							sc_Charts.Panel1 = bc_Dummy;
							sc_Charts.Panel2 = bim_IsoMap;
							sc_Charts.HidePanel1 = true;
							sc_Charts.HidePanel2 = false;
							break;
						case DisplayModes.HistogramAndIsoMap:
							sc_Charts.Panel1 = hg_Histogram;
							sc_Charts.Panel2 = bim_IsoMap;
							sc_Charts.HidePanel1 = false;
							sc_Charts.HidePanel2 = false;
							break;
						case DisplayModes.ContourAndIsoMap:
							sc_Charts.Panel2 = bim_IsoMap;
							sc_Charts.Panel1 = bc2d_Contour;
							sc_Charts.HidePanel1 = false;
							sc_Charts.HidePanel2 = false;
							break;
						// Any value not matched above gets the histogram-and-contour layout.
						default: // So for DisplayModes.HistogramAndContour
							sc_Charts.Panel1 = hg_Histogram;
							sc_Charts.Panel2 = bc2d_Contour;
							sc_Charts.HidePanel1 = false;
							sc_Charts.HidePanel2 = false;
							break;
					}
					// The iso map is paused whenever it is not visible, and contour or iso-map
					// recomputation is scheduled only for the charts that are shown.
					bim_IsoMap.Pause = DisplayMode_ != DisplayModes.IsoMap && DisplayMode_ != DisplayModes.HistogramAndIsoMap && DisplayMode_ != DisplayModes.ContourAndIsoMap;
					if (DisplayMode_ == DisplayModes.Contour || DisplayMode_ == DisplayModes.HistogramAndContour || DisplayMode_ == DisplayModes.ContourAndIsoMap)
						es_UpdateContour.Invalidate();
					if (DisplayMode_ == DisplayModes.IsoMap || DisplayMode_ == DisplayModes.HistogramAndIsoMap || DisplayMode_ == DisplayModes.ContourAndIsoMap)
						es_UpdateIsoMap.Invalidate();
					ProgressStatusRequest("Chart display mode changed to '" + DisplayMode_.DisplayName() + "'.");
					if (DisplayModeChanged != null)
						DisplayModeChanged.Invoke(this, EventArgs.Empty);
				}
				catch (Exception ex)
				{
					// Layout failures are reported, not thrown. DisplayMode_ may already hold the
					// new value.
					ExceptionRequest("SingleExposureQuickScanWinCtrl.set_DisplayMode: Exception assigning display mode '" + value.DisplayName()+ "'.", ex);
				}
			}
		}

		public event EventHandler DisplayModeChanged;
		#endregion
		#endregion

		#region Methods
		/// <summary>
		/// Red, green and blue map to their rows. Any other channel gives -1 cast to the enum,
		/// which the caller detects with Enum.IsDefined.
		/// </summary>
		private CalibrationPointIndices CalibrationPointIndexSyncColorChannel(ColorChannel SyncColorChannel)
		{
			switch (SyncColorChannel)
			{
				case ColorChannel.Red:
					return CalibrationPointIndices.Red;
				case ColorChannel.Green:
					return CalibrationPointIndices.Green;
				case ColorChannel.Blue:
					return CalibrationPointIndices.Blue;
				default:
					return (CalibrationPointIndices)(-1);
			}
		}

		#region CalibrationPoints_SynchronizedTarget
		/// <summary>
		/// Controls CalibrationPoints[CalibrationPointIndex.Target], which may be coupled to a particular color channel.
		/// </summary>
		/// <param name="SyncColorChannel">Color channel to which the target values should be coupled; to be set according to CalibrationAutoSynchronize and CalibrationPointIndexSyncColorChannel(Calibration_ColorChannel).</param>
		private double[] CalibrationPoints_SynchronizedTarget
		(
			ColorChannel SyncColorChannel, 
			bool CalibrationColorTargetReverseProportional,
			Basics.ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints // The calibration points only needed to resynchronize targets.
		)
		{
			try
			{
				// The target row is returned unchanged unless the channel is a regular RGB channel
				// and the container has at least four rows.
				if (!((SyncColorChannel).ToColorsRGB().IsRegularRGB() && (CalibrationPoints != null) && CalibrationPoints.Length >= 4))
					return CalibrationPoints[CalibrationPointIndices.Target];
				var CalibrationPointIndex_SyncColor = CalibrationPointIndexSyncColorChannel(SyncColorChannel);
				// A channel with no matching row is reported and the unmodified target row is
				// returned.
				if (!Enum.IsDefined(typeof(CalibrationPointIndices), CalibrationPointIndex_SyncColor))
				{
					ExceptionRequest("SingleExposureQuickScanWinCtrl.CalibrationPoints_SynchronizedTarget: Unhandled syncronization channel = " + SyncColorChannel.DisplayName()+ ".");
					return CalibrationPoints[CalibrationPointIndices.Target];
				}
				var NumPoints = CalibrationPoints[CalibrationPointIndex_SyncColor].Length;
				// Computes the sort order of the sync channel's readings.
				var Indices = CalibrationPoints[CalibrationPointIndex_SyncColor].SortIndex(NumPoints, (dx1, dx2) => dx1.CompareTo(dx2));
				// NaN targets are dropped, the remaining targets are sorted ascending, or in the
				// reverse direction when the flag is set, and they are then arranged according to
				// the sync channel's sort order.
				return CalibrationPoints[CalibrationPointIndices.Target].Remove(double.IsNaN).Sort((dx1, dx2) => dx1.CompareTo(dx2), CalibrationColorTargetReverseProportional).SortFromIndexRevers(Indices);
			}
			catch (Exception ex)
			{
				ExceptionRequest("SingleExposureQuickScanWinCtrl.CalibrationPoints_SynchronizedTarget: Exception synchronizing calibration target and color points, SyncColorChannel = " + SyncColorChannel.DisplayName() + ".", ex);
				// On any failure the unmodified target row is returned, so callers always get an
				// array back.
				return CalibrationPoints[CalibrationPointIndices.Target];
			}
		}
		#endregion

		/// <summary>
		/// Puts the new bitmaps at the front of the history, removes earlier copies of them and
		/// trims the list to BitmapManagedHistory_LengthMax. For example, with history A, B, C,
		/// adding B gives B, A, C, and with a maximum of 2 it becomes B, A. The newest entry is
		/// then selected.
		/// </summary>
		private void BitmapManagedHistory_Add(params BitmapManaged[] BitmapManagedNew)
		{
			try
			{
				BitmapManagedHistory = BitmapManagedNew.Append(BitmapManagedHistory.Remove(BitmapManagedNew));
				if (BitmapManagedHistory.Length > BitmapManagedHistory_LengthMax)
					BitmapManagedHistory = BitmapManagedHistory.Section(0, BitmapManagedHistory_LengthMax);
				bms_ImageHistory.BitmapManagedArray = BitmapManagedHistory;
				bms_ImageHistory.BitmapManagedSelectedIndex = 0;
			}
			catch (Exception ex)
			{
				// Failures are reported rather than thrown, and the history may then be partly
				// updated.
				ExceptionRequest("SingleExposureQuickScanWinCtrl.BitmapManagedHistory_Add: Exception adding bitmap to history.", ex);
			}
		}
		#endregion
	}
}
