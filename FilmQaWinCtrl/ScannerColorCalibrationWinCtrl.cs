/*
 * Shows a scanner calibration next to the selected scan of an image object: the scan on one side
 * of a vertical split, and on the other a summary label, a read-only table with one row per
 * calibrator and a button. Assigning the object or the calibration reruns UpdateData, which
 * reloads the scan, rebuilds the table and then lets UpdateButtons decide whether the button is
 * enabled. The button passes the current calibration and a progress callback to the supplied
 * delegate, then calls UpdateData again so that the new point counts appear. Only the editor and
 * split layout are serialized; the calibration and object must be assigned again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Editor of a scanner linearization: the selected scan of the background object, the grid of
    /// colour calibrators (position, number of calibration points and coefficients of each channel)
    /// and a button that adds the reference data of the object's scans to the calibration.
    /// </summary>
    public class ScannerColorCalibrationWinCtrl : BaseControl, IRecurSerializable
    {
        private BitmapManagedEditorWinCtrl bme_Editor;
        private DataGridView dgv_Grid;
        private Label lb_Summary;
        private Button bt_AddReferenceData;
        private Panel pn_Grid;
        private SplitContainerWinCtrl sc_Editor;

        public ScannerColorCalibrationWinCtrl()
        {
            bme_Editor = new BitmapManagedEditorWinCtrl();
            // Rows come only from UpdateData; the user can neither edit, add nor delete them.
            dgv_Grid = new DataGridView()
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
            };
            // The column order must match the order of values in the Rows.Add call in UpdateData.
            foreach (string header in new string[] { "X (pix)", "Y (pix)", "Points", "Red a; b; c", "Green a; b; c", "Blue a; b; c" })
                dgv_Grid.Columns.Add(header, header);
            lb_Summary = new Label() { Dock = DockStyle.Top, AutoSize = false, Height = 40 };
            bt_AddReferenceData = new Button() { Dock = DockStyle.Bottom, Height = 28, Text = "Add reference data of the scans" };
            ToolTip.SetToolTip(bt_AddReferenceData, "Adds the colours of the scans around each calibrator and in the reference region to the scanner calibration.");
            pn_Grid = new Panel();
            // The grid is added first: WinForms docks from the last added control back to the
            // first, so the label and button take their strips and the grid fills the rest.
            pn_Grid.Controls.Add(dgv_Grid);
            pn_Grid.Controls.Add(bt_AddReferenceData);
            pn_Grid.Controls.Add(lb_Summary);
            sc_Editor = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Vertical, bme_Editor, pn_Grid);
            Controls_Add(sc_Editor);
            bt_AddReferenceData.Click += bt_AddReferenceData_Click;
            // The split is not docked, so it is resized here to keep it filling the control.
            SizeChanged += (s, e) => sc_Editor.Size = ClientSize;
            // With nothing assigned yet, this shows "not initialized" and leaves the button
            // disabled.
            UpdateData();
        }

        #region Serialization

        /// <summary>
        /// Keys are prefix + "_1" for the editor and prefix + "_2" for the split; they must stay in
        /// step with SetObjectData.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            bme_Editor.GetObjectData(prefix + 1, info, context);
            sc_Editor.GetObjectData(prefix + 2, info, context);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            bme_Editor.SetObjectData(prefix + 1, info, context);
            sc_Editor.SetObjectData(prefix + 2, info, context);
        }

        #endregion

        #region Properties

        /// <summary>The image editor showing the selected scan.</summary>
        public BitmapManagedEditorWinCtrl BitmapManagedEditorWinCtrl => bme_Editor;

        private IBitmapManagedArrayRef BitmapManagedArrayRef_;
        /// <summary>The object whose selected scan is shown.</summary>
        public IBitmapManagedArrayRef BitmapManagedArrayRef
        {
            get { return BitmapManagedArrayRef_; }
            set { BitmapManagedArrayRef_ = value; UpdateData(); }
        }

        private ScannerColorCalibration ScannerColorCalibration_;
        /// <summary>The scanner calibration shown.</summary>
        public ScannerColorCalibration ScannerColorCalibration
        {
            get { return ScannerColorCalibration_; }
            set { ScannerColorCalibration_ = value; UpdateData(); }
        }

        /// <summary>
        /// Setting the delegate only re-evaluates the button, because it does not change what is
        /// shown.
        /// </summary>
        private Action<ScannerColorCalibration, Action<float>> ScannerColorCalibrationAddReferenceData_;
        /// <summary>
        /// Adds the reference data of the object's scans to a calibration, reporting progress
        /// (0..1); without it reference data cannot be added.
        /// </summary>
        public Action<ScannerColorCalibration, Action<float>> ScannerColorCalibrationAddReferenceData
        {
            get { return ScannerColorCalibrationAddReferenceData_; }
            set { ScannerColorCalibrationAddReferenceData_ = value; UpdateButtons(); }
        }

        #endregion

        #region Update

        private void UpdateButtons()
        {
            // The button needs all four conditions; a read-only or uninitialized calibration
            // cannot receive reference data.
            bt_AddReferenceData.Enabled = ScannerColorCalibrationAddReferenceData_ != null && ScannerColorCalibration_ != null
                && ScannerColorCalibration_.IsInitialized && !ScannerColorCalibration_.ReadOnly;
        }

        private void UpdateData()
        {
            try
            {
                // A null object clears the scan shown in the editor.
                bme_Editor.BitmapManaged = BitmapManagedArrayRef_ != null ? BitmapManagedArrayRef_.BitmapManagedSelected() : null;
                // Rows are cleared first, so a null or uninitialized calibration leaves the table
                // empty.
                dgv_Grid.Rows.Clear();
                ScannerColorCalibration scc = ScannerColorCalibration_;
                if (scc == null || !scc.IsInitialized)
                {
                    lb_Summary.Text = "Scanner calibration: not initialized";
                }
                else
                {
                    // For a 3 x 2 grid this reads like "Scanner: <product>, calibrators: 3 x 2,
                    // calibration points: …"; it shows "N/A" when no scanner header is set.
                    lb_Summary.Text = "Scanner: " + (scc.ScannerHeader != null ? scc.ScannerHeader.ProductName : "N/A") +
                        ", calibrators: " + scc.GridX.Length + " x " + scc.GridY.Length +
                        ", calibration points: " + scc.GridDataPointCount.ToLongString() +
                        "\nCompensated region: " + scc.ImageColorCalibration.BitmapRegionCompensatable;
                    ImageColorCalibration icc = scc.ImageColorCalibration;
                    // Rows run with y outer and x inner: a 3 x 2 grid gives six rows, and the
                    // first three lie at GridY[0].
                    for (int iy = 0; iy < scc.GridY.Length; iy++)
                        for (int ix = 0; ix < scc.GridX.Length; ix++)
                        {
                            ColorCalibrator01_RationalLinear cal = icc.Calibrator(ix, iy);
                            // Channel 0, 1 and 2 fill the red, green and blue columns, with
                            // coefficients joined by "; " to four significant digits; a calibrator
                            // missing at this grid position leaves the cells empty.
                            Func<int, string> coefficients = ch => cal == null ? string.Empty : string.Join("; ", Array.ConvertAll(cal[ch], cx => cx.ToString("G4")));
                            dgv_Grid.Rows.Add(scc.GridX[ix], scc.GridY[iy], scc.GridDataPointCountAt(ix, iy), coefficients(0), coefficients(1), coefficients(2));
                        }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported instead of thrown; the button state is still updated
                // afterwards.
                ExceptionRequest(GetType().Name + ".UpdateData: Exception showing scanner calibration.", ex);
            }
            UpdateButtons();
        }

        private void bt_AddReferenceData_Click(object sender, EventArgs e)
        {
            try
            {
                // Paints pending invalidated areas before the long delegate call blocks the UI
                // thread.
                Update();
                ScannerColorCalibrationAddReferenceData_(ScannerColorCalibration_,
                    fx => ProgressStatusRequest("Adding reference data " + (float.IsNaN(fx) ? 100 : (int)(100 * fx)) + " %."));
                ProgressStatusRequest("Scanner calibration holds " + ScannerColorCalibration_.GridDataPointCount.ToLongString() + " calibration points.");
            }
            catch (Exception ex)
            {
                ExceptionRequest(GetType().Name + ".bt_AddReferenceData_Click: Exception adding reference data.", ex);
            }
            // Runs after success and after failure alike, so the table shows whatever the
            // calibration now holds.
            UpdateData();
        }

        #endregion
    }
}
