using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// An <see cref="ITreatmentToolWinCtrl"/> for film calibrations: the calibration points (table),
  /// the calibration equation and its fit, the calibration function chart and the calibration
  /// quality per calibration region. For a calibration from a film scan the points are the
  /// channel averages of the scan's regions that carry a dose; the fitted function and the chosen
  /// equation are written back to the calibration object.
  /// </summary>
  [TreatmentObject(typeof(ITreatmentObject_FilmCalibration))]
  [TreatmentToolImageSelectionIgnored]
  [Description("Calibration data viewer and editor: calibration points, calibration function type and fit, function chart and calibration quality.")]
  [DisplayName("Calibration tool")]
  [DisplayIcon("FilmCalibrationDose")]
  public class TreatmentToolWinCtrl_Calibrator : BaseControlTreatmentObjectContainerClient, ITreatmentObjectContainerClientWinCtrl
  {
    #region ControlArrangement

    private CalibrationTableWinCtrl ct_Table;
    private CalibrationFunctionEquationWinCtrl cfe_Equation;
    private CalibrationFunctionParameterWinCtrl cfp_Parameter;
    private CalibrationFunctionWinCtrl cf_Chart;
    private CalibrationQualityTableWinCtrl cqt_Quality;
    private SplitContainerWinCtrl sc_Fit;
    private SplitContainerWinCtrl sc_Data;
    private SplitContainerWinCtrl sc_Result;
    private SplitContainerWinCtrl sc_Main;

    /// <summary>
    /// Constructor.
    /// </summary>
    public TreatmentToolWinCtrl_Calibrator() : base()
    {
      ct_Table = new CalibrationTableWinCtrl();
      cfe_Equation = new CalibrationFunctionEquationWinCtrl();
      cfp_Parameter = new CalibrationFunctionParameterWinCtrl();
      cf_Chart = new CalibrationFunctionWinCtrl();
      cqt_Quality = new CalibrationQualityTableWinCtrl();
      // Points, equation and its parameters on the left, function chart and quality table on the right.
      sc_Fit = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Horizontal, cfe_Equation, cfp_Parameter);
      sc_Data = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Horizontal, ct_Table, sc_Fit);
      sc_Result = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Horizontal, cf_Chart, cqt_Quality);
      sc_Main = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Vertical, sc_Data, sc_Result);
      Controls_Add(sc_Main);
      this.SizeChanged += UpdateControl;
      this.Load += UpdateControl;
      this.TreatmentCaseChange += this_TreatmentCaseChange;
      this.TreatmentCaseTObjChanged += this_TreatmentCaseChange;
      this.TreatmentCaseSelectedIndexChanged += this_TreatmentCaseChange;
      this.TreatmentCaseTObjDependenceChanged += this_TreatmentCaseTObjDependenceChanged;
      this.ct_Table.CalibrationPointsChanged += ct_Table_CalibrationPointsChanged;
      this.ct_Table.CalibrationPointValueChanged += ct_Table_CalibrationPointsChanged;
      this.ct_Table.CalibrationPointEnableFlagChanged += ct_Table_CalibrationPointEnableFlagChanged;
      this.cfe_Equation.CalibrationFunctionChanged += cfe_Equation_CalibrationFunctionChanged;
      this.cfe_Equation.CalibrationEquationChanged += cfe_Equation_CalibrationEquationChanged;
    }

    /// <inheritdoc/>
    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Base state at "prefix_1", then the parts; there is no state of this panel's own.
      prefix += "_";
      base.GetObjectData(prefix + 1.ToString(), info, context);
      ct_Table.GetObjectData(prefix + 2.ToString(), info, context);
      cfe_Equation.GetObjectData(prefix + 3.ToString(), info, context);
      cf_Chart.GetObjectData(prefix + 4.ToString(), info, context);
      cqt_Quality.GetObjectData(prefix + 5.ToString(), info, context);
      sc_Data.GetObjectData(prefix + 6.ToString(), info, context);
      sc_Result.GetObjectData(prefix + 7.ToString(), info, context);
      sc_Main.GetObjectData(prefix + 8.ToString(), info, context);
      cfp_Parameter.GetObjectData(prefix + 9.ToString(), info, context);
      sc_Fit.GetObjectData(prefix + 10.ToString(), info, context);
    }

    /// <inheritdoc/>
    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      base.SetObjectData(prefix + 1.ToString(), info, context);
      ct_Table.SetObjectData(prefix + 2.ToString(), info, context);
      cfe_Equation.SetObjectData(prefix + 3.ToString(), info, context);
      cf_Chart.SetObjectData(prefix + 4.ToString(), info, context);
      cqt_Quality.SetObjectData(prefix + 5.ToString(), info, context);
      sc_Data.SetObjectData(prefix + 6.ToString(), info, context);
      sc_Result.SetObjectData(prefix + 7.ToString(), info, context);
      sc_Main.SetObjectData(prefix + 8.ToString(), info, context);
      cfp_Parameter.SetObjectData(prefix + 9.ToString(), info, context);
      sc_Fit.SetObjectData(prefix + 10.ToString(), info, context);
    }

    #endregion

    #region TreatmentObjectSelected

    /// <summary>
    /// Selected <see cref="ITreatmentObject_FilmCalibration"/>.
    /// </summary>
    public ITreatmentObject_FilmCalibration TreatmentObjectSelected
    {
      get { return TreatmentObjectSelected_; }
      private set
      {
        if (TreatmentObjectSelected_ == value) return;
        if (TreatmentObjectSelected_ != null)
        {
          TreatmentObjectSelected_.BitmapChanged -= TreatmentObjectSelected_Changed;
          TreatmentObjectSelected_.CalibrationPointsChanged -= TreatmentObjectSelected_Changed;
          TreatmentObjectSelected_.CalibrationFunctionChanged -= TreatmentObjectSelected_Changed;
        }
        TreatmentObjectSelected_ = value;
        if (TreatmentObjectSelected_ != null)
        {
          TreatmentObjectSelected_.BitmapChanged += TreatmentObjectSelected_Changed;
          TreatmentObjectSelected_.CalibrationPointsChanged += TreatmentObjectSelected_Changed;
          TreatmentObjectSelected_.CalibrationFunctionChanged += TreatmentObjectSelected_Changed;
        }
        UpdateData();
      }
    }
    private ITreatmentObject_FilmCalibration TreatmentObjectSelected_;

    /// <summary>
    /// The scan whose regions give the calibration points: the corrected film of a calibration
    /// from a scan, null for calibrations without a scan.
    /// </summary>
    private BitmapManaged CalibrationBitmap
    {
      get
      {
        ITreatmentObject_FilmCalibrationFromBitmap fromBitmap = TreatmentObjectSelected as ITreatmentObject_FilmCalibrationFromBitmap;
        return (fromBitmap != null && fromBitmap.FilmCorrected.IsNotNullOrEmpty()) ? fromBitmap.FilmCorrected : null;
      }
    }

    /// <summary>
    /// The enabled regions inside the scan that carry a dose value; each gives one calibration
    /// point, in the order of the regions.
    /// </summary>
    private static BitmapRegionSelector[] CalibrationFrames(BitmapManaged Bitmap)
    {
      if (Bitmap.IsNullOrEmpty()) return new BitmapRegionSelector[0];
      Rectangle bounds = Bitmap.Size.ToRectangle();
      return (~Bitmap.Frames).Filter(brsx => brsx.Enabled && brsx.UnitId != null && brsx.UnitId.Guid == UnitId.RadiationAbsorbedDose.Guid
        && !brsx.Frame.ToRectangle().Normalize().Restrict(bounds).IsEmpty);
    }

    /// <summary>
    /// Calibration points of the regions: the dose (SI) as target and the average red, green and
    /// blue value (0..1) of each region. Regions that are not rectangular count only their pixels
    /// inside the shape.
    /// </summary>
    private static ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPointsFromFrames(BitmapManaged Bitmap, BitmapRegionSelector[] Frames)
    {
      IBitmap64 bitmap64 = Bitmap.Bitmap64;
      Rectangle bounds = bitmap64.Size.ToRectangle();
      var target = new System.Collections.Generic.List<double>();
      var red = new System.Collections.Generic.List<double>();
      var green = new System.Collections.Generic.List<double>();
      var blue = new System.Collections.Generic.List<double>();
      foreach (BitmapRegionSelector brs in Frames)
      {
        Rectangle rect = brs.Frame.ToRectangle().Normalize().Restrict(bounds);
        Func<PointF, bool> InRegion = brs.InSelector;
        PointF StretchFactor = brs.StretchFactor;
        var stat = brs.Shape.IsRectangular() ? bitmap64.Statistics(rect) : bitmap64.Statistics(rect, (x, y) => InRegion(new PointF(x, y).Map(PointF.Empty, StretchFactor)));
        target.Add(brs.UnitValue);
        red.Add(stat[ColorChannel.Red].Ave);
        green.Add(stat[ColorChannel.Green].Ave);
        blue.Add(stat[ColorChannel.Blue].Ave);
      }
      return new ArrayOfAnyType<CalibrationPointIndices, double[]>(
        new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
        new[] { target.ToArray(), red.ToArray(), green.ToArray(), blue.ToArray() });
    }

    private static bool SamePoints(ArrayOfAnyType<CalibrationPointIndices, double[]> a, ArrayOfAnyType<CalibrationPointIndices, double[]> b)
    {
      CalibrationPointIndices[] indices = { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue };
      if (a == null || b == null) return a == b;
      return indices.All(ix => (a[ix] ?? new double[0]).SequenceEqual(b[ix] ?? new double[0]));
    }

    #endregion

    #region Update

    private void UpdateControl(object sender, EventArgs e)
    {
      sc_Main.Size = ClientSize;
    }

    private bool UpdateDataActive = false;
    private BitmapManaged BitmapFramesWatched = null;
    /// <summary>
    /// The points were changed here, so the next fit becomes the object's function; a calibration
    /// that is only shown keeps its function.
    /// </summary>
    private bool FunctionWriteBackPending = false;

    /// <summary>
    /// Shows the selected calibration. Points taken from the scan's regions that differ from the
    /// object's points are assigned to the object first; the equation stored with the object is
    /// selected before the points are fitted.
    /// </summary>
    private void UpdateData()
    {
      if (UpdateDataActive) return;
      try
      {
        UpdateDataActive = true;
        ITreatmentObject_FilmCalibration obj = TreatmentObjectSelected;
        if (obj == null)
        {
          ct_Table.CalibrationPointsAssign(null, null);
          cfe_Equation.CalibrationPointsAssign(null, null, null, null);
          cf_Chart.Assign(null, null);
          cfp_Parameter.CalibrationFunction = null;
          cqt_Quality.Clear();
          return;
        }
        BitmapManaged bitmap = CalibrationBitmap;
        // Regions drawn on the scan change the points, so the scan's frames are watched.
        if (BitmapFramesWatched != bitmap)
        {
          if (BitmapFramesWatched != null) BitmapFramesWatched.FramesChanged -= TreatmentObjectSelected_Changed;
          BitmapFramesWatched = bitmap;
          if (BitmapFramesWatched != null) BitmapFramesWatched.FramesChanged += TreatmentObjectSelected_Changed;
        }
        BitmapRegionSelector[] frames = CalibrationFrames(bitmap);
        if (bitmap != null && !obj.ReadOnly)
        {
          var points = CalibrationPointsFromFrames(bitmap, frames);
          if (!SamePoints(points, obj.CalibrationPoints))
          {
            // Enable flags are kept while the number of points stays the same.
            bool[] enable = obj.CalibrationPointEnable;
            int count = points[CalibrationPointIndices.Target].Length;
            if (enable == null || enable.Length != count) enable = new bool[count].Assign(ix => true);
            obj.CalibrationPointsAssign(points, enable);
            FunctionWriteBackPending = true;
          }
        }
        ct_Table.ReadOnly = obj.ReadOnly;
        cfe_Equation.ReadOnly = obj.ReadOnly;
        // A dose map from a hyper scan has no points of its own (it refuses them); its calibration
        // function is shown without points.
        ArrayOfAnyType<CalibrationPointIndices, double[]> objPoints = obj is TreatmentObject_DoseFromFilmHyperScan ? null : obj.CalibrationPoints;
        ct_Table.CalibrationPointsAssign(objPoints, obj.CalibrationPointEnable);
        // The equation stored with a calibration table is selected before the points are fitted.
        if (obj is TreatmentObject_FilmCalibrationFromTable table && table.CalibrationEquationType != null
            && (cfe_Equation.CalibrationEquation == null || cfe_Equation.CalibrationEquation.GetType() != table.CalibrationEquationType))
        {
          CalibrationEquation equation = (table.CalibrationEquationTypeInstantiationArgumentData?.InstantiationArgument as CalibrationEquation).CloneSmart()
            ?? RecurType.Instantiate(table.CalibrationEquationType) as CalibrationEquation;
          if (equation != null) cfe_Equation.CalibrationEquation = equation;
        }
        cfe_Equation.BitmapManaged = bitmap;
        cfe_Equation.CalibrationPointsAssign(objPoints, obj.CalibrationPointEnable, bitmap, frames);
        if (FunctionWriteBackPending || !obj.CalibrationFunction.IsNotNullAndValid()) CalibrationFunctionWriteBack();
        FunctionWriteBackPending = false;
        cf_Chart.Assign(obj.CalibrationFunction, objPoints);
        // The function is refitted in place, so the parameters are shown again.
        cfp_Parameter.CalibrationFunction = obj.CalibrationFunction;
        cfp_Parameter.UpdateData();
        if (bitmap != null && obj.CalibrationFunction.IsNotNullAndValid())
          cqt_Quality.AssignData(bitmap, frames, objPoints[CalibrationPointIndices.Target], obj.CalibrationFunction);
        else cqt_Quality.Clear();
      }
      catch (Exception ex)
      {
        ExceptionRequest(GetType().Name + ".UpdateData: Exception updating calibration data.", ex);
      }
      finally
      {
        UpdateDataActive = false;
      }
    }

    /// <summary>
    /// A valid fitted function becomes the function of the selected calibration. An invalid fit
    /// (too few points, or a calibration defined by its equation only) leaves the object's
    /// function as it is.
    /// </summary>
    private void CalibrationFunctionWriteBack()
    {
      ITreatmentObject_FilmCalibration obj = TreatmentObjectSelected;
      CalibrationFunction fitted = cfe_Equation.CalibrationFunction;
      if (obj == null || obj.ReadOnly || !fitted.IsNotNullAndValid() || obj.CalibrationFunction == null) return;
      obj.CalibrationFunction.CopyFrom(fitted);
    }

    #endregion

    #region Events

    private void this_TreatmentCaseChange(object sender, EventArgs e)
    {
      TreatmentObjectSelected = (TreatmentCase != null) ? TreatmentCase.SelectedTreatmentObject as ITreatmentObject_FilmCalibration : null;
    }

    private void this_TreatmentCaseTObjDependenceChanged(object sender, TreatmentCaseDependenceEventArgs args)
    {
      if (TreatmentCase != null && args.IndexTobj == TreatmentCase.SelectedIndex && TreatmentObjectSelected != null) UpdateData();
    }

    private void TreatmentObjectSelected_Changed(object sender, EventArgs e)
    {
      InvokeSmart(new EventHandler((ss, ee) => UpdateData()));
    }

    /// <summary>
    /// Points edited or pasted in the table (e.g. the dose column) become the object's points. For
    /// a calibration from a scan the doses go to the scan's regions too, since the points are
    /// taken from there.
    /// </summary>
    private void ct_Table_CalibrationPointsChanged(object sender, EventArgs e)
    {
      if (UpdateDataActive || TreatmentObjectSelected == null || TreatmentObjectSelected.ReadOnly) return;
      var points = ct_Table.CalibrationPoints;
      BitmapRegionSelector[] frames = CalibrationFrames(CalibrationBitmap);
      double[] target = points[CalibrationPointIndices.Target] ?? new double[0];
      for (int i = 0; i < frames.Length && i < target.Length; i++) frames[i].UnitValue = target[i];
      FunctionWriteBackPending = true;
      TreatmentObjectSelected.CalibrationPointsAssign(points, ct_Table.CalibrationPointEnable);
    }

    private void ct_Table_CalibrationPointEnableFlagChanged(object sender, EventArgsWithIndex e)
    {
      ct_Table_CalibrationPointsChanged(sender, e);
    }

    private void cfe_Equation_CalibrationFunctionChanged(object sender, EventArgs e)
    {
      if (UpdateDataActive) return;
      CalibrationFunctionWriteBack();
    }

    /// <summary>
    /// The chosen equation is kept with a calibration table, so it is used again next time.
    /// </summary>
    private void cfe_Equation_CalibrationEquationChanged(object sender, EventArgs e)
    {
      if (UpdateDataActive) return;
      if (TreatmentObjectSelected is TreatmentObject_FilmCalibrationFromTable table && !table.ReadOnly && cfe_Equation.CalibrationEquation != null)
        table.CalibrationEquationTypeSet(cfe_Equation.CalibrationEquation.GetType(), cfe_Equation.CalibrationEquation as IInstantiationArgument);
    }

    #endregion
  }
}
