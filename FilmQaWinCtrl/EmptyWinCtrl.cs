using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Panel shown in place of an image that is not loaded yet: it names the image and offers the
  /// ways to fill it. The buttons raise static events, so the case tree handles the clicks of every
  /// instance for its selected image node. The mode methods show the buttons that fit the kind of
  /// image; while background calculations run, every instance says so.
  /// </summary>
  public class EmptyWinCtrl : BaseControl
  {
    #region Static events and calculation state

    public static event EventHandler FromFileButtonClicked;
    public static event EventHandler FromDicomFileButtonClicked;
    public static event EventHandler ScanButtonClicked;
    public static event EventHandler TreatmentButtonClicked;
    public static event EventHandler FromCalibrationButtonClicked;

    private static bool CalculationActive_ = false;
    private static event EventHandler CalculationActiveChanged;

    /// <summary>Background calculations are running: every instance shows a notice.</summary>
    public static void CalculationInProgress() { CalculationActiveSet(true); }

    /// <summary>No background calculation is running any more: the notice is removed.</summary>
    public static void CalculationFinished() { CalculationActiveSet(false); }

    private static void CalculationActiveSet(bool Active)
    {
      if (CalculationActive_ == Active) return;
      CalculationActive_ = Active;
      CalculationActiveChanged?.Invoke(typeof(EmptyWinCtrl), EventArgs.Empty);
    }

    #endregion

    #region Controls
    private readonly Label lb_Text;
    private readonly Label lb_Calculation;
    private readonly FlowLayoutPanel flp_Buttons;
    private readonly Button bt_FromFile;
    private readonly Button bt_FromDicomFile;
    private readonly Button bt_Scan;
    private readonly Button bt_Treatment;
    private readonly Button bt_FromCalibration;
    #endregion

    public EmptyWinCtrl()
    {
      // The container finds the panel by this name (TreatmentObjectContainerWinCtrl.UpdateEmptyCtrlText).
      Name = "EmptyWinCtrl";
      lb_Text = new Label() { Dock = DockStyle.Top, AutoSize = false, Height = 48, TextAlign = ContentAlignment.BottomCenter };
      lb_Calculation = new Label() { Dock = DockStyle.Bottom, AutoSize = false, Height = 24, TextAlign = ContentAlignment.MiddleCenter, Text = "Calculation in progress ...", Visible = false };
      flp_Buttons = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(8) };
      bt_FromFile = ButtonNew(Resources.Icons.PreDef.FolderOpenFilm, "From file", "Opens the image from an image file.", (s, e) => FromFileButtonClicked?.Invoke(this, e));
      bt_FromDicomFile = ButtonNew(Resources.Icons.PreDef.FolderOpenRadiation, "From DICOM file", "Opens the image from a DICOM file.", (s, e) => FromDicomFileButtonClicked?.Invoke(this, e));
      bt_Scan = ButtonNew(Resources.Icons.PreDef.ScannerBlue, "Scan", "Scans the image.", (s, e) => ScanButtonClicked?.Invoke(this, e));
      bt_Treatment = ButtonNew(Resources.Icons.PreDef.DocRadiation, "Treatment plan", "Opens the treatment plan dose from a planning system export.", (s, e) => TreatmentButtonClicked?.Invoke(this, e));
      bt_FromCalibration = ButtonNew(Resources.Icons.PreDef.FilmCalibration, "From calibration", "Opens a saved film calibration.", (s, e) => FromCalibrationButtonClicked?.Invoke(this, e));
      flp_Buttons.Controls.AddRange(new Control[] { bt_FromFile, bt_FromDicomFile, bt_Scan, bt_Treatment, bt_FromCalibration });
      Controls.Add(flp_Buttons);
      Controls.Add(lb_Calculation);
      Controls.Add(lb_Text);
      UpdateText(string.Empty);
      DoseMapMode();
      CalculationActiveChanged += EmptyWinCtrl_CalculationActiveChanged;
      EmptyWinCtrl_CalculationActiveChanged(this, EventArgs.Empty);
      Disposed += (s, e) => CalculationActiveChanged -= EmptyWinCtrl_CalculationActiveChanged;
    }

    private Button ButtonNew(Icon Icon, string Text, string ToolTipText, EventHandler Click)
    {
      Button bt = new Button()
      {
        Text = Text,
        Image = Icon.ToBitmap(ToolStripBarIconSize),
        TextImageRelation = TextImageRelation.ImageAboveText,
        AutoSize = true,
        MinimumSize = new Size(96, 56),
      };
      bt.Click += Click;
      ToolTip.SetToolTip(bt, ToolTipText);
      return bt;
    }

    private void EmptyWinCtrl_CalculationActiveChanged(object sender, EventArgs e)
    {
      lb_Calculation.Visible = CalculationActive_;
    }

    /// <summary>Names the image that is missing.</summary>
    public void UpdateText(string ImageName)
    {
      lb_Text.Text = ImageName.IsNullOrTrimmedEmpty() ? "No image loaded." : "'" + ImageName + "' is not loaded yet.";
    }

    private void ButtonsShow(params Button[] Visible)
    {
      foreach (Control c in flp_Buttons.Controls) c.Visible = Array.IndexOf(Visible, c) >= 0;
    }

    /// <summary>Calibration film: scanned or opened from a file, or taken from a saved calibration.</summary>
    public void FilmCalibrationMode() { ButtonsShow(bt_FromFile, bt_Scan, bt_FromCalibration); }

    /// <summary>Treatment plan: the plan dose from a planning system export or a DICOM file.</summary>
    public void FilmComparisonMode() { ButtonsShow(bt_Treatment, bt_FromDicomFile); }

    /// <summary>Lateral correction strip: scanned or opened from a file.</summary>
    public void LateralCorrectionnMode() { ButtonsShow(bt_FromFile, bt_Scan); }

    /// <summary>Film for a dose map: scanned or opened from an image or DICOM file.</summary>
    public void DoseMapMode() { ButtonsShow(bt_FromFile, bt_FromDicomFile, bt_Scan); }
  }
}
