/*
 * Refreshes the quick-scan control's views whenever the image, calibration, target unit or
 * operation mode changes. UpdateBitmapManaged puts the current scan into the image viewer and
 * patient id box, then invalidates the es_ updaters for measured data, contour, iso map and image
 * colour range instead of computing them itself. UpdateContour, UpdateIsoMap and
 * UpdateMeasuredData turn pixels into dose only when the image's scanner header compares equal to
 * the calibration function's scanner header; otherwise they clear their view or post a status
 * message. UpdateOperationMode switches layout, image stack and captions between Measure and
 * Calibrate, then reassigns BitmapManaged and refreshes calibration and buttons. Reentry into
 * UpdateBitmapManaged, UpdateOperationMode and UpdateCalibrationData is blocked by their *Active
 * flags, which are cleared in finally blocks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Basics;
using Numerics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
    {
    /// <summary>
    /// Single Exposure Quick Scan.
    /// </summary>
    /// <remarks>
    /// Intention: Vendor independent semi-static interface device that scans radiation dose exposed to film by means
    /// of Twain interface so that dose image and statistics are immediately available.
    /// </remarks>
    public partial class SingleExposureQuickScanWinCtrl : BaseControl, IRecurSerializable, IBitmapManagedRef
        {
        #region Get state indications.

        #region OnChanged_... handling

        /// <summary>
        /// Update <see cref="BitmapManaged"/>.
        /// </summary>
        /// <remarks>
        /// This is to be the single point of input, i.e. only used in
        /// [*_SelectedIndexChanged] and [bt_AcquireSingle_Click]
        /// </remarks>
        private void UpdateBitmapManaged()
            {
            // A call made while this one is still running returns at once; the flag is cleared in
            // the finally block, so an exception does not leave the method locked.
            if (UpdateBitmapManagedActive)  return;
            UpdateBitmapManagedActive = true;  // Recursive management
            try
                {
                // The cached dose bitmap belongs to the previous image; UpdateContour and
                // UpdateIsoMap read BitmapManagedDose after this method has run.
                BitmapManagedDose_ = null;  // Always recalculate

                bool bitmap_null = BitmapManaged_.IsNullOrEmpty();

                // The centre cross is turned off while the image is swapped and restored from this
                // backup afterwards.
                bool c_cross_enable_back_up = iwa_Image.CenterCrossEnabled;
                iwa_Image.CenterCrossEnabled = false;  // Crash protection

                // The patient id can be edited only while an image is loaded.
                tb_PatientId.ReadOnly = bitmap_null;

                if (!bitmap_null)
                    {
                    // With valid source info the image is shown with its full-frame coordinate
                    // mapping and the cross is placed in the source frame; without it the bare
                    // bitmap is shown with no coordinates.
                    if(BitmapManaged_.ImageContext.SourceInfo.IsNotNullAndValid())
                        {
                        iwa_Image.ImageWithCoordinates(BitmapManaged_.Bitmap,
                                                       BitmapManaged_.ImageContext.SourceFullFrame,
                                                       BitmapManaged_.ImageContext.ImageInfo.PointToSource,
                                                       BitmapManaged_.ImageContext.ImageInfo.PointToImage);
                        iwa_Image.CenterCrossEnabled = c_cross_enable_back_up;
                        // The source frame rectangle is mapped from the origin using the image
                        // resolution converted from SI to dots per meter, and the middle-centre
                        // point of the result becomes the cross location.
                        iwa_Image.CenterCrossLocation = BitmapManaged_.ImageContext.SourceInfo.FrameRectangle().Map(PointF.Empty, BitmapManaged_.ImageContext.ImageInfo.Resolution.FromSI(Unit.Resolution["dpm"])).MiddleCenter();
                        }
                    else
                        iwa_Image.Image = BitmapManaged_.Bitmap;
                    // The patient id box shows the name of the current bitmap.
                    tb_PatientId.Text = BitmapManaged.Name;
                    }
                else
                    {
                    iwa_Image.Image = null;
                    // With no image the viewer is cleared and the box shows the txt_PatientNone
                    // placeholder text.
                    tb_PatientId.Text = txt_PatientNone;
                    }

                // Restored in every case, including the no-image and no-source-info branches,
                // where the coordinate branch did not run.
                iwa_Image.CenterCrossEnabled = c_cross_enable_back_up;

                // Charts are shown only while an image is loaded.
                sc_Charts.Visible = !bitmap_null;
                // The second panel is hidden only when no image is loaded and the list of the
                // current mode is empty: the history in Measure, the calibration images in
                // Calibrate. Example: Measure mode with three history images and no current image
                // keeps the panel visible.
                sc_SplitPanelImage.HidePanel2 = (BitmapManagedHistory.Length == 0 && bitmap_null && OperationMode == OperationModes.Measure) ||
                                                (BitmapManagedCalibration.Length == 0 && bitmap_null && OperationMode == OperationModes.Calibrate);
                // Dependent views are not computed here; the four es_ updaters are invalidated so
                // that measured data, contour, iso map and colour range are handled by them.
                es_UpdateMeasuredData.Invalidate();
                es_UpdateContour.Invalidate();
                es_UpdateIsoMap.Invalidate();
                es_UpdateImage.Invalidate();
                }
            catch (Exception e)
                {
                // Failures are passed to ExceptionRequest, not thrown back to the selection or
                // acquire handler that called in.
                ExceptionRequest("SingleExposureQuickScanWinCtrl.UpdateBitmapManaged: Exception assigning bitmap '" + BitmapManaged + "'.", e);
                }
            finally
                {
                UpdateBitmapManagedActive = false;  // Recursive management
                }
            }

        /// <summary>
        /// Update <see cref="bc2d_Contour"/>.
        /// </summary>
        private void UpdateContour()
            {
            // Stays null unless every check passes, so the contour chart is cleared when there is
            // no image, no valid calibration or a scanner mismatch.
            BitmapManaged bm_Chart = null;
            if (BitmapManaged.IsNotNullOrEmpty() &&
                 CalibrationFunction_.IsNotNullAndValid() && BitmapManaged_ScannerHeader != null)
                {
                // Dose is computed only when the image came from the scanner the calibration was
                // made for; a CompareTo result of 0 means the headers match.
                if (BitmapManaged_ScannerHeader.CompareTo(CalibrationFunction_.ScannerHeader) == 0)
                    {
                    // Flip and colour channel are set before the bitmap is assigned below.
                    bc2d_Contour.FlipVertically = true;
                    bc2d_Contour.ColorChannel   = Calibration_ColorChannel;
                    bm_Chart = BitmapManagedDose;
                    }
                }

            // The chart's bitmap is assigned through InvokeSmart, as null when any condition
            // failed.
            InvokeSmart((ss, ee) =>
                {
                bc2d_Contour.BitmapManaged = bm_Chart;
                });
            }

        /// <summary>
        /// Update <see cref="bim_IsoMap"/>.
        /// </summary>
        private void UpdateIsoMap()
            {
            BitmapManaged bm_Chart = null;
            // Same conditions as UpdateContour, joined in a single test: an image, a valid
            // calibration, a scanner header and a matching scanner.
            if (BitmapManaged.IsNotNullOrEmpty() &&
                 CalibrationFunction_.IsNotNullAndValid() && BitmapManaged_ScannerHeader != null &&
                 BitmapManaged_ScannerHeader.CompareTo(CalibrationFunction_.ScannerHeader) == 0)
                {
                bim_IsoMap.FlipVertically = true;
                bim_IsoMap.ColorChannel = Calibration_ColorChannel;
                bm_Chart = BitmapManagedDose;
                }

            // The iso map always gets an assignment, null when any condition failed.
            InvokeSmart((ss, ee) =>
                {
                bim_IsoMap.BitmapManaged = bm_Chart;
                });
            }

        /// <summary>
        /// Update the color range of the displayed image.
        /// </summary>
        private void UpdateImage()
            {
            // Spreading needs both the option turned on and a Bitmap64; in every other case, and
            // for an empty frame, the viewer's ColorRange is set to null.
            if (ColorRangeSpreading && Bitmap64 != null)
                {
                BitmapRegionSelector region_selector = BitmapRegionSelector;
                // The selector frame is normalized and then restricted to the bitmap bounds shrunk
                // by Shrink(2), so the statistics stay clear of the outer border pixels.
                Rectangle frame = region_selector.Frame.ToRectangle().Normalize().Restrict(Bitmap64.Size.ToRectangle().Shrink(2));

                if (!frame.IsEmpty)
                    {
                    Func<PointF, bool> InRegion     = region_selector.InSelector;
                    PointF       StretchFactor      = region_selector.StretchFactor;
                    // Pixel coordinates are scaled by the selector's StretchFactor before the
                    // shape test, because the selector shape is defined in live-image coordinates
                    // and not in bitmap pixels.
                    Func<int, int, bool> shape_indicator = (x, y) => InRegion(new PointF(x, y).Map(PointF.Empty, StretchFactor));  // Relative to live image!

                    ArrayOfAnyType<ColorChannel, ArrayStatistics> statistics_array;
                    // Rectangular shapes need no per-pixel test, so the frame alone bounds the
                    // statistics; other shapes also pass the indicator.
                    if (region_selector.Shape.IsRectangular())
                        statistics_array = Bitmap64.Statistics(frame);
                    else
                        statistics_array = Bitmap64.Statistics(frame, shape_indicator);

                    // Each channel's range over the selected region becomes the displayed range,
                    // so the region's own minimum to maximum spans the full colour scale.
                    iwa_Image.ColorRange = new ColorRange()
                        {
                        RangeR = statistics_array[ColorChannel.R].Range,
                        RangeG = statistics_array[ColorChannel.G].Range,
                        RangeB = statistics_array[ColorChannel.B].Range
                        };
                    }
                else
                    iwa_Image.ColorRange = null;
                }
            else
                iwa_Image.ColorRange = null;
            }

        /// <summary>
        /// Update measured data: <see cref="hg_Histogram"/>.
        /// </summary>
        private void UpdateMeasuredData()
            {
            try
                {
                // Nested checks run from image to calibration to scanner header to channel
                // function; each failure posts its own status message and falls through to the
                // clearing block at the end.
                if (Bitmap64 != null)
                    {
                    if (CalibrationFunction_ != null)
                        {
                        if (BitmapManaged_ScannerHeader != null)
                            {
                            if (BitmapManaged_ScannerHeader.CompareTo(CalibrationFunction_.ScannerHeader) == 0)
                                {
                                // FromColor gives the dose function for the calibration channel;
                                // null means that channel has no function assigned.
                                IDifferentiableScalarFunction f = CalibrationFunction_.FromColor(Calibration_ColorChannel);  // 'ColorChannel_Dose' nad 'Calibration_ColorChannel' should be the same
                                if (f != null)
                                    {
                                    // Color64Map chains channel extraction and the calibration
                                    // function, turning one pixel into one dose value used by both
                                    // statistics and histogram.
                                    Func<Color64, double> Color64Filter = Calibration_ColorChannel.ToColor64Filter();
                                    Func<double, double> DoseFromColor_Fct = f.Fct;
                                    Func<Color64, double> Color64Map = (c64x) =>
                                        {
                                        try
                                            {
                                            double value = DoseFromColor_Fct(Color64Filter(c64x));
                                            // Results are clamped so statistics stay finite: NaN
                                            // or infinity becomes 0, values above float.MaxValue
                                            // become 0.99 of it, negative doses become 0. Example:
                                            // -0.3 maps to 0, while 2.5 stays 2.5.
                                            if (double.IsNaN(value) || double.IsInfinity(value))
                                                value = 0;
                                            else if (value > float.MaxValue)
                                                value = 0.99f * float.MaxValue;  // Right overflow flagged in input facilities
                                            else if (value < 0)
                                                value = 0;
                                            return value;
                                            }
                                        catch (Exception e)
                                            {
                                            // A pixel whose mapping throws is reported and counted
                                            // as dose 0, so one bad value does not abort the whole
                                            // statistic.
                                            ExceptionRequest("SingleExposureQuickScanWinCtrl.UpdateMeasuredData.Color64Map: Exception mapping color value " + c64x.ToString() + ".", e);
                                            return 0;
                                            }
                                        };

                                    // Frame and shape test are built the same way as in
                                    // UpdateImage, so the colour range and the dose statistics
                                    // cover the same region.
                                    BitmapRegionSelector region_selector = BitmapRegionSelector;
                                    Rectangle frame = region_selector.Frame.ToRectangle().Normalize().Restrict(Bitmap64.Size.ToRectangle().Shrink(2));
                                    // Resolution in dpm and the standard area unit are only used
                                    // for the area text of the average label.
                                    IUnitCast unit_Resolution_media = UnitSystem[UnitId.Resolution]["dpm"];
                                    IUnitCast unit_Area = UnitSystem[UnitId.Area].Standard;
                                    double resolution_media_x = unit_Resolution_media.FromSI(BitmapManaged_Resolution_dpi.X);
                                    double resolution_media_y = unit_Resolution_media.FromSI(BitmapManaged_Resolution_dpi.Y);
                                    // Product of both resolutions, the number of pixels per square
                                    // meter. Example: 100 by 100 dpm gives 10000, so a region of
                                    // 500 values covers 500 / 10000 = 0.05 square meters.
                                    double SqPixelToSqMeter = resolution_media_x * resolution_media_y;

                                    // An empty frame posts "Selected region is empty." and falls
                                    // through to clear the display.
                                    if (!frame.IsEmpty)
                                        {
                                        Func<PointF, bool> InRegion = region_selector.InSelector;
                                        PointF       StretchFactor = region_selector.StretchFactor;
                                        Func<int, int, bool> shape_indicator = (x, y) => InRegion(new PointF(x, y).Map(PointF.Empty, StretchFactor));  // Relative to live image!

                                        ArrayStatistics Frame_Statistics;
                                        // Statistics run over dose values through Color64Map, not
                                        // over raw pixel values.
                                        if (region_selector.Shape.IsRectangular())
                                            Frame_Statistics = Bitmap64.Statistics(Color64Map, frame);
                                        else
                                            Frame_Statistics = Bitmap64.Statistics(Color64Map, frame, shape_indicator);

                                        // The histogram gets the frame as envelope, the shape
                                        // indicator only for non-rectangular shapes and Color64Map
                                        // as filter, so it counts the same dose values as the
                                        // statistics.
                                        Histogram_Bitmap64 hi = new Histogram_Bitmap64
                                            {
                                            RegionEnvelope = frame
                                            };
                                        if (!region_selector.Shape.IsRectangular())
                                            hi.RegionIndicator = shape_indicator;
                                        hi.ColorFilter = Color64Map;
                                        hi.Value = Bitmap64;

                                        // Before the control is loaded no UI control is touched;
                                        // es_UpdateMeasuredData is invalidated instead.
                                        if (Loaded)
                                            {
                                            InvokeSmart((ss, ee) =>
                                                {
                                                hg_Histogram.HistogramColor = Calibration_ColorChannel.ToColor();
                                                hg_Histogram.TitleChart = "Dose Histogram";
                                                // The target unit is set between clearing and
                                                // assigning, so the new histogram is taken with the
                                                // current unit.
                                                hg_Histogram.Histogram = null;  // To trigger calibrated histogram dose update
                                                hg_Histogram.UnitId = UnitIdTarget;
                                                hg_Histogram.Histogram = hi;

                                                un_DoseAve.Value    = Frame_Statistics.Ave;
                                                un_DoseStdDev.Value = Frame_Statistics.StdDev;
                                                un_DoseMin.Value    = Frame_Statistics.Min;
                                                un_DoseMax.Value    = Frame_Statistics.Max;
                                                // The label shows how many values were used and
                                                // their area. Example: 500 values at 10000 pixels
                                                // per square meter read as 0.05 square meters in the
                                                // standard area unit.
                                                un_DoseAve.LabelText = "average dose (" + Frame_Statistics.Length + " values, " + Unit.UnitStringFromSI(Frame_Statistics.Length/SqPixelToSqMeter, unit_Area) + ")";
                                                });
                                            }
                                        else
                                            es_UpdateMeasuredData.Invalidate();
                                        // Returning here skips the clearing block below, which
                                        // runs only when some check failed.
                                        return;
                                        }
                                    else
                                        ProgressStatusRequest("Selected region is empty.");
                                    }
                                else
                                    ProgressStatusRequest("Color channel " + Calibration_ColorChannel.DisplayName() + " of calibration function '" + CalibrationFunction_.Name + "' not assigned.");
                                }
                            else
                                {
                                // Missing product names show txt_PatientNone in the mismatch
                                // message; the text from CompareToMessage is appended after both
                                // names.
                                string scanner = BitmapManaged_ScannerHeader != null && !BitmapManaged_ScannerHeader.ProductName.IsNullOrTrimmedEmpty() ? BitmapManaged_ScannerHeader.ProductName : txt_PatientNone;
                                string scanner_cal = CalibrationFunction_.ScannerHeader != null && !CalibrationFunction_.ScannerHeader.ProductName.IsNullOrTrimmedEmpty() ? CalibrationFunction_.ScannerHeader.ProductName : txt_PatientNone;
                                ProgressStatusRequest("Scanner mismatch, calibration scanner = '" + scanner_cal + "',image scanner: = '" + scanner  + "'.  " +
                                                      (BitmapManaged_ScannerHeader != null ? BitmapManaged_ScannerHeader.CompareToMessage(CalibrationFunction_.ScannerHeader) : ""));

                                }
                            }
                        else
                            ProgressStatusRequest("Image scanner information not available.");
                        }
                    else
                        {
                        // A missing calibration is reported only in Measure mode; in Calibrate
                        // mode no message is posted.
                        if (OperationMode == OperationModes.Measure)
                            ProgressStatusRequest("Calibration function not assigned.");
                        }
                    }

                // Reached whenever no dose could be produced: the histogram is removed, the four
                // values become NaN and the label is reset to its prefix.
                if (Loaded)
                    {
                    InvokeSmart((ss, ee) =>
                        {
                        hg_Histogram.Histogram = null;
                        un_DoseAve.Value = double.NaN;
                        un_DoseStdDev.Value = double.NaN;
                        un_DoseMin.Value = double.NaN;
                        un_DoseMax.Value = double.NaN;
                        un_DoseAve.LabelText = DoseAve_LabelText_Prefix;
                        });
                    }
                else
                    {
                    es_UpdateMeasuredData.Invalidate();
                    }
                }
            catch (Exception e)
                {
                ExceptionRequest("SingleExposureQuickScanWinCtrl.UpdateMeasuredData: Exception updating measured data.", e);
                }
            }

        /// <summary>
        /// Update <see cref="UnitIdTarget"/>.
        /// </summary>
        private void UpdateUnitIdTarget()
            {
            // All four dose fields plus the calibration chart and table get the same target unit,
            // so values and calibration are shown in one unit.
            un_DoseAve.UnitId = UnitIdTarget;
            un_DoseStdDev.UnitId = UnitIdTarget;
            un_DoseMin.UnitId = UnitIdTarget;
            un_DoseMax.UnitId = UnitIdTarget;
            cf_CalibrationChart.UnitIdTarget = UnitIdTarget;
            ct_CalibrationTable.UnitIdTarget = UnitIdTarget;
            }

        /// <summary>
        /// Update <see cref="OperationMode"/>.
        /// </summary>
        private void UpdateOperationMode()
            {
            // Skipped while object data is being set and on reentry; the flag is cleared in
            // finally, even after an exception.
            if (SetObjectDataActive || UpdateOperationModeActive)  return;
            UpdateOperationModeActive = true;  // Recursive management
            try
                {
                switch (OperationMode)
                    {
                    // Measure: green scanner icon, the average field sits directly on the panel
                    // while the other statistics go into ca_DoseStat, and the stack shows the
                    // measurement history.
                    case OperationModes.Measure:
                        bt_ScanConfiguration.Image = Resources.Icons.PreDef.ScannerGreen.ToBitmap(IconSize.Small64);
                        // Minimum and maximum fields are listed only when UsePixelStatMinMax is
                        // set.
                        if (UsePixelStatMinMax)
                            ca_DoseStat.ClientControls = new Control[] { un_DoseStdDev, un_DoseMin, un_DoseMax };
                        else
                            ca_DoseStat.ClientControls = new Control[] { un_DoseStdDev };
                        bc_Panel.Controls_Add(un_DoseAve);

                        un_DoseAve.TextAlign = HorizontalAlignment.Center;

                        txt_Scan = txt_ScanMeasure;

                        bms_ImageHistory.BitmapManagedArray = BitmapManagedHistory;
                        // The first image is selected only when the list is not empty;
                        // BitmapManaged is later taken from this selection.
                        if (BitmapManagedHistory.Length != 0)
                            bms_ImageHistory.BitmapManagedSelectedIndex = 0;
                        (bcl_ImageHistory as Control).Text = "image stack";
                        (bcl_Calibration as Control).Text = "calibration";

                        bc_Panel.ToolTip.SetToolTip(tb_Calibration, "Calibration name.");
                        bc_Panel.ToolTip.SetToolTip(bcl_Calibration, bc_Panel.ToolTip.GetToolTip(tb_Calibration));

                        // Recomputes dose for the image already shown, using the current
                        // calibration.
                        UpdateMeasuredData();  // Re-calibrate existing measurement
                        break;
                    // Calibrate: yellow scanner icon, and the average leaves the panel to join the
                    // other statistics in ca_DoseStat; the stack shows the calibration images.
                    case OperationModes.Calibrate:
                        bt_ScanConfiguration.Image = Resources.Icons.PreDef.ScannerYellow.ToBitmap(IconSize.Small64);
                        bc_Panel.Controls_Remove(un_DoseAve);

                        if (UsePixelStatMinMax)
                            ca_DoseStat.ClientControls = new Control[] { un_DoseAve, un_DoseStdDev, un_DoseMin, un_DoseMax };
                        else
                            ca_DoseStat.ClientControls = new Control[] { un_DoseAve, un_DoseStdDev };

                        // Aligned like the other statistics fields it now sits with.
                        un_DoseAve.TextAlign = un_DoseStdDev.TextAlign;

                        txt_Scan = txt_ScanCalibration;

                        bms_ImageHistory.BitmapManagedArray = BitmapManagedCalibration;
                        if (BitmapManagedCalibration.Length != 0)
                            bms_ImageHistory.BitmapManagedSelectedIndex = 0;
                        (bcl_ImageHistory as Control).Text = "calibration images";
                        (bcl_Calibration as Control).Text = "calibration name";

                        bc_Panel.ToolTip.SetToolTip(tb_Calibration, "Enter name of calibration.");
                        bc_Panel.ToolTip.SetToolTip(bcl_Calibration, bc_Panel.ToolTip.GetToolTip(tb_Calibration));
                        break;
                    }

                // Sets the calibration button image for the new mode.
                bt_Calibration_Update();  // Image

                bt_Scan.Text = txt_Scan;

                // Appends the validity line, with the target scanner's product id or
                // txt_PatientNone when the calibration has no scanner header.
                if (CalibrationFunction.IsNotNullAndValid())
                    bt_Calibration.ToolTip_Caption += "\nCalibration valid: Yes\nTarget scanner: " + (CalibrationFunction.ScannerHeader != null ? CalibrationFunction.ScannerHeader.ToSourceInfo().ProductId() : txt_PatientNone);
                else
                    bt_Calibration.ToolTip_Caption += "\nCalibration valid: No";

                // The calibration name can be edited only in Calibrate mode.
                tb_Calibration.ReadOnly = OperationMode != OperationModes.Calibrate;

                // Shows the image selected in the stack list of the new mode.
                BitmapManaged = bms_ImageHistory.BitmapManagedSelected();
                UpdateCalibration();
                UpdateButtons();
                // bc_Panel_UpdateControl runs only after the control has loaded.
                if (Loaded)
                    bc_Panel_UpdateControl();
                }
            catch (Exception e)
                {
                ExceptionRequest("SingleExposureQuickScanWinCtrl.UpdateOperationMode: Exception changing operation mode to '" + OperationMode.ToString() + "'.", e);
                }
            finally
                {
                UpdateOperationModeActive = false;  // Recursive management
                }
            }

        /// <summary>
        /// Update operation mode on instance event.
        /// </summary>
        private void UpdateOperationMode(object s, EventArgs e)
            {
            // Event-handler form that forwards to the parameterless method.
            UpdateOperationMode();
            }

        /// <summary>
        /// Update button image after calibration data and operation change.
        /// </summary>
        private void UpdateButtons()
            {
            // The channel icon gets a gray lock overlay when LockColorChannel is set and the empty
            // overlay otherwise.
            Image icon = Calibration_ColorChannel_.ToIcon().ToBitmap(ComboBoxIconSize).Overlay(LockColorChannel ? Resources.Icons.PreDef.OverlayLockGray.ToBitmap(ComboBoxIconSize) : Resources.Icons.PreDef.Empty.ToBitmap(ComboBoxIconSize));

            // The button keeps two images keyed false and true; the true entry is the same icon at
            // saturation 0.7, the same pattern as the other buttons below.
            bt_DoseColorChannel.Images[false] = icon;
            bt_DoseColorChannel.Images[true] = icon.TransformSaturation(0.7f);
            bt_DoseColorChannel.Invalidate();
            bt_DoseColorChannel.ToolTip_Caption = "Dose color channel\n" +
                                                      "Select the color channel used to calculate dose from pixel value." +
                                                    (LockColorChannel ? "\nColor channel '" + Calibration_ColorChannel_.DisplayName() + "' locked" : "\nClick to select color channel.") + "\n\n" +
                                                      "Selected channel: " + Calibration_ColorChannel_.DisplayName();

            System.Drawing.Icon icontype = CalibrationEquation.IconFromType(CalibrationEquationType);
            // The icon variable is reused for the equation type image.
            bt_CalibrationEquationType.Images[false] = icon = icontype.ToBitmap(ComboBoxIconSize);
            bt_CalibrationEquationType.Images[true] = icon.TransformSaturation(0.7f);
            bt_CalibrationEquationType.Invalidate();
            bt_CalibrationEquationType.ToolTip_Caption = "Calibration model equation\n" +
                                                      "Select the type of equation used the correlate (fit) the calibration table.\nClick to select Equation type.\n\n" + "Selected type: " + CalibrationEquationType.DisplayName();

            // The sort icon is in full colour when CalibrationAutoSynchronize is on and at
            // saturation 0, gray, when it is off.
            icon = Resources.Icons.PreDef.SortAscNum.ToBitmap(ComboBoxIconSize).TransformSaturation(CalibrationAutoSynchronize ? 1f : 0) as Bitmap;
            bt_CalibrationTableSort.Images[false] = icon;
            bt_CalibrationTableSort.Images[true] = icon.TransformSaturation(0.7f);
            bt_CalibrationTableSort.Invalidate();
            bt_CalibrationTableSort.ToolTip_Caption = "Sort calibration table\n" +
                                                      "Sorts calibration table and images so that the active color channel value are an ascending sequence.\nClick to select Equation type.";

            // The grid button shows the film or the scanner coordinate icon according to
            // UseImageCoordinates.
            iwa_Image.ButtonGrid.Image = (iwa_Image.UseImageCoordinates ? Resources.Icons.PreDef.CoordinateFilm : Resources.Icons.PreDef.CoordinateScanner).ToBitmap(ComboBoxIconSize);
            // Each pair of If calls keeps exactly one of the two words, chosen by
            // ColorRangeSpreading.
            bt_ImageColorRangeSpreading.ToolTip_Caption = "Image color range spreader\n" +
                                                     "When enabled the color channels ranges are spread so that the selected image region ranges from 0% .. 100% color saturation.\n" +
                                                     "Image title shows the color range of the selected region.\n" +
                                                     "Click to turn color spreading " + "on".If(ColorRangeSpreading) + "off".If(!ColorRangeSpreading) + ".\n\n" +
                                                     "Current state: " + "color ranges spread".If(ColorRangeSpreading) + "off".If(!ColorRangeSpreading) + ".";

            // The caption lists the current light path, resolution and whether the Twain panel is
            // always used.
            bt_ScanConfiguration.ToolTip_Caption = "Configure scanning parameters\n" +
                                                      "Click to assign parameters.\n\n" +
                                                      "Light path: " + TwainLightPath.DisplayName() + "\n" +
                                                      "Resolution: " + ImageToolBase.ToStringConverter_Resolution(TwainResolution_dpi) + "\n" +
                                                      "Twain panel: " + "On".If(TwainConfigurationManager.AcquireUsingInterfaceAlways) + "Off".If(!TwainConfigurationManager.AcquireUsingInterfaceAlways);

            // Resets the calibration caption to its base text.
            bt_Calibration.ToolTip_Caption = "Calibration assignment\nClick to change calibration.\n";
            }

        /// <summary>
        /// Update button image <see cref="bt_ImageColorChannel"/>.
        /// </summary>
        private void bt_ImageColorChannel_Update()
            {
            // The button image is drawn from the viewer's channel selection together with its Gray
            // and Invert settings.
            Bitmap channe_image = iwa_Image.ColorChannels.ToBitmap(ComboBoxIconSize, iwa_Image.Gray, iwa_Image.Invert);
            bt_ImageColorChannel.Images[false] = channe_image;
            bt_ImageColorChannel.Images[true] = channe_image.TransformSaturation(0.7f);
            bt_ImageColorChannel.Invalidate();
            bt_ImageColorChannel.ToolTip_Caption = "Image color channel\n" +
                                                     "Select the color mapping to view the image region.\n" +
                                                     "Click to select color.";
            }

        /// <summary>
        /// Update Button image event handler.
        /// </summary>
        private void bt_ImageColorChannel_Update(object sender, EventArgs args)
            {
            // Event-handler form that forwards to the parameterless method.
            bt_ImageColorChannel_Update();
            }

        /// <summary>
        /// Update button image <see cref="bt_ImageHistoryConfiguration"/>.
        /// </summary>
        private void bt_ImageHistoryConfiguration_Update()
            {
            // The loaded image count comes from the stack list; the maximum history length is
            // added only in Measure mode.
            Bitmap image = Resources.Icons.PreDef.DocTriple.ToBitmap(ComboBoxIconSize);
            bt_ImageHistoryConfiguration.Images[false] = image;
            bt_ImageHistoryConfiguration.Images[true] = image.TransformSaturation(0.7f);
            bt_ImageHistoryConfiguration.ToolTip_Caption = "Image history options\n" +
                                                     "Click to change options.\n\n" +
                                                     "Loaded images: " + bms_ImageHistory.BitmapManagedArray.Length.ToLongString() +
                                                     ("\nMaximum history length: " + BitmapManagedHistory_LengthMax.ToLongString()).If(OperationMode == OperationModes.Measure);
            }

        /// <summary>
        /// Update button image <see cref="bt_HistogramConfiguration"/>.
        /// </summary>
        private void bt_HistogramConfiguration_Update()
            {
            // Static icon; only the caption text is set besides the two images.
            Bitmap image = Resources.Icons.PreDef.StatisticsRed.ToBitmap(ComboBoxIconSize);
            bt_HistogramConfiguration.Images[false] = image;
            bt_HistogramConfiguration.Images[true] = image.TransformSaturation(0.7f);
            bt_HistogramConfiguration.ToolTip_Caption = "Histogram options\n" +
                                                     "Click to change options.\n\n";
            }

        /// <summary>
        /// Update Button image.
        /// </summary>
        private void bt_Calibration_Update()
            {
            // Measure shows a "no" overlay when CalibrationFunction is null and a lock overlay
            // when LockCalibration is set; Calibrate always shows the "new" overlay.
            switch (OperationMode)
                {
                case OperationModes.Measure:
                    bt_Calibration.Image = Resources.Icons.PreDef.FilmCalibration.ToBitmap(ImageSizeButton).Overlay(this.CalibrationFunction == null ? Resources.Icons.PreDef.OverlayNo.ToBitmap(ImageSizeButton) : Resources.Icons.PreDef.Empty.ToBitmap(ImageSizeButton)).Overlay(LockCalibration ? Resources.Icons.PreDef.OverlayLockGray.ToBitmap(ImageSizeButton) : Resources.Icons.PreDef.Empty.ToBitmap(ImageSizeButton));
                    break;
                case OperationModes.Calibrate:
                    bt_Calibration.Image = Resources.Icons.PreDef.FilmCalibration.ToBitmap(ImageSizeButton).Overlay(Resources.Icons.PreDef.OverlayNew1.ToBitmap(ImageSizeButton));
                    break;
                default:
                    // Only the two modes are handled; any other value asserts in debug builds and
                    // leaves the image unchanged.
                    Debug.Assert(false);  // Invalid OperationMode
                    break;
                }
            }

        /// <summary>
        /// Update calibration data on instance event.
        /// </summary>
        private void UpdateCalibrationData()
            {
            // Reentry returns at once; the flag is cleared in finally.
            if (UpdateCalibrationDataActive)  return;
            UpdateCalibrationDataActive = true;
            try
                {
                bool points_false = false;
                // The Red row sets the number of points; a missing Red row means zero points and
                // the loop does not run.
                int length = CalibrationPoints[CalibrationPointIndices.Red] != null ? CalibrationPoints[CalibrationPointIndices.Red].Length : 0;
                // Each point with NaN in any of the three colour channels is recomputed by
                // UpdateCalibrationData(i), and points_false records that the table needs a
                // refresh.
                for (int i = 0; i < length; i++)
                    if (double.IsNaN(CalibrationPoints[CalibrationPointIndices.Red][i]) || double.IsNaN(CalibrationPoints[CalibrationPointIndices.Green][i]) ||
                        double.IsNaN(CalibrationPoints[CalibrationPointIndices.Blue][i]))
                        {
                        points_false = true;
                        UpdateCalibrationData(i);
                        }
                // The frame text is updated whenever every point is assigned; target values are
                // also resynchronized from the channel values when auto synchronize is on.
                if (CalibrationTableWinCtrl.CalibrationPointsFullyAssigned(CalibrationPoints))
                    {
                    if (CalibrationAutoSynchronize)
                        CalibrationPoints[CalibrationPointIndices.Target] = CalibrationPoints_SynchronizedTarget(Calibration_ColorChannel, CalibrationColorTargetReverseProportional, CalibrationPoints);

                    UpdateBitmapManagedCalibrationFrameText();
                    }
                // The table is refreshed only if at least one point was recomputed.
                if (points_false)
                    {
                    InvokeSmart((ss, ee) =>
                        {
                        try
                            {
                            // The table gets a new array built from the indices and rows of
                            // CalibrationPoints, then the row of the current image in the
                            // calibration list is selected.
                            ct_CalibrationTable.CalibrationPointsAssign(new ArrayOfAnyType<CalibrationPointIndices, double[]>(CalibrationPoints.ToIndexArray(), CalibrationPoints.ToObjectArray()), null);
                            if (ct_CalibrationTable.CalibrationPoints.Length > 0 && BitmapManaged.IsNotNullOrEmpty())
                                ct_CalibrationTable.CalibrationPointSelectRow(BitmapManagedCalibration.IndexOf(BitmapManaged));
                            }
                        catch (Exception e)
                            {
                            ExceptionRequest("SingleExposureQuickScanWinCtrl.UpdateCalibrationData: Exception updating calibration data.", e);
                            }
                        });
                    }
                }
            catch (Exception e)
                {
                ExceptionRequest("SingleExposureQuickScanWinCtrl.UpdateCalibrationData: Exception updating calibration data.", e);
                }
            finally
                {
                UpdateCalibrationDataActive = false;
                }
            }
        }
    #endregion
    #endregion
    }
