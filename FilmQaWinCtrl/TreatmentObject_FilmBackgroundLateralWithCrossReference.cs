/*
 * Builds a lateral scanner linearization from two groups of film scans, lateral scans and
 * longitudinal reference scans whose frames lie at right angles to the lateral ones, and applies
 * it to other bitmaps. The lateral, reference and optional corrected lists live concatenated in
 * the base BitmapManagedArray. FilmScan_set is the routine that replaces them, renames them,
 * rewires change handlers and raises FilmScanChanged. CalibrationCreate checks that all scans
 * share scanner, resolution and light path and lays out a one-row grid of lateral sample
 * positions. ScannerColorCalibrationAddReferenceData then pairs lateral and reference frames by
 * sorted color to fill that grid with points. Bitmap and option changes reset the calibration, and
 * CorrectBackground rebuilds it on demand before applying it under a lock.
 */
using Basics;
using BasicsWinCtrl;
using Numerics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using static BasicsWinCtrl.BaseControl;

namespace FilmQaWinCtrl
{
	[LicenseProvider(typeof(BaseLicenseProvider))]
	[Description("Film scans to correct for lateral scanner non-linearities using longitudinal reference.")]
	[DisplayName("Background (lateral linearization, cross reference)")]
    [TreatmentToolPreference(typeof(TreatmentToolWinCtrl_ScannerLinearization))]
    public class TreatmentObject_FilmBackgroundLateralWithCrossReference : TreatmentObject, ITreatmentObject_FilmBackgroundColorCalibration, IBitmapManagedArrayRef
{
		/// <summary>
		/// Shared, lazily built defaults for new instances. The default constructor copies its
		/// parameters, the ReferenceRegionSizeRelative field initializer reads its reference size,
		/// and the "use current parameters" menu item overwrites its parameters from the current
		/// calibration.
		/// </summary>
		private static ScannerColorCalibration ScannerCalibrationTemplate_ = null;

		public static System.Drawing.Icon Icon
		{
			get { return Resources.Icons.PreDef.DocFilm; }
		}

		public static ScannerColorCalibration ScannerCalibrationTemplate
		{
			get
			{
				if (ScannerCalibrationTemplate_ == null)
				{
					// Created on the first read only. Later reads return the same static object,
					// so parameters copied into it stay in effect for every object created
					// afterwards.
					ScannerCalibrationTemplate_ = new ScannerColorCalibration() // assign template data for calibration
					{
						ColorCalibratorType = typeof(ColorCalibrator01_RationalLinear),
						GridBorderModeX = ImageColorCalibrationBorderModes.RestrictToReferenceData,
						GridBorderModeY = ImageColorCalibrationBorderModes.RestrictToReferenceData,
						ReferenceRegionDefaultSizeRelative = new System.Drawing.SizeF(0.05f, 0.98f) // only 97% of reference scan was matched when using consecutive frames for reference scan
					};
				}
				return ScannerCalibrationTemplate_;
			}
		}

		/// <summary>
		/// Appears twice in serialization: as part of the base prefix, and inside the int[] stored
		/// under key 12. A loader that finds an int[] under key 12 reads the version and the later
		/// keys; otherwise it falls back to the older layout.
		/// </summary>
		private const int ClassVersion = 1;
		/// <summary>
		/// Corrected placeholder names are built by text replacement, so "Lateral scan #2" becomes
		/// "Lateral scan (corrected) #2".
		/// </summary>
		private const string txt_FilmLateral_Name = "Lateral scan";
		private const string txt_FilmLateralCorrected_Name = "Lateral scan (corrected)";
		private const string txt_FilmReference_Name = "Longitudinal reference";

		/// <summary>
		/// Lateral and reference entries carry the FilmScan_BitmapChanged handler; corrected
		/// entries do not. After Initialize the lateral and reference fields are not null, because
		/// FilmScan_set turns a null list into one empty bitmap.
		/// </summary>
		private BitmapManaged[] FilmScanLateral_;
		private BitmapManaged[] FilmScanLateralCorr_;
		private BitmapManaged[] FilmScanReference_;

		/// <summary>
		/// Initialize runs first, so each list holds one empty bitmap. Only then is a new
		/// calibration created with the template's parameters, giving this instance a calibration
		/// object of its own rather than the template itself.
		/// </summary>
		public TreatmentObject_FilmBackgroundLateralWithCrossReference()
			: base()
		{
			Initialize();
			ScannerCalibration_ = new ScannerColorCalibration();
			ScannerCalibration_.CopyParametersFrom(ScannerCalibrationTemplate);
		}

		/// <summary>
		/// Bitmaps and the calibration are taken through CloneSmart, and options are copied field
		/// by field. UpdateBitmapManagedArray runs last so the base array matches the copied lists
		/// and the copied AddLateralCorrBitmap flag.
		/// </summary>
		public TreatmentObject_FilmBackgroundLateralWithCrossReference(TreatmentObject_FilmBackgroundLateralWithCrossReference From)
			: base(From)
		{
			Initialize();
			// Initialize has already attached the handler to its placeholder bitmaps. Those
			// handlers are detached before the lists are replaced and attached to the cloned
			// lateral and reference bitmaps afterwards. FilmScan_set is bypassed here, so
			// FilmScanChanged is not raised.
			FilmScanDisconnect();
			FilmScanLateral_ = From.FilmScanLateral_.Convert(bmx => bmx.CloneSmart());
			FilmScanReference_ = From.FilmScanReference_.Convert(bmx => bmx.CloneSmart());
			FilmScanConnect();

			// Corrected bitmaps get no change handler, the same as in FilmScan_set.
			FilmScanLateralCorr_ = From.FilmScanLateralCorr_.Convert(bmx => bmx.CloneSmart());
			ScannerCalibration_ = From.ScannerCalibration_.CloneSmart();
            AutoAddEmptyLateralBitmap = From.AutoAddEmptyLateralBitmap;
			AutoAddEmptyReferenceBitmap = From.AutoAddEmptyReferenceBitmap;
			AddLateralCorrBitmap = From.AddLateralCorrBitmap;

            ReferenceRegionSizeRelative = From.ReferenceRegionSizeRelative;

            IdFullScanImagesWithoutSourceInfo = From.IdFullScanImagesWithoutSourceInfo;
            IdFullScanBackgroundWithoutSourceInfo = From.IdFullScanBackgroundWithoutSourceInfo;
			FrameSizingMode_ = From.FrameSizingMode_;
			FrameEdgeLink_ = From.FrameEdgeLink_;
			FrameSortingMode_ = From.FrameSortingMode_;
			ColorChannelFrameSort_ = From.ColorChannelFrameSort_;
			ReferenceConversionMode_ = From.ReferenceConversionMode_;

			GridX_Length_ = From.GridX_Length_;
			AverageRegionWidth_ = From.AverageRegionWidth_;

			UpdateBitmapManagedArray();
		}

		/// <summary>
		/// Shared by both constructors. FilmScan_set(null, null, null) leaves one empty lateral
		/// bitmap, one empty reference bitmap, an empty corrected list and a base array of two
		/// entries, then raises FilmScanChanged. The subscription to the base BitmapChanged routes
		/// later array changes to this_BitmapChanged, which resets the calibration.
		/// </summary>
		private void Initialize()
		{
			FilmScan_set(null, null, null);
			Dependence = null;
			BitmapChanged += this_BitmapChanged;
		}

		/// <summary>
		/// Keys are the caller's prefix plus "_" and a number. With prefix "P" the base writes
		/// under "P_1", and this class writes "P_10" to "P_31" plus "P_12a" for the calibration.
		/// Only list lengths (16, 17, 30) are stored, not bitmaps, and SetObjectData uses them to
		/// cut the combined array back into parts.
		/// </summary>
		public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";
			base.GetObjectData(prefix + ClassVersion.ToString(), info, context);

			info.AddValue(prefix + 10.ToString(), IdFullScanImagesWithoutSourceInfo);
            info.AddValue(prefix + 11.ToString(), IdFullScanBackgroundWithoutSourceInfo);

			// Key 12 holds an int[] with the version, which lets a loader tell this layout apart
			// from one where key 12 holds the calibration itself.
			info.AddValue(prefix + 12.ToString(), new int[] { ClassVersion });
            info.AddValue(prefix + 12.ToString() + "a", ScannerCalibration_);
            
            info.AddValue(prefix + 13.ToString(), GridX_Length_);
            info.AddValue(prefix + 14.ToString(), AverageRegionWidth_);
            RecurSerializableDrawing.AddSizeF(info, prefix + 15.ToString(), ReferenceRegionSizeRelative);

            info.AddValue(prefix + 16.ToString(), FilmScanLateral_.Length);
            info.AddValue(prefix + 17.ToString(), FilmScanReference_.Length);

            // Enum values are stored as int and cast back on load without range checks.
            info.AddValue(prefix + 18.ToString(), (int)FrameEdgeLink_);
			info.AddValue(prefix + 19.ToString(), (int)FrameSizingMode_);
			info.AddValue(prefix + 20.ToString(), (int)ColorChannelFrameSort_);
			info.AddValue(prefix + 21.ToString(), (int)FrameSortingMode_);
			info.AddValue(prefix + 22.ToString(), (int)ReferenceConversionMode_);

			info.AddValue(prefix + 30.ToString(), FilmScanLateralCorr_.Length);
            info.AddValue(prefix + 31.ToString(), AddLateralCorrBitmap);
		}

		/// <summary>
		/// SetObjectDataActive blocks re-entry. While it is set, FilmScan_BitmapChanged and
		/// this_BitmapChanged return at once, so restoring bitmaps triggers no calibration resets.
		/// The finally block clears the flag even when a missing key makes a read throw.
		/// </summary>
		public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			if (SetObjectDataActive)
				return;

			SetObjectDataActive = true;

