using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

using static System.Math;




namespace FilmQaWinCtrl
{
  /// <summary>
  /// An <see cref="ITreatmentToolWinCtrl"/> which generates hyper-scan calibration base on a calibration region and a consistency region.
  /// </summary>
  [TreatmentObject(typeof(ITreatmentObject_FilmCalibration))]
  [TreatmentToolImageSelectionIgnored]
  [Description("Calibration data viewer and editor, generates hyper scan calibration using both calibration and consistency regions.")]
  [DisplayName("Hyper scan calibration tool")]
  [DisplayIcon("PanelHyperScan")]
  [WebReferenceTreatmentTool("FilmQA_Pro_PhysicsQA_files/StarShotAnalysis.htm", "TreatmentToolWinCtrl_StarShot.avi")]
  public class TreatmentToolWinCtrl_HyperScanCalibrator : BaseControlTreatmentObjectContainerClient, ITreatmentObjectContainerClientWinCtrl, IPausable
  {

    #region ControlArrangement

    public static new Icon Icon => Resources.Icons.PreDef.PanelHyperScan;

    /// <summary>
    /// Calibrator pane. 
    /// </summary>
    private CalibrationFromHyperScanWinCtrl chs_Calibrator;

    private BitmapManaged BitmapManagedCalibration;

    /// <summary>
    /// Constructor.
    /// </summary>
    public TreatmentToolWinCtrl_HyperScanCalibrator() : base()
    {
      // The calibrator exists before the handlers are attached, because Pause and PauseChanged
      // forward to it.
      chs_Calibrator = new CalibrationFromHyperScanWinCtrl();
      Controls_Add(chs_Calibrator);
      this.Load += this_Load;
      this.SizeChanged += UpdateControl;
      this.Disposed += this_Disposed;
      this.ParentChanged += this_ParentChanged;
      this.TreatmentCaseChange += this_TreatmentCaseChange;
      this.TreatmentCaseTObjChanged += this_TreatmentCaseTObjChanged;
      this.TreatmentCaseSelectedIndexChanged += this_TreatmentCaseSelectedIndexChanged;
      this.TreatmentCaseTObjDependenceChanged += this_TreatmentCaseTObjDependenceChanged;
      this.TreatmentCaseTObjSelectedBitmapSelectedChanged += this_TreatmentCaseTObjSelectedBitmapSelectedChanged;
      this.chs_Calibrator.CalibrationFromHyperScanChanged += chs_Calibrator_CalibrationFromHyperScanChanged;
    }

    /// <inheritdoc/>
    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Keys follow the same scheme as the flatness panel: base state at "prefix_1" and the
      // calibrator at "prefix_2". There is no extra state of this panel's own.
      prefix += "_";
      base.GetObjectData(prefix + 1.ToString(), info, context);
      this.chs_Calibrator.GetObjectData(prefix + 2.ToString(), info, context);
    }

