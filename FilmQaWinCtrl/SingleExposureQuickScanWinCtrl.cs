/*
 * Partial class of a WinForms control for film quick scans. It keeps two image lists: a capped
 * image history and a calibration list. Both are shown through the same selector,
 * bms_ImageHistory. The calibration list is kept index-aligned with four parallel point arrays
 * (red, green, blue, target). A dose bitmap is derived lazily by mapping a clone of the current
 * image through the calibration function. Property setters raise change events and trigger
 * relayout. A TWAIN source is created on demand and wired to acquisition, exception and progress
 * handlers. The side panel is laid out differently for the Measure and Calibrate operation modes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Basics;
using Numerics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	//##########################################################################
	public partial class SingleExposureQuickScanWinCtrl : BaseControl, IRecurSerializable, IBitmapManagedRef
	{
		//======================================================================
		#region SingleExposureQuickScanWinCtrl

		//----------------------------------------------------------------------

		BitmapManaged BitmapManagedDose
		{
			// Computed once and cached in BitmapManagedDose_. A non-null cached value is returned
			// as is, so the mapping only runs again after BitmapManagedDose_ is set back to null.
			// When there is no image or no valid calibration, the cache is set to null.
			get
			{
				if (BitmapManagedDose_ == null)
				{
					CalibrationFunction CalibrationFunction = this.CalibrationFunction;

					if (BitmapManaged.IsNotNullOrEmpty() && (CalibrationFunction.IsNotNullAndValid()))
					{
						try
						{
							// The mapping below runs on this clone and the clone is what gets
							// cached, so BitmapManaged itself keeps its scanned pixel values.
							BitmapManaged BitmapManagedClone = BitmapManaged.Clone() as BitmapManaged;

							var BitmapColorMapFromCalibrationFunction = new BitmapColorMapFromCalibrationFunction() { CalibrationFunction = CalibrationFunction };

							BitmapColorMapFromCalibrationFunction.Map(BitmapManagedClone);

							BitmapManagedDose_ = BitmapManagedClone;
						}

						catch (Exception e)
						{
							ExceptionRequest("SingleExposureQuickScanWinCtrl.BitmapManagedToDose: Exception mapping bitmap to dose.", e);

							// Returns without caching, so the next access attempts the mapping
							// again.
							return null;
						};
					}

					else BitmapManagedDose_ = null;
				};

				return BitmapManagedDose_;
			}
		}
		//----------------------------------------------------------------------

		private void BitmapManagedHistory_RemoveAt(int Index) // Also updates BitmapManaged
		{
			// The name is read before the removal because the entry is gone afterwards.
			string RemovedBitmapName = BitmapManagedHistory[Index].Name;
			
			BitmapManagedHistory = BitmapManagedHistory.RemoveAt(Index);

			// Clamps the old selection to the shortened list. Example: 3 images with index 2
			// selected; after removal the length is 2 and min(2, 1) selects index 1. An emptied
			// list gives -1.
			int SelectedIndex = Math.Min(bms_ImageHistory.BitmapManagedSelectedIndex, BitmapManagedHistory.Length - 1);

			// The array is assigned before the index so that the index is checked against the new
			// contents; BitmapManaged is then read back from the selector.
			bms_ImageHistory.BitmapManagedArray = BitmapManagedHistory;

			bms_ImageHistory.BitmapManagedSelectedIndex = SelectedIndex;

			BitmapManaged = bms_ImageHistory.BitmapManagedSelected();

			ProgressStatusRequest("Application bitmap '" + RemovedBitmapName + "' removed.");
		}
		//----------------------------------------------------------------------

		private void BitmapManagedHistory_Clear()
		{
			// The count is captured before the list is replaced, for the status text, e.g. "3
			// images removed from history."
			int LengthLast = BitmapManagedHistory.Length;

			BitmapManagedHistory = new BitmapManaged[0];

			bms_ImageHistory.BitmapManagedArray = BitmapManagedHistory;

			BitmapManaged = null;

			ProgressStatusRequest(LengthLast.ToLongString() + " image" + LengthLast.IsPlural("s") + " removed from history.");
		}
		//----------------------------------------------------------------------

		private int BitmapManagedHistory_LengthMax
		{
			get { return BitmapManagedHistory_LengthMax_; }

			set
			{
				// The limit is at least 1, and assigning the current value does nothing, including
				// no status message.
				value = Math.Max(1, value);

				if (value == BitmapManagedHistory_LengthMax_) return;

				BitmapManagedHistory_LengthMax_ = value;

				if (BitmapManagedHistory_LengthMax_ < BitmapManagedHistory.Length)
				{
					// Trimming keeps the current bitmap even when it lies beyond the new limit.
					// Example: [A,B,C,D,E] with D current and limit 2: removing D gives [A,B,C,E],
					// the first entry [A] is kept and D is appended, giving [A,D]. Otherwise the
					// first entries up to the limit are kept.
					if (BitmapManagedHistory.IndexOf(BitmapManaged) >= BitmapManagedHistory_LengthMax_) BitmapManagedHistory = BitmapManagedHistory.Remove(BitmapManaged).Section(0, BitmapManagedHistory_LengthMax_ - 1).Append(BitmapManaged);

					else BitmapManagedHistory = BitmapManagedHistory.Section(0, BitmapManagedHistory_LengthMax_);

					bms_ImageHistory.BitmapManagedArray = BitmapManagedHistory;

					// Reselects the current bitmap, whose index may have changed through the
					// trimming.
					if (BitmapManaged != null) bms_ImageHistory.BitmapManagedSelectedIndex = BitmapManagedHistory.IndexOf(BitmapManaged);
				};

				ProgressStatusRequest(bcl_ImageHistory.Text.CapitalizeFirst() + " maximum length changed to " + BitmapManagedHistory_LengthMax_.ToLongString() + " image" + BitmapManagedHistory_LengthMax_.IsPlural("s") + ".");
			}
		}
		//----------------------------------------------------------------------
		#endregion // SingleExposureQuickScanWinCtrl

		//======================================================================
		#region For Image Calibration

		private void BitmapManagedCalibration_Add(params BitmapManaged[] BitmapManagedNew)
		{
			try
			{
				// Null or empty bitmaps are dropped first; if nothing remains, an error is
				// reported and no state changes.
				BitmapManagedNew = BitmapManagedNew.Remove(bmx => bmx.IsNullOrEmpty());

				if (BitmapManagedNew.IsNullOrEmpty())
				{
					ExceptionRequest("SingleExposureQuickScanWinCtrl.BitmapManagedCalibration_Add: Calibration image array cannot be null or empty.");

					return;
				};

				// Every added image, including one already in the list, receives a freshly
				// generated name.
				BitmapManagedNew.Iterate(bmx => bmx.Name = CalibrationImageName_New());

				// Points of images already in the list are dropped at their old index so the
				// point arrays stay aligned once the images are moved to the front.
				foreach (int iOld in BitmapManagedNew.Select(bmx => BitmapManagedCalibration.IndexOf(bmx)).Where(ix => ix >= 0).Distinct().OrderByDescending(ix => ix))
				{
					CalibrationPoints[CalibrationPointIndices.Red] = CalibrationPoints[CalibrationPointIndices.Red].RemoveAt(iOld);

					CalibrationPoints[CalibrationPointIndices.Green] = CalibrationPoints[CalibrationPointIndices.Green].RemoveAt(iOld);

					CalibrationPoints[CalibrationPointIndices.Blue] = CalibrationPoints[CalibrationPointIndices.Blue].RemoveAt(iOld);

					CalibrationPoints[CalibrationPointIndices.Target] = CalibrationPoints[CalibrationPointIndices.Target].RemoveAt(iOld);
				};

				// Moves the added images to the front: they are removed wherever they were and
				// then prepended in the order given.
				BitmapManagedCalibration = BitmapManagedCalibration.Remove(BitmapManagedNew);

				BitmapManagedCalibration = BitmapManagedNew.Append(BitmapManagedCalibration);

				// The calibration list replaces whatever the selector showed, and its first entry,
				// the first added image, becomes current.
				bms_ImageHistory.BitmapManagedArray = BitmapManagedCalibration;

				bms_ImageHistory.BitmapManagedSelectedIndex = 0;

				BitmapManaged = BitmapManagedNew[0];

				// The first frame of the now-current image serves as a template. Any calibration
				// image with no frames, or with an empty first frame, gets a CloneSmart copy of
				// it.
				BitmapRegionSelector brs = BitmapManaged_.Frames[0];

				for (int it = 0; it < BitmapManagedCalibration.Length; it++)
				{
					if (BitmapManagedCalibration[it].Frames.Length <= 0)
						BitmapManagedCalibration[it].Frames = new BitmapRegionSelector[] { brs.CloneSmart() };

					else if (BitmapManagedCalibration[it].Frames[0].IsNullOrEmpty())
					{
						var BitmapRegionSelectorArray = BitmapManagedCalibration[it].Frames.ToArray();

						BitmapRegionSelectorArray[0] = brs.CloneSmart();

						BitmapManagedCalibration[it].Frames = BitmapRegionSelectorArray;
					};
				};

				// NaN points are prepended for the added images, matching their new front
				// positions. Example: images [I1,I2] with red [r1,r2], adding X gives [X,I1,I2]
				// and red [NaN,r1,r2].
				CalibrationPoints[CalibrationPointIndices.Red] = (new double[BitmapManagedNew.Length]).AssignConst(double.NaN).Append(CalibrationPoints[CalibrationPointIndices.Red]);

				CalibrationPoints[CalibrationPointIndices.Green] = (new double[BitmapManagedNew.Length]).AssignConst(double.NaN).Append(CalibrationPoints[CalibrationPointIndices.Green]);

				CalibrationPoints[CalibrationPointIndices.Blue] = (new double[BitmapManagedNew.Length]).AssignConst(double.NaN).Append(CalibrationPoints[CalibrationPointIndices.Blue]);

				CalibrationPoints[CalibrationPointIndices.Target] = (new double[BitmapManagedNew.Length]).AssignConst(double.NaN).Append(CalibrationPoints[CalibrationPointIndices.Target]);

				// Measured data depends on the image list and points, so it is marked stale.
				es_UpdateMeasuredData.Invalidate();

				// Relayout only once the control is loaded and the list holds at most one image.
				if (Loaded && (bms_ImageHistory.BitmapManagedArray.Length <= 1)) InvokeSmart(bc_Panel_UpdateControl);
			}
			
			catch (Exception e)
			{
				ExceptionRequest("SingleExposureQuickScanWinCtrl.BitmapManagedCalibration_Add: Exception adding calibration bitmap.", e);
			};
		}
		//----------------------------------------------------------------------

		private void BitmapManagedCalibration_RemoveAt(int Index)
		{
			// Points are removed at the same index as the image so the four arrays stay aligned
			// with BitmapManagedCalibration.
			CalibrationPoints[CalibrationPointIndices.Red] = CalibrationPoints[CalibrationPointIndices.Red].RemoveAt(Index);

			CalibrationPoints[CalibrationPointIndices.Green] = CalibrationPoints[CalibrationPointIndices.Green].RemoveAt(Index);

			CalibrationPoints[CalibrationPointIndices.Blue] = CalibrationPoints[CalibrationPointIndices.Blue].RemoveAt(Index);

			CalibrationPoints[CalibrationPointIndices.Target] = CalibrationPoints[CalibrationPointIndices.Target].RemoveAt(Index);

			string RemovedBitmapName = BitmapManagedCalibration[Index].Name;

			BitmapManagedCalibration = BitmapManagedCalibration.RemoveAt(Index);

			// Same selection clamping as in the history removal: the previous index is limited to
			// the last remaining entry.
			int SelectedIndex = Math.Min(bms_ImageHistory.BitmapManagedSelectedIndex, BitmapManagedCalibration.Length - 1);

			bms_ImageHistory.BitmapManagedArray = (ArrayReadOnlyScalar<BitmapManaged>)BitmapManagedCalibration;

			bms_ImageHistory.BitmapManagedSelectedIndex = SelectedIndex;

			BitmapManaged = bms_ImageHistory.BitmapManagedSelected();

			// Pushes the shortened point arrays to the calibration table so it shows the same rows
			// as the image list.
			ct_CalibrationTable.CalibrationPointsAssign(CalibrationPoints, null);

			ProgressStatusRequest("Calibration bitmap '" + RemovedBitmapName + "' removed.");

			// Measured data is marked stale because the set of calibration points changed.
			es_UpdateMeasuredData.Invalidate();
		}
		//----------------------------------------------------------------------

		private void UpdateBitmapManagedCalibrationFrameText()
		{
			try
			{
				double[] PointsTarget = CalibrationPoints[CalibrationPointIndices.Target];

				// Rank labels need target values for every image. They are written only when
				// auto-synchronize is off, the points are fully assigned and the target count
				// equals the image count; otherwise only "#n" is written.
				if (!CalibrationAutoSynchronize && CalibrationTableWinCtrl.CalibrationPointsFullyAssigned(CalibrationPoints)
				&& !PointsTarget.IsNullOrEmpty() && (PointsTarget.Length == BitmapManagedCalibration.Length))
				{
					double[] PointsTargetSorted = PointsTarget.Clone() as double[];

					// The sorted copy is used to turn each target into a rank; the original array
					// keeps image order.
					PointsTargetSorted.Sort(false);

					// Only the first letter of the channel's display name is shown, e.g. "R" for a
					// channel whose display name starts with r.
					string ColorChannelLetter = Calibration_ColorChannel.DisplayName().CapitalizeFirst().Substring(0, 1);

					for (int iFil = 0; iFil < BitmapManagedCalibration.Length; iFil++)
					{
						// The rank is the image count minus the target's position in the sorted
						// copy. With 3 images, the value at sorted position 0 gets 3 and the value
						// at position 2 gets 1.
						BitmapManagedCalibration[iFil].Frames[0].Text = "#" + (iFil + 1).ToString()
							+ (CalibrationAutoSynchronize ? string.Empty : " - " + ColorChannelLetter + " " + (BitmapManagedCalibration.Length - PointsTargetSorted.IndexOf(PointsTarget[iFil])).ToString());
					};
				}

				else
				{
					for (int iFil = 0; iFil < BitmapManagedCalibration.Length; iFil++)
					{
						// Images without any frame are skipped here.
						if (BitmapManagedCalibration[iFil].Frames.Length > 0) BitmapManagedCalibration[iFil].Frames[0].Text = "#" + (iFil + 1).ToString();
					};
				};

				// Frame texts are drawn by the image control, so it is repainted to show them.
				iwa_Image.ImageWinCtrl.Invalidate();
			}

			catch (Exception e)
			{
				ExceptionRequest("SingleExposureQuickScanWinCtrl.UpdateBitmapManagedCalibrationFrameText: Exception updating selection frame text.", e);
			};
		}
		#endregion // For Image Calibration

		//======================================================================
		#region Twain Acquisition
		//----------------------------------------------------------------------

		public ContourLevelPalette Palette
		{
			get { return Palette_; }

			set
			{
				// PaletteActive guards against re-entry: an assignment made from a PaletteChanged
				// handler is ignored. The finally block clears the flag even when a handler
				// throws.
				if ((Palette_ == value) || (PaletteActive)) return;

				PaletteActive = true;

				try
				{
					Palette_ = value;

					if (PaletteChanged != null) PaletteChanged(this, EventArgs.Empty);
				}

				catch (Exception e)
				{
					ExceptionRequest("SingleExposureQuickScanWinCtrl.set_Palette: Exception assigning contour palette.", e);
				}

				finally { PaletteActive = false; }
			}
		}

		public event EventHandler PaletteChanged;
		//----------------------------------------------------------------------

		public bool UsePatientId
		{
			get { return UsePatientId_; }

			set
			{
				if (UsePatientId_ == value) return;

				try
				{
					if (UsePatientId_ == value) return;

					UsePatientId_ = value;

					// Relayout is needed because the patient-id row is only placed on the panel
					// when this flag is set and the mode is Measure.
					bc_Panel_UpdateControl();

					if (UsePatientIdChanged != null) UsePatientIdChanged(this, EventArgs.Empty);
				}

				catch (Exception e)
				{
					ExceptionRequest("SingleExposureQuickScanWinCtrl.set_UsePatientId: Exception assigning UsePatientId = " + value + ".", e);
				}
			}
		}

		public event EventHandler UsePatientIdChanged;
		//----------------------------------------------------------------------

		public bool UsePixelStatMinMax
		{
			get { return UsePixelStatMinMax_; }

			set
			{
				if (UsePixelStatMinMax_ == value) return;

				try
				{
					if (UsePixelStatMinMax_ == value) return;

					UsePixelStatMinMax_ = value;

					// The flag only takes effect through UpdateOperationMode, which is called
					// before listeners are notified.
					UpdateOperationMode();

					if (UsePixelStatMinMaxChanged != null) UsePixelStatMinMaxChanged(this, EventArgs.Empty);
				}

				catch (Exception e)
				{
					ExceptionRequest("SingleExposureQuickScanWinCtrl.set_UsePixelStatMinMax: Exception assigning UsePixelStatMinMax = " + value + ".", e);
				}
			}
		}

		public event EventHandler UsePixelStatMinMaxChanged;
		//----------------------------------------------------------------------

		public ITwain Twain
		{
			get
			{
				// The source is created lazily, only after the control is loaded and once
				// TwainAcquisitionWinCtrl.TwainType is set. Until then the getter returns null.
				if (Twain_ == null)
				{
					if (Loaded && (TwainAcquisitionWinCtrl.TwainType != null))
					{
						try
						{
							// Goes through the private setter so the new instance is registered
							// and its events are wired. If the created object is not an ITwain,
							// the cast yields null and the error below is reported.
							Twain = TwainAcquisitionWinCtrl.TwainType.New(this) as ITwain;

							if (Twain_ == null)
							{
								ExceptionRequest("SingleExposureQuickScanWinCtrl.Twain: Unable to instantiate object using type '" + TwainAcquisitionWinCtrl.TwainType.Name + "'.");
							};
						}

						catch (Exception e)
						{
							ExceptionRequest("SingleExposureQuickScanWinCtrl.Twain: Exception instantiating object of type '" + TwainAcquisitionWinCtrl.TwainType.Name + "'.", e);
						}
					}
				}

				return Twain_;
			}

			private set
			{
				// The old instance is unregistered from the configuration manager, its acquisition
				// events, exception invoker and progress reporter before it is replaced, so it no
				// longer calls back into this control.
				if (Twain_ != null)
				{
					TwainConfigurationManager.Remove(Twain_);
					Twain_.AcquireCancelled -= Twain_AcquireCancelled;
					Twain_.AcquireStarting -= Twain_AcquireStarting;
					Twain_.AcquiredImage -= Twain_AcquiredImage;
					Twain_.AcquireFinished -= Twain_AcquireFinished;
					ExceptionInvoker_Remove(Twain_);
					ProgressReporter_Remove(Twain_ as IProgressReporter);
				};

				Twain_ = value;

				if (Twain_ != null)
				{
					TwainConfigurationManager.Add(Twain_);
					Twain_.AcquireCancelled += Twain_AcquireCancelled;
					Twain_.AcquireStarting += Twain_AcquireStarting;
					Twain_.AcquiredImage += Twain_AcquiredImage;
					Twain_.AcquireFinished += Twain_AcquireFinished;
					ExceptionInvoker_Add(Twain_);
					ProgressReporter_Add(Twain_ as IProgressReporter);
				}
			}
		}
		//----------------------------------------------------------------------

		private bool Twain_IsBusy
		{
			get
			{
				// Reading Twain here can itself create the source when it does not exist yet.
				if (Twain == null) return false;

				else return Twain.IsBusy;
			}
		}
		#endregion // Twain Acquisition

		//======================================================================
		#region Layout and Display
		//----------------------------------------------------------------------

		private void UpdateControl()
		{
			// The image split panel always fills the whole client area.
			sc_SplitPanelImage.Size = ClientSize;
		}

		private void UpdateControl(object sender, EventArgs e)
		{
			UpdateControl();
		}
		//----------------------------------------------------------------------

		private void bc_Panel_UpdateControl()
		{
			// Layout is suspended on the panel and the dose readout while many sizes and positions
			// change; the finally block resumes it even on error.
			bc_Panel.SuspendLayout();

			un_DoseAve.SuspendLayout();

			try
			{
				Rectangle PanelRectangle = bc_Panel.ClientRectangle;

				// Controls not used in the current mode are moved 100 pixels beyond the panel's
				// right edge instead of being hidden.
				Point LocationHidden = new Point(PanelRectangle.Right + 100, 0);

				// The dose readout is the larger of two label heights plus 10 and a tenth of the
				// panel height. Example: label height 15 and panel 400 give max(40, 40) = 40.
				Size SizeDoseAve = new Size(PanelRectangle.Width, Math.Max(2 * bcl_Calibration.LabelHeight("GTjg") + 10, (int)(0.1f * PanelRectangle.Height)));

				int WidthDoseStatItem = (BaseControl.Graphics.MeasureString(un_DoseStdDev.Label.Text, un_DoseStdDev.Font).Width * 1.1f).ToInt();

				int ButtonImageSize = ImageSizeButton.ToInt();

				Size SizeButton = new Size(ButtonImageSize + BaseControl.ButtonImagePadding.Horizontal, ButtonImageSize + BaseControl.ButtonImagePadding.Vertical);

				// The dose font size is the readout height left over after its label.
				float FontSizeDoseAve = SizeDoseAve.Height - un_DoseAve.Label.Height;

				int TopNext = PanelRectangle.Top;

				switch (OperationMode)
				{
					// Measure mode: the large average-dose readout sits at the top, with the
					// color-channel button and the statistics row beneath it.
					case OperationModes.Measure:
						if ((un_DoseAve.Font.FontFamily != bc_Panel.Font.FontFamily) || (un_DoseAve.Font.Size != FontSizeDoseAve)) un_DoseAve.Font = new Font(bc_Panel.Font.FontFamily, FontSizeDoseAve);

						un_DoseAve.Size = SizeDoseAve;

						un_DoseAve.Location = new Point(PanelRectangle.Left, PanelRectangle.Top);

						TopNext = un_DoseAve.Bottom + bc_Panel.dY;

						bt_DoseColorChannel.Size = new Size(SizeButton.Width, ca_DoseStat.Height);

						bt_DoseColorChannel.Location = new Point(PanelRectangle.Left, TopNext);

						ca_DoseStat.Width = Math.Min(PanelRectangle.Width - (bt_DoseColorChannel.Width + bc_Panel.dX), WidthDoseStatItem * ca_DoseStat.ClientControls.Length);
					break;

					// Calibrate mode: the average readout is collapsed to a height of 1 in the
					// small statistics font, so the statistics row starts at the panel top.
					case OperationModes.Calibrate:
						un_DoseAve.Font = un_DoseStdDev.Font;

						un_DoseAve.Height = 1;

						ca_DoseStat.Width = Math.Min(PanelRectangle.Width - (SizeButton.Width + bc_Panel.dX), WidthDoseStatItem * ca_DoseStat.ClientControls.Length);

						bt_DoseColorChannel.Size = new Size(SizeButton.Width, ca_DoseStat.Height);

						bt_DoseColorChannel.Location = new Point(PanelRectangle.Left, TopNext);
					break;
				};

				// The statistics row sits right of the channel button but is shifted left if it
				// would pass the panel's right edge.
				ca_DoseStat.Location = new Point(Math.Min(bt_DoseColorChannel.Right + dX, PanelRectangle.Right - ca_DoseStat.Width), TopNext);

				TopNext = ca_DoseStat.Bottom + bc_Panel.dY;

				int WidthLabelled = PanelRectangle.Width - SizeButton.Width - bc_Panel.dX;

				bcl_PatientId.Width = WidthLabelled;

				bcl_Calibration.Width = WidthLabelled;

				// From here the rows are stacked bottom-up: patient id, calibration, then scan.
				// BottomNext marks the lowest free y.
				int BottomNext = PanelRectangle.Bottom;

				if (UsePatientId && (OperationMode == OperationModes.Measure))
				{
					bt_PatientId.Size = new Size(SizeButton.Width, Math.Max(bcl_PatientId.Height, SizeButton.Height));

					bt_PatientId.Location = new Point(PanelRectangle.Left, PanelRectangle.Bottom - bt_PatientId.Height);

					bcl_PatientId.Location = new Point(PanelRectangle.Right - bcl_PatientId.Width, bt_PatientId.Rectangle().MiddleCenter().Y - bcl_PatientId.Height / 2);

					BottomNext = bt_PatientId.Top;
				}

				else
				{
					bt_PatientId.Location = LocationHidden;

					bcl_PatientId.Location = LocationHidden;
				};

				bt_Calibration.Size = new Size(SizeButton.Width, Math.Max(bcl_Calibration.Height, SizeButton.Height));

				bt_Calibration.Location = new Point(PanelRectangle.Left, BottomNext - bt_Calibration.Height);

				bcl_Calibration.Location = new Point(PanelRectangle.Right - bcl_Calibration.Width, bt_Calibration.Rectangle().MiddleCenter().Y - bcl_Calibration.Height / 2);

				BottomNext = bt_Calibration.Top - bc_Panel.dY;

				bt_ScanConfiguration.Size = new Size(SizeButton.Width, Math.Max(SizeDoseAve.Height, SizeButton.Height));

				bt_Scan.Size = new Size(bcl_Calibration.Width, bt_ScanConfiguration.Height);

				// The scan font is at least the panel font and otherwise 55% of the dose font.
				Font FontScan = new Font(bc_Panel.Font.FontFamily, Math.Max(bc_Panel.Font.Size, 0.55f * FontSizeDoseAve));

				SizeF SizeScanText = BaseControl.Graphics.MeasureString(bt_Scan.Text, FontScan, new SizeF(float.MaxValue, float.MaxValue));

				if (SizeScanText.Width > bt_Scan.Width - 10)
				{
					// If the text is too wide, the font shrinks proportionally, but not below this
					// control's font size. Example: text 200 wide on a 150-wide button scales the
					// font by 135/200 = 0.675.
					FontScan = new Font(FontScan.FontFamily, Math.Max(Font.Size, FontScan.Size * (bt_Scan.Width - 15f) / SizeScanText.Width));
				};

				bt_Scan.Font = FontScan;

				bt_ScanConfiguration.Location = new Point(PanelRectangle.Left, BottomNext - bt_ScanConfiguration.Height);

				bt_Scan.Location = new Point(PanelRectangle.Right - bt_Scan.Width, bt_ScanConfiguration.Top);

				BottomNext = bt_ScanConfiguration.Top - bc_Panel.dY;

				// Each button bar is one button wide per hosted control.
				ca_ContourButtonBar.Size = new Size(SizeButton.Width * ca_ContourButtonBar.ClientControls.Length, SizeButton.Height);

				ca_IsoMapButtonBar.Size = new Size(SizeButton.Width * ca_IsoMapButtonBar.ClientControls.Length, SizeButton.Height);

				// The space left between TopNext and BottomNext goes to the charts in Measure mode
				// or to the calibration panel in Calibrate mode; the other one is moved off-panel.
				switch (OperationMode)
				{
					case OperationModes.Measure:
						sc_Charts.Size = new Size(PanelRectangle.Width, BottomNext - TopNext);

						sc_Charts.Location = new Point(PanelRectangle.Left, TopNext);

						sc_Calibration.Location = LocationHidden;
					break;

					case OperationModes.Calibrate:
						sc_Calibration.Size = new Size(PanelRectangle.Width, BottomNext - TopNext);

						sc_Calibration.Location = new Point(PanelRectangle.Left, TopNext);

						sc_Charts.Location = LocationHidden;
					break;
				};
			}

			catch (Exception e)
			{
				ExceptionRequest("SingleExposureQuickScanWinCtrl.bc_Panel_UpdateControl: Exception updating controls size and location.", e);
			}

			finally
			{
				un_DoseAve.ResumeLayout();

				bc_Panel.ResumeLayout();
			}
		}

		private void bc_Panel_UpdateControl(object sender, EventArgs e)
		{
			bc_Panel_UpdateControl();
		}
		//----------------------------------------------------------------------

		private void UpdateColor()
		{
			// The scan button and calibration text are given their default system colors; the
			// calibration text color is overwritten by UpdateCalibration.
			bt_Scan.BackColor = SystemColors.ButtonFace;

			bt_Scan.ForeColor = SystemColors.ControlText;

			un_DoseAve.BackColor = BackColor;

			tb_Calibration.ForeColor = SystemColors.ControlText;
		}

		private void UpdateColor(object sender, EventArgs e)
		{
			UpdateColor();
		}
		//----------------------------------------------------------------------

		private void UpdateImageTitle()
		{
			try
			{
				string txt_ColorRange = string.Empty;

				// The color range is appended only when the image control has one, formatted in
				// the current unit system and channels.
				if (iwa_Image.ColorRange != null) txt_ColorRange = " " + iwa_Image.ColorRange.ToString(UnitSystem, iwa_Image.ColorChannels);

				// The label is assigned through InvokeSmart, while the text parts are computed
				// before that call.
				InvokeSmart(new EventHandler((ss, ee) =>
				{
					bcl_Image.Text = "scanned image " + ImageToolBase.ToStringConverter_StretchFactor(iwa_Image.StretchFactor) + txt_ColorRange;
				}));
			}

			catch (Exception e)
			{
				ExceptionRequest("SingleExposureQuickScanWinCtrl.UpdateImageTitle: Exception updating image label.", e);
			};
		}
		//----------------------------------------------------------------------

		private void UpdateCalibration()
		{
			switch (OperationMode)
			{
				case OperationModes.Measure:
					// In Measure mode the calibration text shows the function name, plus the
					// scanner product name when a scanner header exists.
					if (this.CalibrationFunction != null)
					{
						un_DoseAve.TextNaN = "Scan N/A";

						tb_Calibration.ForeColor = ForeColor;

						tb_Calibration.Text = this.CalibrationFunction.Name + (this.CalibrationFunction.ScannerHeader != null ? " (" + this.CalibrationFunction.ScannerHeader.ProductName + ")" : string.Empty);
					}

					else
					{
						// Without a calibration, the dose readout shows "Calibration N/A" for NaN,
						// and the text is drawn in the warning color with a tooltip explaining how
						// to load a calibration.
						un_DoseAve.TextNaN = "Calibration N/A";

						tb_Calibration.ForeColor = ForeColor_Warning;

						tb_Calibration.Text = txt_PatientNone;

						bc_Panel.ToolTip.SetToolTip(tb_Calibration, "Calibration not assigned!\n\nClick calibration button and load calibration file.\nCalibration files can be generated with 'FilmQA Pro'");
					};
				break;

				case OperationModes.Calibrate:
					// In Calibrate mode the average readout uses the same NaN text as the standard
					// deviation, and the text shows only a non-blank function name.
					un_DoseAve.TextNaN = un_DoseStdDev.TextNaN;

					tb_Calibration.ForeColor = ForeColor;

					if ((this.CalibrationFunction != null) && !this.CalibrationFunction.Name.IsNullOrTrimmedEmpty()) tb_Calibration.Text = this.CalibrationFunction.Name;

					else tb_Calibration.Text = string.Empty;
				break;
			};
		}
		#endregion // Layout and Display
	}
	//##########################################################################
}
