using System;
using System.Collections.Generic;
using System.Linq;

using Basics;
using Numerics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Quick scan control for film measurements or calibrations.
    /// </summary>
    public partial class SingleExposureQuickScanWinCtrl : BaseControl, IRecurSerializable, IBitmapManagedRef
    {
        #region Types

        /// <summary>
        /// Mode of operation.
        /// </summary>
        public enum OperationModes
        {
            /// <summary>
            /// Measurement mode, to measure film densities according to a film calibration. Results displayed are equivalent dose.
            /// </summary>
            Measure,
            /// <summary>
            /// Calibration mode, to expose film for calibration purposes. Separate results and correlation properties shall be supplied for calibration data sets.
            /// </summary>
            Calibrate
        }

        /// <summary>
        /// Display mode of control.
        /// </summary>
        public enum DisplayModes
        {
            /// <summary>
            /// Show dose histogram for displayed data type.
            /// </summary>
            Histogram = 0,
            /// <summary>
            /// Show data type coded as contour map.
            /// </summary>
            Contour = 1,
            /// <summary>
            /// Show data type coded as iso map.
            /// </summary>
            IsoMap = 2,
            /// <summary>
            /// Show dose histogram and contour map.
            /// </summary>
            HistogramAndContour = 3,
            /// <summary>
            /// Show dose histogram and iso map.
            /// </summary>
            HistogramAndIsoMap = 4,
            /// <summary>
            /// Show contour map and iso map.
            /// </summary>
            ContourAndIsoMap = 5
        }

        #endregion

        #region Windows Form Designer supported methods

        /// <summary>
        /// Color channel selection button clicked (popup menu visualization). Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void bt_ImageColorChannel_Click(object sender, EventArgs e)
        {
            // The menu is shown at the cursor shifted by the shared offset, so it opens beside the
            // pointer rather than under it; the same pattern is used by the other configuration
            // buttons.
            this.bt_ImageColorChannel.ContextMenuStrip.Show(System.Windows.Forms.Control.MousePosition.Add(BaseControl.ContextMenuStripOffset));
        }

        /// <summary>
        /// Bitmap history configuration button clicked (popup menu visualization). Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void bt_ImageHistoryConfiguration_Click(object sender, EventArgs e)
        {
            this.bt_ImageHistoryConfiguration.ContextMenuStrip.Show(System.Windows.Forms.Control.MousePosition.Add(BaseControl.ContextMenuStripOffset));
        }

        /// <summary>
        /// Histogram configuration button clicked (popup menu visualization). Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void bt_HistogramConfiguration_Click(object sender, EventArgs e)
        {
            this.bt_HistogramConfiguration.ContextMenuStrip.Show(System.Windows.Forms.Control.MousePosition.Add(BaseControl.ContextMenuStripOffset));
        }

        /// <summary>
        /// Data update event validation. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void es_UpdateMeasuredData_ValidationEvent(object sender, EventArgs e)
        {
            try
            {
                // In calibrate mode the calibration data is refreshed before the measured data, so
                // the measured view is computed from the current calibration state.
                switch (this.OperationMode)
                {
                    case OperationModes.Measure:
                        UpdateMeasuredData();
                        break;
                    case OperationModes.Calibrate:
                        UpdateCalibrationData();
                        UpdateMeasuredData();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure is routed to the exception request instead of propagating out of the
                // validation event.
                ExceptionRequest("SingleExposureQuickScanWinCtrl.es_UpdateMeasuredData_ValidationEvent: Exception updating measured data.", ex);
            };
        }

        /// <summary>
        /// Image update event validation.. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void es_UpdateImage_ValidationEvent(object sender, EventArgs e)
        {
            UpdateImage();
        }

        /// <summary>
        /// Contour update event validation.. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void es_UpdateContour_ValidationEvent(object sender, EventArgs e)
        {
            try
            {
                // Contours are only computed in measure mode; in calibrate mode the bitmap is
                // cleared on the UI thread, since this handler may run on another thread.
                if (this.OperationMode == OperationModes.Measure) UpdateContour();
                else this.InvokeSmart(new EventHandler(delegate { this.bc2d_Contour.BitmapManaged = null; }));
            }
            catch (Exception ex)
            {
                ExceptionRequest("SingleExposureQuickScanWinCtrl.es_UpdateContour_ValidationEvent: Exception updating contour data.", ex);
            };
        }

        /// <summary>
        /// Isomap update event validation. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void es_UpdateIsoMap_ValidationEvent(object sender, EventArgs e)
        {
            try
            {
                // As with the contour, the iso map exists only in measure mode and is cleared
                // through the UI thread otherwise.
                if (this.OperationMode == OperationModes.Measure) UpdateIsoMap();
                else this.InvokeSmart(new EventHandler(delegate { this.bim_IsoMap.BitmapManaged = null; }));
            }
            catch (Exception ex)
            {
                ExceptionRequest("SingleExposureQuickScanWinCtrl.es_UpdateIsoMap_ValidationEvent: Exception updating iso-map data.", ex);
            };
        }

        /// <summary>
        /// Size dependent positioning. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void bcl_Image_SizeChanged(object sender, EventArgs e)
        {
            // The button strip width is one padded icon per client control, e.g. a 16x16 icon
            // padded by 2 on each side and 3 controls gives 60x20.
            System.Drawing.Size sz = ComboBoxIconSize.ToSize().Inflate(BaseControl.ButtonImagePadding);
            int w = sz.Width * this.ca_ImageButtons.ClientControls.Length;
            this.ca_ImageButtons.Size = new System.Drawing.Size(w, sz.Height);
        }

        /// <summary>
        /// Size dependent positioning. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void bcl_ImageHistory_SizeChanged(object sender, EventArgs e)
        {
            System.Drawing.Size sz = ComboBoxIconSize.ToSize().Inflate(BaseControl.ButtonImagePadding);
            this.bt_ImageHistoryConfiguration.Size = sz;
        }

        /// <summary>
        /// Region selection changed. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void BitmapRegionSelector_FrameChanged(object sender, EventArgs e)
        {
            BitmapManaged img = this.BitmapManaged;
            BitmapRegionSelector bmsel = this.BitmapRegionSelector;

            // With coordinate regions in use, the bounding rectangle is converted from image
            // pixels into the selector's coordinate space before it restricts the frame.
            System.Drawing.Rectangle imgsize = img.Size.ToRectangle();
            if (iwa_Image.CoordinateRegionUsed) imgsize = imgsize.ToRectangleF().FromRectangleImage(BitmapRegionSelector_.CoordinateTransition).ToRectangle();
            // A frame reaching outside the image is moved back inside it; otherwise a frame whose
            // larger side is under 15 is replaced by a 15x15 frame around its center, so a region
            // never shrinks to a few pixels.
            if (!imgsize.ToRectangleF().Contains(bmsel.Frame.Normalize()))
                bmsel.Frame = bmsel.Frame.Normalize().RestrictLocation(imgsize);
            else if (bmsel.Frame.Size.Abs().DimMax() < 15.0f)
                bmsel.Frame = bmsel.Frame.MiddleCenter().ToRectangle(new System.Drawing.SizeF(15.0f, 15.0f));

            this.ProgressStatusRequest("Region = " + bmsel.Frame.ToString());
            // In calibrate mode a changed region voids the calibration data of the displayed image
            // instead of recalculating the measurement.
            switch (this.OperationMode)
            {
                case OperationModes.Measure:
                    this.es_UpdateMeasuredData.Invalidate();
                    break;
                case OperationModes.Calibrate:
                    // The index comes from the calibration bitmap list and may be -1 if the
                    // displayed image is not part of it; the void call receives it as is.
                    int iImgCal = this.BitmapManagedCalibration.IndexOf(img);
                    VoidCalibrationData(iImgCal);
                    break;
            };
            this.es_UpdateImage.Invalidate();
        }

        /// <summary>
        /// Region selector shape changed. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void BitmapRegionSelector_ShapeChanged(object sender, EventArgs e)
        {
            this.ProgressStatusRequest("Shape = " + this.BitmapRegionSelector.Shape.DisplayName());
            switch (this.OperationMode)
            {
                case OperationModes.Measure:
                    this.es_UpdateMeasuredData.Invalidate();
                    break;
                case OperationModes.Calibrate:
                    BitmapManaged img = this.BitmapManaged;
                    int iImgCal = this.BitmapManagedCalibration.IndexOf(img);
                    VoidCalibrationData(iImgCal);
                    break;
            };
            this.es_UpdateImage.Invalidate();
        }

        /// <summary>
        /// Bitmap-history list of managed bitmap array changed. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void bms_ImageHistory_BitmapManagedArrayChange(object sender, EventArgs e)
        {
            // Calibration frame captions depend on the bitmap list, so they are rebuilt whenever
            // the list changes in calibrate mode.
            if (OperationMode_ == OperationModes.Calibrate) UpdateBitmapManagedCalibrationFrameText();
            bt_ImageHistoryConfiguration_Update();
        }

        /// <summary>
        /// Bitmap-history list of selected bitmap changed. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void bms_ImageHistory_BitmapManagedSelectedIndexChanged(object sender, EventArgs e)
        {
            switch (OperationMode)
            {
                case OperationModes.Measure:
                    BitmapManaged = BasicsWinCtrl.ClassExtensions.BitmapManagedSelected(this.bms_ImageHistory);
                    break;
                case OperationModes.Calibrate:
                    BitmapManaged = BasicsWinCtrl.ClassExtensions.BitmapManagedSelected(this.bms_ImageHistory);
                    // Keeps the calibration table row in step with the image chosen in the
                    // history, using the image's position in the calibration list.
                    ct_CalibrationTable.CalibrationPointSelectRow(this.BitmapManagedCalibration.IndexOf(this.BitmapManaged));
                    break;
            }
        }

        /// <summary>
        /// Calibration data assignment, calculate and assign or clear the data of the displayed calibration result. Windows Form Designer supported method.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void ct_CalibrationTable_CalibrationPointsChanged(object sender, EventArgs e)
        {
            // Reentrancy guard: assigning points back to the table below raises this event again,
            // and the flag stops that recursion.
            if (ct_CalibrationTable_CalibrationPointsChangedActive) return;
            try
            {
                ct_CalibrationTable_CalibrationPointsChangedActive = true;
                //Keep only valid (not NaN) values to avoid unnecessary recalculations due to NaN target value in new line entry.
                double[] dx = ct_CalibrationTable.CalibrationPoints[CalibrationPointIndices.Target].Remove(dx1 => double.IsNaN(dx1));
                // Reassure that all channel values have the same number of values.
                if (dx != null)
                {
                    // After removing NaN targets the target array may be shorter than the channel
                    // arrays; it is padded with zeros to the red channel length, e.g. 3 targets
                    // against 5 red values gives 2 trailing zeros.
                    if (dx.Length < CalibrationPoints[CalibrationPointIndices.Red].Length) dx = dx.Append(new double[CalibrationPoints[CalibrationPointIndices.Red].Length - dx.Length]);
                };
                // Assign calibration points to target values.
                CalibrationPoints[CalibrationPointIndices.Target] = dx;
                // The equation is only fitted once every channel is fully assigned; otherwise the
                // chart's function is cleared.
                if (CalibrationTableWinCtrl.CalibrationPointsFullyAssigned(CalibrationPoints))
                {
                    // Synchronize non-color channel values to target if auto-synchronization is enabled.
                    if (CalibrationAutoSynchronize)
                    {
                        // Synchronize color channels to target.
                        CalibrationPoints[CalibrationPointIndices.Target] = CalibrationPoints_SynchronizedTarget(Calibration_ColorChannel, CalibrationColorTargetReverseProportional, CalibrationPoints);
                        // Synchronized targets are written back to the table, which would re-enter
                        // this handler without the guard.
                        ct_CalibrationTable.CalibrationPointsAssign(CalibrationPoints);
                    };
                    // Calculate calibration function.
                    CalibrationEquation calEqu = CalibrationEquationType.New() as CalibrationEquation;
                    // Correlation needs at least the equation's minimum number of points; with
                    // fewer, the calibration function stays as created and is assigned as is.
                    if ((CalibrationPoints != null) && (CalibrationPoints[CalibrationPointIndices.Red] != null) && (CalibrationPoints[CalibrationPointIndices.Red].Length >= calEqu.CalibrationMinNumOfPoints))
                        calEqu.Correlate(CalibrationPoints);
                    if (calEqu.CalibrationFunction != null)
                    {
                        calEqu.CalibrationFunction.Name = CalibrationFunction_Name_Get();
                        calEqu.CalibrationFunction.UnitId = UnitIdTarget;
                        // The scanner header comes from the displayed image, so the calibration
                        // records which scanner produced it.
                        if (BitmapManaged.IsNotNullOrEmpty()) calEqu.CalibrationFunction.ScannerHeader = BitmapManaged.ImageContext.SourceInfo.ToScannerHeader();
                    };
                    this.CalibrationFunction = calEqu.CalibrationFunction;
                }
                else this.cf_CalibrationChart.CalibrationFunction = null;
                // The chart always gets the table's points, whether or not a function could be
                // fitted.
                this.cf_CalibrationChart.CalibrationPoints = this.ct_CalibrationTable.CalibrationPoints;
                UpdateBitmapManagedCalibrationFrameText();
            }
            catch (Exception calex)
            {
                ExceptionRequest("SingleExposureQuickScanWinCtrl.ct_CalibrationTable_CalibrationPointsChanged: Exception assigning calibration points.", calex);
                this.cf_CalibrationChart.CalibrationFunction = null;
            }
            finally
            {
                // Released in finally so an exception cannot leave the handler permanently
                // blocked.
                ct_CalibrationTable_CalibrationPointsChangedActive = false;
            };
        }

        /// <summary>
        /// Calibration data assignment text changed. Windows Form Designer supported event handler.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void tb_Calibration_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Patient id name assignment text changed. Windows Form Designer supported event handler.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void tb_PatientId_TextChanged(object sender, EventArgs e)
        {
            // Skipped while the bitmap is being assigned, so loading an image does not overwrite
            // its name with stale text.
            if (UpdateBitmapManagedActive || BitmapManaged.IsNullOrEmpty()) return;
            string PatientId = this.tb_PatientId.Text;
            BitmapManaged.Name = PatientId;
            this.bms_ImageHistory.UpdateBitmapManagedSelectedToolTip();
            // Update patient id history buffer.
            PatientIdHistory.Objects = PatientIdHistory.Objects.Filter(sx => !PatientId.StartsWith(sx));
            PatientIdHistory.Add(PatientId);
        }

        /// <summary>
        /// Dose isomap color palette changed. Windows Form Designer supported event handler.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void bim_IsoMap_PaletteChanged(object sender, EventArgs e)
        {
            // Both map views share one palette property, so a change in either one is taken over
            // by the control.
            this.Palette = this.bim_IsoMap.Palette;
        }

        /// <summary>
        /// Dose contour color palette changed. Windows Form Designer supported event handler.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void bc2d_Contour_PaletteChanged(object sender, EventArgs e)
        {
            this.Palette = this.bc2d_Contour.Palette;
        }

        #endregion
    }
}