			try
			{
				prefix += "_";
				base.SetObjectData(prefix + ClassVersion.ToString(), info, context);

				IdFullScanImagesWithoutSourceInfo = info.GetBoolean(prefix + 10.ToString());
                IdFullScanBackgroundWithoutSourceInfo = info.GetBoolean(prefix + 11.ToString());

                // ver stays 0 when key 12 holds anything other than an int[]. In that layout the
                // calibration sits directly under key 12, and keys 30 and 31 are not read.
                int ver = 0;
                ScannerColorCalibration ScannerCalibrationLoaded = null;
                {
                    object obg = info.GetValue(prefix + 12.ToString(), typeof(object));
                    if(obg is int[])
                    {
                        ver = (obg as int[])[0];
                        ScannerCalibrationLoaded = info.GetValue(prefix + 12.ToString() + "a", typeof(ScannerColorCalibration)) as ScannerColorCalibration;
                    }
                    else
                        ScannerCalibrationLoaded = obg as ScannerColorCalibration;
                }

				GridX_Length_ = info.GetInt32(prefix + 13.ToString());
				AverageRegionWidth_ = info.GetInt32(prefix + 14.ToString());
				ReferenceRegionSizeRelative = RecurSerializableDrawing.GetSizeF(info, prefix + 15.ToString());

                int lwx = info.GetInt32(prefix + 16.ToString());
                int rwx = info.GetInt32(prefix + 17.ToString());

                FrameEdgeLink_ = (FrameEdgeLinks)info.GetInt32(prefix + 18.ToString());
				FrameSizingMode_ = (FrameSizingModes)info.GetInt32(prefix + 19.ToString());
				ColorChannelFrameSort_ = (ColorChannel)info.GetInt32(prefix + 20.ToString());
				FrameSortingMode_ = (FrameSortingModes)info.GetInt32(prefix + 21.ToString());
                ReferenceConversionMode_ = (ReferenceConversionModes)info.GetInt32(prefix + 22.ToString());

                // Older layout with no corrected images, so the array must be exactly lateral plus
                // reference. For example, lwx = 3 and rwx = 2 need an array of 5, split as [0,3)
                // and [3,5), and FilmScan_set rebuilds the corrected placeholders.
                if (ver == 0)
                {
                    if (lwx + rwx == BitmapManagedArray.Length)
                    {
                        FilmScan_set(~BitmapManagedArray, lwx);
                        ScannerCalibration = ScannerCalibrationLoaded;
                    }
                }
                else
				{
					int CorrImagesLength = info.GetInt32(prefix + 30.ToString());
                    AddLateralCorrBitmap = info.GetBoolean(prefix + 31.ToString());

                    // Corrected images count only when the saved flag is on, since only then were
                    // they part of the array. If the length check fails, neither the lists nor the
                    // calibration are assigned from the loaded data.
                    if (lwx + rwx + (AddLateralCorrBitmap ? CorrImagesLength : 0) == BitmapManagedArray.Length)
                    {
                        // The three-way split keeps the restored corrected bitmaps only if their
                        // count equals the number of non-empty lateral scans; otherwise
                        // FilmScan_set swaps in new placeholders.
                        if (AddLateralCorrBitmap)
                            FilmScan_set(~BitmapManagedArray, lwx, rwx);
                        else
                            FilmScan_set(~BitmapManagedArray, lwx);

						// Assigning through the property raises ScannerCalibrationChanged and
						// ContentChanged.
						ScannerCalibration = ScannerCalibrationLoaded;
					}
				}
			}
			finally
			{
				SetObjectDataActive = false;
			}
		}


		/// <summary>
		/// Adds opened files to the lateral or reference list. Each list is rebuilt from its
		/// non-empty bitmaps, the new ones go to the end of the chosen list, and a fresh empty
		/// bitmap is appended when that list's auto-add flag is set. For example, lateral [A,
		/// empty] plus two new files gives [A, N1, N2, empty]. Nothing changes when no file opens.
		/// </summary>
		private void BitmapManagedOpenImageGroup(string[] FileNames, bool LateralImages)
        {
			// open files as bitmaps
			BitmapManaged[] ItemsNew = BitmapManaged.BitmapManagedOpenImageGroup(FileNames, this, null);

			if (ItemsNew.LengthSafe() > 0)
			{
				// state about the newly read items
				ProgressStatusRequest(ItemsNew.Length.ToLongString()+ " "+ (LateralImages ? "lateral" : "reference")+ " bitmap" + "s".If(ItemsNew.Length > 1) + " opened.");

				// update bitmap file history
				TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Add(ItemsNew.Convert(bmx => bmx.Uri.AbsoluteOrFilePath()));

                // add before last empty, exclude all empty bitmaps
                BitmapManaged[] TotalItemsLateral = FilmScanLateral_.Filter(bmx => bmx.IsNotNullOrEmpty());
                if (LateralImages)
                    TotalItemsLateral = TotalItemsLateral.Append(ItemsNew);
                if (AutoAddEmptyLateralBitmap)
                    TotalItemsLateral = TotalItemsLateral.Append(new BitmapManaged[] { BitmapManaged.New() });

                // add before last empty, exclude all empty bitmaps
                BitmapManaged[] TotalItemsReference = FilmScanReference_.Filter(bmx => bmx.IsNotNullOrEmpty());
                if (!LateralImages)
                    TotalItemsReference = TotalItemsReference.Append(ItemsNew);
                if (AutoAddEmptyReferenceBitmap)
                    TotalItemsReference = TotalItemsReference.Append(new BitmapManaged[] { BitmapManaged.New() });

                // assign bitmaps
                FilmScan_set(TotalItemsLateral, TotalItemsReference, null);
            }
		}

		/// <summary>
		/// The base array order is lateral, then reference, then corrected when enabled. The
		/// lengths stored by GetObjectData and the splitting in SetObjectData depend on exactly
		/// this order.
		/// </summary>
		protected virtual void UpdateBitmapManagedArray()
		{
			BitmapManagedArray = AddLateralCorrBitmap
				? FilmScan.Append(FilmScanLateralCorr_)
				: FilmScan;
		}


		/// <summary>
		/// Lateral scans followed by reference scans, without the corrected images.
		/// </summary>
		public BitmapManaged[] FilmScan
		{
			get { return FilmScanLateral_.Append(FilmScanReference_); }
		}

		public BitmapManaged[] FilmScanCorrected
		{
			get { return FilmScanLateralCorr_; }
		}

		/// <summary>
		/// Splits a combined array at the lateral count and gives the rest to the reference list. A
		/// null array is treated as an empty one.
		/// </summary>
		protected void FilmScan_set(BitmapManaged[] FilmScan, int FilmScanLateral_Length)
		{
			if (FilmScan == null)
				FilmScan = new BitmapManaged[0];
			FilmScan_set(FilmScan.Section(0, FilmScanLateral_Length), FilmScan.Section(FilmScanLateral_Length, FilmScan.Length - FilmScanLateral_Length), null);
		}

		/// <summary>
		/// Three-way split by counts. For example, 6 entries with lateral 2 and reference 3 give
		/// lateral [0,2), reference [2,5) and corrected [5,6).
		/// </summary>
		protected void FilmScan_set(BitmapManaged[] FilmScan, int FilmScanLateral_Length, int FilmScanReference_Length)
		{
			if (FilmScan == null)
				FilmScan = new BitmapManaged[0];
			FilmScan_set(FilmScan.Section(0, FilmScanLateral_Length), FilmScan.Section(FilmScanLateral_Length, FilmScanReference_Length), FilmScan.Section(FilmScanLateral_Length + FilmScanReference_Length, FilmScan.Length - (FilmScanLateral_Length + FilmScanReference_Length)));
		}

		/// <summary>
		/// Central replacement routine. A null lateral or reference input becomes a one-element
		/// list holding an empty bitmap. A null corrected input, or one of the wrong size, produces
		/// fresh placeholders. The base array is refreshed before FilmScanChanged fires, so
		/// handlers see the new array.
		/// </summary>
		protected void FilmScan_set(BitmapManaged[] FilmScanLateral, BitmapManaged[] FilmScanReference, BitmapManaged[] FilmScanLateralCorr)
		{
			if (FilmScanLateral == null)
				FilmScanLateral = new BitmapManaged[] { BitmapManaged.New() };
			if (FilmScanReference == null)
				FilmScanReference = new BitmapManaged[] { BitmapManaged.New() };

			// Handlers come off the old bitmaps before the fields change and go on the new ones
			// afterwards, so bitmaps dropped from the lists stop calling FilmScan_BitmapChanged.
			FilmScanDisconnect();
			FilmScanLateral_ = FilmScanLateral;
			FilmScanReference_ = FilmScanReference;
			FilmScanConnect();
			// Names are renumbered from 1 by position on every call, so a bitmap's name follows
			// its current slot.
			FilmScanLateral_.Iterate((bmx, ix) => bmx.Name = "Lateral scan #" + (ix + 1));
			FilmScanReference_.Iterate((bmx, ix) => bmx.Name = "Longitudinal reference #" + (ix + 1));

			// optionally assign corrected file array
			int FilmScanLateral_NotNull = FilmScanLateral.Count(bmx => bmx.IsNotNullOrEmpty());
			if (FilmScanLateralCorr.LengthSafe() == FilmScanLateral_NotNull && FilmScanLateral_NotNull > 0)
				FilmScanLateralCorr_ = FilmScanLateralCorr;
			else
			{
				FilmScanLateralCorr_ = FilmScanLateral.Filter(bmx => bmx.IsNotNullOrEmpty())
					.Convert(bmx =>
					{
						BitmapManaged bmCorr = BitmapManaged.New();
						bmCorr.Name = bmx.Name.Replace(txt_FilmLateral_Name, txt_FilmLateralCorrected_Name);
						bmCorr.ReadOnly = true;
						return bmCorr;
					});
			}

			// update base pointer to bitmap array
			UpdateBitmapManagedArray();

			// request event
			if (FilmScanChanged != null)
				FilmScanChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Raised at the end of each FilmScan_set call, after the base array has been updated.
		/// </summary>
		public event EventHandler FilmScanChanged;

		public BitmapManaged[] FilmScanLateral
		{
			get { return FilmScanLateral_; }
		}

		public BitmapManaged[] FilmScanReference
		{
			get { return FilmScanReference_; }
		}

		/// <summary>
		/// A null list field is skipped, but each element is dereferenced, so the lists must not
		/// contain null entries.
		/// </summary>
		private void FilmScanConnect()
		{
			if (FilmScanLateral_ != null)
				for (int ix = 0; ix < FilmScanLateral_.Length; ix++)
					FilmScanLateral_[ix].BitmapChanged += FilmScan_BitmapChanged;

			if (FilmScanReference_ != null)
				for (int ix = 0; ix < FilmScanReference_.Length; ix++)
					FilmScanReference_[ix].BitmapChanged += FilmScan_BitmapChanged;
		}

		private void FilmScanDisconnect()
		{
			if (FilmScanLateral_ != null)
				for (int ix = 0; ix < FilmScanLateral_.Length; ix++)
					FilmScanLateral_[ix].BitmapChanged -= FilmScan_BitmapChanged;

			if (FilmScanReference_ != null)
				for (int ix = 0; ix < FilmScanReference_.Length; ix++)
					FilmScanReference_[ix].BitmapChanged -= FilmScan_BitmapChanged;
		}

		/// <summary>
		/// Stricter than CalibrationDataValid. It also requires an initialized calibration, at
		/// least one lateral and one reference scan with valid source info, and equal frame totals
		/// on both sides. For example, lateral scans with 3 and 2 frames against one reference scan
		/// with 5 frames pass; against 4 they fail.
		/// </summary>
		public override bool IsValid
		{
			get
			{
				if (ScannerCalibration_ == null || !ScannerCalibration_.IsInitialized)
					return false;

				// lateral bitmap with valid source info
				BitmapManaged[] lx = FilmScanLateral_.Filter(bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.SourceInfo.IsNotNullAndValid());
				if (lx.Length == 0)
					return false;

				// reference bitmap with valid source info
				BitmapManaged[] rx = FilmScanReference_.Filter(bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.SourceInfo.IsNotNullAndValid());
				if (rx.Length == 0)
					return false;

				// This local array shadows the base property, so only the filtered, valid scans
				// are compared here.
				BitmapManaged[] BitmapManagedArray = lx.Append(rx);

				// same scanner
				SourceInfo SourceInfo = lx[0].ImageContext.SourceInfo;
				if(BitmapManagedArray.IndexOfFirst(bmx => !bmx.ImageContext.SourceInfo.Equals(SourceInfo)) >= 0)
					return false;

				// same resolution
				System.Drawing.PointF Resolution = BitmapManagedArray[0].ImageContext.ImageInfo.Resolution;
				if (BitmapManagedArray.IndexOfFirst(bmx => bmx.ImageContext.ImageInfo.Resolution != Resolution) >= 0)
					return false;

				// same light path
				ImageInfo.LightPathModes LightPathMode = BitmapManagedArray[0].ImageContext.ImageInfo.LightPathMode;
				if (BitmapManagedArray.IndexOfFirst(bmx => bmx.ImageContext.ImageInfo.LightPathMode != LightPathMode) >= 0)
					return false;

				// ok
				int FramesX = lx.Count(bmx => bmx.Frames.Length);
				if (FramesX != rx.Count(bmx => bmx.Frames.Length))
					return false;

				return true;
			}
		}

		/// <summary>
		/// Raised by the ScannerCalibration setter, by the calibration menu actions and by
		/// this_BitmapChanged.
		/// </summary>
		public override event EventHandler ContentChanged;

		/// <summary>
		/// Multi-line summary. The averaging width shows the explicit value when above zero.
		/// Otherwise it shows the automatic width from the compensatable width and grid count, or
		/// just "auto" if the calibration is not initialized.
		/// </summary>
		public override string Description
		{
			get
			{
				string nl = "\n  ";
				bool ScannerCalibrationValid = ScannerCalibration_ != null && ScannerCalibration_.IsInitialized;
				string txt = base.GetType().DisplayName()
					+ "\n\nCalibrators: " + GridX_Length_.ToString() + "  (horizontal)"
					+ "\nCalibration points: " + (ScannerCalibrationValid ? ScannerCalibration_.GridDataPointCount.ToLongString() : "not initialized");
				txt += "\nParameters: " + nl
						+ "Averaging width: " + (AverageRegionWidth_ > 0 ? AverageRegionWidth_.ToString() + " pix" : ScannerCalibrationValid ? ScannerColorCalibration.AverageRegionDimension(ScannerCalibration_.ScannerRegionCompensatable.Width, ScannerCalibration_.GridX.Length).ToString() + "pix (auto)" : "auto")
						+ nl + "Frame edge link: " + FrameEdgeLink_.DisplayName().CapitalizeFirst()
						+ nl + "Frame sizing: " + FrameSizingMode_.DisplayName().CapitalizeFirst()
						+ nl + "Frame sorting: " + FrameSortingMode_.DisplayName().CapitalizeFirst()
						+ nl + "Frame sorting channel: " + ColorChannelFrameSort_.DisplayName().CapitalizeFirst()
						+ nl + "Reference conversion: " + ReferenceConversionMode_.DisplayName().CapitalizeFirst();

				if (ScannerCalibration_ != null)
				{
					// These lines are added whenever a calibration object exists, even an
					// uninitialized one.
					txt += nl + "Calibrator function: " + (ScannerCalibration_.ColorCalibratorType != null ? ScannerCalibration_.ColorCalibratorType.DisplayName() : string.Empty)
						 + nl + "Lateral smoothing: " + (ScannerCalibration_.GridXSmootherType != null ? ScannerCalibration_.GridXSmootherType.DisplayName() + (typeof(IGridSmootherFunction).IsAssignableFrom(ScannerCalibration_.GridXSmootherType) ? " (vertex)" : string.Empty) : "none")
						 + (ScannerCalibration_.GridXSmootherType != null ? nl + "Lateral correlation: " + ScannerCalibration_.GridSmoothingCorrelationMode.DisplayName() : string.Empty)
						 + nl + "Scanner: " + (ScannerCalibration_.ScannerHeader != null ? ScannerCalibration_.ScannerHeader.ProductName : "N/A")
						 + nl + "Resolution: " + TreatmentObject_FilmBackgroundLateralCorrection.ToStringConverter_Resolution(ScannerCalibration_.ScannerResolution, UnitSystem.Default)
						 + nl + "Light path: " + ScannerCalibration_.ScannerLightPathMode.DisplayName();
				}
				return txt;
			}
		}

		/// <summary>
		/// Rectangle.Empty when there is no calibration object.
		/// </summary>
		public Rectangle BitmapRegionCompensatable
		{
			get
			{
				if (ScannerCalibration_ == null)
					return Rectangle.Empty;
				else
					return ScannerCalibration_.ImageColorCalibration.BitmapRegionCompensatable;
			}
		}

		/// <summary>
		/// Runs under DataLock so concurrent calls do not build or apply the calibration at the
		/// same time. A missing or uninitialized calibration, or one with no grid data points, is
		/// built first. If it is still unusable, the bitmap is cleared and an exception request is
		/// issued instead of leaving the bitmap uncorrected.
		/// </summary>
		public void CorrectBackground(BitmapManaged BitmapManaged)
		{
            // enter sync. data
            lock (DataLock)
            {
                try
                {
                    // create calibration, if not available
                    if ((ScannerCalibration == null || !ScannerCalibration.IsInitialized) || ScannerCalibration.GridDataPointCount == 0)
                        CalibrationCreate();
                    // The property is read after CalibrationCreate because creation may have
                    // assigned a different object.
                    ScannerColorCalibration ScannerCalibration_ = ScannerCalibration;

                    // return, if no calibration available
                    if (!ScannerCalibration_.IsInitialized)
                    {
                        ExceptionRequest(GetType().DisplayName() + ": No scanner calibration available to correct bitmap '" + BitmapManaged.Name + "'.");
                        BitmapManaged.BitmapClear();
                    }

                    // return, if no valid data points
                    else if (ScannerCalibration_.GridDataPointCount == 0)
                    {
                        ExceptionRequest(GetType().DisplayName() + ": Scanner calibration does not have any valid data points.");
                        BitmapManaged.BitmapClear();
                    }

                    else
                    {
                        // apply calibration
                        ScannerCalibration_.ImageColorCalibration.Apply(BitmapManaged, this);

                        // request states
                        ProgressStatusRequest(GetType().DisplayName() + " applied to '" + BitmapManaged.Name + "'.");
                    }
                }
                catch (Exception ex)
                {
                    // On any failure the calibration is reset and the bitmap cleared, so a partly
                    // corrected image is not left behind.
                    ScannerCalibration_.Reset();
                    BitmapManaged.BitmapClear();

                    ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.CorrectBackground: Exception applying background correction.", ex);
                }
            }
        }

		/// <summary>
		/// True only when an initialized calibration has a valid scanner header whose source info
		/// equals the given one.
		/// </summary>
		public bool ApplicableToSource(SourceInfo SourceInfo)
		{
			if (ScannerCalibration_ == null || !ScannerCalibration_.IsInitialized)
				return false;
			if (ScannerCalibration.ScannerHeader.IsNullOrNotValid())
				return false;
			return ScannerCalibration.ScannerHeader.ToSourceInfo().Equals(SourceInfo);
		}

		/// <summary>
		/// Every assignment, even of the same object, raises ScannerCalibrationChanged and then
		/// ContentChanged. CalibrationReset relies on this to announce changes made in place.
		/// </summary>
		public ScannerColorCalibration ScannerCalibration
		{
			get { return ScannerCalibration_; }
			private set
			{
				ScannerCalibration_ = value;

				if (ScannerCalibrationChanged != null)
					ScannerCalibrationChanged(this, EventArgs.Empty);

				if (ContentChanged != null)
					ContentChanged(this, EventArgs.Empty);
			}
		}
		private ScannerColorCalibration ScannerCalibration_ = null;

		public event EventHandler ScannerCalibrationChanged;

		/// <summary>
		/// Fills a one-row calibration with lateral sample points. Lateral and reference frames are
		/// measured and sorted by average color in the same way, then paired by rank, so the i-th
		/// sorted lateral frame is matched with the i-th sorted reference frame. For each pair,
		/// every grid X inside the lateral frame is mapped to a Y along the reference frame, and
		/// the two averaged colors become one calibration point. Errors are reported through
		/// ExceptionRequest rather than thrown.
		/// </summary>
		public void ScannerColorCalibrationAddReferenceData(ScannerColorCalibration ScannerColorCalibration, Action<float> ProgressEventHandler)
		{
			try
			{
				// check, if include scanner is initialized
				if (ScannerColorCalibration == null)
				{
					ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.ScannerColorCalibrationAddReferenceData: ScannerColorCalibration cannot be null.");
					return;
				}
				if (!ScannerColorCalibration.IsInitialized)
				{
					ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.ScannerColorCalibrationAddReferenceData: ScannerColorCalibration is not initialized.");
					return;
				}

				// Only grid row 0 is filled below, hence exactly one row is required.
				// CalibrationCreate builds GridY with one entry.
				if (ScannerColorCalibration.GridY.Length != 1)
				{
					ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.ScannerColorCalibrationAddReferenceData: GridY.Length = " + ScannerColorCalibration.GridY.Length + " must be 1.");
					return;
				}

				// select valid lateral scan bitmaps
				int[] Included = FilmScanLateral_.FilterToIndices(bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.ImageInfo.IsNotNullAndValid() && bmx.ImageContext.SourceInfo.IsNotNullAndValid());
				BitmapManaged[] BitmapManaged = FilmScanLateral_.Filter(Included);
				BitmapManaged[] BitmapManagedCorr = FilmScanLateralCorr_.Filter(Included);

				// select valid reference scan bitmaps
				BitmapManaged[] BitmapManagedReference = FilmScanReference_.Filter(bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.ImageInfo.IsNotNullAndValid() && bmx.ImageContext.SourceInfo.IsNotNullAndValid());

				// check, if the number of bitmaps match (no missing reference frames with included lateral frames)
				int FrameLength_Bitmap = FilmScanLateral_.Count(bmx => Math.Max(1, bmx.Frames.Length));
				int FrameLength_Reference = FilmScanReference_.Count(bmx => Math.Max(1, bmx.Frames.Length));
				if (FrameLength_Bitmap != FrameLength_Reference)
				{
					ExceptionRequest("Number of lateral frames = " + FrameLength_Bitmap + " exceed number of longitudinal reference frames = " + FrameLength_Reference + ".");
					return;
				}

				// frame rectangle on bitmap
				System.Drawing.Rectangle rcBmpFrame = ScannerColorCalibration.ScannerHeader.FramePix(ScannerColorCalibration.ScannerResolution);

				// bitmap reference area rectangle
				System.Drawing.SizeF SizeRefRelative = ReferenceRegionSizeRelative;
				// The reference region is centred on the frame centre and scaled by
				// ReferenceRegionSizeRelative; for example, a 2000 x 1500 frame with 0.05 x 0.98
				// gives a 100 x 1470 box. It limits the lateral color statistics in
				// IntertsectionFrameReferenceRegion mode, and its width sets the width of each
				// reference averaging box.
				Rectangle rcRef = rcBmpFrame.MiddleCenter().ToRectangle(new Size((SizeRefRelative.Width * rcBmpFrame.Width).ToInt(), (SizeRefRelative.Height * rcBmpFrame.Height).ToInt()), ContentAlignment.MiddleCenter);

				// assign factors
				FrameSortingModes FrameSortingMode = this.FrameSortingMode;
				ColorChannel ColorChannelFrameSort = this.ColorChannelFrameSort;
				ReferenceConversionModes ReferenceConversionMode = this.ReferenceConversionMode;
				int[] GridX = ~ScannerColorCalibration.GridX;
				ScannerColorCalibration.AverageRegionModes AverageRegionMode0 = ScannerColorCalibration.AverageRegionMode;
				// swap minimum and maximum averaging for the reference
				ScannerColorCalibration.AverageRegionModes AverageRegionRefMode = AverageRegionMode0 == ScannerColorCalibration.AverageRegionModes.Maximum
					? ScannerColorCalibration.AverageRegionModes.Minimum
					: AverageRegionMode0 == ScannerColorCalibration.AverageRegionModes.Minimum ? ScannerColorCalibration.AverageRegionModes.Maximum : AverageRegionMode0;
				Size SizeAverageRegionRef = ScannerColorCalibration.SizeAverageRegion;
				// The reference box is turned relative to the lateral box. Its height equals the
				// lateral box's width, so both average the same stretch of scanner width; for
				// example, a 14 x 1498 lateral box pairs with a 100 x 14 reference box.
				Size SizeAverageRegionBmp = new Size(rcRef.Width, SizeAverageRegionRef.Width);

				// loop all lateral frame bitmaps
				List<IndexData> IndicesBmp = new List<IndexData>(FrameLength_Bitmap);
				BitmapRegionSelector[] bmf;
				BitmapManaged bm;
				BitmapManaged bx;
				IBitmap64 bmp64;
				IBitmap64 ref64;
				Rectangle BitmapManagedRectangle;
				Rectangle ReferenceManagedRectangle;
				Rectangle rcCorrLat;
				Rectangle rcBmp;
				Rectangle rcRef2;
				// Adds one IndexData per lateral frame, with per-channel averages over the full
				// frame or over its intersection with the reference region. Bitmaps without frames
				// add nothing here.
				for (int ix_bmx = 0; ix_bmx < BitmapManaged.Length; ix_bmx++)
				{
					bmp64 = BitmapManaged[ix_bmx].Bitmap64;
					bmf = ~BitmapManaged[ix_bmx].Frames;
					for (int ix_fmx = 0; ix_fmx < bmf.Length; ix_fmx++)
					{
						switch (ReferenceConversionMode)
						{
							case ReferenceConversionModes.IntertsectionFrameReferenceRegion:
								BitmapManagedRectangle = bmf[ix_fmx].Frame.ToRectangle().Restrict(rcRef);
								break;

							case ReferenceConversionModes.FullFrame: default:
								BitmapManagedRectangle = bmf[ix_fmx].Frame.ToRectangle();
								break;
						}

						ArrayOfAnyType<ColorChannel, Numerics.ArrayStatistics> ColorStatistics = bmp64.Statistics(BitmapManagedRectangle);
						IndicesBmp.Add(new IndexData()
						{
							IdxBmp = ix_bmx,
							IdxRec = ix_fmx,
							ColorAve = new ArrayOfAnyType<ColorChannel, double>(ColorStatistics.ToIndexArray(), ColorStatistics.ToObjectArray().Convert(asx => asx.Ave))
						});
					}
				}

				// loop all longitidunal frame references
				List<IndexData> IndicesRef = new List<IndexData>(FrameLength_Reference);
				for (int ix_bmx = 0; ix_bmx < BitmapManagedReference.Length; ix_bmx++)
				{
					ref64 = BitmapManagedReference[ix_bmx].Bitmap64;
					bmf = ~BitmapManagedReference[ix_bmx].Frames;
					for (int ix_fmx = 0; ix_fmx < bmf.Length; ix_fmx++)
					{
						// Reference frames are always averaged over their full frame, whatever
						// ReferenceConversionMode says.
						ArrayOfAnyType<ColorChannel, Numerics.ArrayStatistics> ColorStatistics = ref64.Statistics(bmf[ix_fmx].Frame.ToRectangle());
						IndicesRef.Add(new IndexData()
						{
							IdxBmp = ix_bmx,
							IdxRec = ix_fmx,
							ColorAve = new ArrayOfAnyType<ColorChannel, double>(ColorStatistics.ToIndexArray(), ColorStatistics.ToObjectArray().Convert(asx => asx.Ave))
						});
					}
				}
				IndexData[] IndicesBmp_Sorted = IndicesBmp.ToArray();
				IndexData[] IndicesRef_Sorted = IndicesRef.ToArray();

				// sort images by color
				switch (FrameSortingMode)
				{
					case FrameSortingModes.AllLateralBitmaps:
						IndicesBmp_Sorted = IndicesBmp_Sorted.Sort((idx1, idx2) => (idx1.ColorAve[ColorChannelFrameSort].CompareTo(idx2.ColorAve[ColorChannelFrameSort])));
						IndicesRef_Sorted = IndicesRef_Sorted.Sort((idx1, idx2) => (idx1.ColorAve[ColorChannelFrameSort].CompareTo(idx2.ColorAve[ColorChannelFrameSort])));
						break;

					case FrameSortingModes.PerLateralBitmap:
						IndicesBmp_Sorted = IndicesBmp_Sorted.Sort((idx1, idx2) => (idx1.IdxBmp == idx2.IdxBmp ? idx1.ColorAve[ColorChannelFrameSort].CompareTo(idx2.ColorAve[ColorChannelFrameSort]) : idx1.IdxBmp.CompareTo(idx2.IdxBmp)));
						IndicesRef_Sorted = IndicesRef_Sorted.Sort((idx1, idx2) => (idx1.IdxBmp == idx2.IdxBmp ? idx1.ColorAve[ColorChannelFrameSort].CompareTo(idx2.ColorAve[ColorChannelFrameSort]) : idx1.IdxBmp.CompareTo(idx2.IdxBmp)));
						break;
				}


				//  calibration points on X
				Point rcRef_TL = Point.Empty;
				Point rcRef_TR = Point.Empty;
				Point rcBmp_TL = Point.Empty;
				Point rcBmp_TR = Point.Empty;

				// scan IndicesRef_Sorted and search matching entry in IndicesBmp_Sorted by index BitmapManaged and Record
				for (int ix_srt = 0; ix_srt < IndicesBmp_Sorted.Length; ix_srt++)
				{
					IndexData iBmp = IndicesBmp_Sorted[ix_srt];
					IndexData iRef = IndicesRef_Sorted[ix_srt];

					// color factor, must be the same (ratio)
					float fct_R = (float)(iBmp.ColorAve[ColorChannel.R] / iRef.ColorAve[ColorChannel.R]);
					float fct_G = (float)(iBmp.ColorAve[ColorChannel.G] / iRef.ColorAve[ColorChannel.G]);
					float fct_B = (float)(iBmp.ColorAve[ColorChannel.B] / iRef.ColorAve[ColorChannel.B]);

					// pin point bitmap resources
					bm = BitmapManaged[iBmp.IdxBmp];
					bx = BitmapManagedReference[iRef.IdxBmp];
					bmp64 = bm.Bitmap64;
					ref64 = bx.Bitmap64;
					// The full frame rectangles are looked up again here because the sorted
					// entries store only indices. These rectangles also bound the averaging boxes
					// below.
					BitmapManagedRectangle = bm.Frames[iBmp.IdxRec].Frame.ToRectangle();
					ReferenceManagedRectangle = bx.Frames[iRef.IdxRec].Frame.ToRectangle();


					// adapt individual frame; lateral/hight
					switch (FrameSizingMode_)
					{
						case FrameSizingModes.AverageSize:
							rcCorrLat = BitmapManagedRectangle.MiddleCenter().ToRectangle(new Size((BitmapManagedRectangle.Width + ReferenceManagedRectangle.Height) / 2, (BitmapManagedRectangle.Height + ReferenceManagedRectangle.Width) / 2), ContentAlignment.MiddleCenter);
							rcRef2 = ReferenceManagedRectangle.MiddleCenter().ToRectangle(rcCorrLat.Size.Flip(), ContentAlignment.MiddleCenter);
							break;

						case FrameSizingModes.MinimumSize:
							rcCorrLat = BitmapManagedRectangle.MiddleCenter().ToRectangle(new Size(Math.Min(BitmapManagedRectangle.Width, ReferenceManagedRectangle.Height), Math.Min(BitmapManagedRectangle.Height, ReferenceManagedRectangle.Width)), ContentAlignment.MiddleCenter);
							rcRef2 = ReferenceManagedRectangle.MiddleCenter().ToRectangle(rcCorrLat.Size.Flip(), ContentAlignment.MiddleCenter);
							break;

						case FrameSizingModes.Manual: default:
							rcCorrLat = BitmapManagedRectangle;
							rcRef2 = ReferenceManagedRectangle;
							break;
					}

					// correlation box for calibration
					rcBmp_TL = rcCorrLat.MiddleLeft();
					rcBmp_TR = rcCorrLat.MiddleRight();
					rcRef_TL = rcRef2.TopCenter();
					rcRef_TR = rcRef2.BottomCenter();
					int rcCorrLat_Top = rcBmp_TL.Y;
					int rcCorrLat_Left = rcRef_TL.X;
					rcBmp = bm.ImageContext.ImageInfo.RectangleToSource(rcCorrLat);

					// scan GridX positions
					for (int ix_grx = 0; ix_grx < GridX.Length; ix_grx++)
					{
						// PointToImage converts each grid value to this image's X. Positions
						// outside the lateral box are skipped for this pair.
						int X_Lat = bm.ImageContext.ImageInfo.PointToImage(GridX[ix_grx], 0).X;
						if (rcCorrLat.ContainsX(X_Lat))
						{
							// Linear interpolation. With the lateral box running from X 100 to
							// 1100 and the reference line from Y 50 to 1050, grid X 600 gives 50 +
							// 1000 * 500 / 1000 = 550.
							int Y_Long = (rcRef_TL.Y + (float)((rcRef_TR.Y - rcRef_TL.Y) * (X_Lat - rcBmp_TL.X)) / (rcBmp_TR.X - rcBmp_TL.X)).ToInt();


							// restrict average region size and position
							Rectangle rcBmp2 = ScannerColorCalibration.AverageRegionAdapted(new Point(X_Lat, rcCorrLat_Top).ToRectangle(SizeAverageRegionRef, ContentAlignment.MiddleCenter), BitmapManagedRectangle, AverageRegionMode0);
							Rectangle rcRef3 = ScannerColorCalibration.AverageRegionAdapted(new Point(rcCorrLat_Left, Y_Long).ToRectangle(SizeAverageRegionBmp, ContentAlignment.MiddleCenter), ReferenceManagedRectangle, AverageRegionRefMode);


							// scanner area empty; no correction possible
							if(rcBmp2.IsFullyEmpty() || rcRef3.IsFullyEmpty()) 
								continue;


							// average values
							ColorF cfBmp = bmp64.Statistics(rcBmp2).ToAveColorF();
							// A NaN average means no usable pixel statistics, so no point is added
							// for this position.
							if (cfBmp.IsNaN)
								continue;

							ColorF cfRef = ref64.Statistics(rcRef3).ToAveColorF();
							if (cfRef.IsNaN)
								continue;


							// add two point calibration data, highest level only
							ScannerColorCalibration.AddReferenceData(ix_grx, 0, new ColorCalibrationPoint[]
							{
								new ColorCalibrationPoint()
								{
									xVal = cfBmp,
									yRef = cfRef.Scale(fct_R, fct_G, fct_B)
								}
							});
						}
					}

					// notify completion
					if (ProgressEventHandler != null)
						ProgressEventHandler((ix_srt / (float)(IndicesBmp_Sorted.Length - 1)));
				}
			}
			catch(Exception ex)
			{
				ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.ScannerColorCalibrationAddReferenceData: Exception adding calibration data.", ex);
			}
		}

		/// <summary>
		/// The menu is built afresh on each call, so labels, check states and captured values such
		/// as the image count reflect the state at build time. If building fails, the error is
		/// reported and the items added so far are returned.
		/// </summary>
		public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
		{
			List<ToolStripItem> ret = new List<ToolStripItem>();

			try
			{
				// ***** sub menu: open multiple images
				Action<bool> OpenMultipleImages = delegate(bool LateralImages)
				{
					ProgressStatusRequest ("Open image file dialog started.");

					OpenFileDialog ofd = FileDialogs.BitmapFileSelectionDialog;
					ofd.Multiselect = true;
					ofd.Title = "Open " + (LateralImages ? "lateral" : "reference") + " image files";
					if (ofd.ShowDialog() == DialogResult.OK)
					{
						ofd.InitialDirectory = Path.GetDirectoryName(ofd.FileName);
						BitmapManagedOpenImageGroup(ofd.FileNames, LateralImages);
					}
				};

				ToolStripMenuItem mi0 = ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(ToolStripMenuItemIconSize), "Open multiple images from files");

				mi0.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FilmStripesHorizontal.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Lateral scans", (ss, ee) => OpenMultipleImages(true)));
				mi0.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FilmStripesHorizontal.ToBitmap(FormFromControl.ToolStripMenuItemIconSize, RotateFlipType.Rotate90FlipNone), "Longitudinal reference scans", (ss, ee) => OpenMultipleImages(false)));

				ret.Add(mi0);

				// ***** bitmap filename group history *****
				if (TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Length > 0)
				{
					ToolStripMenuItem mi = ToolStripMenuItemNew(Resources.Icons.PreDef.DocFilm.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Recent image file goups");
					// Each history entry's handler finds its file group again through the clicked
					// item's Text, which is the entry's Name.
					mi.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FilmStripesHorizontal.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Load as lateral scans",
						TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray().Convert(fnex => ToolStripMenuItemNew(fnex.Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), fnex.Name, (ss, ee) => BitmapManagedOpenImageGroup(TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[(ss as ToolStripMenuItem).Text].FileNames, true), false, true, fnex.ToolTipText))));
					mi.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FilmStripesHorizontal.ToBitmap(FormFromControl.ToolStripMenuItemIconSize, RotateFlipType.Rotate90FlipNone), "Load as longitudinal reference scans",
						TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray().Convert(fnex => ToolStripMenuItemNew(fnex.Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), fnex.Name, (ss, ee) => BitmapManagedOpenImageGroup(TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[(ss as ToolStripMenuItem).Text].FileNames, false), false, true, fnex.ToolTipText))));
					ret.Add(mi);
				}

				// ***** calibration *****
				ret.Add(ToolStripMenuItemNew(TreatmentObject.IconRebuilt.ToBitmap(ComboBoxItemIconSize), "Built background linearization", (ss, ee) =>
				{
					try
					{
						CalibrationCreate();
						
						if (ContentChanged != null)
							ContentChanged(this, EventArgs.Empty);
					}
					catch (Exception ex)
					{
						ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.ContextMenuStripItems: Exception genrating scanner calibration.", ex);
					}
				}));

				// ***** reset background *****
				int FilmScan_Length = FilmScanLateral_.Count(bmx => bmx.IsNotNullOrEmpty()) + FilmScanReference_.Count(bmx => bmx.IsNotNullOrEmpty());
				ret.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.New1.ToBitmap(ToolStripMenuItemIconSize), "Reset (remove all images)", (ss, ee) =>
				{
					if (MessageBox.Show("Reset background linearizatiom, remove " + FilmScan_Length.ToLongString() + " non-empty image" + "s".If(FilmScan_Length > 1) + " from memory", "Reset background linearizatio", MessageBoxButtons.OKCancel) == DialogResult.OK)
						FilmScan_set(null, null, null);
				}, false, FilmScan_Length > 1));

				// ***** save background (fixed)
				ret.Add(new ToolStripSeparator());
				// Saves only the calibration and this object's description as a read-only
				// background object; the scans themselves are not written.
				ToolStripMenuItem mi3 = ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), "Save as fixed background (lateral linearization)", (ss, ee) =>
				{
					// ***** calibration *****
					try
					{
						SaveFileDialog sfd = FileDialogsFilmQa.TreatmentObjectFileSaveDialog;
						sfd.FileName = FileDialogsFilmQa.TreatmentObjectFileNameDefault(this);
						if (sfd.ShowDialog() == DialogResult.OK)
						{
							try
							{
								TreatmentObject_FilmBackgroundLateralReadOnly BkGrnd = new TreatmentObject_FilmBackgroundLateralReadOnly(ScannerCalibration, this.Description);
								RecurSerializable.SerializeToFile(sfd.FileName, BkGrnd);
								sfd.InitialDirectory = Path.GetDirectoryName(sfd.FileName);
								ProgressStatusRequest("'" + BkGrnd.Name + "' object saved as fixed background (lateral linearization) to " + sfd.FileName + ".");
							}
							catch (Exception ex)
							{
								ExceptionRequest("TreatmentObject_FilmCalibration.ToolStripMenuItem_SaveCalibration: Exception savinge calibration with table.", ex);
							}
						}
					}
					catch (Exception ex)
					{
						ExceptionRequest("TreatmentObject_FilmCalibration.ToolStripMenuItem_SaveCalibration: Exception saving object '" + Name + "'.", ex);
					}
				}, false, this.IsValid);
				ret.Add(mi3);
				ret.Add(new ToolStripSeparator());


				// ***** use parameters for new filters
				ret.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.OverlayNew1.ToBitmap(ToolStripMenuItemIconSize)), "Use current parameters for new background linearizations",
					(ss, ee) => (ScannerCalibrationTemplate).CopyParametersFrom(ScannerCalibration_), false, ScannerCalibration_ != null && ScannerCalibration_.IsInitialized));

				// ***** sub menu: options
				ToolStripMenuItem miOptions = ToolStripMenuItemNew(Resources.Icons.PreDef.Settings1.ToBitmap(ToolStripMenuItemIconSize), "Background options");

				// parameterized averaging range
				if (TreatmentObject_FilmBackgroundLateralCorrection.GridX_Length_PreDef.Length > 0)
				{
					ToolStripMenuItem mi = ToolStripMenuItemNew("Number of lateral calibrators (" + GridX_Length + ")");
					(~TreatmentObject_FilmBackgroundLateralCorrection.GridX_Length_PreDef).Convert(ix => ToolStripMenuItemNew(ix.ToString(), (ss, ee) => GridX_Length = ix, GridX_Length == ix)).AddTo(mi);
					miOptions.DropDownItems.Add(mi);
				}

				// parameterized averaging range
				ToolStripMenuItem miAve = ToolStripMenuItemNew("Calibrator averaging range (" + (AverageRegionWidth > 0 ? AverageRegionWidth.ToString() + " pix" : "auto") + ")");
				// "auto" stores -1. CalibrationCreate and Description treat any value of zero or
				// below as an automatic width.
				miAve.DropDownItems.Add(ToolStripMenuItemNew("auto", (ss, ee) => AverageRegionWidth = -1, AverageRegionWidth <= 0));
				(~TreatmentObject_FilmBackgroundLateralCorrection.AverageRegionWidth_PreDef).Convert(ix => ToolStripMenuItemNew(ix.ToString() + " pix", (ss, ee) => AverageRegionWidth = ix, AverageRegionWidth == ix)).AddTo(miAve);
				miOptions.DropDownItems.Add(miAve);

				// parameterized frame sizing
				miOptions.DropDownItems.Add(ToolStripMenuItemNew(FrameSizingMode.ToIcon().ToBitmap(ToolStripMenuItemIconSize), "Frame sizing",
					((FrameSizingModes[])Enum.GetValues(typeof(FrameSizingModes))).Convert(fsx => ToolStripMenuItemNew(fsx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), fsx.DisplayName().CapitalizeFirst(), (ss, ee) => FrameSizingMode = fsx, FrameSizingMode == fsx, true, fsx.Description()))));

				// parameterized frame sizing
				miOptions.DropDownItems.Add(ToolStripMenuItemNew(FrameEdgeLink.ToIcon().ToBitmap(ToolStripMenuItemIconSize), "Frame edge link",
					((FrameEdgeLinks[])Enum.GetValues(typeof(FrameEdgeLinks))).Convert(felx => ToolStripMenuItemNew(felx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), felx.DisplayName().CapitalizeFirst(), (ss, ee) => FrameEdgeLink = felx, FrameEdgeLink == felx, true))));

				// parameterized Frame sorting
				ToolStripMenuItem miSrt = ToolStripMenuItemNew(FrameSortingMode.ToIcon().ToBitmap(ToolStripMenuItemIconSize), "Frame sorting",
					((FrameSortingModes[])Enum.GetValues(typeof(FrameSortingModes))).Convert(fsx => ToolStripMenuItemNew(fsx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), fsx.DisplayName().CapitalizeFirst(), (ss, ee) => FrameSortingMode = fsx, FrameSortingMode == fsx)));
				miOptions.DropDownItems.Add(miSrt);

				// parameterized reverence conversion
				ToolStripMenuItem miRef = ToolStripMenuItemNew(ReferenceConversionMode.ToIcon().ToBitmap(ToolStripMenuItemIconSize), "Color conversion factor",
					((ReferenceConversionModes[])Enum.GetValues(typeof(ReferenceConversionModes))).Convert(rcmx => ToolStripMenuItemNew(rcmx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), rcmx.DisplayName().CapitalizeFirst(), (ss, ee) => ReferenceConversionMode = rcmx, ReferenceConversionMode == rcmx, true, rcmx.Description())));
				miOptions.DropDownItems.Add(miRef);

				// scanner calibration menu items
				if (ScannerCalibration_ != null)
				{
					// types
					ScannerCalibration_.AddMenuItem_CalibratorType(miOptions.DropDownItems, -1, TreatmentObject.ToolStripMenuItemIconSize);
					ScannerCalibration_.AddMenuItem_GridXSmootherType(miOptions.DropDownItems, -1, TreatmentObject.ToolStripMenuItemIconSize);
				}

				// ***** add initial menus *****
				miOptions.DropDownItems.SeparatorAdd();
				// ***** calibrated linearization-backgroun
				System.Drawing.Size BitmapRegionSizeMax = System.Drawing.Size.Empty;
				System.Drawing.PointF Resolution = PointF.Empty;
				if (ScannerCalibration_ != null && ScannerCalibration_.IsInitialized)
				{
					BitmapRegionSizeMax = ScannerCalibration.ImageColorCalibration.BitmapRegionCompensatable.Size;
					Resolution = ScannerCalibration.ScannerResolution;
				}

				// Turning the option on rebuilds the calibration and raises ContentChanged.
				// Turning it off only drops the corrected bitmaps from the base array.
				miOptions.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FilmStripesHorizontal.ToBitmap(FormFromControl.ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.ProfileFunction.ToBitmap(FormFromControl.ToolStripMenuItemIconSize).MakeTransparent(0.7f)), "Generate corrected lateral images", (ss, ee) =>
					{
						// ***** calibration-corrected lateral images
						try
						{
							AddLateralCorrBitmap = !AddLateralCorrBitmap;
							UpdateBitmapManagedArray();

							if (AddLateralCorrBitmap)
							{
								CalibrationCreate();

								if (ContentChanged != null)
									ContentChanged(this, EventArgs.Empty);
							}
						}
						catch (Exception ex)
						{
							ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.mi_AddLateralCorrBitmap: Exception executing menu items.", ex);
						}
					}, AddLateralCorrBitmap));

				// Both flags only toggle and are serialized under keys 10 and 11. The tooltip
				// reports the full-scan size and resolution only when an initialized calibration
				// supplied them.
				miOptions.DropDownItems.Add(ToolStripMenuItemNew("Identify full scan images without source info", (ss, ee) => IdFullScanImagesWithoutSourceInfo = !IdFullScanImagesWithoutSourceInfo, IdFullScanImagesWithoutSourceInfo, true,
																									"Images without source (scanner) info are accepted for compensation\nwhen its pixel size is the same as the full scanner area and\nscanner and image resolutions are the same." +
																									"\nSelected: " + (!IdFullScanImagesWithoutSourceInfo ? "Decline images without source info" : "Compensate full scann images without source info" + ("\nFull scan size: " + BitmapRegionSizeMax + " (" + TreatmentObject_FilmBackgroundLateralCorrection.ToStringConverter_Resolution(Resolution, UnitSystem.Default) + ")").If(!Resolution.IsEmpty && BitmapRegionSizeMax != System.Drawing.Size.Empty))));
				miOptions.DropDownItems.Add(ToolStripMenuItemNew("Identify full scan background without source info", (ss, ee) => IdFullScanBackgroundWithoutSourceInfo = !IdFullScanBackgroundWithoutSourceInfo, IdFullScanBackgroundWithoutSourceInfo, true,
																									"Background source (scanner) info is identified by full scan pixel size at background resolution." +
																									"\nSelected: " + (IdFullScanBackgroundWithoutSourceInfo ? "Identify source info" : "Off")));

				// add to base menu
				ret.Add(miOptions);
			}
			catch (Exception ex)
			{
				ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.ContextMenuStripItems: Exception creating menu items.", ex);
			}

			return ret.ToArray();
		}


		#region Specific


		/// <summary>
		/// Order in which lateral and reference frames are ranked before being paired in
		/// ScannerColorCalibrationAddReferenceData.
		/// </summary>
		public enum FrameSortingModes
		{
			None = 0,
			AllLateralBitmaps = 1,
			PerLateralBitmap = 2
		}

		/// <summary>
		/// Area over which each lateral frame's color average, and with it the color factor, is
		/// taken. Reference frames always use their full frame.
		/// </summary>
		public enum ReferenceConversionModes
		{
			FullFrame = 0,
			IntertsectionFrameReferenceRegion = 1
		}

		/// <summary>
		/// How lateral and reference frame rectangles are resized to a common, transposed size
		/// before sampling.
		/// </summary>
		public enum FrameSizingModes
		{
			AverageSize = 0,
			MinimumSize = 1,
			Manual = 2,
		}

		/// <summary>
		/// Stored and serialized as int. The setter replaces undefined values with TopLeft.
		/// </summary>
		public enum FrameEdgeLinks
		{
			TopLeft = 1,
			TopRight = 4,
		}

		/// <summary>
		/// -1 means automatic width; see CalibrationCreate.
		/// </summary>
		private int AverageRegionWidth_ = -1;

		/// <summary>
		/// Default of 71 lateral grid positions. Menu choices come from
		/// TreatmentObject_FilmBackgroundLateralCorrection.GridX_Length_PreDef.
		/// </summary>
		private int GridX_Length_ = 71;
		/// <summary>
		/// Resets the calibration only when the value actually changes.
		/// </summary>
		private int GridX_Length
		{
			get { return GridX_Length_; }
			set
			{
				if (GridX_Length_ == value)
					return;
				GridX_Length_ = value;
				CalibrationReset();
			}
		}

		private int AverageRegionWidth
		{
			get { return AverageRegionWidth_; }
			set
			{
				if (AverageRegionWidth_ == value)
					return;
				AverageRegionWidth_ = value;
				CalibrationReset();
			}
		}

		private FrameSizingModes FrameSizingMode_ = FrameSizingModes.Manual;
		private FrameEdgeLinks FrameEdgeLink_ = FrameEdgeLinks.TopLeft;
		private FrameSortingModes FrameSortingMode_ = FrameSortingModes.PerLateralBitmap;
		private ColorChannel ColorChannelFrameSort_ = ColorChannel.R;
		private ReferenceConversionModes ReferenceConversionMode_ = ReferenceConversionModes.IntertsectionFrameReferenceRegion;

		/// <summary>
		/// A cast integer outside the enum is replaced by MinimumSize before the comparison.
		/// SetObjectData writes the backing fields directly, so loaded values skip this check and
		/// trigger no reset.
		/// </summary>
		private FrameSizingModes FrameSizingMode
        {
			get { return FrameSizingMode_; }
			set
            {
				if (!Enum.IsDefined(typeof(FrameSizingModes), value))
					value = FrameSizingModes.MinimumSize;

				if (FrameSizingMode_ == value)
					return;
				FrameSizingMode_ = value;
				CalibrationReset();
			}
		}

		private FrameEdgeLinks FrameEdgeLink
		{
			get { return FrameEdgeLink_; }
			set
			{
				if (!Enum.IsDefined(typeof(FrameEdgeLinks), value))
					value = FrameEdgeLinks.TopLeft;

				if (FrameEdgeLink_ == value)
					return;
				FrameEdgeLink_ = value;
				CalibrationReset();
			}
		}

		private FrameSortingModes FrameSortingMode
		{
			get { return FrameSortingMode_; }
			set
			{
				if (!Enum.IsDefined(typeof(FrameSortingModes), value))
					value = FrameSortingModes.PerLateralBitmap;

				if (FrameSortingMode_ == value)
					return;
				FrameSortingMode_ = value;
				CalibrationReset();
			}
		}

		private ColorChannel ColorChannelFrameSort
		{
			get { return ColorChannelFrameSort_; }
			set
			{
				if (ColorChannelFrameSort_ == value)
					return;
				ColorChannelFrameSort_ = value;
				CalibrationReset();
			}
		}

		private ReferenceConversionModes ReferenceConversionMode
		{
			get { return ReferenceConversionMode_; }
			set
			{
				if (!Enum.IsDefined(typeof(ReferenceConversionModes), value))
					value = ReferenceConversionModes.FullFrame;

				if (ReferenceConversionMode_ == value)
					return;
				ReferenceConversionMode_ = value;
				CalibrationReset();
			}
		}

		/// <summary>
		/// Checks the base array, so corrected bitmaps are included when enabled. Unlike IsValid,
		/// it requires no reference scans and no frame agreement. It fails when no non-empty bitmap
		/// exists.
		/// </summary>
		public bool CalibrationDataValid()
		{
			// bitmap with valid source info
			BitmapManaged[] bmcy = BitmapManagedArray.Filter(bmx => bmx.IsNotNullOrEmpty());
			if (bmcy.Length == 0)
				return false;

			// same scanner
			SourceInfo SourceInfo = bmcy[0].ImageContext.SourceInfo;
			if (bmcy.IndexOfFirst(bmx => !bmx.ImageContext.SourceInfo.Equals(SourceInfo)) >= 0)
				return false;

			// same resolution
			System.Drawing.PointF Resolution = bmcy[0].ImageContext.ImageInfo.Resolution;
			if (bmcy.IndexOfFirst(bmx => bmx.ImageContext.ImageInfo.Resolution != Resolution) >= 0)
				return false;

			// same light path
			ImageInfo.LightPathModes LightPathMode = bmcy[0].ImageContext.ImageInfo.LightPathMode;
			if (bmcy.IndexOfFirst(bmx => bmx.ImageContext.ImageInfo.LightPathMode != LightPathMode) >= 0)
				return false;

			// ok
			return true;
		}

		public void CalibrationReset()
        {
			CalibrationReset(true);
		}

		/// <summary>
		/// Resets the existing calibration object in place rather than replacing it. An initialized
		/// one is reinitialized from the first non-empty bitmap with valid image and source info,
		/// keeping its grid positions, rows and averaging size; without such a bitmap it stays
		/// reset. Assign set to true re-assigns the same object to fire the change events.
		/// </summary>
		private void CalibrationReset(bool Assign)
		{
			// update existing calibration
			if (ScannerCalibration_ == null)
				return;

			// save current calibration settings
			ScannerHeader ScannerHeaderOld = ScannerCalibration_.ScannerHeader;

			// element initialization done?
			if (ScannerCalibration_.IsInitialized)
			{
				// reset everything would create a clone
				ScannerCalibration_.Reset();

				BitmapManaged bm = BitmapManagedArray.First(bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.ImageInfo.IsNotNullAndValid() && bmx.ImageContext.SourceInfo.IsNotNullAndValid());
				if (bm != null)
				{
					ScannerCalibration_.Initialize(bm.ImageContext.SourceInfo.ToScannerHeader(), bm.ImageContext.ImageInfo.Resolution, bm.ImageContext.ImageInfo.LightPathMode, ~ScannerCalibration_.GridX, ~ScannerCalibration_.GridY, ScannerCalibration_.SizeAverageRegion);
				}
			}
			else
				ScannerCalibration_.Reset();

			// assign property
			if (Assign)
				ScannerCalibration = ScannerCalibration_;

			// prit message
			if (ScannerHeaderOld.IsNotNullAndValid())
				ProgressStatusRequest(GetType().DisplayName() + ": Scanner calibration for '" + ScannerHeaderOld.ProductName + "' reset.");
		}

		/// <summary>
		/// Builds the calibration from the current scans. Each precondition failure returns early
		/// with an exception request. CalibrationCreateActive stops re-entry while a build is
		/// running.
		/// </summary>
		public void CalibrationCreate()
		{
			if (CalibrationCreateActive)
				return;
			CalibrationCreateActive = true;

			try
			{
                // ***** select scan images *****
                // lateral scanner-scan images
                BitmapManaged[] BitmapManaged = FilmScanLateral.Filter(bmx => bmx.IsNotNullOrEmpty());
				if (BitmapManaged.Length == 0)
				{
					ExceptionRequest(GetType().DisplayName() + ": No lateral scans available to calibrate scanner.");
					return;
				}
				BitmapManaged = BitmapManaged.Filter(bmx => bmx.ImageContext.SourceInfo.IsNotNullAndValid());
				if (BitmapManaged.Length == 0)
				{
					ExceptionRequest(GetType().DisplayName() + ": No lateral scans with source information available.");
					return;
				}

				// longitudinal reference scans
				BitmapManaged[] BitmapManagedReference = FilmScanReference.Filter(bmx => bmx.IsNotNullOrEmpty());
				if (BitmapManagedReference.Length == 0)
				{
					ExceptionRequest(GetType().DisplayName() + ": No longitudinal (reference) scans available to calibrate scanner.");
					return;
				}
				BitmapManagedReference = BitmapManagedReference.Filter(bmx => bmx.ImageContext.SourceInfo.IsNotNullAndValid());
				if (BitmapManagedReference.Length == 0)
				{
					ExceptionRequest(GetType().DisplayName() + ": No longitudinal (reference) scans with source information available.");
					return;
				}

				// all valid bitmaps
				BitmapManaged[] BitmapManagedArray = BitmapManaged.Append(BitmapManagedReference);

                // ***** check for source, resolution and light path identity ****
                
                // same scanner
                SourceInfo SourceInfo = BitmapManagedArray[0].ImageContext.SourceInfo;
                int ixBmx_Source = BitmapManagedArray.IndexOfFirst(bmx => !bmx.ImageContext.SourceInfo.Equals(SourceInfo));
                if (ixBmx_Source  >= 0)
				{
					ExceptionRequest(GetType().DisplayName() + ": Scanner mismatch, '" + BitmapManagedArray[0].Name + "' source = '" + SourceInfo.ProductName + "', " + BitmapManagedArray[ixBmx_Source].Name + "' source = '" + BitmapManagedArray[ixBmx_Source].ImageContext.SourceInfo.ProductName + "'.  Unable to calibrate.");
					return;
				}

				// same resolution
				System.Drawing.PointF Resolution = BitmapManagedArray[0].ImageContext.ImageInfo.Resolution;
                int ixBmx_Grade = BitmapManagedArray.IndexOfFirst(bmx => bmx.ImageContext.ImageInfo.Resolution != Resolution);
				if (ixBmx_Grade >= 0)
				{
					ExceptionRequest(GetType().DisplayName() + ": Resolution mismatch, '" + BitmapManagedArray[0].Name + "' resolution = " + TreatmentObject_FilmBackgroundLateralCorrection.ToStringConverter_Resolution(Resolution, UnitSystem.Default) + ", " + BitmapManagedArray[ixBmx_Grade].Name + "' resolution = " + TreatmentObject_FilmBackgroundLateralCorrection.ToStringConverter_Resolution(BitmapManagedArray[ixBmx_Grade].ImageContext.ImageInfo.Resolution, UnitSystem.Default) + ".  Unable to calibrate.");
					return;
				}

				// same light path
				ImageInfo.LightPathModes LightPathMode = BitmapManagedArray[0].ImageContext.ImageInfo.LightPathMode;
				int ixBmx_Light = BitmapManagedArray.IndexOfFirst(bmx => bmx.ImageContext.ImageInfo.LightPathMode != LightPathMode);
				if (ixBmx_Light >= 0)
				{
					ExceptionRequest(GetType().DisplayName() + ": Light path mismatch, '" + BitmapManagedArray[0].Name + "' light path = '" + LightPathMode.DisplayName() + "', " + BitmapManagedArray[ixBmx_Light].Name + "' light path = '" + BitmapManagedArray[ixBmx_Light].ImageContext.ImageInfo.LightPathMode.DisplayName() + "'.  Unable to calibrate.");
					return;
				}


                // ***** create calibration points *****
                // frame on bitmap
                System.Drawing.Rectangle rcBmpFrame = SourceInfo.FrameRectangle().ToPixelFromLength(Resolution).ToRectangle();

                // compensation region
                Rectangle rcRegion = ScannerColorCalibration.BitmapRegionCompensatableSelected(BitmapManaged);
                if (rcRegion.Width <= 0)
				{
					ExceptionRequest(GetType().DisplayName() + ": Empty bitmap compensation region, check selection frames.");
					return;
				}
				rcRegion = new Rectangle(rcRegion.X, 0, rcRegion.Width, rcBmpFrame.Height);

				// average region size
				Size AverageRegionSize = AverageRegionWidth <= 0
					? new Size(ScannerColorCalibration.AverageRegionDimension(rcRegion.Width, GridX_Length), rcBmpFrame.Height - 2)
					: new Size(AverageRegionWidth, rcBmpFrame.Height - 2);

                // create calibration
                ScannerColorCalibration ColorCalibration = ScannerCalibration;
                // An existing calibration object is reused and initialized again; a new one is
                // created only if none exists.
                if (ColorCalibration == null)
					ColorCalibration = new ScannerColorCalibration();
				// Grid positions run from Left + 1 to roughly Right - 1. A width of 1000 with 71
				// positions gives a step of 998 / 70 ≈ 14.26, so GridX[0] = Left + 1 and GridX[70]
				// = Left + 999. Math.Max(2, …) keeps the divisor at 2 or more for grid counts of 1
				// or 2.
				int GridX_offset = 1;
				float GridX_stp = (rcRegion.Width - 2*GridX_offset) / (float)Math.Max(2, GridX_Length - 1);
				int[] GridX = new int[GridX_Length].Assign(ix => (rcRegion.Left + GridX_offset + ix * GridX_stp).ToInt());
				// A single row at the region's vertical middle, as
				// ScannerColorCalibrationAddReferenceData requires.
				int[] GridY = new int[] { rcRegion.MiddleCenter().Y };
                ColorCalibration.Initialize(SourceInfo.ToScannerHeader(), rcRegion, Resolution, LightPathMode, GridX, GridY, AverageRegionSize);
				// Minimum here makes the reference boxes use Maximum in
				// ScannerColorCalibrationAddReferenceData.
				ColorCalibration.AverageRegionMode = ScannerColorCalibration.AverageRegionModes.Minimum;
				// Data points are added before the property is assigned, so listeners notified by
				// the setter see a filled calibration.
				ScannerColorCalibrationAddReferenceData(ColorCalibration, null);
				ScannerCalibration = ColorCalibration;

				// request state about calibration
				int NumDataPoints = ColorCalibration.GridDataPointCount;
				if (NumDataPoints > 0)
					ProgressStatusRequest(GetType().DisplayName() + ": Scanner '" + SourceInfo.ProductName + "' calibration generated using " + NumDataPoints.ToLongString() + " point" + NumDataPoints.IsPlural("s") + " in " + BitmapManagedArray.Length.ToLongString() + " image" + BitmapManagedArray.Length.IsPlural("s") + ", linearized region " + ColorCalibration.ImageColorCalibration.BitmapRegionCompensatable + ".");
				else
					ExceptionRequest(GetType().DisplayName() + ": Scanner '" + SourceInfo.ProductName + "'failed, data point could not be added!");
			}
			catch(Exception ex)
			{
				ScannerCalibration.Reset();
				ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.CalibrationCreate: Exception genrating scanner calibration.", ex);
			}
			finally
			{
				CalibrationCreateActive = false;
			}
		}


		public override object Clone()
		{
			return new TreatmentObject_FilmBackgroundLateralWithCrossReference(this);
		}

		/// <summary>
		/// Locates one frame. IdxBmp indexes the filtered bitmap array of its kind, IdxRec the
		/// frame within that bitmap, and ColorAve holds the per-channel averages used for sorting
		/// and color factors.
		/// </summary>
		private struct IndexData
        {
			public int IdxBmp;
			public int IdxRec;
			public ArrayOfAnyType<ColorChannel, double> ColorAve;

			public override string ToString()
			{
				return "IndexData.IdxBmp=" + IdxBmp + ".IdxRec=" + IdxRec + ".ColorAve=" + ColorAve;
			}
		}

		#endregion


		#region Events

		/// <summary>
		/// Called for any lateral or reference bitmap change. It rebuilds both lists so that empty
		/// entries are dropped except for one trailing empty slot per list when its auto-add flag
		/// is set; for example, loading B into the slot of [A, empty] yields [A, B, empty]. The
		/// calibration is then reset. Film_BitmapChangedActive stops the rebuild from re-entering
		/// itself.
		/// </summary>
		private void FilmScan_BitmapChanged(object sender, EventArgs args)
        {
			if (Film_BitmapChangedActive || SetObjectDataActive)
				return;

			try
            {
				Film_BitmapChangedActive = true;

				// add lateral empty
				BitmapManaged[] FilmScanLateral = FilmScanLateral_.Filter(bmx => bmx.IsNotNullOrEmpty());
                if (AutoAddEmptyLateralBitmap)
                    FilmScanLateral = FilmScanLateral.Append(new BitmapManaged[] { BitmapManaged.New() });

                // add reference empty
                BitmapManaged[] FilmScanReference = FilmScanReference_.Filter(bmx => bmx.IsNotNullOrEmpty());
				if (AutoAddEmptyReferenceBitmap)
					FilmScanReference = FilmScanReference.Append(new BitmapManaged[] { BitmapManaged.New() });

				// optionally re-assign bitmaps
				FilmScan_set(FilmScanLateral, FilmScanReference, null);

				// reset calibration
				CalibrationReset();
			}
			catch (Exception ex)
			{
				ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.FilmScanLateral_BitmapChanged: Exception managing bitmaps.", ex);
			}
			finally
			{
				Film_BitmapChangedActive = false;
			}
		}

		/// <summary>
		/// Serializes CorrectBackground calls on this object.
		/// </summary>
		private object DataLock= new object();
        private bool SetObjectDataActive = false;
        /// <summary>
        /// On by default, so each list keeps an empty slot ready to be loaded.
        /// </summary>
        private bool AutoAddEmptyLateralBitmap = true;
		private bool AutoAddEmptyReferenceBitmap = true;
        /// <summary>
        /// When true, corrected bitmaps are appended to the base array and serialized with it.
        /// </summary>
        private bool AddLateralCorrBitmap = false;

		/// <summary>
		/// Reacts to changes of the combined base array by resetting the calibration and raising
		/// ContentChanged, except while SetObjectData is restoring state.
		/// </summary>
		private void this_BitmapChanged(object sender, EventArgsWithIndex args)
		{
			if (SetObjectDataActive)
				return;

			try
			{
				CalibrationReset();

				if (ContentChanged != null)
					ContentChanged(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				ExceptionRequest("TreatmentObject_FilmBackgroundLateralWithCrossReference.this_BitmapChanged: Exception managing bitmaps.", ex);
			}
		}

		#endregion


		/// <summary>
		/// Toggled from the options menu and serialized under keys 10 and 11.
		/// </summary>
		private bool IdFullScanImagesWithoutSourceInfo = false;
		private bool IdFullScanBackgroundWithoutSourceInfo = false;

		/// <summary>
		/// This field initializer reads the static template, so the template is created no later
		/// than the first instance.
		/// </summary>
		private SizeF ReferenceRegionSizeRelative = ScannerCalibrationTemplate.ReferenceRegionDefaultSizeRelative;

		/// <summary>
		/// Re-entrancy guards for FilmScan_BitmapChanged and CalibrationCreate; each is cleared in
		/// a finally block.
		/// </summary>
		private bool Film_BitmapChangedActive = false;
		private bool CalibrationCreateActive = false;
	}
}
