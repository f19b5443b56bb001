using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Hyper scan calibrator: the calibration type selector and the chart of the calibration. A
    /// calibration image is assigned to the calibration of the selected type (its dose regions give
    /// the calibration patches, its other regions the consistency patches) and correlated; choosing
    /// another type correlates the image again. A calibration assigned from outside is shown as it
    /// is. The display mode picks the functions and points the chart shows.
    /// </summary>
    public class CalibrationFromHyperScanWinCtrl : BaseControl, IRecurSerializable, IPausable
    {
        /// <summary>Functions and points shown in the chart.</summary>
        public enum CalibrationDisplayModes
        {
            CalibrationFromHyperScanAndSingleChannel,
            CalibrationFromSingleChannel,
            CalibrationFromHyperScanAveragedCalibrationPatches,
            CalibrationFromHyperScanCorrectedCalibrationPatches
        }

        private CalibrationFromHyperScanEquationWinCtrl che_Equation;
        private CalibrationFunctionWinCtrl cf_Chart;
        private ButtonWinCtrl bt_DisplayMode;

        public CalibrationFromHyperScanWinCtrl()
        {
            che_Equation = new CalibrationFromHyperScanEquationWinCtrl();
            cf_Chart = new CalibrationFunctionWinCtrl();
            cf_Chart.Label = "Hyper scan calibration";
            bt_DisplayMode = new ButtonWinCtrl();
            bt_DisplayMode.ImagePadding = ButtonImagePadding;
            bt_DisplayMode.PushButtonMode = true;
            cf_Chart.LabelCounterButton_Insert(0, bt_DisplayMode);
            Controls_Add(che_Equation);
            Controls_Add(cf_Chart);
            (bt_DisplayMode as Control).Click += (s, e) => (bt_DisplayMode as Control).ContextMenuStrip.Show(Control.MousePosition + ContextMenuStripOffset);
            (bt_DisplayMode as Control).ContextMenuStrip = ContextMenuStripNew(bt_DisplayMode_ContextMenuStrip_Opening);
            che_Equation.CalibrationFromHyperScanChanged += che_Equation_CalibrationFromHyperScanChanged;
            Load += UpdateControl;
            SizeChanged += UpdateControl;
            UpdateDisplayModeButton();
        }

        #region Serialization

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            che_Equation.GetObjectData(prefix + 1, info, context);
            cf_Chart.GetObjectData(prefix + 2, info, context);
            info.AddValue(prefix + 3, (int)CalibrationDisplayMode_);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            che_Equation.SetObjectData(prefix + 1, info, context);
            cf_Chart.SetObjectData(prefix + 2, info, context);
            CalibrationDisplayMode = (CalibrationDisplayModes)info.GetInt32(prefix + 3);
        }

        #endregion

        #region Properties

        private BitmapManaged BitmapManaged_;

        /// <summary>
        /// Calibration image with its dose (calibration) and consistency regions; assigning it
        /// correlates the calibration, or, while paused, when the pause ends.
        /// </summary>
        public BitmapManaged BitmapManaged
        {
            get { return BitmapManaged_; }
            set
            {
                BitmapManaged_ = value;
                Correlate();
            }
        }

        private bool CalibrationFromHyperScanAssignActive = false;

        /// <summary>
        /// The calibration shown. Assigning one (e.g. the calibration stored with a treatment
        /// object) shows it without correlating it again.
        /// </summary>
        public CalibrationFromHyperScanBase CalibrationFromHyperScan
        {
            get { return che_Equation.CalibrationFromHyperScan; }
            set
            {
                try
                {
                    CalibrationFromHyperScanAssignActive = true;
                    che_Equation.CalibrationFromHyperScan = value;
                }
                finally { CalibrationFromHyperScanAssignActive = false; }
            }
        }
        public event EventHandler CalibrationFromHyperScanChanged;

        private CalibrationDisplayModes CalibrationDisplayMode_ = CalibrationDisplayModes.CalibrationFromHyperScanAndSingleChannel;
        public CalibrationDisplayModes CalibrationDisplayMode
        {
            get { return CalibrationDisplayMode_; }
            set
            {
                if (CalibrationDisplayMode_ == value) return;
                CalibrationDisplayMode_ = value;
                UpdateDisplayModeButton();
                UpdateData();
            }
        }

        private bool Pause_ = true;
        private bool CorrelatePending = false;

        /// <summary>
        /// While paused no correlation runs; one that was asked for runs when the pause ends.
        /// </summary>
        public bool Pause
        {
            get { return Pause_; }
            set
            {
                if (Pause_ == value) return;
                Pause_ = value;
                if (!Pause_ && CorrelatePending) Correlate();
                PauseChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler PauseChanged;

        #endregion

        #region Update

        private void UpdateControl(object sender, EventArgs e)
        {
            che_Equation.Location = Point.Empty;
            che_Equation.Width = ClientSize.Width;
            cf_Chart.Location = new Point(0, che_Equation.Bottom + dY);
            cf_Chart.Size = new Size(ClientSize.Width, Math.Max(0, ClientSize.Height - cf_Chart.Top));
        }

        /// <summary>
        /// Assigns the image to the calibration and correlates it; without an image the
        /// calibration is cleared.
        /// </summary>
        private void Correlate()
        {
            if (Pause_) { CorrelatePending = true; return; }
            CorrelatePending = false;
            CalibrationFromHyperScanBase cal = che_Equation.CalibrationFromHyperScan;
            if (cal == null) return;
            try
            {
                if (BitmapManaged_.IsNullOrEmpty())
                    cal.Clear();
                else
                {
                    cal.Assign(BitmapManaged_);
                    if (cal.Correlate()) ProgressStatusRequest("'" + cal.Name + "' correlated with '" + BitmapManaged_.Name + "'.");
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest(GetType().Name + ".Correlate: Exception correlating hyper scan calibration.", ex);
            }
            UpdateData();
            CalibrationFromHyperScanChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The chart shows the hyper scan function and/or the single channel function of the
        /// calibration, with the simple or the Δd corrected patch averages.
        /// </summary>
        private void UpdateData()
        {
            CalibrationFromHyperScanBase cal = che_Equation.CalibrationFromHyperScan;
            if (cal == null || !cal.IsValid)
            {
                cf_Chart.Assign(null, null);
                return;
            }
            CalibrationDisplayModes mode = CalibrationDisplayMode_;
            if (mode.IsSingleChannelOnly())
                cf_Chart.Assign(cal.CalibrationFunction0, cal.CalibrationPoints0);
            else if (mode.IncludesSingleChannel())
                cf_Chart.Assign(cal.CalibrationFunction, cal.CalibrationPoints_Δd, cal.CalibrationFunction0, cal.CalibrationPoints0);
            else if (mode == CalibrationDisplayModes.CalibrationFromHyperScanAveragedCalibrationPatches)
                cf_Chart.Assign(cal.CalibrationFunction, cal.CalibrationPoints0);
            else
                cf_Chart.Assign(cal.CalibrationFunction, cal.CalibrationPoints_Δd);
        }

        private void UpdateDisplayModeButton()
        {
            bt_DisplayMode.Image = CalibrationDisplayMode_.ToIconBitmap(ToolStripBarIconSize);
            ToolTip.SetToolTip(bt_DisplayMode, CalibrationDisplayMode_.ToolTipText() + "\nClick to change.");
        }

        #endregion

        #region Events

        /// <summary>
        /// A calibration type chosen in the selector correlates the image; an assigned
        /// calibration is only shown.
        /// </summary>
        private void che_Equation_CalibrationFromHyperScanChanged(object sender, EventArgs e)
        {
            if (CalibrationFromHyperScanAssignActive)
            {
                UpdateData();
                CalibrationFromHyperScanChanged?.Invoke(this, EventArgs.Empty);
            }
            else Correlate();
        }

        private void bt_DisplayMode_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();
            foreach (CalibrationDisplayModes mode in Enum.GetValues(typeof(CalibrationDisplayModes)))
            {
                CalibrationDisplayModes modeX = mode;
                tsic.Add(ToolStripMenuItemNew(modeX.ToIconBitmap(ToolStripMenuItemIconSize), modeX.DisplayName(), (ss, ee) => CalibrationDisplayMode = modeX, CalibrationDisplayMode_ == modeX, true, modeX.ToolTipText()));
            }
        }

        #endregion
    }
}
