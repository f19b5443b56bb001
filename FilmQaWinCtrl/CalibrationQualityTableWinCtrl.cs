/*
 * Computes per-region pixel statistics of a bitmap and shows them as one row per region in a
 * read-only number grid. Each pixel's color is mapped to a dose for each RGB channel through a
 * calibration function. AssignData stores its inputs, builds a color-to-dose map and runs the
 * static ToCalibrationStatistics, whose result is kept in CalibrationStatisticsArray. UpdateData
 * turns that array into grid columns chosen by the Show flags, the selected color channels and the
 * selected statistics items. UpdateDataEnable then hides the rows of disabled regions when
 * ShowEnabledOnly is set. Toolbar buttons and context menus change these settings, and several
 * setters schedule a table refresh through InvokeSmart.
 */
using Basics;
using BasicsWinCtrl;
using Numerics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FilmQaWinCtrl 
{
    /// <summary>
    /// Hosts a read-only grid and three toolbar buttons. Nothing but the reference dose and the
    /// chosen statistics columns appears until AssignData has supplied a bitmap, frames, doses and
    /// a calibration function. Display settings can be changed at any time and take effect on the
    /// next rebuild.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    public class CalibrationQualityTableWinCtrl : BaseControl, IRecurSerializable, IAxisUnitMode
    {
        /// <summary>
        /// Written as the first serialized entry, under the key ending in _0.
        /// </summary>
        private const int ClassVersion = 0;
        /// <summary>
        /// Header text of the frame size column. ung_Table_ContextMenuStrip_Opening recognises that
        /// column by this prefix, so one constant keeps the two places in step.
        /// </summary>
        private const string txt_FrameSize = "Frame size";

        /// <summary>
        /// Builds the buttons and grid, wires every event, sets the default display flags and draws
        /// the initial button images.
        /// </summary>
        public CalibrationQualityTableWinCtrl()
        {
            // Validate returns a license whose key must equal the string form of this type's GUID.
            // Any other key stops construction with an exception naming the full type.
            if (LicenseManager.Validate(typeof(CalibrationQualityTableWinCtrl), this).LicenseKey.CompareTo(typeof(CalibrationQualityTableWinCtrl).GUID.ToString()) != 0)
            {
                string msg = this.GetType().FullName + "' was not granted.";
                throw new Exception("License for '" + msg);
            }

            // Push-button mode buttons for the grid's label bar. Their images and tooltips come
            // from UpdateButtons, not from here.
            bt_Selector = new ButtonWinCtrl() { ImagePadding = BaseControl.ButtonImagePadding, PushButtonMode = true };
            bt_ShowEnabledOnly = new ButtonWinCtrl() { ImagePadding = BaseControl.ButtonImagePadding, PushButtonMode = true };
            bt_ShowMultiChannel = new ButtonWinCtrl() { ImagePadding = BaseControl.ButtonImagePadding, PushButtonMode = true };

            // SizeAutoAdapt is off, so the grid does not size itself; UpdateControl makes it fill
            // the client area instead. Users cannot add or remove rows, because rows follow the
            // frames.
            ung_Table = new UnitNumberGridWinCtrl()
            {
                ReadOnly = true,
                AllowUserToChangeNumberOfRows = false,
                SizeAutoAdapt = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };

            // Inserts the buttons into the grid's label bar at position 0, in the order of this
            // array.
            ung_Table.LabelCounterButton_Insert(0, new ButtonWinCtrl[] { bt_ShowMultiChannel, bt_ShowEnabledOnly, bt_Selector });
            ung_Table.Label.Text = "Calibration statistics";
            Controls_Add(ung_Table);

            // Both loading and every size change resize the grid to the client area, because the
            // grid does not adapt its own size.
            Load += UpdateControl;
            SizeChanged += UpdateControl;

            bt_Selector.Click += bt_Selector_Click;
            bt_ShowEnabledOnly.Click += bt_ShowEnabledOnly_Click;
            bt_ShowMultiChannel.Click += bt_ShowMultiChannel_Click;
            ung_Table.ContextMenuStrip_Opening += ung_Table_ContextMenuStrip_Opening;
            // The selector button's menu is rebuilt on each opening by
            // bt_Selector_ContextMenuStrip_Opening, so its check marks follow the current
            // settings.
            bt_Selector.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_Selector_ContextMenuStrip_Opening);

            // Only the average is selected at first, so each per-channel group starts with one
            // column per channel.
            _statisticsItemSet = new EnumSet<StatisticsItems>(new StatisticsItems[] { StatisticsItems.Average });

            // With these defaults, UpdateData shows the reference dose plus the absolute and
            // relative average consistency columns.
            ShowColorData = false;
            ShowDoseData = false;
            ShowDoseError = false;
            ShowConsistencyAverage = true;
            ShowConsistencyMaximum = false;
            ShowConsistencyAverageRelative = true;
            ShowConsistencyMaximumRelative = false;
            // Until AssignData takes the unit from a calibration function, the dose columns use
            // the calibration default unit.
            UnitIdDose = CalibrationFunction.UnitIdDefault;

            // Draws the initial button icons and tooltips from the state just set.
            UpdateButtons();
        }

        /// <summary>
        /// Keys are the prefix plus an underscore plus a fixed number. With prefix "Tab", the
        /// version goes to "Tab_0", the grid writes its own entries under the prefix "Tab_1", and
        /// the seven display flags and ShowEnabledOnly use "Tab_10" to "Tab_17". SetObjectData
        /// reads the same keys, so a number changed here must change there too.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            info.AddValue(prefix + 0.ToString(), ClassVersion);

            ung_Table.GetObjectData(prefix + 1.ToString(), info, context);

            info.AddValue(prefix + 10.ToString(), ShowColorData);
            info.AddValue(prefix + 11.ToString(), ShowDoseData);
            info.AddValue(prefix + 12.ToString(), ShowDoseError);
            info.AddValue(prefix + 13.ToString(), ShowConsistencyAverage);
            info.AddValue(prefix + 14.ToString(), ShowConsistencyAverageRelative);
            info.AddValue(prefix + 15.ToString(), ShowConsistencyMaximum);
            info.AddValue(prefix + 16.ToString(), ShowConsistencyMaximumRelative);
            info.AddValue(prefix + 17.ToString(), ShowEnabledOnly);
        }

        /// <summary>
        /// Reads the keys with the same numbering GetObjectData writes them. The display flags go
        /// through AssignFlags, which refreshes only once the control is loaded. ShowEnabledOnly
        /// goes through its setter, so buttons and row visibility update as well.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            int classVersion = info.GetInt32(prefix + 0.ToString());

            ung_Table.SetObjectData(prefix + 1.ToString(), info, context);

            // Keys 13 to 16 hold average, average relative, maximum and maximum relative
            // consistency. That matches the parameter order of AssignFlags, not the order of the
            // assignments inside it.
            AssignFlags(
                info.GetBoolean(prefix + 10.ToString()),
                info.GetBoolean(prefix + 11.ToString()),
                info.GetBoolean(prefix + 12.ToString()),
                info.GetBoolean(prefix + 13.ToString()),
                info.GetBoolean(prefix + 14.ToString()),
                info.GetBoolean(prefix + 15.ToString()),
                info.GetBoolean(prefix + 16.ToString()));

            ShowEnabledOnly = info.GetBoolean(prefix + 17.ToString());
        }

        /// <summary>
        /// Changing the mode rebuilds the table only while the frame size column is shown, because
        /// only that column is converted with the axis unit mode. The change event fires either
        /// way, and assigning the current value does nothing.
        /// </summary>
        public AxisUnitModes AxisUnitMode
        {
            get { return AxisUnitMode_; }
            set
            {
                if (AxisUnitMode_ == value)
                    return;
                AxisUnitMode_ = value;

                if (UpdateDataRequiresAxisUnitMode)
                    InvokeSmart(UpdateData);

                if (AxisUnitModeChanged != null)
                    AxisUnitModeChanged.Invoke(this, EventArgs.Empty);
            }
        }
        private AxisUnitModes AxisUnitMode_;

        public event EventHandler AxisUnitModeChanged;

        /// <summary>
        /// These display flags have private setters. Outside the class they change through
        /// AssignFlags, and inside through the selector menu; setting one alone does not refresh
        /// the table.
        /// </summary>
        public bool ShowColorData { get; private set; }

        /// <summary>
        /// ShowFrameSize is not an AssignFlags parameter. The selector menu toggles it, and it adds
        /// the frame size column.
        /// </summary>
        public bool ShowFrameSize { get; private set; }

        public bool ShowDoseData { get; private set; }

        public bool ShowDoseError { get; private set; }

        public bool ShowConsistencyAverage { get; private set; }

        public bool ShowConsistencyMaximum { get; private set; }

        public bool ShowConsistencyAverageRelative { get; private set; }

        public bool ShowConsistencyMaximumRelative { get; private set; }

        /// <summary>
        /// Only row visibility depends on this flag, so the setter reruns UpdateDataEnable instead
        /// of rebuilding the columns. It also redraws the button that shows the state.
        /// </summary>
        public bool ShowEnabledOnly
        {
            get { return _showEnabledOnly; }
            set
            {
                if (ShowEnabledOnly == value)
                    return;
                _showEnabledOnly = value;
                UpdateButtons();
                InvokeSmart(UpdateDataEnable);

                if (ShowEnabledOnlyChanged != null)
                    ShowEnabledOnlyChanged.Invoke(this, EventArgs.Empty);
            }
        }
        private bool _showEnabledOnly = false;

        public event EventHandler ShowEnabledOnlyChanged;

        /// <summary>
        /// Switching needs new statistics, not just a new layout, because AssignData picks between
        /// the triple-channel and the single color-to-dose map by this flag. The setter therefore
        /// recomputes from the stored arguments, unless UpdateData is running.
        /// </summary>
        public bool ShowMultiChannel
        {
            get { return _showMultiChannel; }
            set
            {
                if (ShowMultiChannel == value)
                    return;
                _showMultiChannel = value;
                UpdateButtons();

                // Before any AssignData call the stored arguments have null members. The recompute
                // then fails inside AssignData's try block and is reported through
                // ExceptionRequest.
                if (!UpdateDataActive)
                    AssignData();

                if (ShowMultiChannelChanged != null)
                    ShowMultiChannelChanged.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Starts true, so the triple-channel density map is used unless the button switches it
        /// off.
        /// </summary>
        private bool _showMultiChannel = true;

        public event EventHandler ShowMultiChannelChanged;

        /// <summary>
        /// One flag per region row, matched by index. A null backing array reads as empty, which
        /// leaves every row visible. The equality check compares array references: changing
        /// elements of the array already assigned triggers no update, while assigning a new array
        /// with equal contents does.
        /// </summary>
        public bool[] CalibrationStatisticsEnable
        {
            get { return _calibrationStatisticsEnable != null ? _calibrationStatisticsEnable : new bool[] { }; }
            set
            {
                if (CalibrationStatisticsEnable == value)
                    return;
                _calibrationStatisticsEnable = value;
                UpdateButtons();
                InvokeSmart(UpdateDataEnable);

                if (CalibrationStatisticsEnableChanged != null)
                    CalibrationStatisticsEnableChanged.Invoke(this, EventArgs.Empty);
            }
        }
        private bool[] _calibrationStatisticsEnable;
        public event EventHandler CalibrationStatisticsEnableChanged;


        /// <summary>
        /// Recomputes the statistics from the arguments of the previous AssignData call, for
        /// example after the channel mode has changed.
        /// </summary>
        public void AssignData()
        {
            AssignData(_calibrationStatisticsArgument);
        }
        /// <summary>
        /// Set at the start of every AssignData call, before the calculation, so it holds the
        /// latest arguments even if that calculation fails.
        /// </summary>
        private CalibrationStatisticsArguments _calibrationStatisticsArgument;

        /// <summary>
        /// Unpacks the bundle into the four-argument overload.
        /// </summary>
        public void AssignData(CalibrationStatisticsArguments calibrationStatisticsArgument)
        {
            AssignData(
                calibrationStatisticsArgument.BitmapManaged,
                calibrationStatisticsArgument.Frames,
                calibrationStatisticsArgument.DoseSi,
                calibrationStatisticsArgument.CalibrationFunction);
        }

        /// <summary>
        /// Stores the inputs, takes the dose unit from the calibration function, builds the map
        /// chosen by ShowMultiChannel, computes one statistics entry per frame and schedules
        /// UpdateData. Any exception, including the argument checks in ToCalibrationStatistics,
        /// goes to ExceptionRequest instead of reaching the caller. CalibrationStatisticsArray then
        /// keeps its previous content, since the assignment is never reached.
        /// </summary>
        public void AssignData(BitmapManaged bitmapManaged, BitmapRegionSelector[] frames, double[] doseSi, CalibrationFunction calibrationFunction)
        {
            try
            {
                _calibrationStatisticsArgument = new CalibrationStatisticsArguments()
                {
                    BitmapManaged = bitmapManaged,
                    Frames = frames,
                    DoseSi = doseSi,
                    CalibrationFunction = calibrationFunction,
                };

                UnitIdDose = calibrationFunction.UnitId;

                // UnitsWatched receives the two units the table columns use besides the relative
                // error: the dose unit and the color channel unit.
                UnitsWatched = new IUnitId[] { UnitIdDose_, UnitId.ColorChannel };

                // The map is only needed during ToCalibrationStatistics, so it is disposed right
                // after the call.
                BitmapColorMap bcmDF = ShowMultiChannel ? new BitmapColorMapFromCalibrationFunction_TripleChannelDensity(calibrationFunction) : new BitmapColorMapFromCalibrationFunction(calibrationFunction);
                CalibrationStatisticsArray = ToCalibrationStatistics(bitmapManaged, frames, bcmDF, doseSi);
                bcmDF.Dispose();

                InvokeSmart(UpdateData);
            }
            catch (Exception e)
            {
                ExceptionRequest(this.GetType().Name + ".Assign: Exception assigning data.", e);
            }
        }

        /// <summary>
        /// Sets all seven display flags together and rebuilds the table once. Before the control
        /// has loaded, no refresh is scheduled here.
        /// </summary>
        public void AssignFlags(bool ShowColorData, bool ShowDoseData, bool ShowDoseError, bool ShowConsistencyAverage, bool ShowConsistencyAverageRelative, bool ShowConsistencyMaximum, bool ShowConsistencyMaximumRelative)
        {
            this.ShowColorData = ShowColorData;
            this.ShowDoseData = ShowDoseData;
            this.ShowDoseError = ShowDoseError;
            this.ShowConsistencyAverage = ShowConsistencyAverage;
            this.ShowConsistencyMaximum = ShowConsistencyMaximum;
            this.ShowConsistencyAverageRelative = ShowConsistencyAverageRelative;
            this.ShowConsistencyMaximumRelative = ShowConsistencyMaximumRelative;

            if (Loaded)
                InvokeSmart(UpdateData);
        }

        /// <summary>
        /// Replaces the statistics with an empty array and refreshes, so UpdateData clears the grid
        /// and returns early. Nothing happens when the array is already empty.
        /// </summary>
        public void Clear()
        {
            if (CalibrationStatisticsArray.Length > 0)
            {
                CalibrationStatisticsArray = new CalibrationStatistics[] { };
                InvokeSmart(UpdateData);
            }
        }

        /// <summary>
        /// Exposes the inner grid so a host can reach its own settings and serialization.
        /// </summary>
        public UnitNumberGridWinCtrl UnitNumberGridWinCtrl { get { return ung_Table; } }
        private UnitNumberGridWinCtrl ung_Table;

        public ButtonWinCtrl ButtonSelector { get { return bt_Selector; } }
        private ButtonWinCtrl bt_Selector;

        public ButtonWinCtrl ButtonShowEnabledOnly { get { return bt_ShowEnabledOnly; } }
        private ButtonWinCtrl bt_ShowEnabledOnly;

        public ButtonWinCtrl ButtonShowMultiChannel { get { return bt_ShowMultiChannel; } }
        private ButtonWinCtrl bt_ShowMultiChannel;

        /// <summary>
        /// The setter stores the value converted with the ~ operator and raises the change event.
        /// It does not rebuild the table, so callers schedule UpdateData themselves, as AssignData
        /// and Clear do. Conversion failures go to ExceptionRequest.
        /// </summary>
        public ArrayReadOnlyScalar<CalibrationStatistics> CalibrationStatisticsArray
        {
            get { return _calibrationStatisticsArray; }
            set { try { _calibrationStatisticsArray = ~value; CalibrationStatisticsArrayChanged?.Invoke(this, EventArgs.Empty); } catch (Exception e) { ExceptionRequest("CalibrationQualityTableWinCtrl.set_CalibrationStatisticsArray: Exception assigning calibration statistics data.", e); } }
        }
        private CalibrationStatistics[] _calibrationStatisticsArray;
        public virtual event EventHandler CalibrationStatisticsArrayChanged;

        /// <summary>
        /// Statistics items shown in each column group. Only the statistics menu changes it,
        /// inverting one item per click. When the set is empty, every per-item group adds no
        /// columns and only the reference dose column remains.
        /// </summary>
        private EnumSet<StatisticsItems> StatisticsItemSet { get { return _statisticsItemSet; } }
        private readonly EnumSet<StatisticsItems> _statisticsItemSet;
        /// <summary>
        /// Any value that is not a regular RGB selection, and None, falls back to RGB. So assigning
        /// None while RGB is set changes nothing and raises no event. A real change redraws the
        /// selector icon and rebuilds the table on the UI thread, because the channel set decides
        /// which per-channel columns exist.
        /// </summary>
        public ColorsRGB ColorsRGB
        {
            get { return _colorsRgb; }
            set
            {
                try
                {
                    if (!value.IsRegularRGB() || value == ColorsRGB.None)
                        value = ColorsRGB.RGB;
                    if (_colorsRgb == value)
                        return;
                    _colorsRgb = value;
                    InvokeSmart(new EventHandler((ss, ee) => { UpdateButtons(); UpdateData(); }));
                    if (ColorsRGBChanged != null)
                        ColorsRGBChanged.Invoke(this, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    ExceptionRequest("CalibrationQualityTableWinCtrl.set_ColorsRGB: Exception assigning color channels to '" + this.ColorsRGB.DisplayName() + "'.", e);
                }
            }
        }
        private ColorsRGB _colorsRgb = ColorsRGB.RGB;
        public event EventHandler ColorsRGBChanged;
        /// <summary>
        /// Unit of the reference dose, the dose statistics and the absolute consistency columns,
        /// set from the calibration function in AssignData. A change raises the event but does not
        /// rebuild the table by itself.
        /// </summary>
        public IUnitId UnitIdDose
        {
            get { return UnitIdDose_; }
            set
            {
                if (UnitIdDose_ == value)
                    return;
                UnitIdDose_ = value;

                if (UnitIdDoseChanged != null)
                    UnitIdDoseChanged.Invoke(this, EventArgs.Empty);
            }
        }
        private IUnitId UnitIdDose_;
        public event EventHandler UnitIdDoseChanged;

        /// <summary>
        /// Statistics of one frame. ToCalibrationStatistics first accumulates sums in the Ave and
        /// StdDev fields and only at the end turns them into mean and standard deviation, so the
        /// names fit their content only after that method returns.
        /// </summary>
        public struct CalibrationStatistics
        {
            /// <summary>
            /// Number of pixels inside the frame's selector that were added to the sums.
            /// </summary>
            public int Length;
            /// <summary>
            /// Size and resolution of the whole bitmap, copied into every frame. The frame size
            /// column combines them with Length.
            /// </summary>
            public Size BitmapSize;
            public PointF BitmapResolution_dpi;

            /// <summary>
            /// Reference dose of this frame, taken from DoseSi at the same index. It is the divisor
            /// of every relative error and relative consistency value.
            /// </summary>
            public double D_Si;

            /// <summary>
            /// Dose obtained from each channel of each pixel through the color-to-dose map,
            /// summarized per channel.
            /// </summary>
            public double D_R_Ave;
            public double D_R_StdDev;
            public double D_R_Min;
            public double D_R_Max;

            public double D_G_Ave;
            public double D_G_StdDev;
            public double D_G_Min;
            public double D_G_Max;

            public double D_B_Ave;
            public double D_B_StdDev;
            public double D_B_Min;
            public double D_B_Max;

            /// <summary>
            /// Relative deviation of each channel's dose from D_Si, as a fraction: a pixel dose of
            /// 2.2 against a D_Si of 2.0 gives 0.1.
            /// </summary>
            public double dD_R_Ave;
            public double dD_R_StdDev;
            public double dD_R_Min;
            public double dD_R_Max;

            public double dD_G_Ave;
            public double dD_G_StdDev;
            public double dD_G_Min;
            public double dD_G_Max;

            public double dD_B_Ave;
            public double dD_B_StdDev;
            public double dD_B_Min;
            public double dD_B_Max;

            /// <summary>
            /// Raw channel values divided by Color64.ColorChannelMax, so a channel at that maximum
            /// gives 1.
            /// </summary>
            public double R_Ave;
            public double G_Ave;
            public double B_Ave;
            public double R_StdDev;
            public double G_StdDev;
            public double B_StdDev;
            public double R_Min;
            public double G_Min;
            public double B_Min;
            public double R_Max;
            public double G_Max;
            public double B_Max;

            /// <summary>
            /// Spread between the three channel doses of each pixel. ConAve is the mean of the
            /// three pairwise differences and ConMax the largest of them; the Rel forms are the
            /// same values divided by D_Si. Each is summarized by minimum, maximum, mean and
            /// standard deviation over the frame.
            /// </summary>
            public double ConAve_Min, ConAve_Max, ConAve_Ave, ConAve_StdDev;
            public double ConMax_Min, ConMax_Max, ConMax_Ave, ConMax_StdDev;
            public double ConAveRel_Min, ConAveRel_Max, ConAveRel_Ave, ConAveRel_StdDev;
            public double ConMaxRel_Min, ConMaxRel_Max, ConMaxRel_Ave, ConMaxRel_StdDev;

            /// <summary>
            /// Picks one of the scaled color statistics by item and channel. Any item or channel
            /// not listed, such as a combined channel, yields NaN, which then goes into the grid
            /// unchanged.
            /// </summary>
            public double Get(StatisticsItems item, ColorChannel color)
            {
                switch (item)
                {
                    case StatisticsItems.Average:
                        switch (color)
                        {
                            case ColorChannel.R: return R_Ave;
                            case ColorChannel.G: return G_Ave;
                            case ColorChannel.B: return B_Ave;
                        }
                        break;
                    case StatisticsItems.StandardDeviation:
                        switch (color)
                        {
                            case ColorChannel.R: return R_StdDev;
                            case ColorChannel.G: return G_StdDev;
                            case ColorChannel.B: return B_StdDev;
                        }
                        break;
                    case StatisticsItems.Maximum:
                        switch (color)
                        {
                            case ColorChannel.R: return R_Max;
                            case ColorChannel.G: return G_Max;
                            case ColorChannel.B: return B_Max;
                        }
                        break;
                    case StatisticsItems.Minimum:
                        switch (color)
                        {
                            case ColorChannel.R: return R_Min;
                            case ColorChannel.G: return G_Min;
                            case ColorChannel.B: return B_Min;
                        }
                        break;
                }
                return double.NaN;
            }

            /// <summary>
            /// Same lookup as Get, for the per-channel dose statistics; unlisted combinations give
            /// NaN.
            /// </summary>
            public double GetD(StatisticsItems item, ColorChannel color)
            {
                switch (item)
                {
                    case StatisticsItems.Average:
                        switch (color)
                        {
                            case ColorChannel.R: return D_R_Ave;
                            case ColorChannel.G: return D_G_Ave;
                            case ColorChannel.B: return D_B_Ave;
                        }
                        break;
                    case StatisticsItems.StandardDeviation:
                        switch (color)
                        {
                            case ColorChannel.R: return D_R_StdDev;
                            case ColorChannel.G: return D_G_StdDev;
                            case ColorChannel.B: return D_B_StdDev;
                        }
                        break;
                    case StatisticsItems.Maximum:
                        switch (color)
                        {
                            case ColorChannel.R: return D_R_Max;
                            case ColorChannel.G: return D_G_Max;
                            case ColorChannel.B: return D_B_Max;
                        }
                        break;
                    case StatisticsItems.Minimum:
                        switch (color)
                        {
                            case ColorChannel.R: return D_R_Min;
                            case ColorChannel.G: return D_G_Min;
                            case ColorChannel.B: return D_B_Min;
                        }
                        break;
                }
                return double.NaN;
            }

            /// <summary>
            /// Same lookup as Get, for the relative dose error fractions; unlisted combinations
            /// give NaN.
            /// </summary>
            public double GetErr(StatisticsItems item, ColorChannel color)
            {
                switch (item)
                {
                    case StatisticsItems.Average:
                        switch (color)
                        {
                            case ColorChannel.R: return dD_R_Ave;
                            case ColorChannel.G: return dD_G_Ave;
                            case ColorChannel.B: return dD_B_Ave;
                        }
                        break;
                    case StatisticsItems.StandardDeviation:
                        switch (color)
                        {
                            case ColorChannel.R: return dD_R_StdDev;
                            case ColorChannel.G: return dD_G_StdDev;
                            case ColorChannel.B: return dD_B_StdDev;
                        }
                        break;
                    case StatisticsItems.Maximum:
                        switch (color)
                        {
                            case ColorChannel.R: return dD_R_Max;
                            case ColorChannel.G: return dD_G_Max;
                            case ColorChannel.B: return dD_B_Max;
                        }
                        break;
                    case StatisticsItems.Minimum:
                        switch (color)
                        {
                            case ColorChannel.R: return dD_R_Min;
                            case ColorChannel.G: return dD_G_Min;
                            case ColorChannel.B: return dD_B_Min;
                        }
                        break;
                }
                return double.NaN;
            }

            /// <summary>
            /// The four consistency lookups take no channel, because each value already combines
            /// all three channels; an unlisted item gives NaN.
            /// </summary>
            public double GetConAve(StatisticsItems item)
            {
                switch (item)
                {
                    case StatisticsItems.Average: return ConAve_Ave;
                    case StatisticsItems.StandardDeviation: return ConAve_StdDev;
                    case StatisticsItems.Maximum: return ConAve_Max;
                    case StatisticsItems.Minimum: return ConAve_Min;
                }
                return double.NaN;
            }
            public double GetConAveRel(StatisticsItems item)
            {
                switch (item)
                {
                    case StatisticsItems.Average: return ConAveRel_Ave;
                    case StatisticsItems.StandardDeviation: return ConAveRel_StdDev;
                    case StatisticsItems.Maximum: return ConAveRel_Max;
                    case StatisticsItems.Minimum: return ConAveRel_Min;
                }
                return double.NaN;
            }
            public double GetConMax(StatisticsItems item)
            {
                switch (item)
                {
                    case StatisticsItems.Average: return ConMax_Ave;
                    case StatisticsItems.StandardDeviation: return ConMax_StdDev;
                    case StatisticsItems.Maximum: return ConMax_Max;
                    case StatisticsItems.Minimum: return ConMax_Min;
                }
                return double.NaN;
            }
            public double GetConMaxRel(StatisticsItems item)
            {
                switch (item)
                {
                    case StatisticsItems.Average: return ConMaxRel_Ave;
                    case StatisticsItems.StandardDeviation: return ConMaxRel_StdDev;
                    case StatisticsItems.Maximum: return ConMaxRel_Max;
                    case StatisticsItems.Minimum: return ConMaxRel_Min;
                }
                return double.NaN;
            }
        }

        /// <summary>
        /// Bundle of the four AssignData inputs, kept so the statistics can later be recomputed
        /// from the same bitmap, frames and doses.
        /// </summary>
        public struct CalibrationStatisticsArguments
        {
            public BitmapManaged BitmapManaged;
            public BitmapRegionSelector[] Frames;
            public double[] DoseSi;
            public CalibrationFunction CalibrationFunction;
        }

        /// <summary>
        /// Enum.GetValues returns these in declaration order, which sets the order of the
        /// statistics menu items.
        /// </summary>
        public enum StatisticsItems
        {
            Average,
            StandardDeviation,
            Minimum,
            Maximum,
        }

        /// <summary>
        /// Walks each frame's bounding rectangle pixel by pixel and keeps the pixels inside the
        /// frame's shape. For those it accumulates sums, squared sums, minima and maxima of raw
        /// color, per-channel dose, relative dose error and channel consistency, then converts them
        /// to means and standard deviations. The result holds one entry per frame, in frame order.
        /// Invalid input throws before any pixel is read.
        /// </summary>
        public static CalibrationStatistics[] ToCalibrationStatistics(
                BitmapManaged BitmapManaged, BitmapRegionSelector[] Frames, BitmapColorMap ColorToDoseMap, double[] DoseSi)
        {
            string Msg() { return nameof(CalibrationQualityTableWinCtrl) + ".ToCalibrationStatistics: "; }


            // Every input must be present and non-empty, and each frame needs its own dose, so
            // DoseSi and Frames must have equal length.
            if (BitmapManaged.IsNullOrEmpty())
                throw new Exception(Msg() + "BitmapManaged cannot be null or empty.");
            if (Frames.IsNullOrEmpty())
                throw new Exception(Msg() + "Frames cannot be null or empty.");
            if (DoseSi.IsNullOrEmpty())
                throw new Exception(Msg() + "DoseSi cannot be null or empty.");
            if (ColorToDoseMap == null)
                throw new Exception(Msg() + "ColorToDoseMap cannot be null.");
            if (DoseSi.Length != Frames.Length)
                throw new Exception(Msg() + "Array size mismatch, DoseSi.Length = " + DoseSi.Length + ", Frames.Length = " + Frames.Length + ".");

            // RangeSet below acts on the object CloneSmart returns, which the parameter now refers
            // to. The range runs from zero to 1.2 times the largest dose: with a largest DoseSi
            // entry of 5 it is 0 to 6, leaving room above the highest reference dose.
            ColorToDoseMap = ColorToDoseMap.CloneSmart();
            ColorToDoseMap.RangeSet(new RangeScalar(0, DoseSi.ToRange().Max * 1.2));


            IBitmap64 bitmap64 = BitmapManaged.Bitmap64;

            CalibrationStatistics[] statisticsArray = new CalibrationStatistics[Frames.Length];

            // FCheckNonRectangular captures these two variables. It is built once before the loop,
            // but because a lambda captures the variables themselves, it sees the frame and
            // rectangle assigned in each iteration.
            RectangleF recFFrame = RectangleF.Empty;

            BitmapRegionSelector Frame_i = null;

            // Rectangular shapes accept every pixel of their bounding rectangle, which skips the
            // per-pixel shape test.
            Func<float, float, bool> FCheckRectangular = (x, y) => true;
            Func<float, float, bool> FCheckNonRectangular = (x, y) => Frame_i.InSelector(x, y, recFFrame);

            CalibrationStatistics statistics;
            Rectangle recFrame;
            Func<float, float, bool> FInSelector;

            double colorChannelMax = Color64.ColorChannelMax;


            for (int f = 0; f < Frames.Length; f++)
            {
                Frame_i = Frames[f];

                FInSelector = Frame_i.Shape.IsRectangular() ? FCheckRectangular : FCheckNonRectangular;

                recFFrame = Frame_i.Frame;
                // The float frame is truncated to an integer rectangle for pixel indexing, while
                // InSelector still receives the float version.
                recFrame = recFFrame.ToRectangle();

                // Minima start at double.MaxValue so the first pixel replaces them. Maxima and all
                // sums start at the struct default of zero.
                statistics = new CalibrationStatistics()
                {
                    Length = 0, D_Si = DoseSi[f],
                    R_Min = double.MaxValue, G_Min = double.MaxValue, B_Min = double.MaxValue,
                    D_R_Min = double.MaxValue, D_G_Min = double.MaxValue, D_B_Min = double.MaxValue,
                    dD_R_Min = double.MaxValue, dD_G_Min = double.MaxValue, dD_B_Min = double.MaxValue,
                    ConAve_Min = double.MaxValue, ConMax_Min = double.MaxValue, ConAveRel_Min = double.MaxValue, ConMaxRel_Min = double.MaxValue,
                };

                int len = 0;
                statistics.BitmapSize = bitmap64.Size;
                statistics.BitmapResolution_dpi = bitmap64.Resolution;

                // Bottom and Right are exclusive, so a frame covers exactly its integer Width and
                // Height.
                for (int y = recFrame.Top; y < recFrame.Bottom; y++)
                    for (int x = recFrame.Left; x < recFrame.Right; x++)
                        if (FInSelector(x, y))
                        {
                            // Reads the pixel at the current position of the bitmap that holds the
                            // 64-bit colors.
                            Color64 color64 = bitmap64[x, y];

                            statistics.Length++;

                            double
                                r = color64.R / colorChannelMax,
                                g = color64.G / colorChannelMax,
                                b = color64.B / colorChannelMax;

                            // Color64Map returns mapped components, which are scaled back into the
                            // map range below. With an R range of 0 to 6 and a component of 0.5,
                            // color_R is 0 + 6 × 0.5 = 3.
                            ColorF color = ColorToDoseMap.Color64Map(color64);

                            double
                                ColorToDoseMapRMin = ColorToDoseMap.Range[ColorChannel.R].Min,
                                ColorToDoseMapRWidth = ColorToDoseMap.Range[ColorChannel.R].Width,
                                ColorToDoseMapGMin = ColorToDoseMap.Range[ColorChannel.G].Min,
                                ColorToDoseMapGWidth = ColorToDoseMap.Range[ColorChannel.G].Width,
                                ColorToDoseMapBMin = ColorToDoseMap.Range[ColorChannel.B].Min,
                                ColorToDoseMapBWidth = ColorToDoseMap.Range[ColorChannel.B].Width;

                            double
                                color_R = ColorToDoseMapRMin + ColorToDoseMapRWidth * color.R,
                                color_G = ColorToDoseMapGMin + ColorToDoseMapGWidth * color.G,
                                color_B = ColorToDoseMapBMin + ColorToDoseMapBWidth * color.B;

                            // Take a D_Si of 2 and channel doses of R 2.0, G 2.3 and B 1.9. The
                            // pairwise differences are 0.3, 0.4 and 0.1, so consistencyAve is 0.8
                            // / 3 ≈ 0.267 and consistencyMax is 0.4; the relative forms are 0.133
                            // and 0.2. A D_Si of zero makes every relative value infinite, or NaN
                            // where the difference is zero too.
                            double
                                color_dR = Math.Abs(statistics.D_Si - color_R) / statistics.D_Si,
                                color_dG = Math.Abs(statistics.D_Si - color_G) / statistics.D_Si,
                                color_dB = Math.Abs(statistics.D_Si - color_B) / statistics.D_Si,

                                consistencyRG = Math.Abs(color_R - color_G),
                                consistencyGB = Math.Abs(color_G - color_B),
                                consistencyBR = Math.Abs(color_B - color_R),

                                consistencyAve = (consistencyRG + consistencyGB + consistencyBR) / 3,
                                consistencyMax = Math.Max(consistencyRG, Math.Max(consistencyGB, consistencyBR)),

                                consistencyAveRelative = consistencyAve / statistics.D_Si,
                                consistencyMaxRelative = consistencyMax / statistics.D_Si;
                            

                            // Here the StdDev fields hold sums of squares; they become standard
                            // deviations only after the pixel loop.
                            statistics.R_Ave += r;
                            statistics.G_Ave += g;
                            statistics.B_Ave += b;
                            statistics.R_StdDev += r * r;
                            statistics.G_StdDev += g * g;
                            statistics.B_StdDev += b * b;

                            if (r < statistics.R_Min) statistics.R_Min = r;
                            if (r > statistics.R_Max) statistics.R_Max = r;
                            if (g < statistics.G_Min) statistics.G_Min = g;
                            if (g > statistics.G_Max) statistics.G_Max = g;
                            if (b < statistics.B_Min) statistics.B_Min = b;
                            if (b > statistics.B_Max) statistics.B_Max = b;

                            statistics.D_R_Ave += color_R;
                            statistics.D_G_Ave += color_G;
                            statistics.D_B_Ave += color_B;
                            statistics.D_R_StdDev += color_R * color_R;
                            statistics.D_G_StdDev += color_G * color_G;
                            statistics.D_B_StdDev += color_B * color_B;

                            if (color_R < statistics.D_R_Min) statistics.D_R_Min = color_R;
                            if (color_R > statistics.D_R_Max) statistics.D_R_Max = color_R;
                            if (color_G < statistics.D_G_Min) statistics.D_G_Min = color_G;
                            if (color_G > statistics.D_G_Max) statistics.D_G_Max = color_G;
                            if (color_B < statistics.D_B_Min) statistics.D_B_Min = color_B;
                            if (color_B > statistics.D_B_Max) statistics.D_B_Max = color_B;

                            statistics.dD_R_Ave += color_dR;
                            statistics.dD_G_Ave += color_dG;
                            statistics.dD_B_Ave += color_dB;
                            statistics.dD_R_StdDev += color_dR * color_dR;
                            statistics.dD_G_StdDev += color_dG * color_dG;
                            statistics.dD_B_StdDev += color_dB * color_dB;

                            if (color_dR < statistics.dD_R_Min) statistics.dD_R_Min = color_dR;
                            if (color_dR > statistics.dD_R_Max) statistics.dD_R_Max = color_dR;
                            if (color_dG < statistics.dD_G_Min) statistics.dD_G_Min = color_dG;
                            if (color_dG > statistics.dD_G_Max) statistics.dD_G_Max = color_dG;
                            if (color_dB < statistics.dD_B_Min) statistics.dD_B_Min = color_dB;
                            if (color_dB > statistics.dD_B_Max) statistics.dD_B_Max = color_dB;

                            statistics.ConAve_Ave += consistencyAve;
                            statistics.ConMax_Ave += consistencyMax;
                            statistics.ConAveRel_Ave += consistencyAveRelative;
                            statistics.ConMaxRel_Ave += consistencyMaxRelative;

                            statistics.ConAve_StdDev += consistencyAve * consistencyAve;
                            statistics.ConMax_StdDev += consistencyMax * consistencyMax;
                            statistics.ConAveRel_StdDev += consistencyAveRelative * consistencyAveRelative;
                            statistics.ConMaxRel_StdDev += consistencyMaxRelative * consistencyMaxRelative;

                            if (consistencyAve < statistics.ConAve_Min) statistics.ConAve_Min = consistencyAve;
                            if (consistencyAve > statistics.ConAve_Max) statistics.ConAve_Max = consistencyAve;
                            if (consistencyMax < statistics.ConMax_Min) statistics.ConMax_Min = consistencyMax;
                            if (consistencyMax > statistics.ConMax_Max) statistics.ConMax_Max = consistencyMax;
                            if (consistencyAveRelative < statistics.ConAveRel_Min) statistics.ConAveRel_Min = consistencyAveRelative;
                            if (consistencyAveRelative > statistics.ConAveRel_Max) statistics.ConAveRel_Max = consistencyAveRelative;
                            if (consistencyMaxRelative < statistics.ConMaxRel_Min) statistics.ConMaxRel_Min = consistencyMaxRelative;
                            if (consistencyMaxRelative > statistics.ConMaxRel_Max) statistics.ConMaxRel_Max = consistencyMaxRelative;

                            len++;
                        }

                // Turns the sums into means. If no pixel fell inside the selector, Length is zero
                // and these divisions give NaN.
                statistics.R_Ave /= statistics.Length;
                statistics.G_Ave /= statistics.Length;
                statistics.B_Ave /= statistics.Length;

                statistics.D_R_Ave /= statistics.Length;
                statistics.D_G_Ave /= statistics.Length;
                statistics.D_B_Ave /= statistics.Length;

                statistics.dD_R_Ave /= statistics.Length;
                statistics.dD_G_Ave /= statistics.Length;
                statistics.dD_B_Ave /= statistics.Length;

                statistics.ConAve_Ave /= statistics.Length;
                statistics.ConMax_Ave /= statistics.Length;
                statistics.ConAveRel_Ave /= statistics.Length;
                statistics.ConMaxRel_Ave /= statistics.Length;

                // Population standard deviation from the running sums, as the square root of (sum
                // of squares / n − mean²). For the values 1 and 3 that is 10 / 2 − 2² = 1, giving
                // 1. The means must already be final, so these lines have to follow the averaging.
                statistics.R_StdDev = Math.Sqrt(statistics.R_StdDev / statistics.Length - statistics.R_Ave * statistics.R_Ave);
                statistics.G_StdDev = Math.Sqrt(statistics.G_StdDev / statistics.Length - statistics.G_Ave * statistics.G_Ave);
                statistics.B_StdDev = Math.Sqrt(statistics.B_StdDev / statistics.Length - statistics.B_Ave * statistics.B_Ave);

                statistics.D_R_StdDev = Math.Sqrt(statistics.D_R_StdDev / statistics.Length - statistics.D_R_Ave * statistics.D_R_Ave);
                statistics.D_G_StdDev = Math.Sqrt(statistics.D_G_StdDev / statistics.Length - statistics.D_G_Ave * statistics.D_G_Ave);
                statistics.dD_B_StdDev = Math.Sqrt(statistics.dD_B_StdDev / statistics.Length - statistics.dD_B_Ave * statistics.dD_B_Ave);

                statistics.dD_R_StdDev = Math.Sqrt(statistics.dD_R_StdDev / statistics.Length - statistics.dD_R_Ave * statistics.dD_R_Ave);
                statistics.dD_G_StdDev = Math.Sqrt(statistics.dD_G_StdDev / statistics.Length - statistics.dD_G_Ave * statistics.dD_G_Ave);
                statistics.D_B_StdDev = Math.Sqrt(statistics.D_B_StdDev / statistics.Length - statistics.D_B_Ave * statistics.D_B_Ave);

                statistics.ConAve_StdDev = Math.Sqrt(statistics.ConAve_StdDev / statistics.Length - statistics.ConAve_Ave * statistics.ConAve_Ave);
                statistics.ConMax_StdDev = Math.Sqrt(statistics.ConMax_StdDev / statistics.Length - statistics.ConMax_Ave * statistics.ConMax_Ave);
                statistics.ConAveRel_StdDev = Math.Sqrt(statistics.ConAveRel_StdDev / statistics.Length - statistics.ConAveRel_Ave * statistics.ConAveRel_Ave);
                statistics.ConMaxRel_StdDev = Math.Sqrt(statistics.ConMaxRel_StdDev / statistics.Length - statistics.ConMaxRel_Ave * statistics.ConMaxRel_Ave);
                
                // Stores the finished entry at the frame's own index, so statistics and frames
                // stay aligned.
                statisticsArray[f] = statistics;
            }
            return statisticsArray;
        }

        /// <summary>
        /// Rebuilds every grid column from CalibrationStatisticsArray, with one value per frame in
        /// frame order, so each grid row belongs to the frame of the same index. UpdateDataActive
        /// blocks re-entry, for example from ShowMultiChannel's recompute. The finally block resets
        /// it, also after the early return on empty data, which leaves the grid cleared.
        /// </summary>
        public void UpdateData() 
        {
            if (UpdateDataActive)
                return;

            UpdateDataActive = true;

            try
            {
                ung_Table.DataSource_Clear();

                CalibrationStatistics[] stat = ~CalibrationStatisticsArray;

                if (stat.IsNullOrEmpty())
                    return;

                var UnitIds = new List<IUnitId>();

                var Headers = new List<string>();

                var Values = new List<double[]>();

                // The reference dose column comes first and is present whenever there is data.
                Headers.Add(UnitIdDose_.Name);
                UnitIds.Add(UnitIdDose_);
                Values.Add(stat.Convert(csx => csx.D_Si));

                // The channel list comes from the current ColorsRGB and only affects the
                // per-channel groups.
                var channels = ColorsRGB.ToColorChannels();

                // Per-channel groups add one column for every pair of selected channel and
                // statistics item, with channels outside and items inside. With channels R and G
                // and items average and maximum, four columns follow in that order. Each header
                // joins a group prefix, the item's short name and the first character of the
                // channel's display name.
                if (ShowDoseData)
                    channels.Iterate(ccx => StatisticsItemSet.ToArray().Iterate(six =>
                    {
                        Headers.Add("D " + six.DisplayShortName() + " " + ccx.DisplayName()[0].ToString());
                        UnitIds.Add(UnitIdDose_);
                        Values.Add(stat.Convert(csx => csx.GetD(six, ccx)));
                    }));

                // Error values are fractions of D_Si, so they use the relative error unit instead
                // of the dose unit.
                if (ShowDoseError)
                    channels.Iterate(ccx => StatisticsItemSet.ToArray().Iterate(six =>
                    {
                        Headers.Add("dD " + six.DisplayShortName() + " " + ccx.DisplayName()[0].ToString());
                        UnitIds.Add(UnitId.RelativeError);
                        Values.Add(stat.Convert(csx => csx.GetErr(six, ccx)));
                    }));

                // Consistency columns do not depend on the channel selection, since
                // ToCalibrationStatistics always computes them from all three channels.
                if (ShowConsistencyAverage)
                    StatisticsItemSet.ToArray().Iterate(six =>
                    {
                        Headers.Add("Consistency Ave RGB " + six.DisplayShortName());
                        UnitIds.Add(UnitIdDose_);
                        Values.Add(stat.Convert(csx => csx.GetConAve(six)));
                    });

                if (ShowConsistencyAverageRelative)
                    StatisticsItemSet.ToArray().Iterate(six =>
                    {
                        Headers.Add("Consistency Rel Ave RGB " + six.DisplayShortName());
                        UnitIds.Add(UnitId.RelativeError);
                        Values.Add(stat.Convert(csx => csx.GetConAveRel(six)));
                    });

                if (ShowConsistencyMaximum)
                    StatisticsItemSet.ToArray().Iterate(six =>
                    {
                        Headers.Add("Consistency Max RGB " + six.DisplayShortName());
                        UnitIds.Add(UnitIdDose_);
                        Values.Add(stat.Convert(csx => csx.GetConMax(six)));
                    });

                if (ShowConsistencyMaximumRelative)
                    StatisticsItemSet.ToArray().Iterate(six =>
                    {
                        Headers.Add("Consistency Rel Max RGB " + six.DisplayShortName());
                        UnitIds.Add(UnitId.RelativeError);
                        Values.Add(stat.Convert(csx => csx.GetConMaxRel(six)));
                    });

                // Scaled raw color values use the color channel unit.
                if (ShowColorData)
                    channels.Iterate(ccx => StatisticsItemSet.ToArray().Iterate(six =>
                    {
                        Headers.Add(ccx.DisplayName()[0].ToString() + " " + six.DisplayShortName());
                        UnitIds.Add(UnitId.ColorChannel);
                        Values.Add(stat.Convert(csx => csx.Get(six, ccx)));
                    }));

                // The frame size column converts the pixel count with the current AxisUnitMode,
                // using the squared norm of the resolution and a range up to the square root of
                // the bitmap area. This is why the AxisUnitMode setter rebuilds the table only
                // while the column is shown.
                if (ShowFrameSize)
                {
                    var ui_AreaAxisUnit = AxisUnitMode.ToAreaUnitId();
                    StatisticsItemSet.ToArray().Iterate(six =>
                    {
                        Headers.Add(txt_FrameSize);
                        UnitIds.Add(ui_AreaAxisUnit);
                        Values.Add(stat.Convert(csx => AxisUnitMode.ToAreaAxisUnitValue(csx.Length, csx.BitmapResolution_dpi.NormSqr(), new RangeScalar(0, Math.Sqrt(csx.BitmapSize.Area())))));
                    });
                }

                // Each column's unit id is resolved through the control's unit system before the
                // data reaches the grid.
                var UnitSystem = base.UnitSystem;

                ung_Table.DataSource_Set(Headers.ToArray(), UnitIds.ToArray().Convert(uix => UnitSystem[uix]), Values.ToArray());

                // Recreating the rows resets their visibility, so the enable flags are applied
                // again.
                UpdateDataEnable();
            }
            catch (Exception e)
            {
                ExceptionRequest("CalibrationQualityTableWinCtrl.UpdateData: Exception updating panel data.", e);
            }
            finally
            {
                UpdateDataActive = false;
            }
        }
        /// <summary>
        /// Event-handler form used with InvokeSmart.
        /// </summary>
        private void UpdateData(object sender, EventArgs args) { UpdateData(); }

        private bool UpdateDataActive = false;

        /// <summary>
        /// True while the frame size column is shown, the only column whose values depend on
        /// AxisUnitMode.
        /// </summary>
        private bool UpdateDataRequiresAxisUnitMode
        { get { return ShowFrameSize; } }


        /// <summary>
        /// Makes the grid fill the client area, because the grid itself does not adapt its size.
        /// </summary>
        private void UpdateControl()
        {
            ung_Table.Size = ClientSize;
        }

        private void UpdateControl(object sender, EventArgs args) { UpdateControl(); }


        /// <summary>
        /// Redraws all three button images and tooltips from the current ColorsRGB,
        /// StatisticsItemSet, ShowEnabledOnly and ShowMultiChannel, marshalled through InvokeSmart.
        /// The setters of ColorsRGB, ShowEnabledOnly and ShowMultiChannel call it, and so does the
        /// constructor.
        /// </summary>
        private void UpdateButtons()
        {
            InvokeSmart(new EventHandler((ss, ee) =>
            {
                // A settings icon drawn at 0.9 of the bar icon size in the top right corner,
                // overlaid with the current channel icon at 0.55 in the bottom left.
                bt_Selector.Image =
                    Resources.Icons.PreDef.Settings2
                    .ToBitmapOverlay(BaseControl.ToolStripBarIconSize, 0.9f, ContentAlignment.TopRight)
                    .Overlay(
                        ColorsRGB
                        .ToIcon()
                        .ToBitmap(BaseControl.ToolStripBarIconSize),
                        0.55f, ContentAlignment.BottomLeft);
                // The tooltip lists the selected channels and the short names of the selected
                // statistics items, joined by commas.
                bt_Selector.ToolTip_Caption =

                    "Table content" +
                    "\nClick to select what data are shown." +
                    "\n\nSelected:" +
                    "\n  Colors = " + ColorsRGB.DisplayShortName() +
                    "\n  Statistics = " + StatisticsItemSet.ToArray().Convert(six => six.DisplayShortName()).Concat(", ");

                // A fixed checked box on top with a second box below that shows whether only
                // enabled frames are listed.
                bt_ShowEnabledOnly.Image =
                    Resources.Icons.PreDef.CheckBoxCheckedWin
                    .ToBitmapOverlay(BaseControl.ToolStripBarIconSize, 0.5f, ContentAlignment.TopCenter).Overlay(
                        (ShowEnabledOnly ? Resources.Icons.PreDef.CheckBoxCheckedWin : Resources.Icons.PreDef.CheckBoxUncheckedWin)
                        .ToBitmap(BaseControl.ToolStripBarIconSize),
                        0.5f, ContentAlignment.BottomCenter);

                bt_ShowEnabledOnly.ToolTip_Caption =
                    "Show active frames only - on/off" +
                    "\nClick to toggle" +
                    "\n\nSelected: " + (ShowEnabledOnly ? "Enabled only" : "All");

                bt_ShowMultiChannel.Image =
                    (ShowMultiChannel ? Resources.Icons.PreDef.CalibrationMultiChannel : Resources.Icons.PreDef.CalibrationSingleChannel)
                    .ToBitmap(BaseControl.ToolStripBarIconSize);

                // The tooltip names the mode a click switches to, then the mode currently active.
                bt_ShowMultiChannel.ToolTip_Caption =
                    "Show multi-channel consistency results" +
                    "\nClick to switch to " + (!ShowMultiChannel ? "Multi" : "Single") + " channel" +
                    "\n\nSelected: " + (ShowMultiChannel ? "Multi" : "Single") + " channel";
            }));
        }

        /// <summary>
        /// The row index is the frame index. A row is hidden only when ShowEnabledOnly is set and
        /// the enable array holds false at that index; rows beyond the array stay visible. With
        /// flags {true, false} and three rows, rows 0 and 2 show and row 1 hides.
        /// </summary>
        private void UpdateDataEnable()
        {
            var rwc = ung_Table.DataGridView.Rows;
            var ces = CalibrationStatisticsEnable;

            for (int lc = 0; lc < rwc.Count; lc++)
                rwc[lc].Visible = !ShowEnabledOnly || lc >= ces.Length || ces[lc];
        }
        /// <summary>
        /// Event-handler form used with InvokeSmart.
        /// </summary>
        private void UpdateDataEnable(object ss, EventArgs ee) { UpdateDataEnable(); }

        /// <summary>
        /// Appends one item per channel combination, with the current selection checked, and
        /// returns how many items were added as the difference of the counts before and after. A
        /// click sets ColorsRGB and rebuilds the table.
        /// </summary>
        public int AddMenuItem_ColorChannels(ToolStripItemCollection tsic, int pos)
        {
            int n = tsic.Count;
            pos = Math.Max(0, Math.Min(n, pos));

            new ColorsRGB[] { ColorsRGB.RGB, ColorsRGB.R, ColorsRGB.G, ColorsRGB.B, ColorsRGB.RG, ColorsRGB.BR, ColorsRGB.GB, }
                .Convert(cx => ToolStripMenuItemNew(cx.ToIcon().ToBitmap(ToolStripBarIconSize), cx.DisplayName(),
                    new EventHandler((ss, ee) => { ColorsRGB = cx; UpdateData(); }),
                    ColorsRGB == cx))
                .AddTo(tsic);

            return tsic.Count - n;
        }

        /// <summary>
        /// Each item flips one display flag and rebuilds the table. Because the menu is rebuilt on
        /// every opening, the check marks show the state at that moment. Returns the number of
        /// items added.
        /// </summary>
        public int AddMenuItem_ShowFlags(ToolStripItemCollection tsic, int pos)
        {
            int n = tsic.Count;
            pos = Math.Max(0, Math.Min(n, pos));
            tsic.Add(ToolStripMenuItemNew("Show dose statistics", new EventHandler((ss, ee) => { ShowDoseData = !ShowDoseData; UpdateData(); }), ShowDoseData));
            tsic.Add(ToolStripMenuItemNew("Show dose error statistics", new EventHandler((ss, ee) => { ShowDoseError = !ShowDoseError; UpdateData(); }), ShowDoseError));
            tsic.Add(ToolStripMenuItemNew("Show dose consistency average RGB statistics", new EventHandler((ss, ee) => { ShowConsistencyAverage = !ShowConsistencyAverage; UpdateData(); }), ShowConsistencyAverage));
            tsic.Add(ToolStripMenuItemNew("Show relative dose consistency average RGB statistics", new EventHandler((ss, ee) => { ShowConsistencyAverageRelative = !ShowConsistencyAverageRelative; UpdateData(); }), ShowConsistencyAverageRelative));
            tsic.Add(ToolStripMenuItemNew("Show dose consistency maximum RGB statistics", new EventHandler((ss, ee) => { ShowConsistencyMaximum = !ShowConsistencyMaximum; UpdateData(); }), ShowConsistencyMaximum));
            tsic.Add(ToolStripMenuItemNew("Show relative dose consistency maximum RGB statistics", new EventHandler((ss, ee) => { ShowConsistencyMaximumRelative = !ShowConsistencyMaximumRelative; UpdateData(); }), ShowConsistencyMaximumRelative));
            tsic.Add(ToolStripMenuItemNew("Show color statistics", new EventHandler((ss, ee) => { ShowColorData = !ShowColorData; UpdateData(); }), ShowColorData));
            tsic.Add(ToolStripMenuItemNew("Show frame size", new EventHandler((ss, ee) => { ShowFrameSize = !ShowFrameSize; UpdateData(); }), ShowFrameSize));

            return tsic.Count - n;
        }

        /// <summary>
        /// Adds one item per StatisticsItems value in declaration order, checked when that item is
        /// selected. A click inverts its membership in the set and rebuilds the table. Returns the
        /// number of items added.
        /// </summary>
        public int AddMenuItem_StatisticsItems(ToolStripItemCollection tsic, int pos)
        {
            int n = tsic.Count;
            pos = Math.Max(0, Math.Min(n, pos));

            ((StatisticsItems[])Enum
                .GetValues(typeof(StatisticsItems)))
                .Convert(six => ToolStripMenuItemNew(
                    six.DisplayName().CapitalizeFirst(),
                    new EventHandler((ss, ee) => { _statisticsItemSet.Invert(six); UpdateData(); }),
                    _statisticsItemSet.Contains(six)))
                .AddTo(tsic);

            return tsic.Count - n;
        }

        /// <summary>
        /// Adds a Unit type submenu only when the right-clicked cell lies in a frame size column,
        /// recognised by the header prefix. The submenu goes at the index SeparatorIndexFromTop(1)
        /// returns, and each entry sets AxisUnitMode, with the current mode checked.
        /// </summary>
        private void ung_Table_ContextMenuStrip_Opening(object sender, CancelEventArgs ca, UnitNumberGridWinCtrl.UnitNumberGridEventArgs unga)
        {
            var tsic = (sender as ContextMenuStrip).Items;
            if (unga.Cell != null && ung_Table.DataGridView.Columns[unga.Cell.ColumnIndex].HeaderText.StartsWith(txt_FrameSize))
            {
                var tsic_f = tsic; int ind = tsic.SeparatorIndexFromTop(1);
                var img = AxisUnitMode.ToAreaIcon().ToBitmap(ToolStripMenuItemIconSize).MakeTransparent(0.5f);

                string txt = "Unit type";
                ToolStripItem[] items =
                    ((AxisUnitModes[])Enum.GetValues(typeof(AxisUnitModes))).Convert(aumx =>
                        ToolStripMenuItemNew(aumx.ToAreaIcon().ToBitmap(ToolStripMenuItemIconSize), aumx.DisplayName().CapitalizeFirst(), (ss, ee) => AxisUnitMode = aumx, AxisUnitMode == aumx));
                tsic_f.Insert(ind, ToolStripMenuItemNew(img, txt, items));
            }
        }

        /// <summary>
        /// Clears and rebuilds the whole menu on every opening: channel items, display flags, then
        /// statistics items, with separators between the groups. SeparatorRemoveAllOdds tidies the
        /// separators, and the opening is cancelled when no item remains.
        /// </summary>
        private void bt_Selector_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            var tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();

            AddMenuItem_ColorChannels(tsic, tsic.Count);
            tsic.SeparatorAddIfNonEmpty();
            AddMenuItem_ShowFlags(tsic, tsic.Count);
            tsic.SeparatorAddIfNonEmpty();
            AddMenuItem_StatisticsItems(tsic, tsic.Count);

            tsic.SeparatorRemoveAllOdds();

            e.Cancel = tsic.Count == 0;
        }

        /// <summary>
        /// A plain click opens the selector menu at the mouse position plus the standard offset, so
        /// the button needs no right click.
        /// </summary>
        private void bt_Selector_Click(object sender, EventArgs e)
        {
            bt_Selector.ContextMenuStrip.Show(Control.MousePosition.Add(BaseControl.ContextMenuStripOffset));
        }
        /// <summary>
        /// Both toggles go through the property setters, so the buttons, the table and the change
        /// events all update.
        /// </summary>
        private void bt_ShowEnabledOnly_Click(object sender, EventArgs e) { ShowEnabledOnly = !ShowEnabledOnly; }
        private void bt_ShowMultiChannel_Click(object sender, EventArgs e) { ShowMultiChannel = !ShowMultiChannel; }
    }
}
