/*
 * Computes two film calibration dose sequences from a maximum dose, a point count and a growth
 * factor, shows them in a read-only table, and wraps the control in a reusable dialog.
 * CalibrationDoseArray_EBT3 picks one of two calibration functions built in the static
 * constructor. For each colour channel whose dose range contains the maximum, it maps 0 and the
 * maximum dose to colour, spaces nodes evenly in colour and maps them back to dose, then averages
 * those channels. UpdateData runs on load and whenever a number input is entered; it writes that
 * sequence and a geometric one as two table columns. CalibrationDose_Gy reads back the first
 * column, and the dialog keeps one shared instance that exposes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Basics;
using Resources;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Calibration dose sequence.
  /// </summary>
  [System.ComponentModel.LicenseProvider(typeof(Basics.BaseLicenseProvider))]
  public class CalibrationDoseSequenceWinCtrl : BasicsWinCtrl.BaseControl, Basics.IRecurSerializable
  {

    #region Constant Declarations

    /// <summary>
    /// Dose windows in Gy, one per colour channel; a channel joins the equi-colour sequence only
    /// when its window includes the requested maximum dose, so the windows overlap (red 0–6, green
    /// 3–25, blue 16–200).
    /// </summary>
    static private RangeScalar RangeR   = new RangeScalar( 0.0,   6.0);
    static private RangeScalar RangeG   = new RangeScalar( 3.0,  25.0);
    static private RangeScalar RangeB   = new RangeScalar(16.0, 200.0);
    /// Class version number stored and retrieved in SetObjectData() and GetObjectData(), respectively.
    private const int          ClassVersion = 0;
    private const int          NumOfDosePointsDefault = 10;

    #endregion

    #region Static Definitions

    /// <summary>
    /// Returns NumOfDosePoints doses whose colour values are evenly spaced between dose 0 and
    /// DoseMax_Gy. With several matching channels, the result is their node-by-node average. It
    /// returns null when no channel window includes the maximum, for example 250 Gy.
    /// </summary>
    public static double[] CalibrationDoseArray_EBT3(double DoseMax_Gy, int NumOfDosePoints)
    {
      // A maximum up to the 7 Gy bound uses the low-dose function set and anything above uses the
      // 22 Gy set; both are assigned in the static constructor.
      CalibrationFunction CalibrationFunction_EBT3 =
        (DoseMax_Gy <= RangeDose_07Gy.Max) ? CalibrationFunction_EBT3_07Gy : CalibrationFunction_EBT3_22Gy;
      // Returns null when the chosen static function has not been assigned.
      if (CalibrationFunction_EBT3 == null) return null;

      ColorChannel[]                   ColorChannel_EBT3 =
        ColorsRGB.All.ToColorChannels();
      // Keyed by colour channel so the loop below can look up each channel's dose window directly.
      ArrayOfAnyType<ColorChannel, RangeScalar> 
                                       DosePositiveMapping_EBT3 = 
      new ArrayOfAnyType<ColorChannel, RangeScalar>();
      DosePositiveMapping_EBT3[ColorChannel.Red  ] = RangeR;
      DosePositiveMapping_EBT3[ColorChannel.Green] = RangeG;
      DosePositiveMapping_EBT3[ColorChannel.Blue ] = RangeB;

      List<double[]>                   GroundSetList = new List<double[]>();
      double[]                         CalibrationDose;

      // calibration sequence
      for (int idcolch = 0; idcolch < ColorChannel_EBT3.Length; idcolch++)
      {
        ColorChannel
          ColCh                        = ColorChannel_EBT3[idcolch];
        // Channel choice by example: 2 Gy matches red only; 5 Gy matches red and green; 10 Gy
        // matches green only; 20 Gy matches green and blue.
        if (DosePositiveMapping_EBT3[ColCh].Includes(DoseMax_Gy))
        {
          // Builds a range between the colour at dose 0 and the colour at the maximum, takes
          // NumOfDosePoints nodes across it, and reverses their order before they are mapped back
          // to dose.
          CalibrationDose =
            (new RangeScalar(CalibrationFunction_EBT3.ToColor(ColCh).Fct(0.0),
                       CalibrationFunction_EBT3.ToColor(ColCh).Fct(DoseMax_Gy)))
            .ToNodes(NumOfDosePoints)
            .Reverse();
          // FromColor turns each evenly spaced colour node back into a dose, so the sequence is
          // uniform in colour rather than in dose.
          GroundSetList.Add(CalibrationDose.Convert(dx => CalibrationFunction_EBT3.FromColor(ColCh).Fct(dx)));
        }
      }

      if (GroundSetList.Count == 0) return null;
      // With a single matching channel, its array is returned as is, without a copy.
      if (GroundSetList.Count == 1) return GroundSetList[0];

      // The averaging indexes every channel array up to NumOfDosePoints, so each must hold at
      // least that many nodes.
      double[]              GroundSetAverage = new double[NumOfDosePoints];
      for (int idnodes = 0; idnodes < NumOfDosePoints; idnodes++)
      {
        for (int idcolch = 0; idcolch < GroundSetList.Count; idcolch++)
          GroundSetAverage[idnodes] += GroundSetList[idcolch][idnodes];
        GroundSetAverage[idnodes] /= GroundSetList.Count;
      }

      return GroundSetAverage;
    }

    #endregion Static Definitions

    /// <summary>
    /// Calibration dose sequence ready for deferred initialization at constructor time.
    /// </summary>
    static CalibrationDoseSequenceWinCtrl()
    {
      // Static field initializers, including the dose windows and RangeDose_07Gy, run before this
      // body, so the ranges exist when the functions are built. The Assign arguments come in three
      // pairs, each made from one coefficient set: first its Inverse, then the function itself.
      CalibrationFunction_EBT3_22Gy = new CalibrationFunction();
      CalibrationFunction_EBT3_22Gy.Assign(
         new DifferentiableScalarFunction_RationalLinear()
         { A=2.1735831052098,
           B=0.0523165074008581,
           C=3.11247758111068
         }.Inverse,
         new DifferentiableScalarFunction_RationalLinear()
         { A=2.1735831052098,
           B=0.0523165074008581,
           C=3.11247758111068
         },
         new DifferentiableScalarFunction_RationalLinear()
         { A=4.58565260215664,
           B=-0.00655001797885835,
           C=7.07486507888497
         }.Inverse,
         new DifferentiableScalarFunction_RationalLinear()
         { A=4.58565260215664,
           B=-0.00655001797885835,
           C=7.07486507888497
         },
         new DifferentiableScalarFunction_RationalLinear()
         { A=5.07293534020174,
           B=0.0554186001428274,
           C=13.3012878041055
         }.Inverse,
         new DifferentiableScalarFunction_RationalLinear()
         { A=5.07293534020174,
           B=0.0554186001428274,
           C=13.3012878041055
         });
      // Second function set, selected by CalibrationDoseArray_EBT3 for maximum doses within
      // RangeDose_07Gy; same argument layout as above.
      CalibrationFunction_EBT3_07Gy = new CalibrationFunction();
      CalibrationFunction_EBT3_07Gy.Assign(
         new DifferentiableScalarFunction_RationalLinear()
         { A=2.03264800009922,
           B=0.0661610314207456,
           C=2.90543590611344
         }.Inverse,
         new DifferentiableScalarFunction_RationalLinear()
         { A=2.03264800009922,
           B=0.0661610314207456,
           C=2.90543590611344
         },
         new DifferentiableScalarFunction_RationalLinear()
         { A=4.24441127695452,
           B=0.0135284278652104,
           C=6.51837106292262
         }.Inverse,
         new DifferentiableScalarFunction_RationalLinear()
         { A=4.24441127695452,
           B=0.0135284278652104,
           C=6.51837106292262
         },
         new DifferentiableScalarFunction_RationalLinear()
         { A=4.72349475576614,
           B=0.0673645114857404,
           C=12.3950919806888
         }.Inverse,
         new DifferentiableScalarFunction_RationalLinear()
         { A=4.72349475576614,
           B=0.0673645114857404,
           C=12.3950919806888
         });
    }

    #region Control Type Specific Definitions

    /// <summary>
    /// Both function sets are written only by the static constructor and read only by
    /// CalibrationDoseArray_EBT3.
    /// </summary>
    private static CalibrationFunction CalibrationFunction_EBT3_07Gy;
    private static CalibrationFunction CalibrationFunction_EBT3_22Gy;

    /// <summary>
    /// Upper bound that decides which of the two function sets applies.
    /// </summary>
    private static IRangeScalar        RangeDose_07Gy =  new RangeScalar(0.0,  7.0);
    private static IRangeScalar        RangeDose_22Gy =  new RangeScalar(0.0, 22.0);

    #endregion Control Type Specific Definitions

    #region Control Specific Members and Methods

    /// <summary>
    /// Data update in progress.
    /// </summary>
    private bool     UpdateDataActive = false;

    #endregion

    #region Child Controls

    private UnitNumberGridWinCtrl    ung_Table;         ///< Table of calibration dose values.
    private UnitNumberWinCtrl        un_DoseMax;        ///< Maximum calibration dose.
    private UnitNumberWinCtrl        un_NumOfDosePoints;  ///< Number of calibration dose values.
    private UnitNumberWinCtrl        un_GeometricFactor;  ///< Geometric growth factor.

    #endregion

    #region Constructor

    /// <summary>
    /// Calibration dose sequence.
    /// </summary>
    public CalibrationDoseSequenceWinCtrl() 
    {
      // Verify license.
      if (System.ComponentModel.LicenseManager.Validate(typeof(CalibrationDoseSequenceWinCtrl),this).LicenseKey.CompareTo(typeof(CalibrationDoseSequenceWinCtrl).GUID.ToString()) != 0)
        throw new System.Exception("License for '" + GetType().FullName + "' was not granted.");
    
      // Child controls - Table.
      this.ung_Table = new UnitNumberGridWinCtrl();
      this.ung_Table.Label.Text                = "calibration dose";
      // The table only shows computed values, so editing and changing the row count are blocked;
      // UpdateData replaces the whole data source instead.
      this.ung_Table.ReadOnly                  = true;
      this.ung_Table.AllowUserToChangeNumberOfRows = false;
      this.ung_Table.DataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

      this.un_DoseMax                          = new UnitNumberWinCtrl();
      this.un_DoseMax.LabelText                = "dose maximum";
      this.un_DoseMax.SizeAutoAdapt            = true;
      this.un_DoseMax.UnitId                   = UnitId.RadiationAbsorbedDose;
      this.un_DoseMax.ValueRange               = RangeScalar.Zero2PosInf;
      // A default of 10 Gy falls only in the green window, so the first equi-colour column comes
      // from a single channel.
      this.un_DoseMax.Value                    = 10;
      this.un_DoseMax.SpinArrows               = true;
      this.un_DoseMax.SpinStepSize             = 50;
      this.un_DoseMax.SpinStepSize_PreDef      =
        new double[] { 1,2,5,10,20,50,100,200,500 };

      this.un_GeometricFactor                  = new UnitNumberWinCtrl();
      this.un_GeometricFactor.LabelText        = "growth factor";
      this.un_GeometricFactor.SizeAutoAdapt    = true;
      this.un_GeometricFactor.UnitId           = UnitId.NoneSiOnly;
      // Factors below 1.05 or above 3.0 are rejected, so each geometric step divides the dose by
      // at least 1.05.
      this.un_GeometricFactor.ValueRange       = new RangeScalar(1.05,3.0);
      this.un_GeometricFactor.Value            = 1.4;
      this.un_GeometricFactor.SpinArrows       = true;
      this.un_GeometricFactor.SpinStepSize     = 0.05;

      this.un_NumOfDosePoints                  = new UnitNumberWinCtrl();
      this.un_NumOfDosePoints.LabelText        = "number of values";
      this.un_NumOfDosePoints.SizeAutoAdapt    = true;
      this.un_NumOfDosePoints.UnitId           = UnitId.NoneInteger;
      // At least two points are required because UpdateData writes the maximum at index
      // NumOfDosePoints-1 and keeps index 0 at zero dose.
      this.un_NumOfDosePoints.ValueRange       = new RangeScalar(2,50);
      this.un_NumOfDosePoints.Value            = 10;
      this.un_NumOfDosePoints.SpinArrows       = true;
      this.un_NumOfDosePoints.SpinStepSize     = 1;
      this.un_NumOfDosePoints.SpinStepSize_PreDef = new double[]{ 1,2,3,4,5,7,10 };

      this.Controls_Add(this.ung_Table);
      this.Controls_Add(this.un_DoseMax);
      this.Controls_Add(this.un_GeometricFactor);
      this.Controls_Add(this.un_NumOfDosePoints);

      // The menu is rebuilt on every opening by this_ContextMenuStrip_Opening, which clears it and
      // lets subscribers refill it.
      this.ContextMenuStrip = BaseControl.ContextMenuStripNew(this_ContextMenuStrip_Opening);
      this.ung_Table.ContextMenuStrip_Opening   += ung_Table_ContextMenuStrip_Opening;

      // Load does the first layout and calculation; later, resizing only lays out again, while
      // entering any of the three values recomputes both columns.
      this.Load                                 += this_Load;
      this.SizeChanged                          += UpdateControl;
      this.un_NumOfDosePoints.ValueEntered      += UpdateData;
      this.un_GeometricFactor.ValueEntered      += UpdateData;
      this.un_DoseMax.ValueEntered              += UpdateData;
      // Lets the control append a per-column explanation whenever the table regenerates its header
      // tool-tips.
      this.ung_Table.HeaderToolTipTextChanged   += ung_Table_HeaderToolTipTextChanged;

      this.DoubleBuffered                       = true;

      ToolTip.SetToolTip(this.un_DoseMax.Label,
        "Maximum calibration dose.");
      ToolTip.SetToolTip(this.un_NumOfDosePoints.Label,
        "Number of calibration dose values including 0 (unexposed).");
      ToolTip.SetToolTip(this.un_GeometricFactor.Label,
        "Geometric factor of dose sequence with constant ratio of succeeding dose value.");

      // Turns on the tool-tips registered just above.
      ToolTip_Active                            = true;
    }
    #endregion

    #region Serialization

    /// <summary>
    /// Write object values to XML-serializaiton stream.
    /// </summary>
    /// <param name="info">XML-serializaiton stream to retrieve values from.</param>
    public virtual void GetObjectData(String prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
    {
      // Keys are prefix_0 for the version and prefix_1 for the table; SetObjectData must read them
      // in the same layout.
      prefix += "_";
      info.AddValue(prefix + ClassVersion.ToString(), ClassVersion);
      ung_Table.GetObjectData(prefix + 1.ToString(), info, context);
    }

    /// <summary>
    /// Read object values from XML-serializaiton stream.
    /// </summary>
    /// <param name="info">XML-serializaiton stream to retrieve values from.</param>
    public virtual void SetObjectData(String prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
    {
      prefix += "_";
      // Reads the version stored under prefix_0 before restoring the table from prefix_1.
      int  iv = info.GetInt32(prefix + ClassVersion.ToString());
      ung_Table.SetObjectData(prefix + 1.ToString(), info, context);
    }

    #endregion

    #region Child Control Access

    /// <summary>
    /// Child control of calibration dose table.
    /// </summary>
    public UnitNumberGridWinCtrl UnitNumberGridWinCtrl
    {
      get { return ung_Table; }
    }
    #endregion
    
    #region Event Engine

    /// <summary>
    /// Update control on user event.
    /// </summary>
    /// <param name="sender">Determines the sender of the event.</param>
    /// <param name="e">Contains the event data.</param>
    private void UpdateControl(object sender, EventArgs e)
    {
      UpdateControl();
    }

    /// <summary>
    /// Update control for general changes.
    /// </summary>
    private void UpdateControl()
    {
      // Layout is suspended so the child moves below are applied together when ResumeLayout runs
      // in finally.
      SuspendLayout();
      try
      {
        Point ptlocSpaceRight = new Point(Right + NumOfDosePointsDefault, 0);
        // specific controls.
        int Width2           = (ClientRectangle.Width - 2*dX) / 3;
        // The table takes two thirds of the width plus one gap. For example, a client width of 600
        // with dX of 10 gives Width2 = 193 and Width3 = 396.
        int Width3           = 2 * Width2 + dX;
        Size szChildCtrl     = new Size(Width2, ClientRectangle.Height);
        ung_Table.Size       = new Size(Width3, ClientRectangle.Height);
        ung_Table.Location   = ClientRectangle.TopLeft();

        // The three number controls share szChildCtrl and are right-aligned by
        // un_NumOfDosePoints.Width, stacked top to bottom with dY between them.
        un_DoseMax.Size      = szChildCtrl;
        un_DoseMax.Location  = new Point(ClientRectangle.Right  - un_NumOfDosePoints.Width, ClientRectangle.Top);

        un_NumOfDosePoints.Size     = szChildCtrl;
        un_NumOfDosePoints.Location = new Point(ClientRectangle.Right  - un_NumOfDosePoints.Width, un_DoseMax.Bottom + dY);

        un_GeometricFactor.Size     = szChildCtrl;
        un_GeometricFactor.Location = new Point(ClientRectangle.Right  - un_NumOfDosePoints.Width, un_NumOfDosePoints.Bottom + dY);
      }
      finally { ResumeLayout(); }
    }

    /// <summary>
    /// Update control on user event.
    /// </summary> 
    /// <param name="sender">Determines the sender of the event.</param>
    /// <param name="e">Contains the event data.</param>
    private void UpdateData(object sender, EventArgs e)
    {
      UpdateData();
    }

    /// <summary>
    /// Update data after change by user.
    /// </summary>
    private void UpdateData()
    {
      // Returns early while UpdateDataActive is set; the finally block below clears the flag after
      // every run.
      if (UpdateDataActive) return;

      try

      { 
        // Variables.
        int       NumOfDosePoints  = un_NumOfDosePoints.Value.ToInt();
        double    GeometricFactor  = un_GeometricFactor.Value;
        double    DoseMax_Gy       = un_DoseMax.Value;

        // May be null when no channel window includes the maximum dose; it is still passed to the
        // grid as the first column.
        double[]  DoseArray_CE     = CalibrationDoseArray_EBT3(DoseMax_Gy, NumOfDosePoints);
        
        // Geometric sequence, built downward from the maximum. For example, 5 points, 10 Gy and
        // factor 2 give 0, 1.25, 2.5, 5, 10. The loop stops before index 0, so the first entry
        // stays 0 for the unexposed film.
        double[]  DoseArray_GE     = new double[NumOfDosePoints];
        DoseArray_GE[NumOfDosePoints-1] = DoseMax_Gy; // reference
        for (int idnodes = NumOfDosePoints-2; idnodes > 0 ; idnodes--)
          DoseArray_GE[idnodes] = DoseArray_GE[idnodes+1] / GeometricFactor;

        // Assign value to display grid.
        this.ung_Table.DataSource_Set
          (
            new string[] { "Calibration dose\nequi-color", "Calibration dose\ngeometric" },
            new IUnit[]  {  this.UnitSystem[UnitId.RadiationAbsorbedDose], this.UnitSystem[UnitId.RadiationAbsorbedDose] },
            true,  // automated units conversion
            new double[][] { DoseArray_CE, DoseArray_GE }
          );
      }
      catch (Exception Exc) { ExceptionRequest(this.GetType().Name + ".UpdateDataActive: Exception assigning table data.", Exc); }

      finally 
      {
        // Runs even when assigning the grid throws, so a failure never leaves later updates
        // blocked.
        UpdateDataActive = false;
      }
    }

    /// <summary>
    /// Get values of calibration dose sequence.
    /// </summary>
    public double[] CalibrationDose_Gy
    {
      get
      {
        // Returns the first table column, the equi-colour sequence, or null when the grid holds no
        // columns.
        return ((ung_Table.DataSource_Values.LengthSafe() > 0) ? 
                ung_Table.DataSource_Values[0] : null);
      }
    }

    /// <summary>
    /// Context menu strip for control.
    /// </summary>
    public new event System.ComponentModel.CancelEventHandler    ContextMenuStrip_Opening;

    /// <summary>
    /// Context menu strip for child control of calibration dose table.
    /// </summary>
    public event    BasicsWinCtrl.UnitNumberGridWinCtrl.CancelEventHandler ContextMenuStrip_Table_Opening;

    #region Event Handler

    /// <summary>
    /// Create context menu strip before it opens.
    /// </summary>
    /// <param name="sender">Determines the sender of the event.</param>
    /// <param name="ca">Determines whether the event should be canceled.</param>
    private void this_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs ca)
    {
      // create context menu strip
      ToolStripItemCollection ici = ((sender as ContextMenuStrip).Items);
      // The shared menu is emptied first so only items added by subscribers to
      // ContextMenuStrip_Opening appear.
      ici.Clear();

      // external events
      if (ContextMenuStrip_Opening != null) ContextMenuStrip_Opening(sender, ca);

      // Cancelling when nobody added items prevents an empty menu from popping up.
      if (ici.Count == 0) ca.Cancel = true;
    }

    /// <summary>
    /// Create context menu strip before it opens for child control of calibration dose table.
    /// </summary>
    /// <param name="sender">Determines the sender of the event.</param>
    /// <param name="ca">Determines whether the event should be canceled.</param>
    private void ung_Table_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs ca,
      UnitNumberGridWinCtrl.UnitNumberGridEventArgs unga)
    {
      // create context menu strip
      ToolStripItemCollection ici = ((sender as ContextMenuStrip).Items);

      // external events
      if (ContextMenuStrip_Table_Opening != null) ContextMenuStrip_Table_Opening(sender, ca, unga);

      // Unlike the control menu, items are not cleared here, so anything the table already placed
      // stays; the menu opens only if at least one item exists.
      if (ici.Count == 0) ca.Cancel = true;
   }

    /// <summary>
    ///Load event handler.
    /// </summary>
    /// <param name="sender">Determines the sender of the event.</param>
    /// <param name="e">Contains the event data.</param> 
    private void this_Load(object sender, EventArgs e)
    {
      // Layout runs before the data are computed, so the first grid fill happens with children
      // already sized.
      UpdateControl();
      UpdateData();
    }

    /// <summary>
    /// Update tool-tip text on column header change.  
    /// </summary>
    /// <param name="sender">Determines the sender of the event.</param>
    /// <param name="args">Event data of unit grid.</param>
    private void ung_Table_HeaderToolTipTextChanged(object sender, UnitNumberGridWinCtrl.UnitNumberGridEventArgs args)
    {
      // Column 0 is the equi-colour sequence and column 1 the geometric one, matching the order
      // passed to DataSource_Set in UpdateData.
      switch (args.ValueColumnIndex)
      {
        case 0 : args.Cell.ToolTipText += "\n\nCalibration dose sequence derived from universal calibration function\nmaintaining equidistributed color values."; break;
        case 1 : args.Cell.ToolTipText += "\n\nGeometric calibration dose sequence\nmaintaining same ratio of consecutive dose values."; break;
      }
    }
    #endregion Event Handler
    #endregion Events Engine
  }

  /// <summary>
  /// Dialog for calibration dose sequence.
  /// </summary>
  public class CalibrationDoseSequenceDialog : BasicsWinCtrl.InputDialog
  {
    #region Dialog Maintenance

    /// <summary>
    /// Single dialog instance shared by every call to Dialog, so the control's inputs and table
    /// persist between openings.
    /// </summary>
    private static CalibrationDoseSequenceDialog CalibrationDoseSequenceDialog_;

    /// <summary>
    /// Calibration dose sequence input control.
    /// </summary>
    private CalibrationDoseSequenceWinCtrl CalibrationDoseSequenceWinCtrl_;

    /// <summary>
    /// Establish and return parameter requesting dialog.
    /// </summary>
    /// <param name="Parent">Parent control (optional).</param>
    public static CalibrationDoseSequenceDialog Dialog(System.Windows.Forms.Control Parent)
    {
      // The dialog is centred on Parent only when first created; later calls reuse it where it
      // stands and only run CopyFrom(Parent).
      if (CalibrationDoseSequenceDialog_ == null)
      {
        CalibrationDoseSequenceDialog_ = new CalibrationDoseSequenceDialog();
        CalibrationDoseSequenceDialog_.CenterToControl(Parent);
      }
      CalibrationDoseSequenceDialog_.CopyFrom(Parent);
      return CalibrationDoseSequenceDialog_;
    }
    #endregion Dialog Maintenance

    #region Constructor

    /// <summary>
    /// Establish parameter requesting dialog.
    /// </summary>
    public CalibrationDoseSequenceDialog() : base(new CalibrationDoseSequenceWinCtrl())
	  {
      // The base constructor receives a new CalibrationDoseSequenceWinCtrl, and this cast recovers
      // it from the input control for typed access.
      CalibrationDoseSequenceWinCtrl_ = InputWinCtrl.ClientControl as CalibrationDoseSequenceWinCtrl;

      // initial appreance
      Text = "Calibration dose sequence calculator";
      // Only a single confirmation button is shown, since the dialog acts as a calculator.
      InputWinCtrl.ButtonCancel_Visisble   = false;
      // Height is 45% of the primary screen height but at least 400. For example, a
      // 1080-pixel-high screen gives 486.
      Size = new Size(600, Math.Max(Basics.ClassExtensions.ToInt(0.45f * Screen.PrimaryScreen.Bounds.Height),400));
	  }

    #endregion
    
    #region controls

    /// <summary>
    /// Calibration dose sequence input control.
    /// </summary>
    public CalibrationDoseSequenceWinCtrl CalibrationDoseSequenceWinCtrl
    {
      get { return CalibrationDoseSequenceWinCtrl_; }
    }

    #endregion

    #region Data Access

    public double[] CalibrationDose_Gy
    { 
      get 
      {
        // Forwards to the control, so the result is null until the table has at least one column.
        return CalibrationDoseSequenceWinCtrl_.CalibrationDose_Gy;
      }
    }


    #endregion
  }
}
