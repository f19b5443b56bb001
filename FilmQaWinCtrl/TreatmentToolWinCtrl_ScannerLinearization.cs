/*
 * Shows the selected film background color calibration item of the treatment case in a scanner
 * color calibration editor that fills the panel. The TreatmentCase override subscribes to the
 * case's selection and item events and keeps exactly one calibration item subscribed to four of
 * its events. Every one of these events runs UpdateData through InvokeSmart. UpdateData hands the
 * item's reference data, bitmaps and scanner calibration to the editor, or clears all three when
 * no matching item is selected. Updates happen on each event, with no delay.
 */
using Basics;
using BasicsWinCtrl;
using FilmQa;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
    [TreatmentObject(typeof(ITreatmentObject_FilmBackgroundColorCalibration))]
    [Description("Scanner linearization color calibrator grid editor and scanner profiling tool.")]
    [DisplayName("Scanner linearization data editor")]
    [DisplayIcon("PanelScannerLinearization")]
    public class TreatmentToolWinCtrl_ScannerLinearization : BaseControlTreatmentObjectContainerClient, ITreatmentObjectContainerClientWinCtrl
    {
        public static Icon Icon { get { return Resources.Icons.PreDef.PanelScannerLinearization; } }

        /// <summary>
        /// Created in the constructor and never replaced; its size follows the client area.
        /// </summary>
        private ScannerColorCalibrationWinCtrl scc_Editor = null;
        /// <summary>
        /// Backing field for the TreatmentCase override; the base class receives the same value at
        /// the end of the setter.
        /// </summary>
        private ITreatmentCase TreatmentCase_ = null;
        /// <summary>
        /// The calibration item whose events are currently subscribed; null when the case selects
        /// nothing or selects an item of another type.
        /// </summary>
        private ITreatmentObject_FilmBackgroundColorCalibration TreatmentCase_SelectedTreatmentObject = null;
        private bool UpdateControlActive = false;
        private bool UpdateDataActive = false;


        /// <summary>
        /// Composition.
        /// </summary>
        public TreatmentToolWinCtrl_ScannerLinearization()
        {
            // editor
            scc_Editor = new ScannerColorCalibrationWinCtrl();
            // The editor's image menu event is passed on to subscribers of
            // ContextMenuStrip_Opening.
            Controls_Add(scc_Editor);
            scc_Editor.BitmapManagedEditorWinCtrl.ContextMenuStrip_Image_Opening += new CancelEventHandler(bme_Editor_ContextMenuStrip_Image_Opening);

            // main control
            SizeChanged += new EventHandler(UpdateControl);

            // No case is set yet, so this call clears the editor.
            UpdateData();
        }

        #region Serialization

        /// <summary>
        /// Same key scheme as the picket fence tool: for prefix "Tool" the base uses "Tool_1" and
        /// the editor uses "Tool_2"; SetObjectData reads the same keys.
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.GetObjectData(prefix + 1.ToString(), info, context);
            scc_Editor.GetObjectData(prefix + 2.ToString(), info, context);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + 1.ToString(), info, context);
            scc_Editor.SetObjectData(prefix + 2.ToString(), info, context);
        }

        #endregion

        /// <summary>
        /// The old case's handlers are removed before anything else, so events from a replaced case
        /// never reach this control.
        /// </summary>
        public override ITreatmentCase TreatmentCase
        {
            get { return TreatmentCase_; }

            set
            {
                if (TreatmentCase_ != null)
                {
                    TreatmentCase_.SelectedIndexChange -= TreatmentCase_SelectedIndexChange;
                    TreatmentCase_.TObjChanged -= TreatmentCase_TObjChanged;
                }

                // The selection handler runs once with no case: it unsubscribes the tracked item
                // and nulls it. This makes the next selection handler treat the case's current
                // item as new and resubscribe.
                TreatmentCase_ = null;
                TreatmentCase_SelectedIndexChange(this, EventArgs.Empty);

                // Handlers are added only after the reset, so the reset cannot be interrupted by
                // events from the new case.
                TreatmentCase_ = value;

                if (TreatmentCase_ != null)
                {
                    TreatmentCase_.SelectedIndexChange += TreatmentCase_SelectedIndexChange;
                    TreatmentCase_.TObjChanged += TreatmentCase_TObjChanged;
                }

                // Subscribes the new case's selected item and fills the editor before the base
                // class is told about the case.
                TreatmentCase_SelectedIndexChange(TreatmentCase_, EventArgs.Empty);

                base.TreatmentCase = TreatmentCase_;
            }
        }

        /// <summary>
        /// Update editor.
        /// </summary>
        private void UpdateControl()
        {
            if (UpdateControlActive)
                return;

            try
            {
                UpdateControlActive = true;
                scc_Editor.Size = ClientSize;
            }
            catch (Exception e)
            {
                ExceptionRequest("TreatmentToolWinCtrl_ScannerLinearization.UpdateControl: Exception updating controls size and location.", e);
            }
            finally
            {
                UpdateControlActive = false;
            }
        }

        /// <summary>
        /// Update editor.
        /// </summary>
        private void UpdateControl(object sender, EventArgs e)
        {
            UpdateControl();
        }

        /// <summary>
        /// Update whats edited.
        /// </summary>
        private void UpdateData()
        {
            // Blocks nested runs started by editor setters that raise the item's events during
            // this update.
            if (UpdateDataActive)
                return;

            try
            {
                UpdateDataActive = true;

                bool tObjSelected = false;
                if (TreatmentCase_ != null)
                {
                    // A selected item that is not a film background color calibration item leaves
                    // tObjSelected false, so the editor is cleared below.
                    if (TreatmentCase_.SelectedTreatmentObject is ITreatmentObject_FilmBackgroundColorCalibration tObj)
                    {
                        scc_Editor.ScannerColorCalibrationAddReferenceData = tObj.ScannerColorCalibrationAddReferenceData;
                        // The item itself is handed to the editor as its bitmap array.
                        scc_Editor.BitmapManagedArrayRef = tObj;
                        scc_Editor.ScannerColorCalibration = tObj.ScannerCalibration;
                        tObjSelected = true;
                    }
                }

                // Also reached when there is no case at all, so the editor never keeps data from
                // an item that is no longer selected.
                if (!tObjSelected)
                {
                    scc_Editor.BitmapManagedArrayRef = null;
                    scc_Editor.ScannerColorCalibration = null;
                    scc_Editor.ScannerColorCalibrationAddReferenceData = null;
                }
            }
            catch (Exception e)
            {
                ExceptionRequest("TreatmentToolWinCtrl_ScannerLinearization.UpdateData: Exception updating treatment case data.", e);
            }
            finally
            {
                UpdateDataActive = false;
            }
        }

        /// <summary>
        /// Update whats edited.
        /// </summary>
        private void UpdateData(object sender, EventArgs e)
        {
            UpdateData();
        }

        /// <summary>
        /// Re-route ToolStripMenu-Opening event.
        /// </summary>
        public event CancelEventHandler ContextMenuStrip_Opening;

        /// <summary>
        /// Re-route ToolStripMenu-Opening event.
        /// </summary>
        private void bme_Editor_ContextMenuStrip_Image_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ToolStripItemCollection tsic = ((ContextMenuStrip)sender).Items;
            if (ContextMenuStrip_Opening != null)
                ContextMenuStrip_Opening(sender, e);
        }

        /// <summary>
        /// Treatment cases.
        /// </summary>
        private void TreatmentCase_SelectedIndexChange(object sender, EventArgs e)
        {
            ITreatmentCase tCase = TreatmentCase;
            if (tCase != null && TreatmentCase_SelectedTreatmentObject == tCase.SelectedTreatmentObject)
                return;
            if (TreatmentCase_SelectedTreatmentObject != null)
            {
                ((IBitmapManagedArrayRef)TreatmentCase_SelectedTreatmentObject).BitmapChanged -= TreatmentCase_SelectedTreatmentObject_BitmapChanged;
                ((IBitmapManagedArrayRef)TreatmentCase_SelectedTreatmentObject).BitmapManagedSelectedIndexChanged -= TreatmentCase_SelectedTreatmentObject_BitmapManagedSelectedIndexChanged;
                TreatmentCase_SelectedTreatmentObject.ScannerCalibrationChanged -= TreatmentCase_SelectedTreatmentObject_ScannerCalibrationChanged;
                ((IBitmapManagedArrayRef)TreatmentCase_SelectedTreatmentObject).BitmapManagedArrayChange -= TreatmentCase_SelectedTreatmentObject_BitmapManagedArrayChange;
            }

            TreatmentCase_SelectedTreatmentObject = null;
            // Reference data is cleared here, before the new item is known; UpdateData sets it
            // again when a matching item is selected.
            scc_Editor.ScannerColorCalibrationAddReferenceData = null;

            if (tCase != null)
            {
                // The "as" cast leaves the tracked item null for other item types, so no events
                // are subscribed for them.
                TreatmentCase_SelectedTreatmentObject = tCase.SelectedTreatmentObject as ITreatmentObject_FilmBackgroundColorCalibration;
                if (TreatmentCase_SelectedTreatmentObject != null)
                {
                    ((IBitmapManagedArrayRef)TreatmentCase_SelectedTreatmentObject).BitmapChanged += TreatmentCase_SelectedTreatmentObject_BitmapChanged;
                    ((IBitmapManagedArrayRef)TreatmentCase_SelectedTreatmentObject).BitmapManagedSelectedIndexChanged += TreatmentCase_SelectedTreatmentObject_BitmapManagedSelectedIndexChanged;
                    TreatmentCase_SelectedTreatmentObject.ScannerCalibrationChanged += TreatmentCase_SelectedTreatmentObject_ScannerCalibrationChanged;
                    ((IBitmapManagedArrayRef)TreatmentCase_SelectedTreatmentObject).BitmapManagedArrayChange += TreatmentCase_SelectedTreatmentObject_BitmapManagedArrayChange;
                }
            }

            // Calls the bitmap handler directly so that the editor is refreshed for the new
            // selection even when the item raises no event.
            TreatmentCase_SelectedTreatmentObject_BitmapChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each of these item events and the case's TObjChanged refresh the whole editor through
        /// UpdateData; none of them updates one property alone.
        /// </summary>
        private void TreatmentCase_SelectedTreatmentObject_BitmapManagedArrayChange(object sender, EventArgs e)
        {
            InvokeSmart(new EventHandler(UpdateData));
        }

        private void TreatmentCase_SelectedTreatmentObject_ScannerCalibrationChanged(object sender, EventArgs e)
        {
            InvokeSmart(new EventHandler(UpdateData));
        }

        private void TreatmentCase_SelectedTreatmentObject_BitmapManagedSelectedIndexChanged(object sender, EventArgs e)
        {
            InvokeSmart(new EventHandler(UpdateData));
        }

        private void TreatmentCase_SelectedTreatmentObject_BitmapChanged(object sender, EventArgs e)
        {
            InvokeSmart(new EventHandler(UpdateData));
        }

        private void TreatmentCase_TObjChanged(object sender, EventArgs e)
        {
            InvokeSmart(new EventHandler(UpdateData));
        }
    }
}
