/*
 * Draws a film calibration in a chart. For the chosen color channels it samples either
 * dose-to-color or color-to-dose functions, or their first to third derivatives, and adds the
 * discrete calibration points plus an optional dotted minor calibration, with matching axis
 * labels, units and ranges. Assign stores the function and point sets, gives the functions the
 * target dose unit and calls UpdateData, which clears the chart and rebuilds every series from the
 * current settings. Buttons in the label row open menus for channels and function type, or refit
 * the axis ranges. GetObjectData and SetObjectData persist the display settings under numbered
 * keys built from a prefix.
 */
using System;
using Basics;
using BasicsWinCtrl;
using Numerics;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using Resources;

namespace FilmQaWinCtrl
  {
  /// <summary> Displays a film calibration function, scalar function of color channel value [0, 1] to double (dose). </summary>
  [LicenseProvider(typeof(BaseLicenseProvider))]
  public class CalibrationFunctionWinCtrl : BaseControl, IRecurSerializable
    {
    /// <summary>
    /// RangeDose combines this 0 to 100 range with 0 to ten times the largest calibration dose,
    /// then uses the result to cap the dose range it samples from the color-to-dose functions.
    /// </summary>
    static IRangeScalar RangeMax = new RangeScalar(0, 100);
    /// <summary>
    /// Choices offered in the chart's "Number of function values" menu. The chosen item's text is
    /// read back with int.Parse, so every entry must print as a plain integer.
    /// </summary>
    static int[] NumOfFctPoints_PreDef = new int[] { 11, 21, 51, 101, 201, 501, 1001, 2001 };

    /// <summary> Types of supported calibration functions. </summary>
    public enum FunctionTypes { F, dF, d2F, d3F }

    /// <summary> Icon size of combo box and action items. </summary>
    static IconSize ComboBoxIconSize { get { return ComboBoxItemIconSize; } }

    /// <summary>
    /// Chart that receives all series, axis labels, units and ranges. UpdateData clears and refills
    /// it on every rebuild.
    /// </summary>
    UnitNumberChartWinCtrl unc_Chart;
    /// <summary>
    /// Wraps the chart with a label bar. The bar carries the title text and the button row.
    /// </summary>
    BaseControlLabelled bcl_Chart;
    /// <summary>
    /// Opens the channel selection menu on click. Its images are redrawn in UpdateButtons to show
    /// the current ColorChannels.
    /// </summary>
    ButtonWinCtrl bt_ColorChannels;
    /// <summary>
    /// Refits the axes to the discrete calibration points. It is enabled only while F is shown.
    /// </summary>
    ButtonWinCtrl bt_MinRange;
    /// <summary>
    /// Sets the axes to the full color interval and its dose range. It is enabled only while F is
    /// shown.
    /// </summary>
    ButtonWinCtrl bt_MaxRange;
    /// <summary>
    /// Opens the function type menu on click. Its image shows the current ShownFunction.
    /// </summary>
    ButtonWinCtrl bt_ShownFunction;
    /// <summary>
    /// Horizontal row of buttons placed in the chart label. LabelCounterButton_Insert and
    /// LabelCounterButton_Remove edit its list, and UpdateControl sizes it.
    /// </summary>
    ControlArrayWinCtrl ca_Buttons;

    /// <summary>
    /// Chosen by the min and max range buttons and read at the end of UpdateData. DiscreteRange
    /// refits the axes to the calibration points after each rebuild while F is shown. MaxRange
    /// keeps the ranges UpdateData set. The value is serialized as an int, so the numeric values
    /// matter.
    /// </summary>
    enum ChartScalingModes { Undefined = -1, MaxRange, DiscreteRange }

    // Calibration functions and discrete values
    CalibrationFunction CalibrationFunction_;
    /// <summary>
    /// Calibration point arrays indexed by CalibrationPointIndices (Target, Red, Green, Blue).
    /// Assign replaces null with an empty instance, so this field is not null after construction or
    /// Assign.
    /// </summary>
    ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints_ = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
    /// <summary>
    /// Second calibration drawn with dotted lines when ShowMinor is set. Its series names carry the
    /// prefix "0" so they differ from the main series.
    /// </summary>
    CalibrationFunction CalibrationFunctionMinor_;
    /// <summary>
    /// Minor point arrays, held under the same null rule as CalibrationPoints_.
    /// </summary>
    ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPointsMinor_ = new ArrayOfAnyType<CalibrationPointIndices, double[]>();

    // Settings
    IUnitId UnitIdTarget_ = CalibrationFunction.UnitIdDefault;

    /// <summary>
    /// Selects which channel functions and points are plotted. The same switch drives FctNames,
    /// FctColors, Fcts and FctPoints.
    /// </summary>
    ColorsRGB ColorChannels_ = ColorsRGB.RedGreenBlue;
    /// <summary>
    /// ShowDoseVsColor puts dose on the x-axis and plots the To* functions. When false, color is on
    /// the x-axis and the From* functions are plotted.
    /// </summary>
    bool ShowDoseVsColor_ = true, ShowDiscrete_ = true, ShowMinor_ = true;
    /// <summary>
    /// Starts in DiscreteRange, so the first rebuild that shows F fits the axes to the calibration
    /// points.
    /// </summary>
    ChartScalingModes ChartScalingMode = ChartScalingModes.DiscreteRange;

    /// <summary>
    /// Number of x positions at which each function is sampled in UpdateData.
    /// </summary>
    int NumOfFctPoints_ = 501;

    /// <summary>
    /// Starts at -1, outside the enum values, so that the constructor's assignment of F differs
    /// from it and runs the full setter.
    /// </summary>
    FunctionTypes ShownFunction_ = (FunctionTypes)(-1);

    /// <summary> Creates a new instance. </summary>
    public CalibrationFunctionWinCtrl()
      {
      // The constructor throws unless the granted license key equals the string form of this
      // type's GUID.
      if (LicenseManager.Validate(typeof(CalibrationFunctionWinCtrl), this).LicenseKey != typeof(CalibrationFunctionWinCtrl).GUID.ToString())
        throw new Exception("License for '" + this.GetType().FullName + "' was not granted.");

      // Initializing control components
      unc_Chart = new UnitNumberChartWinCtrl();
      // Fixes the chart to a 2D view with axes and scale that the user cannot switch, drawn with
      // width-2 lines and a cross pointer.
      unc_Chart.DisplayMode = UnitNumberChartWinCtrl.DisplayModes.Chart2dAxesAndScale;
      unc_Chart.DisplayModeUserChangable = false;
      unc_Chart.Chart3D = false;
      unc_Chart.LineWidth = 2;
      unc_Chart.PointerMode = UnitNumberChartWinCtrl.PointerModes.Cross;
      // Hides the chart's own range lock buttons. The same two buttons are placed in the label row
      // below instead.
      unc_Chart.ShowRangeLockButtons = false;
      unc_Chart.ShowRangeLockButtonsUserChangeable = false;
      unc_Chart.ShowRangeNormalizationUserChangeable = false;

      // Each button runs in push-button mode. UpdateButtons fills its Images[false] and
      // Images[true] pair.
      bt_ColorChannels = new ButtonWinCtrl();
      bt_ColorChannels.ImagePadding = ButtonImagePadding;
      bt_ColorChannels.PushButtonMode = true;

      bt_MinRange = new ButtonWinCtrl();
      bt_MinRange.ImagePadding = ButtonImagePadding;
      bt_MinRange.PushButtonMode = true;
     
      bt_MaxRange = new ButtonWinCtrl();
      bt_MaxRange.ImagePadding = ButtonImagePadding;
      bt_MaxRange.PushButtonMode = true;

      bt_ShownFunction = new ButtonWinCtrl();
      bt_ShownFunction.ImagePadding = ButtonImagePadding;
      bt_ShownFunction.PushButtonMode = true;

      // This array fixes the left-to-right order of the buttons. Positions passed to
      // LabelCounterButton_Insert index into this order.
      ca_Buttons = new ControlArrayWinCtrl(Orientation.Horizontal, new Control[] { bt_ShownFunction,
                                                                                   bt_MinRange, bt_MaxRange,
                                                                                   bt_ColorChannels,
                                                                                   unc_Chart.ButtonRangeXLocked,
                                                                                   unc_Chart.ButtonRangeYLocked });
      ca_Buttons.dX = 0;
      ca_Buttons.dXYconst = true;

      // The label control hosts the chart as its content and the button row in its label bar.
      bcl_Chart = new BaseControlLabelled(unc_Chart, ca_Buttons);
      bcl_Chart.Text = "Calibration function";
      bcl_Chart.LabelCounterWinCtrl_AssignLabelHeight = false;
      Controls_Add(bcl_Chart);

      // Assigning event handlers
      UnitsWatched = new IUnitId[] { UnitIdTarget, UnitId.ColorChannel };
      
      // Load runs UpdateControl before UpdateData, so buttons are sized before the first data
      // build. Several setters skip UpdateData until the control is loaded, so this Load handler
      // performs the first real rebuild.
      Load += new EventHandler(UpdateControl);
      Load += new EventHandler(UpdateData);
      // Each resize recomputes the button size and stretches the label control over the client
      // area.
      SizeChanged += new EventHandler(UpdateControl);

      (bt_ColorChannels as Control).Click += new EventHandler(bt_ColorChannels_Click);
      (bt_MinRange as Control).Click += new EventHandler(bt_MinRange_Click);
      (bt_MaxRange as Control).Click += new EventHandler(bt_MaxRange_Click);
      (bt_ShownFunction as Control).Click += new EventHandler(bt_ShownFunction_Click);
      // Lets the control add its own items to the chart's context menu each time it opens.
      unc_Chart.ContextMenuStrip_Chart_Opening += new CancelEventHandler(unc_Chart_ContextMenuStrip_Chart_Opening);

      (bt_ColorChannels as Control).ContextMenuStrip = ContextMenuStripNew(bt_ColorChannels_ContextMenuStrip_Opening);
      (bt_ShownFunction as Control).ContextMenuStrip = ContextMenuStripNew(bt_ShownFunction_ContextMenuStrip_Opening);

      // Initializing control parameters
      ShownFunction = FunctionTypes.F;
      UpdateButtons();
      // Pushes the still empty data source to the chart.
      unc_Chart.DataSource_Update();
      }

    #region Serialization

    /// <summary> Serializes the properties of this object. </summary>
    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
      {
      // Key example: with prefix "Cal", the keys become "Cal_1" through "Cal_6". The chart is
      // passed "Cal_1" as its own prefix for its entries.
      prefix += "_";      
      unc_Chart.GetObjectData((prefix + 1).ToString(), info, context);
      // Enums are stored as ints. SetObjectData casts them back without range checks.
      info.AddValue((prefix + 1).ToString(), (int)ColorChannels);
      info.AddValue((prefix + 2).ToString(), (bool)ShowDoseVsColor);
      info.AddValue((prefix + 3).ToString(), (bool)ShowDiscrete);
      info.AddValue((prefix + 4).ToString(), (int)ChartScalingMode);
      // Writes the field directly; the setter is not involved here.
      info.AddValue((prefix + 5).ToString(), NumOfFctPoints_);      
      info.AddValue((prefix + 6).ToString(), (int)ShownFunction_);
      }

    /// <summary>
    /// Guard flag, true only while SetObjectData runs. It blocks re-entry, and it makes the
    /// ShownFunction, ColorChannels and UnitIdTarget setters skip their own UpdateData calls.
    /// </summary>
    bool SetObjectDataActive = false;

    /// <summary> Deserializes the properties of this object. </summary>
    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
      {
      // A nested call, for example from a change event raised while restoring, returns without
      // touching any value.
      if (SetObjectDataActive)
        return;

      SetObjectDataActive = true;
      try
        {
        // Keys must match those written by GetObjectData, with the same prefix handling and
        // numbering.
        prefix += "_";      
        unc_Chart.SetObjectData((prefix + 1).ToString(), info, context);
        // Values go through the public setters, so change events fire. Rebuilding is held back by
        // SetObjectDataActive and done once at the end.
        ColorChannels = (ColorsRGB)info.GetInt32((prefix + 1).ToString());
        ShowDoseVsColor = info.GetBoolean((prefix + 2).ToString());
        ShowDiscrete = info.GetBoolean((prefix + 3).ToString());
        ChartScalingMode = (ChartScalingModes)info.GetInt32((prefix + 4).ToString());
        // The NumOfFctPoints setter does not rebuild. The restored value takes effect in the
        // UpdateData queued below.
        NumOfFctPoints = info.GetInt32((prefix + 5).ToString());
        ShownFunction = (FunctionTypes)info.GetInt32((prefix + 6).ToString());
        
       // A single rebuild runs after all settings are restored, instead of one rebuild per setter.
       InvokeSmart(new EventHandler(UpdateData));
        }
      finally
        { SetObjectDataActive = false; }
      }

    #endregion

    #region Properties

    /// <summary> Label used to identify this instance in the user inteface. </summary>
    public string Label
      {
      // The label text doubles as the chart title area text and is used by UpdateControl to
      // measure the button height.
      get { return bcl_Chart.Text; }
      set { bcl_Chart.Text = value; }
      }

    /// <summary> Gets or sets the calibraion function to display. </summary>
    public virtual CalibrationFunction CalibrationFunction
      {
      get { return CalibrationFunction_; }
      // Keeps the current points and goes through Assign, so change detection and the change
      // events apply.
      set { Assign(value, CalibrationPoints); }
      }

    public virtual event EventHandler CalibrationFunctionChanged;

    /// <summary> Gets or sets the calibration points, i.e. positions along colors and dose. </summary>
    /// <remarks> CalibrationPoints[] index: 0: target [Gray], 1: red [G], 2: Green [G], 3: Blue [G]. </remarks>
    public virtual ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints
      {
      get { return CalibrationPoints_; }
      // Keeps the current function and goes through Assign.
      set { Assign(CalibrationFunction, value); }
      }

    public virtual event EventHandler CalibrationPointsChanged;

    /// <summary> Gets the minor calibration function used for additional display. </summary>
    public CalibrationFunction CalibrationFunctionMinor
      {
      // Read-only. The minor calibration can only be set through the four-argument Assign.
      get { return CalibrationFunctionMinor_; }
      }

    /// <summary> Gets the minor calibration points used for additional display. </summary>
    /// <remarks> CalibrationPoints[] index: 0: target [Gray], 1: red [G], 2: Green [G], 3: Blue [G]. </remarks>
    public ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPointsMinor
      {
      get { return CalibrationPointsMinor_; }
      }

    /// <summary> Assigns the calibration by function and cbalibration points. </summary>
    /// <param name="CalibrationFunction"> The calibration function. </param>
    ///<param name="CalibrationPoints"> The calibration points. </param>
    public virtual void Assign(CalibrationFunction CalibrationFunction, ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints)
      {
      // Passing null for both minor arguments removes any minor calibration from the display.
      Assign(CalibrationFunction, CalibrationPoints, null, null);
      }

    /// <summary> Assigns the calibration by function and cbalibration points. </summary>
    /// <param name="CalibrationFunction"> The calibration function. </param>
    /// <param name="CalibrationPoints"> The calibration points. </param>
    /// <param name="CalibrationFunctionMinor"> The minor calibration function used for additional display. </param>
    /// <param name="CalibrationPointsMinor"> The minor calibration points used for additional display. </param>
    public virtual void Assign(CalibrationFunction CalibrationFunction, ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints,
                               CalibrationFunction CalibrationFunctionMinor, ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPointsMinor)
      {
      // Null point sets become new empty instances. A new instance never compares equal to the
      // stored one, so passing null points counts as a change and raises CalibrationPointsChanged.
      if (CalibrationPoints == null) CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
      if (CalibrationPointsMinor == null) CalibrationPointsMinor = new ArrayOfAnyType<CalibrationPointIndices, double[]>();

      // Each of the four inputs is compared with == against the stored one. If all four match, the
      // call returns without rebuilding or raising events.
      bool EqFunction = CalibrationFunction_ == CalibrationFunction, EqPoints = CalibrationPoints_ == CalibrationPoints;
      bool EqFunctionMinor = CalibrationFunctionMinor_ == CalibrationFunctionMinor, EqPointsMinor = CalibrationPointsMinor_ == CalibrationPointsMinor;
      if (EqFunction && EqPoints && EqFunctionMinor && EqPointsMinor)
        return;

      // All four references are stored as given, with no copy. Later edits to these objects
      // outside the control are not seen until the next rebuild.
      CalibrationFunction_ = CalibrationFunction;
      CalibrationPoints_ = CalibrationPoints;
      CalibrationFunctionMinor_ = CalibrationFunctionMinor;
      CalibrationPointsMinor_ = CalibrationPointsMinor;
      // Both functions are given the current target dose unit. The UnitIdTarget setter repeats
      // this when the unit changes later.
      if (CalibrationFunction_ != null) CalibrationFunction_.UnitId = UnitIdTarget_;
      if (CalibrationFunctionMinor_ != null) CalibrationFunctionMinor_.UnitId = UnitIdTarget_;

      // Unlike the property setters, this rebuilds even before Load.
      UpdateData();

      // Only the main function and main points raise events, and only the one that actually
      // changed. Changes limited to the minor calibration raise no event.
      if (CalibrationFunctionChanged != null && !EqFunction)
        CalibrationFunctionChanged(this, EventArgs.Empty);
      if (CalibrationPointsChanged != null && !EqPoints)
        CalibrationPointsChanged(this, EventArgs.Empty);
      }

    /// <summary> Gets/Sets which function is shown. </summary>
    public virtual FunctionTypes ShownFunction
      {
      get { return ShownFunction_; }
      set
        {
        // Assigning the current value does nothing: no redraw and no event.
        if (ShownFunction_ == value) return;
        ShownFunction_ = value;
        // Button images and the enabled state of the range buttons depend on the function type, so
        // they are refreshed even before Load.
        UpdateButtons();
        // Before Load, or while deserializing, the rebuild is left to the Load handler or to
        // SetObjectData.
        if (Loaded && !SetObjectDataActive) UpdateData();
        if (ShownFunctionChanged != null) ShownFunctionChanged(this, EventArgs.Empty);
        }
      }

    public virtual event EventHandler ShownFunctionChanged;

    /// <summary> Gets/Sets which color channels are shown. </summary>
    public virtual ColorsRGB ColorChannels
      {
      get { return ColorChannels_; }
      set
        {
        // Assigning the current value does nothing.
        if (ColorChannels_ == value) return;
        ColorChannels_ = value;
        // Same rule as ShownFunction: the chart is rebuilt only after Load and outside
        // deserialization.
        if (Loaded && !SetObjectDataActive) UpdateData();
        if (ColorChannelsChanged != null) ColorChannelsChanged(this, EventArgs.Empty);
        }
      }

    public virtual event EventHandler ColorChannelsChanged;

    /// <summary> Gets/Sets wether the dose is on the x-axis, i.e. the calibrtaion is displayed as F[color channel](dose)=normalized color value. </summary>
    /// <list type="table">
    /// <item><term> True </term><description> Dose is on the x-axis, i.e. the calibrtaion is displayed as F[color channel](dose)=normalized color value. </description></item>
    /// <item><term> False </term><description> Dose is on the y-axis, i.e. the calibrtaion is displayed as dose=F[color channel](normalized color value)</description></item>
    /// </list>
    public virtual bool ShowDoseVsColor
      {
      get { return ShowDoseVsColor_; }
      set
        {
        if (ShowDoseVsColor_ == value) return;
        // This setter does not rebuild the chart. Callers such as the "Dose vs Color" menu item
        // call UpdateData themselves.
        ShowDoseVsColor_ = value;
        if (ShowDoseVsColorChanged != null) ShowDoseVsColorChanged(this, EventArgs.Empty);
        }
      }

    public virtual event EventHandler ShowDoseVsColorChanged;

    /// <summary> Gets/Sets wether discrete calibration values shall be shown. </summary>
    public virtual bool ShowDiscrete
      {
      get { return ShowDiscrete_; }
      set
        {
        if (ShowDiscrete_ == value) return;
        // This setter does not rebuild. The "Show discrete calibration values" menu item calls
        // UpdateData after toggling.
        ShowDiscrete_ = value;
        if (ShowDiscreteChanged != null) ShowDiscreteChanged(this, EventArgs.Empty);
        }
      }

    public virtual event EventHandler ShowDiscreteChanged;

    /// <summary> Gets/Sets wether the minor calibration shall be shown. </summary>
    public virtual bool ShowMinor
      {
      get { return ShowMinor_; }
      set
        {
        // Compares through the getter, which reads the same field.
        if (ShowMinor == value) return;
        ShowMinor_ = value;
        // Assign never stores null minor points and the field starts non-null, so any real change
        // leads to a rebuild, whether or not the control is loaded.
        if (CalibrationFunctionMinor != null || CalibrationPointsMinor != null) UpdateData();
        if (ShowMinorChanged != null) ShowMinorChanged(this, EventArgs.Empty);
        }
      }

    public virtual event EventHandler ShowMinorChanged;

    /// <summary> Gets/Sets number of function values calculated for display. </summary>
    public virtual int NumOfFctPoints
      {
      get { return NumOfFctPoints_; }
      set
        {
        if (NumOfFctPoints_ == value) return;
        // Only stores and notifies. The chart menu handler calls UpdateData after setting a new
        // count.
        NumOfFctPoints_ = value;
        if (NumOfFctPointsChanged != null) NumOfFctPointsChanged(this, EventArgs.Empty);
        }
      }

    public virtual event EventHandler NumOfFctPointsChanged;

    /// <summary> Gets/Sets the dose unit showen in the calibration axes. </summary>
    public IUnitId UnitIdTarget
      {
      get { return UnitIdTarget_; }
      set
        {
        // Null falls back to the calibration default unit, so the field is never null.
        if (value == null) value = CalibrationFunction.UnitIdDefault;
        if (UnitIdTarget_ == value) return;

        UnitIdTarget_ = value;
        // The watched units are replaced so they name the new dose unit together with the color
        // channel unit.
        UnitsWatched = new IUnitId[] { UnitIdTarget, UnitId.ColorChannel };
        // Both functions are given the new unit before the rebuild, so sampling in UpdateData uses
        // it.
        if (CalibrationFunction_ != null) CalibrationFunction_.UnitId = UnitIdTarget_;
        if (CalibrationFunctionMinor_ != null) CalibrationFunctionMinor_.UnitId = UnitIdTarget_;

        if (Loaded && !SetObjectDataActive) UpdateData();
        if (UnitIdTargetChanged != null) UnitIdTargetChanged(this, EventArgs.Empty);
        }
      }

    public event EventHandler UnitIdTargetChanged;

    #endregion

    #region Add/Remove Label Buttons

    /// <summary> Adds one or more buttons to the Label. </summary>
    public void LabelCounterButton_Insert(int pos, params ButtonWinCtrl[] Button)
      {
      // The new buttons are inserted at pos in the current order. Example: with the six default
      // buttons, pos 0 puts them before bt_ShownFunction. A pos outside 0 to the count makes
      // List.InsertRange throw ArgumentOutOfRangeException.
      List<Control> LabelButtons = new List<Control>(ca_Buttons.ClientControls);
      LabelButtons.InsertRange(pos, Button);
      ca_Buttons.ClientControls = LabelButtons.ToArray();

      // Re-runs the layout so the new buttons get the common size and the row widens.
      InvokeSmart(new EventHandler(UpdateControl));
      }

    /// <summary> Removes one or more buttons from the Label. </summary>
    public void LabelCounterButton_Remove(params ButtonWinCtrl[] Button)
      {
      List<Control> LabelButtons = new List<Control>(ca_Buttons.ClientControls);
      // List.Remove drops the first matching entry and ignores buttons that are not in the row.
      for (int i = 0; i < Button.Length; i++)
        LabelButtons.Remove(Button[i]);
      ca_Buttons.ClientControls = LabelButtons.ToArray();

      InvokeSmart(new EventHandler(UpdateControl));
      }

    #endregion

    #region Private Methods

    void UpdateControl(object sender, EventArgs e)
      {
      UpdateControl();
      }

    void UpdateControl()
      {
      // The button side is the larger of the label text height and the Size16 icon size, then
      // grown by ButtonImagePadding. A tall label font therefore enlarges all buttons together.
      int IconSize = Math.Max(bcl_Chart.LabelHeight(bcl_Chart.Label.Text), BasicsWinCtrl.IconSize.Size16.ToInt());
      Size SizeBt = new Size(IconSize, IconSize).Inflate(ButtonImagePadding);

      // Only button controls are resized. Any other control in the row keeps its size.
      foreach (Control Control in ca_Buttons.ClientControls)
        if (Control is Button || Control is ButtonWinCtrl)
          Control.Size = SizeBt;
      // The row width is the button width times the number of controls. Example: six controls at
      // 24 px give a 144 x 24 row.
      ca_Buttons.Size = new Size(SizeBt.Width * ca_Buttons.ClientControls.Length, SizeBt.Height);
      // The label control, and with it the chart, fills the whole client area.
      bcl_Chart.Size = ClientSize;
      }

    /// <summary> Returns function names for given color channels and calibrtaion function. </summary>
    string[] FctNames(CalibrationFunction CalibrationFunction, string ColorChannelNamePrefix)
      {
      // A null function yields no names. Fcts also yields an empty array for null, so the length
      // check in UpdateData passes when there is no minor calibration.
      if (CalibrationFunction == null) return new string[0];
      // A null prefix becomes empty, so main series names carry no suffix.
      if (ColorChannelNamePrefix == null)
        ColorChannelNamePrefix = string.Empty;

      string DoseName;
      // With dose on the x-axis, names have the form letter + prefix + "(D)". The letter is the
      // first character of the channel's display name, so the minor red series becomes that letter
      // followed by "0(D)".
      if (ShowDoseVsColor)
        {
        DoseName = "(D)";
        switch (ColorChannels)
          {
          case ColorsRGB.RedGreenBlue: return new string[] { ColorChannel.Red.DisplayName()[0] + ColorChannelNamePrefix + DoseName,
                                                             ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + DoseName,
                                                             ColorChannel.Blue.DisplayName()[0] + ColorChannelNamePrefix + DoseName };
          case ColorsRGB.RedGreen: return new string[] { ColorChannel.Red.DisplayName()[0] + ColorChannelNamePrefix + DoseName,
                                                             ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + DoseName };
          case ColorsRGB.RedBlue: return new string[] { ColorChannel.Red.DisplayName()[0] + ColorChannelNamePrefix + DoseName,
                                                             ColorChannel.Blue.DisplayName()[0] + ColorChannelNamePrefix + DoseName };
          case ColorsRGB.GreenBlue: return new string[]  { ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + DoseName,
                                                             ColorChannel.Blue.DisplayName()[0] + ColorChannelNamePrefix + DoseName };
          case ColorsRGB.Red: return new string[] { ColorChannel.Red.DisplayName()[0] + ColorChannelNamePrefix + DoseName };
          case ColorsRGB.Green: return new string[] { ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + DoseName };
          case ColorsRGB.Blue: return new string[] { ColorChannel.Blue.DisplayName()[0] + ColorChannelNamePrefix + DoseName };
          // Difference modes plot one combined function, so they yield one name. The prefix is
          // attached after the first channel letter only.
          case ColorsRGB.RedMinusGreen: return new string[] { "{" + ColorChannel.Red.DisplayName()[0] + ColorChannelNamePrefix + " - " + ColorChannel.Green.DisplayName()[0] + "}" + DoseName };
          case ColorsRGB.GreenMinusBlue: return new string[] { "{" + ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + " - " + ColorChannel.Blue.DisplayName()[0] + "}" + DoseName };
          case ColorsRGB.BlueMinusRed: return new string[] { "{" + ColorChannel.Blue.DisplayName()[0] + ColorChannelNamePrefix + " - " + ColorChannel.Red.DisplayName()[0] + "}" + DoseName };
          // Unknown channel sets yield no names. Fcts returns an empty array for the same sets, so
          // UpdateData draws nothing without reporting a mismatch.
          default: return new string[0];
          }
        }

      // With dose on the y-axis, names have the form "D(" + letter + prefix + ")". Example: red
      // main gives "D(" + red letter + ")".
      DoseName = "D";
      switch (ColorChannels)
        {
        case ColorsRGB.RedGreenBlue: return new string[] { DoseName + "(" + ColorChannel.Red.DisplayName()[0] + ColorChannelNamePrefix + ")",
                                                             DoseName + "(" + ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + ")",
                                                             DoseName + "(" + ColorChannel.Blue.DisplayName()[0] + ColorChannelNamePrefix + ")" };
        case ColorsRGB.RedGreen: return new string[] { DoseName + "(" + ColorChannel.Red.DisplayName()[0] + ColorChannelNamePrefix + ")",
                                                             DoseName + "(" + ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + ")"};
        case ColorsRGB.RedBlue: return new string[] { DoseName + "(" + ColorChannel.Red.DisplayName()[0]  + ")",
                                                             DoseName + "(" + ColorChannel.Blue.DisplayName()[0] + ")" };
        case ColorsRGB.GreenBlue: return new string[] { DoseName + "(" + ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + ")",
                                                             DoseName + "(" + ColorChannel.Blue.DisplayName()[0]  + ColorChannelNamePrefix + ")" };
        case ColorsRGB.Red: return new string[] { DoseName + "(" + ColorChannel.Red.DisplayName()[0] + ColorChannelNamePrefix + ")" };
        case ColorsRGB.Green: return new string[] { DoseName + "(" + ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + ")" };
        case ColorsRGB.Blue: return new string[] { DoseName + "(" + ColorChannel.Blue.DisplayName()[0] + ColorChannelNamePrefix + ")" };
        case ColorsRGB.RedMinusGreen: return new string[] { DoseName + "(" + ColorChannel.Red.DisplayName()[0] + ColorChannelNamePrefix + ") - " + DoseName + " (" + ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + ")" };
        case ColorsRGB.GreenMinusBlue: return new string[] { DoseName + "(" + ColorChannel.Green.DisplayName()[0] + ColorChannelNamePrefix + ") - " + DoseName + " (" + ColorChannel.Blue.DisplayName()[0] + ColorChannelNamePrefix + ")" };
        case ColorsRGB.BlueMinusRed: return new string[] { DoseName + "(" + ColorChannel.Blue.DisplayName()[0] + ColorChannelNamePrefix + ") - " + DoseName + " (" + ColorChannel.Red.DisplayName()[0] + ColorChannelNamePrefix + ")" };
        default: return new string[0];
        }
      }

    /// <summary> Returns function colors for given color channels. </summary>
    Color[] FctColors
      {
      get
        {
        // One color per series, in the same order as Fcts and FctNames. Difference modes use the
        // color of their first channel. UpdateData indexes this array modulo its length.
        switch (ColorChannels)
          {
          case ColorsRGB.RedGreenBlue: return new Color[] { Color.Red, Color.Green, Color.Blue };
          case ColorsRGB.RedGreen: return new Color[] { Color.Red, Color.Green };
          case ColorsRGB.RedBlue: return new Color[] { Color.Red, Color.Blue };
          case ColorsRGB.GreenBlue: return new Color[] { Color.Green, Color.Blue };
          case ColorsRGB.Red: return new Color[] { Color.Red };
          case ColorsRGB.Green: return new Color[] { Color.Green };
          case ColorsRGB.Blue: return new Color[] { Color.Blue };
          case ColorsRGB.RedMinusGreen: return new Color[] { Color.Red };
          case ColorsRGB.GreenMinusBlue: return new Color[] { Color.Green };
          case ColorsRGB.BlueMinusRed: return new Color[] { Color.Blue };
          default: return new Color[0];
          }
        }
      }

    /// <summary> Returns functions. </summary>
    IDifferentiableScalarFunction[] Fcts(CalibrationFunction CalibrationFunction)
      {
      // A null function yields no series. With dose on the x-axis the To* functions (dose to
      // color) are used; otherwise the From* functions (color to dose).
      if (CalibrationFunction == null) return new IDifferentiableScalarFunction[0];
      if (ShowDoseVsColor)
        {
        switch (ColorChannels)
          {
          case ColorsRGB.RedGreenBlue: return new IDifferentiableScalarFunction[] { CalibrationFunction.ToRed, CalibrationFunction.ToGreen, CalibrationFunction.ToBlue };
          case ColorsRGB.RedGreen: return new IDifferentiableScalarFunction[] { CalibrationFunction.ToRed, CalibrationFunction.ToGreen };
          case ColorsRGB.RedBlue: return new IDifferentiableScalarFunction[] { CalibrationFunction.ToRed, CalibrationFunction.ToBlue };
          case ColorsRGB.GreenBlue: return new IDifferentiableScalarFunction[] { CalibrationFunction.ToGreen, CalibrationFunction.ToBlue };
          case ColorsRGB.Red: return new IDifferentiableScalarFunction[] { CalibrationFunction.ToRed };
          case ColorsRGB.Green: return new IDifferentiableScalarFunction[] { CalibrationFunction.ToGreen };
          case ColorsRGB.Blue: return new IDifferentiableScalarFunction[] { CalibrationFunction.ToBlue };
          // Difference modes wrap the two channel functions in DifferentiableScalarFunction_Diff,
          // so a single series is sampled and differentiated like the others.
          case ColorsRGB.RedMinusGreen: return new IDifferentiableScalarFunction[] { new DifferentiableScalarFunction_Diff(CalibrationFunction.ToRed, CalibrationFunction.ToGreen) };
          case ColorsRGB.GreenMinusBlue: return new IDifferentiableScalarFunction[] { new DifferentiableScalarFunction_Diff(CalibrationFunction.ToGreen, CalibrationFunction.ToBlue) };
          case ColorsRGB.BlueMinusRed: return new IDifferentiableScalarFunction[] { new DifferentiableScalarFunction_Diff(CalibrationFunction.ToBlue, CalibrationFunction.ToRed) };
          default: return new IDifferentiableScalarFunction[0];
          }
        }
      // Same channel layout as above, built from the From* functions for the color-to-dose view.
      switch (ColorChannels)
        {
        case ColorsRGB.RedGreenBlue: return new IDifferentiableScalarFunction[] { CalibrationFunction.FromRed, CalibrationFunction.FromGreen, CalibrationFunction.FromBlue };
        case ColorsRGB.RedGreen: return new IDifferentiableScalarFunction[] { CalibrationFunction.FromRed, CalibrationFunction.FromGreen };
        case ColorsRGB.RedBlue: return new IDifferentiableScalarFunction[] { CalibrationFunction.FromRed, CalibrationFunction.FromBlue };
        case ColorsRGB.GreenBlue: return new IDifferentiableScalarFunction[] { CalibrationFunction.FromGreen, CalibrationFunction.FromBlue };
        case ColorsRGB.Red: return new IDifferentiableScalarFunction[] { CalibrationFunction.FromRed };
        case ColorsRGB.Green: return new IDifferentiableScalarFunction[] { CalibrationFunction.FromGreen };
        case ColorsRGB.Blue: return new IDifferentiableScalarFunction[] { CalibrationFunction.FromBlue };
        case ColorsRGB.RedMinusGreen: return new IDifferentiableScalarFunction[] { new DifferentiableScalarFunction_Diff(CalibrationFunction.FromRed, CalibrationFunction.FromGreen) };
        case ColorsRGB.GreenMinusBlue: return new IDifferentiableScalarFunction[] { new DifferentiableScalarFunction_Diff(CalibrationFunction.FromGreen, CalibrationFunction.FromBlue) };
        case ColorsRGB.BlueMinusRed: return new IDifferentiableScalarFunction[] { new DifferentiableScalarFunction_Diff(CalibrationFunction.FromBlue, CalibrationFunction.FromRed) };
        }
      return new IDifferentiableScalarFunction[0];
      }

    /// <summary> Returns points for given color channels and calibration function points and function. </summary>
    double[][][] FctPoints(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints)
      {
      // An empty point set yields no point series. Each series is a pair: x values first, then y
      // values.
      if (CalibrationPoints.Length == 0) return new double[0][][];
      if (ShowDoseVsColor)
        {
        switch (ColorChannels)
          {
          // With dose on the x-axis, each pair is the Target dose array followed by one channel's
          // color array.
          case ColorsRGB.RedGreenBlue: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red] },
                                                                 new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green] },
                                                                 new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue] } };
          case ColorsRGB.RedGreen: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red] },
                                                                 new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green] }};
          case ColorsRGB.RedBlue: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red] },
                                                                 new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue] } };
          case ColorsRGB.GreenBlue: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green] },
                                                                 new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue] } };
          case ColorsRGB.Red: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red] } };
          case ColorsRGB.Green: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green] } };
          case ColorsRGB.Blue: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue] } };
          // Difference modes pair the target doses with the Subtract result of the two channel
          // arrays, matching the combined function from Fcts.
          case ColorsRGB.RedMinusGreen: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Red].Subtract(CalibrationPoints[CalibrationPointIndices.Green]) } };
          case ColorsRGB.GreenMinusBlue: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Green].Subtract(CalibrationPoints[CalibrationPointIndices.Blue]) } };
          case ColorsRGB.BlueMinusRed: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Target], CalibrationPoints[CalibrationPointIndices.Blue].Subtract(CalibrationPoints[CalibrationPointIndices.Red]) } };
          default: return new double[0][][];
          }
        }

      // With color on the x-axis, the pairs are swapped: the channel array first, then the target
      // doses. Null arrays are passed through and are caught by the checks in UpdateData.
      switch (ColorChannels)
        {
        case ColorsRGB.RedGreenBlue: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Red], CalibrationPoints[CalibrationPointIndices.Target] },
                                                                 new double[][] { CalibrationPoints[CalibrationPointIndices.Green], CalibrationPoints[CalibrationPointIndices.Target] },
                                                                 new double[][] { CalibrationPoints[CalibrationPointIndices.Blue], CalibrationPoints[CalibrationPointIndices.Target] } };
        case ColorsRGB.RedGreen: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Red], CalibrationPoints[CalibrationPointIndices.Target] },
                                                                 new double[][] { CalibrationPoints[CalibrationPointIndices.Green], CalibrationPoints[CalibrationPointIndices.Target] }};
        case ColorsRGB.RedBlue: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Red], CalibrationPoints[CalibrationPointIndices.Target] },
                                                                 new double[][] { CalibrationPoints[CalibrationPointIndices.Blue], CalibrationPoints[CalibrationPointIndices.Target] } };
        case ColorsRGB.GreenBlue: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Green], CalibrationPoints[CalibrationPointIndices.Target] },
                                                                 new double[][] { CalibrationPoints[CalibrationPointIndices.Blue], CalibrationPoints[CalibrationPointIndices.Target] } };
        case ColorsRGB.Red: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Red], CalibrationPoints[CalibrationPointIndices.Target] } };
        case ColorsRGB.Green: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Green], CalibrationPoints[CalibrationPointIndices.Target] } };
        case ColorsRGB.Blue: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Blue], CalibrationPoints[CalibrationPointIndices.Target] } };
        case ColorsRGB.RedMinusGreen: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Red].Subtract(CalibrationPoints[CalibrationPointIndices.Green]), CalibrationPoints[CalibrationPointIndices.Target] } };
        case ColorsRGB.GreenMinusBlue: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Green].Subtract(CalibrationPoints[CalibrationPointIndices.Blue]), CalibrationPoints[CalibrationPointIndices.Target] } };
        case ColorsRGB.BlueMinusRed: return new double[][][] { new double[][] { CalibrationPoints[CalibrationPointIndices.Blue].Subtract(CalibrationPoints[CalibrationPointIndices.Red]), CalibrationPoints[CalibrationPointIndices.Target] } };
        }
      return new double[0][][];
      }

    /// <summary> Returns chart title for given function type. </summary>
    string ChartTitle
      {
      get
        {
        // The title names the plotted quantity on the y-axis and the derivative order from
        // ShownFunction.
        if (ShowDoseVsColor)
          {
          switch (ShownFunction)
            {
            case FunctionTypes.F: return ColorChannels.DisplayName() + " vs. Dose";
            case FunctionTypes.dF: return "Derivative " + ColorChannels.DisplayName() + " vs. Dose";
            case FunctionTypes.d2F: return "Second derivative " + ColorChannels.DisplayName() + " vs. Dose";
            case FunctionTypes.d3F: return "Third derivative " + ColorChannels.DisplayName() + " vs. Dose";
            default: return "N/A vs. Dose";
            }
          }
        // For the color-to-dose view, the derivative refers to dose with respect to color.
        switch (ShownFunction)
          {
          case FunctionTypes.F: return "Dose vs. " + ColorChannels.DisplayName();
          case FunctionTypes.dF: return "Derivative Dose vs. " + ColorChannels.DisplayName();
          case FunctionTypes.d2F: return "Second derivative Dose vs. " + ColorChannels.DisplayName();
          case FunctionTypes.d3F: return "Third derivative Dose vs. " + ColorChannels.DisplayName();
          default: return "N/A vs. " + ColorChannels.DisplayName();
          }
        }
      }

    /// <summary> Returns chart dose name for given function type. </summary>
    string ChartDoseName
      {
      get
        {
        // With dose on the x-axis the dose is never differentiated, so the plain name is returned
        // for every function type.
        if (ShowDoseVsColor) return txt_Dose_Name;
        // With dose on the y-axis, the name states the derivative order, matching the derivative
        // units built in UpdateData.
        switch (ShownFunction)
          {
          case FunctionTypes.dF: return "Derivative Absorbed Dose";
          case FunctionTypes.d2F: return "Second derivative Absorbed Dose";
          case FunctionTypes.d3F: return "Third derivative Absorbed Dose";
          default: return txt_Dose_Name;
          }
        }
      }
    const string txt_Dose_Name = "Absorbed Dose";

    /// <summary> Returns chart dose short name for given function type. </summary>
    string ChartDoseShortName
      {
      get
        {
        // Short axis symbols follow the same rule: only dose on the y-axis gets derivative marks.
        if (ShowDoseVsColor) return "D";
        switch (ShownFunction)
          {
          case FunctionTypes.dF: return "dD";
          case FunctionTypes.d2F: return "d²D";
          case FunctionTypes.d3F: return "d³D";
          default: return "D";
          }
        }
      }
    const string txt_Dose = "Dose";
    const string txt_Dose_ShortName = "D";

    /// <summary> Returns chart color channel name for given function type. </summary>
    string ChartColorChanelName
      {
      get
        {
        // The color axis names get derivative wording only when color is the x-axis variable,
        // matching the current code paths.
        if (ShowDoseVsColor) return txt_ColorChanel_Name;
        switch (ShownFunction)
          {
          case FunctionTypes.dF: return "Derivative Color";
          case FunctionTypes.d2F: return "Second derivative Color";
          case FunctionTypes.d3F: return "Third derivative Color";
          default: return txt_ColorChanel_Name;
          }
        }
      }
    const string txt_ColorChanel_Name = "Color";

    /// <summary> Returns chart color channel short name for given function type. </summary>
    string ChartColorChanelShortName
      {
      get
        {
        if (ShowDoseVsColor) return txt_ColorChanel_ShortName;
        switch (ShownFunction)
          {
          case FunctionTypes.dF: return "Derivative color";
          case FunctionTypes.d2F: return "Second derivative color";
          case FunctionTypes.d3F: return "Third derivative color";
          default: return txt_ColorChanel_ShortName;
          }
        }
      }
    const string txt_ColorChanel_ShortName = "color";

    /// <summary> Returns axis range of calibration interval. </summary>
    IRangeScalar RangeDoseMax
      {
      get
        {
        // The range starts as Zero2Zero and, when target doses exist, becomes the range of the
        // calibration doses. DosePointMax is its upper end and bounds each channel's sampled range
        // below.
        IRangeScalar Range = RangeScalar.Zero2Zero;
        if (CalibrationPoints[CalibrationPointIndices.Target] != null)
          Range = CalibrationPoints[CalibrationPointIndices.Target].ToRange();
        double DosePointMax = Range.Max;

        // Each selected channel widens the range by its sampled dose range. An exception is
        // reported through ExceptionRequest and not rethrown, so the other channels still
        // contribute.
        if (ColorChannels.Contains(ColorChannel.Red))
          try { Range = Range.Widen(RangeDose(ColorChannel.Red, DosePointMax)); }
          catch (Exception exc) { ExceptionRequest(GetType().Name + ".RangeDoseMax: Exception assigning R range.", exc); }
        if (ColorChannels.Contains(ColorChannel.Green))
          try { Range = Range.Widen(RangeDose(ColorChannel.Green, DosePointMax)); }
          catch (Exception exc) { ExceptionRequest(GetType().Name + ".RangeDoseMax: Exception assigning G range.", exc); }
        if (ColorChannels.Contains(ColorChannel.Blue))
          try { Range = Range.Widen(RangeDose(ColorChannel.Blue, DosePointMax)); }
          catch (Exception exc) { ExceptionRequest(GetType().Name + ".RangeDoseMax: Exception assigning B range.", exc); }

        // Negative doses are cut off, so the dose axis starts at zero or above.
        return Range.Restrict(RangeScalar.Zero2PosInf);
        }
      }

    /// <summary> Returns axis range of calibration interval for given color channel. </summary>
    IRangeScalar RangeDose(ColorChannel ColorChannel, double DosePointMax)
      {
      // Without a function there is nothing to sample, and Zero2Zero is returned.
      if (CalibrationFunction == null) return RangeScalar.Zero2Zero;

      IDifferentiableScalarFunction Fct = null;
      switch (ColorChannel)
        {
        case ColorChannel.Red: Fct = CalibrationFunction.FromRed; break;
        case ColorChannel.Green: Fct = CalibrationFunction.FromGreen; break;
        case ColorChannel.Blue: Fct = CalibrationFunction.FromBlue; break;
        }
      // A channel with no From* function, or a channel value outside the three switch cases,
      // contributes Zero2Zero.
      if (Fct == null) return RangeScalar.Zero2Zero;
     
      // Samples the color-to-dose function at 9 nodes of [0, 1], takes the minimum and maximum of
      // the doses, and restricts them to the enclosure of RangeMax and 0 to ten times
      // DosePointMax. Example: DosePointMax 8 gives 0 to 80 next to 0 to 100.
      return new RangeScalar(0, 1).ToNodes(9).Convert(Fct.Fct).ToRange().Restrict(RangeMax.Enclosure(new RangeScalar(0, 10 * DosePointMax)));
      }

    #endregion

    #region Calibration Curves

    void UpdateData(object sender, EventArgs e)
      {
      UpdateData();
      }

    /// <summary> Assigns given range to chart x-axis unless the range is larger than the full calaibration range. </summary>
    public void ForceRangeX(IRangeScalar range)
      {
      // Hands the range to the chart, which applies it to the x-axis.
      unc_Chart.DataSource_ForceRangeX(range);
      }

    /// <summary>
    /// Re-entry flag for UpdateData. It is checked on entry and cleared in the finally block.
    /// </summary>
    bool UpdateDataActive = false;

    /// <summary> Updates data display. </summary>
    public void UpdateData()
      {
      if (UpdateDataActive) return;

      try
        {
        // Buttons are refreshed first, so their images and enabled state match the settings even
        // when the method returns early.
        UpdateButtons();
        // The chart is cleared before the null check. With no function, the method returns here
        // and the chart stays empty.
        unc_Chart.DataSource_Clear();
        if (CalibrationFunction == null) return;

        FunctionTypes FctType = ShownFunction;
        IDifferentiableScalarFunction[] Fcts = this.Fcts(CalibrationFunction);
        IDifferentiableScalarFunction[] FctsMinor = this.Fcts(CalibrationFunctionMinor);
        string[] FctNames = this.FctNames(CalibrationFunction, null);
        string[] FctMinorNames = this.FctNames(CalibrationFunctionMinor, "0");
        Color[] FctColors = this.FctColors;
        int FctWidth = 1;
        List<Color> Colors = new List<Color>();

        // Names and functions are matched by index. If their lengths differ, the problem is
        // reported and nothing is drawn.
        if (Fcts.Length != FctNames.Length) { ExceptionRequest(GetType().Name + ".UpdateData: Array size mismatch, Fcts.Length = " + Fcts.Length + ", FctNames.Length = " + FctNames.Length + "."); return; }
        if (FctsMinor.Length != FctMinorNames.Length) { ExceptionRequest(GetType().Name + ".UpdateData: Array size mismatch, FctsMinor.Length = " + FctsMinor.Length + ", FctMinorNames.Length = " + FctMinorNames.Length + "."); return; }

        // Axes labels
        IRangeScalar RangePosInf = new RangeScalar(0, 1);

        // Units come from the unit system for the target dose unit and the color channel unit.
        // Derivative cases replace the unit of the y-axis below.
        IUnit UnitDose = UnitSystem[UnitIdTarget], UnitColor = UnitSystem[UnitId.ColorChannel];
        IRangeScalar RangeMaxFinal = null;

        // Dose on the x-axis: the y unit becomes color per dose, per dose squared or per dose
        // cubed for dF, d2F and d3F.
        if (ShowDoseVsColor)
          {
          switch (FctType)
            {
            case FunctionTypes.dF: UnitColor = Unit.FractionUnit(UnitColor, UnitDose, OnlyStandardRelatedUnits: true, IgnoreSetoff: true); break;
            case FunctionTypes.d2F: UnitColor = Unit.FractionUnit(UnitColor, Unit.UnitSquare(UnitDose, IgnoreSetoff: true), OnlyStandardRelatedUnits: true, IgnoreSetoff: true); break;
            case FunctionTypes.d3F: UnitColor = Unit.FractionUnit(UnitColor, Unit.UnitCubic(UnitDose, IgnoreSetoff: true), OnlyStandardRelatedUnits: true, IgnoreSetoff: true); break;
            }
          // Labels are passed x-axis first: dose, then color.
          unc_Chart.DataSource_Label(ChartTitle, UnitDose, UnitColor, ChartDoseName, ChartColorChanelName, ChartDoseShortName, ChartColorChanelShortName);
          }
        else
          {
          // Color on the x-axis: the y unit becomes dose per color, color squared or color cubed.
          switch (FctType)
            {
            case FunctionTypes.dF: UnitDose = Unit.FractionUnit(UnitDose, UnitColor, OnlyStandardRelatedUnits: true, IgnoreSetoff: true); break;
            case FunctionTypes.d2F: UnitDose = Unit.FractionUnit(UnitDose, Unit.UnitSquare(UnitColor, IgnoreSetoff: true), OnlyStandardRelatedUnits: true, IgnoreSetoff: true); break;
            case FunctionTypes.d3F: UnitDose = Unit.FractionUnit(UnitDose, Unit.UnitCubic(UnitColor, IgnoreSetoff: true), OnlyStandardRelatedUnits: true, IgnoreSetoff: true); break;
            }
          unc_Chart.DataSource_Label(ChartTitle, UnitColor, UnitDose, ChartColorChanelName, ChartDoseName, ChartColorChanelShortName, ChartDoseShortName);
          }
        // X positions span the dose range from RangeDoseMax when dose is on the x-axis, otherwise
        // the color interval [0, 1]. NumOfFctPoints positions are spread over that range.
        RangeMaxFinal = ShowDoseVsColor ? RangeDoseMax : RangePosInf;
        double[] Xvalues = RangeMaxFinal.ToNodes(NumOfFctPoints);

        // Setting Fct data        
        int FctDerivativeOrder = 0;
        // Maps the function type to the derivative order passed to Fct: F is 0, dF 1, d2F 2, d3F
        // 3.
        switch (FctType)
          {
          case FunctionTypes.dF: FctDerivativeOrder = 1; break;
          case FunctionTypes.d2F: FctDerivativeOrder = 2; break;
          case FunctionTypes.d3F: FctDerivativeOrder = 3; break;
          }

        // Range collects the y extent of all sampled main and minor series. The axis setup below
        // uses it for derivatives.
        IRangeScalar Range = null;
        // Null functions are skipped. Each added series appends exactly one color, so Colors stays
        // in step with the series order sent to the chart.
        for (int i = 0; i < Fcts.Length; i++)
          {
          if (Fcts[i] != null)
            {
            Colors.Add(FctColors[i % FctColors.Length]);

            // The lambda reads i, which is safe because Convert is called within the same loop
            // pass. Values are clamped to plus or minus float.MaxValue, so a derivative of 1e300
            // becomes about 3.4e38. NaN fails both comparisons and passes through unchanged.
            double[] Yvalues = Xvalues.Convert(dx => { dx = Fcts[i].Fct(dx, FctDerivativeOrder);
                                                       if (dx > float.MaxValue) dx = float.MaxValue; else if (dx < -float.MaxValue) dx = -float.MaxValue;
              return dx; });

            Range = Range.Widen(Yvalues.ToRange());
            // Adds the sampled curve under its name at the shared x positions.
            unc_Chart.DataSource_Value(FctNames[i], Xvalues, Yvalues);
            }
          }

        // Minor curves are drawn only when ShowMinor is set and a minor function exists. They
        // reuse the main colors by index.
        if (ShowMinor && CalibrationFunctionMinor != null)
          {
          for (int i = 0; i < FctsMinor.Length; i++)
            {
            if (FctsMinor[i] != null)
              {
              Colors.Add(FctColors[i % FctColors.Length]);

              double[] Yvalues = Xvalues.Convert(dx => { dx = FctsMinor[i].Fct(dx, FctDerivativeOrder);
                                                         if (dx > float.MaxValue) dx = float.MaxValue; else if (dx < -float.MaxValue) dx = -float.MaxValue;
                return dx; });

              Range = Range.Widen(Yvalues.ToRange());
              // The extra arguments draw minor curves as dotted lines of width FctWidth (1), so
              // they stand apart from the width-2 main curves.
              unc_Chart.DataSource_Value(FctMinorNames[i], Xvalues, Yvalues, false, FctWidth, DashStyle.Dot);
              }
            }
          }

        // Setting range
        if (ShowDoseVsColor)
          {
          // For F with dose on the x-axis, the color axis is fixed to [0, 1]. Derivatives use the
          // collected Range of sampled values.
          IRangeScalar RangeFinalFct = FctType == FunctionTypes.F ? RangePosInf : Range;
          unc_Chart.DataSource_Range(RangeMaxFinal.Restrict(RangeScalar.Zero2PosInf), RangeFinalFct);
          }
        else
          {
          IRangeScalar RangeFinalFct = Range;
          if (FctType == FunctionTypes.F)
            {
            // For F with color on the x-axis, the dose axis comes from each main function's values
            // at color 0 and 1, kept at zero or above. Example: FromRed(0) = 0 and FromRed(1) = 40
            // give 0 to 40.
            RangeFinalFct = RangeScalar.Zero2Zero;
            for (int i = 0; i < Fcts.Length; i++)
              RangeFinalFct = RangeFinalFct.Widen(new RangeScalar(Fcts[i].Fct(RangePosInf.Min), Fcts[i].Fct(RangePosInf.Max))).Restrict(RangeScalar.Zero2PosInf);
            RangeFinalFct = RangeFinalFct.Restrict(RangeScalar.Zero2PosInf);
            }
          // The x-axis is the color interval [0, 1], restricted to non-negative values.
          unc_Chart.DataSource_Range(RangeMaxFinal.Restrict(RangeScalar.Zero2PosInf), RangeFinalFct);
          }

        // Setting calibration Points
        double[][][] FctPoints = this.FctPoints(CalibrationPoints);
        // Minor points are computed for every rebuild but drawn only in the branch below.
        double[][][] FctPointsMinor = this.FctPoints(CalibrationPointsMinor);

        // Points are drawn only with F, because they hold values and not derivatives.
        if (ShowDiscrete && FctType == FunctionTypes.F)
          {
          for (int i = 0; i < FctPoints.Length; i++)
            {
            Colors.Add(FctColors[i % FctColors.Length]);
            // Each check reports the problem and returns. That skips the remaining series, the
            // range refit and DataSource_Update, so the chart is left cleared.
            if (FctPoints[i].IsNullOrEmpty()) { ExceptionRequest(GetType().Name + ".UpdateData: Calibration points FctPoints[" + i + "] are not assigned."); return; }
            if (FctPoints[i][0] == null) { ExceptionRequest(GetType().Name + ".UpdateData: Calibration points FctPoints[" + i + "][0] are null."); return; }
            if (FctPoints[i][1] == null) { ExceptionRequest(GetType().Name + ".UpdateData: Calibration points FctPoints[" + i + "][1] are null."); return; }
            if(FctPoints[i][0].Length != FctPoints[i][1].Length) { ExceptionRequest(GetType().Name + ".UpdateData: Calibration point array size mismatch FctPoints[" + i + "][0].Length = " + FctPoints[i][0].Length + ", FctPoints[" + i + "][1].Length = " + FctPoints[i][1].Length + "."); return; }

            // The true argument marks this as a series of discrete calibration points, not a
            // sampled curve.
            unc_Chart.DataSource_Value(FctNames[i], FctPoints[i][0], FctPoints[i][1], true);
            }
          // Minor points are drawn only when ShowMinor is set and the minor set produced point
          // series.
          if (ShowMinor && FctPointsMinor.LengthSafe() > 0)
            {
            for (int i = 0; i < FctPoints.Length; i++)
              {
              Colors.Add(FctColors[i % FctColors.Length]);
              if (FctPointsMinor[i].IsNullOrEmpty()) { ExceptionRequest(GetType().Name + ".UpdateData: Minor calibration points FctPoints[" + i + "] are not assigned."); return; }
              if (FctPointsMinor[i][0] == null) { ExceptionRequest(GetType().Name + ".UpdateData: Minor calibration points FctPoints[" + i + "][0] are null."); return; }
              if (FctPointsMinor[i][1] == null) { ExceptionRequest(GetType().Name + ".UpdateData: Minor calibration points FctPoints[" + i + "][1] are null."); return; }
              if (FctPointsMinor[i][0].Length != FctPointsMinor[i][1].Length) { ExceptionRequest(GetType().Name + ".UpdateData: Minor calibration point array size mismatch FctPoints[" + i + "][0].Length = " + FctPointsMinor[i][0].Length + ", FctPoints[" + i + "][1].Length = " + FctPointsMinor[i][1].Length + "."); return; }

              // Minor points are drawn dotted with width FctWidth and named with the "0" prefix.
              unc_Chart.DataSource_Value(FctMinorNames[i], FctPointsMinor[i][0], FctPointsMinor[i][1], true, FctWidth, DashStyle.Dot);
              }
            }
          }

        // In DiscreteRange mode with F shown, the axes are refit to the calibration points,
        // replacing the ranges set above. In MaxRange mode the ranges from this method stay.
        switch (ChartScalingMode)
          {
          case ChartScalingModes.DiscreteRange: if (FctType == FunctionTypes.F) UpdateChartRange_DiscreteRange(); break;
          case ChartScalingModes.MaxRange: break;
          }

        // Colors are assigned once all series exist, in the order they were added, and then the
        // chart is redrawn.
        unc_Chart.ColorsUserDef = Colors.ToArray();
        unc_Chart.DataSource_Update();
        }
      catch (Exception exc)
        { ExceptionRequest(GetType().Name + ".UpdateData: Exception assigning chart data.", exc); }
      finally
        { UpdateDataActive = false; }
      }

    /// <summary>
    /// Sets both axes to the full range: dose from RangeDoseMax and color [0, 1], each widened by a
    /// relative 0.05. Which range goes on the x-axis depends on ShowDoseVsColor.
    /// </summary>
    void UpdateChartRange_MaxRange()
      {
      IRangeScalar RangePosInf = new RangeScalar(0, 1);
      IRangeScalar RangeMax = this.RangeDoseMax.Restrict(RangeScalar.Zero2PosInf);
      if (ShowDoseVsColor)
        {
        unc_Chart.DataSource_Range(RangeMax.WidenRelative(0.05), RangePosInf.WidenRelative(0.05));                
        }
      else
        {
        unc_Chart.DataSource_Range(RangePosInf.WidenRelative(0.05), RangeMax.WidenRelative(0.05));                
        }
      }

    /// <summary>
    /// Fits the axes to the discrete points and applies only while F is shown. With no point series
    /// it leaves the ranges unchanged.
    /// </summary>
    void UpdateChartRange_DiscreteRange()
      {
      if (ShownFunction == FunctionTypes.F)
        {
        double[][][] FctPoints = this.FctPoints(CalibrationPoints);
        if (FctPoints.Length == 0) return;

        // RangeFct covers the first array of each pair, which is the x-axis: doses when
        // ShowDoseVsColor is set, otherwise colors. RangeColor covers the second array, which is
        // the y-axis.
        IRangeScalar RangeFct = FctPoints[0][0].ToRange();
        IRangeScalar RangeColor = FctPoints[0][1].ToRange();
        for (int i = 1; i < FctPoints.Length; i++)
          {
          RangeFct = RangeFct.Widen(FctPoints[i][0].ToRange());
          RangeColor = RangeColor.Widen(FctPoints[i][1].ToRange());
          }

        // Axes ranges
        unc_Chart.DataSource_Range(RangeFct.WidenRelative(0.05).Restrict(RangeScalar.Zero2PosInf), RangeColor.WidenRelative(0.05).Restrict(RangeScalar.Zero2PosInf));
        }
      }

    #endregion

    #region Buttons

    void UpdateButtons(object sender, EventArgs e)
      {
      UpdateButtons();
      }

    /// <summary>
    /// Redraws button images, tool tips and enabled states from ColorChannels, ShowDoseVsColor and
    /// ShownFunction. It is safe to call before Load.
    /// </summary>
    void UpdateButtons()
      {
      FunctionTypes FctType = ShownFunction;

      // Images[false] shows the selected channel set. Images[true] is a copy with saturation 0.7.
      bt_ColorChannels.Images[false] = ColorChannels.ToBitmap(ComboBoxIconSize);
      bt_ColorChannels.Images[true] = ((Image)bt_ColorChannels.Images[false]).TransformSaturation(0.7f);            
      (bt_ColorChannels as Control).Invalidate();
      // The tool tip repeats the channel set and which way the functions are plotted, so it must
      // be rebuilt after either setting changes.
      bt_ColorChannels.ToolTip_Caption = "Displayed color channels in calibration chart" +
                                         "\nSelection does Not effect the calibration, selection changes only how calibration fucntions are displayed!" +
                                         "\nSelected colors: " + ColorChannels.DisplayName() +
                                         "\nFunction: " + "Color vs Dose".If(ShowDoseVsColor) + "Dose vs Color".If(!ShowDoseVsColor) +
                                         "\nClick to select color channels.";

      // A desaturated equation icon with a maximize overlay. The true image is a copy with
      // saturation 0.5.
      bt_MaxRange.Images[false] = ((Bitmap)Icons.PreDef.CalibrationEquationQuadratic.ToBitmap(ComboBoxIconSize)).TransformSaturation(0)
                                                                                                        .Overlay(Icons.PreDef.RangeMaximize.ToBitmap(ComboBoxIconSize));
      bt_MaxRange.Images[true] = ((Image)bt_MaxRange.Images[false]).TransformSaturation(0.5f);
      (bt_MaxRange as Control).Enabled = FctType == FunctionTypes.F;

      // The same construction with a minimize overlay. Both range buttons are disabled unless F is
      // shown, matching the click handlers, which act on the range only for F.
      bt_MinRange.Images[false] = ((Bitmap)Icons.PreDef.CalibrationEquationQuadratic.ToBitmap(ComboBoxIconSize)).TransformSaturation(0)
                                                                                                        .Overlay(Icons.PreDef.RangeMinimize.ToBitmap(ComboBoxIconSize));
      bt_MinRange.Images[true] = ((Image)bt_MinRange.Images[false]).TransformSaturation(0.5f);
      (bt_MinRange as Control).Enabled = FctType == FunctionTypes.F;

      // The button image is the icon of the current function type.
      bt_ShownFunction.Image = FctType.ToIcon().ToBitmap(ComboBoxIconSize);
      bt_MinRange.ToolTip_Caption = "Minimize data range" +
                                      "\nReduces range of chart axes to range of discrete calibration data, i.e. minimum validity range of the calibration" +
                                      "\nClick to assign minimum range."; 
      bt_MaxRange.ToolTip_Caption = "Maximize data range" +
                                    "\nExtends range of chart axes to full color interval and its corresponding dose range, i.e. maximum possible utilization range of the calibration" +
                                    "\nClick to assign maximum range."; 
      }

    #endregion

    #region Menus

    /// <summary> Adds items to the specified tool strip item collection. </summary>
    public int AddMenuItem_ColorChannels(ToolStripItemCollection tsic, int pos)
      {
      // Count is remembered so the method can return how many items it inserted. Callers use that
      // number to advance their own position.
      int Count = tsic.Count;

      // pos is clamped to 0 through Count. Example: with 3 items and pos 10, the items are
      // appended at the end.
      pos = Math.Max(0, Math.Min(Count, pos));

      // All selectable color channel combinations
      ColorsRGB[] ColorChannelTypes = new ColorsRGB[] { ColorsRGB.RedGreenBlue, ColorsRGB.Red, ColorsRGB.Green, ColorsRGB.Blue, ColorsRGB.RedGreen, ColorsRGB.RedBlue, ColorsRGB.GreenBlue};
      ColorsRGB ColorChannels = this.ColorChannels;
      // A submenu headed by the current channel set. Each entry sets ColorChannels when clicked
      // and is checked when it equals the current set. The lambda captures each cx separately.
      tsic.Insert(pos++, ToolStripMenuItemNew(ColorChannels.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
                                              ColorChannels.DisplayName(), ColorChannelTypes.Convert(cx => ToolStripMenuItemNew(cx.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
                                                                                                            cx.DisplayName(), (sss, eee) => this.ColorChannels = cx, ColorChannels == cx))));
      tsic.SeparatorAdd(pos++);
      // Toggles the plot direction and calls UpdateData explicitly, because the ShowDoseVsColor
      // setter does not rebuild. The item is checked when dose is on the y-axis.
      tsic.Insert(pos++, (ToolStripMenuItem)ToolStripMenuItemNew("Dose vs Color", (sss, eee) => { ShowDoseVsColor = !ShowDoseVsColor; UpdateData(); }, !ShowDoseVsColor));
      // The discrete-points toggle follows, and pos moves past whatever it inserted.
      pos += AddMenuItem_ShowDiscrete(tsic, pos);
      
      // Returns the number of items inserted, including the separator.
      return tsic.Count - Count;
      }

    /// <summary> Adds items to the specified tool strip item collection. </summary>
    public int AddMenuItem_ShownFunction(ToolStripItemCollection tsic, int pos)
      {
      int Count = tsic.Count;

      // pos is clamped to the current item range.
      pos = Math.Max(0, Math.Min(Count, pos));

      // All function types    
      (Enum.GetValues(typeof(FunctionTypes)) as FunctionTypes[]).Iterate(ftx => tsic.Insert(pos++, ToolStripMenuItemNew(ftx.ToIcon().ToBitmap(ToolStripBarIconSize),
                                                                                        ftx.DisplayName(), (sss, eee) => ShownFunction = ftx, ShownFunction == ftx, true, ftx.Description())));
      return tsic.Count - Count;
      }

    /// <summary> Adds items to the specified tool strip item collection. </summary>
    public int AddMenuItem_ShowDiscrete(ToolStripItemCollection tsic, int pos)
      {
      int Count = tsic.Count;

      pos = Math.Max(0, Math.Min(Count, pos));

      // Toggles ShowDiscrete and rebuilds the chart, because the setter itself only raises the
      // change event.
      tsic.Insert(pos++, (ToolStripMenuItem)ToolStripMenuItemNew("Show discrete calibration values", (ss, ee) => { ShowDiscrete = !ShowDiscrete; UpdateData(); }, ShowDiscrete));
      // Always one item.
      return tsic.Count - Count;
      }

    /// <summary> Adds items to the specified tool strip item collection. </summary>
    public int AddMenuItem_SaveCalibration(ToolStripItemCollection tsic, int pos)
      {
      int Count = tsic.Count;

      pos = Math.Max(0, Math.Min(Count, pos));

      // The item is enabled only when a calibration function is assigned and valid.
      tsic.Insert(pos++, (ToolStripMenuItem)ToolStripMenuItemNew("Save calibration as ...", (ss, ee) =>
        {
        // Repaints the control before the modal dialog opens.
        Update();
        SaveFileDialog SaveFileDialog = FileDialogsFilmQa.CalibrationFunctionFileSaveDialog;
        if (SaveFileDialog.ShowDialog() == DialogResult.OK)
          {
          try
            {
            // Serializes the main calibration function to the chosen file. On success the folder
            // becomes the dialog's next start folder.
            CalibrationFunction.Serialize(SaveFileDialog.FileName);
            SaveFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(SaveFileDialog.FileName);
            }
          catch (Exception exc)
            { ExceptionRequest(GetType().Name + ".UpdateData: Exception opening calibration file.", exc); }
          }
        }, CalibrationFunction_ != null && CalibrationFunction_.IsValid));
      // Always one item.
      return tsic.Count - Count;
      }

    #endregion

    #region Events

    /// <summary>
    /// Raised at the end of the chart context menu handler, after this control's items are in
    /// place, so subscribers can add or change items. Setting Cancel there is overwritten by the
    /// final item-count check.
    /// </summary>
    public event CancelEventHandler ContextMenuStrip_Chart_Opening;

    /// <summary> Event handler for the chart's context menu. </summary>
    void unc_Chart_ContextMenuStrip_Chart_Opening(object sender, CancelEventArgs e)
      {
      // The chart raises this on every opening, so these items are added again each time.
      ToolStripItemCollection Items = (sender as ContextMenuStrip).Items;

      // Adding operations to Options menu
      int ItemPosInsert = Items.SeparatorIndexFromBottom(1) + 1;
      // Adds a selector over NumOfFctPoints_PreDef with the current count selected. Clicking
      // parses the item text back to an int and rebuilds the chart.
      Items.Insert(ItemPosInsert++, ToolStripMenuItemNew_NameSelector("Number of function values", NumOfFctPoints_PreDef.Convert(ix => ix.ToString()), NumOfFctPoints.ToString(), (ss, ee) => { NumOfFctPoints = int.Parse((ss as ToolStripItem).Text); UpdateData(); }));
      // The discrete-points toggle goes right after the selector.
      ItemPosInsert += AddMenuItem_ShowDiscrete(Items, ItemPosInsert);
      
      // Remove first item of the options menu
      ToolStripMenuItem MenuOptions = Items[ToolStripItemIdxFromText(ToolStripMenuItemText_Options, Items)] as ToolStripMenuItem;
      // Removes the first entry of the Options submenu.
      MenuOptions.DropDownItems.RemoveAt(0);

      // Additional context menu handler
      if (ContextMenuStrip_Chart_Opening != null)
        ContextMenuStrip_Chart_Opening(sender, e);

      // The menu is not shown if it ends up empty.
      e.Cancel = Items.Count == 0;
      }

    /// <summary> Event handler for the color channels button's context menu. </summary>
    void bt_ColorChannels_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
      {
      ToolStripItemCollection Items = (sender as ContextMenuStrip).Items;
      // The menu is cleared and refilled on every opening, so the check marks follow the current
      // settings.
      Items.Clear();

      AddMenuItem_ColorChannels(Items, 0);

      // An empty menu is not shown.
      e.Cancel = Items.Count == 0;
      }

    /// <summary> Event handler for the shown function button's context menu. </summary>
    void bt_ShownFunction_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
      {
      ToolStripItemCollection Items = (sender as ContextMenuStrip).Items;
      // Cleared and refilled on every opening, like the channel menu.
      Items.Clear();

      AddMenuItem_ShownFunction(Items, 0);

      // An empty menu is not shown.
      e.Cancel = Items.Count == 0;
      }

    /// <summary> Event handler for the button. </summary>
    void bt_ShownFunction_Click(object sender, EventArgs e)
      {
      (bt_ShownFunction as Control).ContextMenuStrip.Show(MousePosition.Add(ContextMenuStripOffset));
      }

    /// <summary> Event handler for the button. </summary>
    void bt_ColorChannels_Click(object sender, EventArgs e)
      {
      (bt_ColorChannels as Control).ContextMenuStrip.Show(MousePosition.Add(ContextMenuStripOffset));
      }

    /// <summary> Event handler for the button. </summary>
    void bt_MinRange_Click(object sender, EventArgs e)
      {
      // Refits the axes to the calibration points while F is shown. The mode is stored afterwards,
      // so later rebuilds repeat the refit.
      if (ShownFunction == FunctionTypes.F) UpdateChartRange_DiscreteRange();
      // Redraws the chart with the new ranges.
      unc_Chart.DataSource_Update();
      ChartScalingMode = ChartScalingModes.DiscreteRange;
      }

    /// <summary> Event handler for the button. </summary>
    void bt_MaxRange_Click(object sender, EventArgs e)
      {
      // Sets full ranges for any function type. Storing MaxRange keeps UpdateData from refitting
      // to the points afterwards.
      UpdateChartRange_MaxRange();
      unc_Chart.DataSource_Update();
      ChartScalingMode = ChartScalingModes.MaxRange;
      }

    #endregion
    }
  }