    /// <inheritdoc/>
    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      base.SetObjectData(prefix + 1.ToString(), info, context);
      this.chs_Calibrator.SetObjectData(prefix + 2.ToString(), info, context);
    }

    #endregion

    #region Pause

    /// <inheritdoc/>
    public bool Pause
    {
      // Pause has no state of its own here; it is the calibrator's Pause, and PauseChanged is
      // forwarded to the calibrator too.
      get { return chs_Calibrator.Pause; }
      set { chs_Calibrator.Pause = value; }
    }

    /// <inheritdoc/>
    public event EventHandler PauseChanged
    {
      add
      {
        chs_Calibrator.PauseChanged += value;
      }
      remove
      {
        chs_Calibrator.PauseChanged -= value;
      }
    }

    #endregion

    #region TreatmentObjectSelected

    /// <summary>
    /// Selected <see cref="ITreatmentObject_FilmCalibration"/>.
    /// </summary>
    public ITreatmentObject_FilmCalibrationFromBitmap TreatmentObjectSelected
    {
      get { return TreatmentObjectSelected_; }
      private set
      {
        if (TreatmentObjectSelected_ == value) return;
        if (TreatmentObjectSelected_ != null)
        {
          TreatmentObjectSelected_.BitmapChanged -= TreatmentObjectSelected_BitmapChanged;
        }
        TreatmentObjectSelected_ = value;
        if (TreatmentObjectSelected_ != null)
        {
          TreatmentObjectSelected_BitmapSelected = ((IBitmapManagedArrayRef)TreatmentObjectSelected).BitmapManagedSelected();
          TreatmentObjectSelected_.BitmapChanged += TreatmentObjectSelected_BitmapChanged;
        }
        else TreatmentObjectSelected_BitmapSelected = null;
        // Unlike the flatness panel, this one updates at once and not through a deferred
        // synchronizer. The update is skipped while paused or while an update is running.
        if (!UpdateDataActive && !Pause) UpdateData();
        if (TreatmentObjectSelected_Changed != null) TreatmentObjectSelected_Changed(this, EventArgs.Empty);
      }
    }
    private ITreatmentObject_FilmCalibrationFromBitmap TreatmentObjectSelected_;

    /// <summary>
    /// Event raised when <see cref="TreatmentObjectSelected"/> changes.
    /// </summary>
    public event EventHandler TreatmentObjectSelected_Changed;

    /// <summary>
    /// Selected bitmap for <see cref="TreatmentObjectSelected"/>.
    /// </summary>
    private BitmapManaged TreatmentObjectSelected_BitmapSelected
    {
      get { return TreatmentObjectSelected_BitmapSelected_; }
      set
      {
        try
        {
          // Only the reference is cached here, and no BitmapChanged event is subscribed, so bitmap
          // edits reach this panel only through the treatment object's BitmapChanged.
          if (TreatmentObjectSelected_BitmapSelected_ == value) return;
          TreatmentObjectSelected_BitmapSelected_ = value;
        }
        catch (Exception ex)
        {
          ExceptionRequest(GetType().Name + ".TreatmentObjectSelected_BitmapSelected_set: Exception assigning client image.", ex);
        }
      }
    }
    private BitmapManaged TreatmentObjectSelected_BitmapSelected_;

    #endregion

    #region Update

    private bool UpdateControlActive = false;
    /// <summary>
    /// Required to support asynchronous initialization.
    /// </summary>
    private void UpdateControl()
    {
      if (UpdateControlActive) return;
      try
      {
        UpdateControlActive = true;
        this.chs_Calibrator.Size = this.ClientSize;
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".UpdateControl: Exception updating controls size and location.", ex);
      }
      finally
      {
        UpdateControlActive = false;
      }
    }
    private void UpdateControl(object sender, EventArgs e) { UpdateControl(); }

    private bool UpdateDataActive = false;
    private bool ImageAssignActive = false;
    private void UpdateData()
    {
      // This re-entry guard also makes chs_Calibrator_CalibrationFromHyperScanChanged ignore the
      // changes UpdateData makes itself, so loading a calibration is never written back; the
      // correlation of the assigned image is (ImageAssignActive).
      if (UpdateDataActive) return;
      try
      {
        UpdateDataActive = true;
        ITreatmentObject_FilmCalibrationFromBitmap obj = this.TreatmentObjectSelected;
        if ((obj != null) && obj.BitmapManagedSelected().IsNotNullOrEmpty())
        { 
          BitmapManagedCalibration = obj.BitmapManagedSelected();
          // A stored hyper-scan calibration is loaded into the calibrator only when it is valid.
          // Otherwise the calibrator gets a new calibration of its current type, so that the
          // previous object's calibration is neither correlated with this image nor stored with
          // this object. The image then correlates it, and that result is written back to the object.
          if (obj is ITreatmentObject_FilmCalibrationHyperScan)
          {
            CalibrationFromHyperScanBase calibrationFromHyperScan = (obj as ITreatmentObject_FilmCalibrationHyperScan).CalibrationFromHyperScan;
            chs_Calibrator.CalibrationFromHyperScan = calibrationFromHyperScan.IsNotNullAndValid() ? calibrationFromHyperScan : chs_Calibrator.CalibrationFromHyperScan?.GetType().New() as CalibrationFromHyperScanBase;
          }
          ImageAssignActive = true;
          chs_Calibrator.BitmapManaged = BitmapManagedCalibration;
        }
        else
        { 
          BitmapManagedCalibration = null;
          // The calibrator is cleared only when it still holds a bitmap, and then on a new
          // calibration of its current type, so that the previous object's calibration stays.
          if (!chs_Calibrator.BitmapManaged.IsNullOrEmpty())
          {
            chs_Calibrator.CalibrationFromHyperScan = chs_Calibrator.CalibrationFromHyperScan?.GetType().New() as CalibrationFromHyperScanBase;
            chs_Calibrator.BitmapManaged = null;
          }
        }
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".UpdateData: Exception updating treatment case data.", ex);
      }
      finally
      {
        UpdateDataActive = ImageAssignActive = false;
      }
    }
    private void UpdateData(object sender, EventArgs e) { UpdateData(); }

    #endregion

    #region Events

    private void this_Load(object sender, EventArgs e)
    {
      Pause = false;
      ProgressStatusRequest(GetType()?.ToString() + ".this_Load");
    }

    /// <summary>
    /// Nothing needs saving on reparent, since this panel has no tabs to restore.
    /// </summary>
    private void this_ParentChanged(object sender, EventArgs e) { }

    private void this_Disposed(object sender, EventArgs e)
    {
      Pause = true;
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void this_TreatmentCaseChange(object sender, EventArgs e)
    {
      this.TreatmentObjectSelected = (this.TreatmentCase != null) ? this.TreatmentCase.SelectedTreatmentObject as ITreatmentObject_FilmCalibrationFromBitmap : null;
      UpdateData();
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void this_TreatmentCaseSelectedIndexChanged(object sender, EventArgs e)
    {
      this.TreatmentObjectSelected = (this.TreatmentCase != null) ? this.TreatmentCase.SelectedTreatmentObject as ITreatmentObject_FilmCalibrationFromBitmap : null;
      UpdateData();
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void this_TreatmentCaseTObjDependenceChanged(object sender, TreatmentCaseDependenceEventArgs args)
    {
      if ((this.TreatmentCase != null) &&
          (args.IndexTobj == this.TreatmentCase.SelectedIndex) &&
          (this.TreatmentObjectSelected != null)) UpdateData();
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void this_TreatmentCaseTObjChanged(object sender, EventArgs e)
    {
      this.TreatmentObjectSelected = (this.TreatmentCase != null) ? this.TreatmentCase.SelectedTreatmentObject as ITreatmentObject_FilmCalibrationFromBitmap : null;
      UpdateData();
    }

    /// <summary>
    /// Event triggered by client changed events.
    /// </summary>
    private void this_TreatmentCaseTObjSelectedBitmapSelectedChanged(object sender, EventArgs e)
    {
      UpdateData();
    }

    private void TreatmentObjectSelected_BitmapChanged(object sender, EventArgs e)
    {
      TreatmentObjectSelected_BitmapSelected = (TreatmentObjectSelected != null) ? TreatmentObjectSelected.BitmapManagedSelected() : null;
      UpdateData();
    }

    private void chs_Calibrator_CalibrationFromHyperScanChanged(object sender, EventArgs e)
    {
      // Changes raised while UpdateData is loading data are not written back to the treatment
      // object; the correlation of the image it assigns is.
      if (UpdateDataActive && !ImageAssignActive) return;
      try
      {
        if (TreatmentObjectSelected != null)
        {
          CalibrationFromHyperScanBase calibrationFromHyperScan = chs_Calibrator.CalibrationFromHyperScan;
          if (calibrationFromHyperScan.IsNotNullAndValid())
          {
            // The function is copied into the object's own instance, and the points are assigned,
            // not shared. The calibration object itself is stored by reference only for the
            // hyper-scan subtype.
            TreatmentObjectSelected.CalibrationFunction.CopyFrom(calibrationFromHyperScan.CalibrationFunction);
            TreatmentObjectSelected.CalibrationPoints.Assign(calibrationFromHyperScan.CalibrationPoints_Δd);
            if (TreatmentObjectSelected is ITreatmentObject_FilmCalibrationHyperScan) (TreatmentObjectSelected as ITreatmentObject_FilmCalibrationHyperScan).CalibrationFromHyperScan = calibrationFromHyperScan;
          }
          else
          {
            // An invalid or null calibration clears the object's function, its points and any
            // stored hyper-scan calibration, so no stale calibration stays on it.
            TreatmentObjectSelected.CalibrationFunction.Assign(null, null, null, null, null, null); // clear
            TreatmentObjectSelected.CalibrationPoints.Clear();
            if (TreatmentObjectSelected is ITreatmentObject_FilmCalibrationHyperScan) (TreatmentObjectSelected as ITreatmentObject_FilmCalibrationHyperScan).CalibrationFromHyperScan = null;
          }
        }
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".chs_Calibrator_CalibrationFromHyperScanChanged: Exception updating hyper scan data.", ex);
      }
    }

    #endregion
  }

}
