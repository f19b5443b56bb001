/*
 * Shows a measured dose profile as a chart, with a results grid beneath it, for an attached
 * FlatnessSymmetryData object. Attaching data, changing the normalization mode, the cumulative or
 * analysis-line toggles, the axis unit mode, or watched units all call InvalidateData, which only
 * marks es_Update. After its validation period, es_Update raises es_Update_ValidationEvent, which
 * runs UpdateData. UpdateData rebuilds every chart series and the table, passing control writes
 * through InvokeSmart. UpdateDataNow skips the delay and rebuilds at once. GetObjectData and
 * SetObjectData store the chart state and the three display settings under keys built from a
 * prefix, and the button and grid context menus are rebuilt each time they open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using BasicsWinCtrl;

using Basics;
using Numerics;
using Steema.TeeChart;
using System.Drawing;
using System.Drawing.Drawing2D;
using Steema.TeeChart.Styles;
using System.Data;
using System.IO;

namespace FilmQaWinCtrl
{
    using RangeScalar = Basics.RangeScalar;

    public class FlatnessSymmetryProfileWinCtrl : BaseControl, IFlatnessSymmetryDataRef, IRecurSerializable, IPausable, IGraphicsContentControl, IGraphicsContent, IAxisUnitMode
    {
        const int ClassVersion = 1;
        const int LineWidth = 2;
        /// <summary>
        /// Fraction of the profile maximum used for the height of the flatness boundary markers. A
        /// profile peaking at 100 gets markers running from 94 to 106.
        /// </summary>
        const float RangeLineHeightRelative = 0.06f;

        private UnitNumberChartWinCtrl unc_Profile;
        private ButtonWinCtrl bt_ProfileNormalizationMode;
        private DataGridViewWinCtrl dgv_Results;

        private SplitContainerWinCtrl sc_ProfileAndResults;

        /// <summary>
        /// Coalesces any number of InvalidateData calls into one UpdateData after the validation
        /// period. Its Enabled flag also serves as the inverse of Pause.
        /// </summary>
        EventSynchronizer es_Update;
        /// <summary>
        /// Passed to TableData so each grid cell carries the unit short name after the number.
        /// </summary>
        bool UnitWithNumber = true;
        /// <summary>
        /// Delay in milliseconds between the last invalidation and the rebuild the synchronizer
        /// triggers.
        /// </summary>
        int Update_ValidationPeriod_ms = 233;
        /// <summary>
        /// Re-entrance guard for SetObjectData, so that a nested call made while restoring state
        /// returns immediately.
        /// </summary>
        bool SetObjectDataActive = false;

        public FlatnessSymmetryProfileWinCtrl()
        {
            bt_ProfileNormalizationMode = new ButtonWinCtrl();
            bt_ProfileNormalizationMode.ImagePadding = ButtonImagePadding;
            bt_ProfileNormalizationMode.PushButtonMode = false;

            unc_Profile = new UnitNumberChartWinCtrl();
            unc_Profile.LabelChart.Text = txt_Profile;
            unc_Profile.DisplayMode = UnitNumberChartWinCtrl.DisplayModes.Chart;
            // Puts the normalization button at index 0 of the chart's button bar, ahead of the
            // chart's own buttons.
            unc_Profile.ButtonBarWinCtrl.ClientControls = unc_Profile.ButtonBarWinCtrl.ClientControls.InsertRange(0, new Control[] { bt_ProfileNormalizationMode });

            dgv_Results = new DataGridViewWinCtrl();
            dgv_Results.BackColorUsedForGridBackgroundColor = true;
            dgv_Results.DataGridView.AllowUserToAddRows = false;
            dgv_Results.DataGridView.ReadOnly = true;
            dgv_Results.DataGridViewColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgv_Results.Label.Text = "results";
            dgv_Results.ToolTip.SetToolTip(dgv_Results.Label, "Flatness, symmetery and penumbra analysis");

            // The chart is passed as the first panel and the results grid as the second, each with
            // a 50 pixel minimum size.
            sc_ProfileAndResults = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Horizontal, unc_Profile, dgv_Results);
            sc_ProfileAndResults.SplitRatio = 0.49f;
            sc_ProfileAndResults.SplitContainer.Panel1MinSize = 50;
            sc_ProfileAndResults.SplitContainer.Panel2MinSize = 50;
            Controls_Add(sc_ProfileAndResults);

            // The menu is left empty here and filled on every opening by the handler, so its
            // checks and labels always reflect current state.
            bt_ProfileNormalizationMode.ContextMenuStrip = ContextMenuStripNew(bt_ProfileNormalizationMode_ContextMenuStrip_Opening);
            dgv_Results.ContextMenuStrip_Opening += dgv_Results_ContextMenuStrip_Opening;
            unc_Profile.ContextMenuStrip_Chart_Opening += unc_Profile_ContextMenuStrip_Chart_Opening;

            Load += this_Load;
            SizeChanged += UpdateControl;
            Disposed += this_Disposed;
            // Any change to the watched units or their standards triggers a rebuild, so chart axes
            // and table values reappear in the new units.
            UnitsWatchedChanged += InvalidateData;
            UnitsWatchedStandardChanged += InvalidateData;
            bt_ProfileNormalizationMode.Click += bt_ProfileNormalizationMode_Click;

            es_Update = new EventSynchronizer();
            // The synchronizer starts enabled or disabled to match this control; after that only
            // the Pause property changes it.
            es_Update.Enabled = Enabled;
            es_Update.EnableOnInvalidation = false;
            es_Update.ValidationPeriod_ms = Update_ValidationPeriod_ms;
            es_Update.ValidationEvent += es_Update_ValidationEvent;
            es_Update.Owner = this;
            ExceptionInvoker_Add(es_Update);

            // This later assignment replaces the 0.49 ratio set above, so the control opens with
            // the chart taking 0.75 of the height.
            sc_ProfileAndResults.SplitRatio = 0.75f;
            // Fills the watched units and the button icon and tooltip from the defaults: axis mode
            // 0, NoneRangeValue, and no cumulative display.
            UpdateUnitsWatched();
            UpdateButtons();
        }

        /// <summary>
        /// Writes the chart state under "&lt;prefix&gt;_0", then the literal 1 under key 10, the
        /// remembered normalization mode under 11, and the cumulative and analysis-line flags under
        /// 12 and 13. For prefix "fs", the mode goes under "fs_11". The mode is taken from
        /// ProfileNormalizationModeLastKnown, not from the attached data.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            unc_Profile.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 10.ToString(), 1);
            info.AddValue(prefix + 11.ToString(), (int)ProfileNormalizationModeLastKnown);
            info.AddValue(prefix + 12.ToString(), ShowCumulative_);
            info.AddValue(prefix + 13.ToString(), ShowAnalysisLines_);
        }

        /// <summary>
        /// Reads the keys in the same layout GetObjectData writes. The mode goes straight into the
        /// field, with no enum check, button update or change event. The two flags go through their
        /// setters, which update the button, invalidate and raise their events if the value
        /// changed. The flag is reset in finally, so a failed read does not leave later calls
        /// blocked.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            if (SetObjectDataActive)
                return;
            try
            {
                SetObjectDataActive = true;
                prefix += "_";
                unc_Profile.SetObjectData(prefix + 0.ToString(), info, context);
                int iClassVersion = info.GetInt32(prefix + 10.ToString());
                ProfileNormalizationModeLastKnown = (FlatnessSymmetryProfileNormalizationModes)info.GetInt32(prefix + 11.ToString());
                ShowCumulative = info.GetBoolean(prefix + 12.ToString());
                ShowAnalysisLines = info.GetBoolean(prefix + 13.ToString());
            }
            finally
            {
                SetObjectDataActive = false;
            }
            // Invalidates explicitly because the flag setters return early on unchanged values,
            // and so do not always invalidate by themselves.
            if (Loaded)
                InvalidateData();
        }

        /// <summary>
        /// Only the chart is drawn for graphics export; the results grid is not part of the
        /// exported content.
        /// </summary>
        public void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
        {
            unc_Profile.DrawContentToBitmap(Bitmap, BitmapTargetBound);
        }
        public Size ContentSize { get { return unc_Profile.ContentSize; } }
        public Size SizeFromContentSize(Size ContentSize)
        {
            return unc_Profile.SizeFromContentSize(ContentSize);
        }

        /// <summary>
        /// Assigning the same reference does nothing. A new non-null object passes its mode through
        /// ProfileNormalizationMode, and every change invalidates the display and updates the
        /// button. Setting null makes the next UpdateData clear both the chart and the grid.
        /// </summary>
        public FlatnessSymmetryData FlatnessSymmetryData
        {
            get { return FlatnessSymmetryData_; }
            set
            {
                if (FlatnessSymmetryData_ == value)
                    return;

                FlatnessSymmetryData_ = value;
                if (FlatnessSymmetryData_ != null)
                    ProfileNormalizationMode = FlatnessSymmetryData_.ProfileNormalizationMode;
                InvalidateData();
                UpdateButtons();
                if (FlatnessSymmetryDataChanged != null)
                    FlatnessSymmetryDataChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler FlatnessSymmetryDataChanged;

        FlatnessSymmetryData FlatnessSymmetryData_;

        /// <summary>
        /// Pausing disables es_Update, so invalidations are not turned into rebuilds. PauseChanged
        /// subscribers are attached directly to the synchronizer's EnabledChanged event.
        /// </summary>
        public bool Pause { get { return !es_Update.Enabled; } set { bool st = !value; es_Update.Enabled = st; } }
        public event EventHandler PauseChanged { add { es_Update.EnabledChanged += value; } remove { es_Update.EnabledChanged -= value; } }

        /// <summary>
        /// A change replaces the first watched unit, so the chart's horizontal axis follows the new
        /// mode before the rebuild runs.
        /// </summary>
        public AxisUnitModes AxisUnitMode
        {
            get { return AxisUnitMode_; }
            set
            {
                if (AxisUnitMode_ == value)
                    return;

                AxisUnitMode_ = value;
                UpdateUnitsWatched();
                InvalidateData();
                if (AxisUnitModeChanged != null)
                    AxisUnitModeChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler AxisUnitModeChanged;
        AxisUnitModes AxisUnitMode_ = 0;

        /// <summary>
        /// Reads the mode from the attached data when there is one, and otherwise from
        /// ProfileNormalizationModeLastKnown. An undefined value, such as a cast from 99, is
        /// replaced by EqualizeBaseLine before the comparison. With data attached, the data is told
        /// the new mode and RebuiltProfiles is called, so y_Norm is recomputed before the redraw.
        /// Without data, the mode is only remembered.
        /// </summary>
        public FlatnessSymmetryProfileNormalizationModes ProfileNormalizationMode
        {
            get { return FlatnessSymmetryData_ == null ? ProfileNormalizationModeLastKnown : FlatnessSymmetryData_.ProfileNormalizationMode; }
            set
            {
                if (!Enum.IsDefined(typeof(FlatnessSymmetryProfileNormalizationModes), value))
                    value = FlatnessSymmetryProfileNormalizationModes.EqualizeBaseLine;
                if (ProfileNormalizationMode == value)
                    return;

                ProfileNormalizationModeLastKnown = value;
                if (FlatnessSymmetryData_ != null)
                {
                    FlatnessSymmetryData_.ProfileNormalizationMode = value;
                    FlatnessSymmetryData_.RebuiltProfiles();
                    InvalidateData();
                }
                UpdateButtons();
                if (ProfileNormalizationModeChanged != null)
                    ProfileNormalizationModeChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler ProfileNormalizationModeChanged;
        /// <summary>
        /// Used while no data is attached, and the value GetObjectData stores.
        /// </summary>
        FlatnessSymmetryProfileNormalizationModes ProfileNormalizationModeLastKnown = FlatnessSymmetryProfileNormalizationModes.NoneRangeValue;

        /// <summary>
        /// When set, the chart plots a running sum of each profile, and the button shows the
        /// cumulative icon instead of the mode icon.
        /// </summary>
        public bool ShowCumulative
        {
            get { return ShowCumulative_; }
            set
            {
                if (ShowCumulative_ == value)
                    return;
                ShowCumulative_ = value;
                UpdateButtons();
                InvalidateData();
                if (ShowCumulativeChanged != null)
                    ShowCumulativeChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler ShowCumulativeChanged;
        bool ShowCumulative_ = false;

        /// <summary>
        /// When set, UpdateData adds marker series for the flatness boundaries, the half-value
        /// width and both penumbra regions.
        /// </summary>
        public bool ShowAnalysisLines
        {
            get { return ShowAnalysisLines_; }
            set
            {
                if (ShowAnalysisLines_ == value)
                    return;
                ShowAnalysisLines_ = value;
                UpdateButtons();
                InvalidateData();
                if (ShowAnalysisLinesChanged != null)
                    ShowAnalysisLinesChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler ShowAnalysisLinesChanged;
        bool ShowAnalysisLines_ = false;

        const string txt_Profile = "flatness symmetry profile";

        /// <summary>
        /// Ten tooltips, in the same order as the ten property rows TableData produces; UpdateData
        /// assigns entry i to the first cell of grid row i. This reads FlatnessSymmetryData without
        /// a null check, and UpdateData only reads it in its non-null branch. Protocol entries fall
        /// back to "N/A" when no protocol type is set.
        /// </summary>
        public string[] TableDataToolTip
        {
            get
            {
                FlatnessSymmetryData ffsd = FlatnessSymmetryData;
                return new string[]
                {
                    "Full field width at half maximum (FWHM).",
                    "Offset between profile center and isocenter.",
                    (ffsd.ProtocolTypeFlatness != null ? ffsd.ProtocolTypeFlatness.DisplayName() + ": " + ffsd.ProtocolTypeFlatness.Description() : "N/A"),
                    "Width of flattened area used to calcuate field flatness.",
                    "Ratio of maximum dose value and CAX dose.",
                    (ffsd.ProtocolTypeSymmetry != null ? ffsd.ProtocolTypeSymmetry.DisplayName() + ": " + ffsd.ProtocolTypeSymmetry.Description(): "N/A"),
                    "Width of flattened area used to calcuate field symmetry.",
                    "Width of left penumbra region",
                    "Width of right penumbra region",
                    (ffsd.ProtocolTypePenumbra != null ? ffsd.ProtocolTypePenumbra.DisplayName() + ": " + ffsd.ProtocolTypePenumbra.Description() : "N/A"),
                };
            }
        }
        /// <summary>
        /// The first row holds "Property", one capitalized path type name per profile, and
        /// "Average". Each following row holds a label, one value per profile and their average, so
        /// two profiles give four cells per row. Widths that depend on a range come out as NaN when
        /// that range is null. With no profiles the result is an empty array.
        /// </summary>
        public string[][] TableData(bool UnitWithNumber)
        {
            // Fixed to true, so every row ends with an average cell.
            bool ShowAverage = true;
            FlatnessSymmetryData ffsd = FlatnessSymmetryData;
            List<string[]> TableData = new List<string[]>();
            if (ffsd.Profiles.LengthSafe() >= 1)
            {
                IUnitCast uc_Length = UnitSystem[UnitId.Length].Standard;
                IUnitCast uc_RelativeValue = UnitSystem[UnitId.RelativeValue].Standard;
                string uc_Length_ShortName = " " + uc_Length.ShortName;
                string uc_RelativeValue_ShortName = " " + uc_RelativeValue.ShortName;
                // Uses the Detector mode with a Zero2One reference whatever the control's
                // AxisUnitMode is, so the table always reports physical lengths while the chart
                // axis follows the selected mode. Results are treated as SI lengths by
                // LengthToString.
                Func<double, float, double> PixelToLength = (ValPix, ResolutionDpi) => AxisUnitModes.Detector.ToAxisUnitValue(ValPix, ResolutionDpi, RangeScalar.Zero2One);
                // Converts from SI into the standard length unit and formats it with that unit's
                // format string, adding " <short name>" only when units are shown with numbers.
                Func<double, string> LengthToString = ValLength => uc_Length.FromSI(ValLength).ToString(uc_Length.Format) + (UnitWithNumber ? uc_Length_ShortName : string.Empty);
                Func<double, string> RelativeValueToString = ValRelative => uc_RelativeValue.FromSI(ValRelative).ToString(uc_RelativeValue.Format) + (UnitWithNumber ? uc_RelativeValue_ShortName : string.Empty);

                TableData.Add(ffsd.Profiles
                                      .Convert(fspx => fspx.PathType.DisplayName().CapitalizeFirst()).Insert(0, "Property").Append(ShowAverage ? new string[] { "Average" } : new string[0]));

                // Field width is the width of the half-value range, which the tooltip describes as
                // FWHM.
                double[] aValueField = ffsd.Profiles.Convert(fspx => fspx.RangeX_HalfValue == null ? double.NaN : PixelToLength(fspx.RangeX_HalfValue.Width, fspx.ResolutionDpi));
                TableData.Add(aValueField.Convert(dx => LengthToString(dx)).Insert(0, "Field width")
                             .Append(ShowAverage ? new string[] { LengthToString(aValueField.Statistics().Ave) } : new string[0]));

                // Unlike the range-based rows, the offset is converted without a null check
                // because it is a plain number per profile.
                aValueField = ffsd.Profiles.Convert(fspx => PixelToLength(fspx.OffsetCenterToIsoCenterMachine, fspx.ResolutionDpi));
                TableData.Add(aValueField.Convert(dx => LengthToString(dx)).Insert(0, "Offset to isocenter")
                             .Append(ShowAverage ? new string[] { LengthToString(aValueField.Statistics().Ave) } : new string[0]));

                // Flatness and the other ratio rows are already relative values, so they go to
                // RelativeValueToString without any pixel conversion.
                aValueField = ffsd.Profiles.Convert(fspx => fspx.Flatness);
                TableData.Add(aValueField.Convert(dx => RelativeValueToString(dx)).Insert(0, "Flatness")
                             .Append(ShowAverage ? new string[] { RelativeValueToString(aValueField.Statistics().Ave) } : new string[0]));

                aValueField = ffsd.Profiles.Convert(fspx => fspx.FlatnessRangeX == null ? double.NaN : PixelToLength(fspx.FlatnessRangeX.Width, fspx.ResolutionDpi));
                TableData.Add(aValueField.Convert(dx => LengthToString(dx)).Insert(0, "Flattened area")
                             .Append(ShowAverage ? new string[] { LengthToString(aValueField.Statistics().Ave) } : new string[0]));

                aValueField = ffsd.Profiles.Convert(fspx => fspx.FlatnessMaxCaxRatio);
                TableData.Add(aValueField.Convert(dx => RelativeValueToString(dx)).Insert(0, "Flatness max CAX ratio")
                             .Append(ShowAverage ? new string[] { RelativeValueToString(aValueField.Statistics().Ave) } : new string[0]));

                aValueField = ffsd.Profiles.Convert(fspx => fspx.Symmetry);
                TableData.Add(aValueField.Convert(dx => RelativeValueToString(dx)).Insert(0, "Symmetry")
                             .Append(ShowAverage ? new string[] { RelativeValueToString(aValueField.Statistics().Ave) } : new string[0]));

                aValueField = ffsd.Profiles.Convert(fspx => fspx.SymmetryRangeX == null ? double.NaN : PixelToLength(fspx.SymmetryRangeX.Width, fspx.ResolutionDpi));
                TableData.Add(aValueField.Convert(dx => LengthToString(dx)).Insert(0, "Symmetry area")
                             .Append(ShowAverage ? new string[] { LengthToString(aValueField.Statistics().Ave) } : new string[0]));

                aValueField = ffsd.Profiles.Convert(fspx => fspx.PenumbraRangeLeftX == null ? double.NaN : PixelToLength(fspx.PenumbraRangeLeftX.Width, fspx.ResolutionDpi));
                TableData.Add(aValueField.Convert(dx => LengthToString(dx)).Insert(0, "Penumbra left")
                             .Append(ShowAverage ? new string[] { LengthToString(aValueField.Statistics().Ave) } : new string[0]));

                aValueField = ffsd.Profiles.Convert(fspx => fspx.PenumbraRangeRightX == null ? double.NaN : PixelToLength(fspx.PenumbraRangeRightX.Width, fspx.ResolutionDpi));
                TableData.Add(aValueField.Convert(dx => LengthToString(dx)).Insert(0, "Penumbra right")
                             .Append(ShowAverage ? new string[] { LengthToString(aValueField.Statistics().Ave) } : new string[0]));

                aValueField = ffsd.Profiles.Convert(fspx => fspx.PenumbraLengthRatio);
                TableData.Add(aValueField.Convert(dx => RelativeValueToString(dx)).Insert(0, "Penumbra distance ratio")
                             .Append(ShowAverage ? new string[] { RelativeValueToString(aValueField.Statistics().Ave) } : new string[0]));
            }
            return TableData.ToArray();
        }

        /// <summary>
        /// The first entry depends on AxisUnitMode. The color channel, length and relative value
        /// units are always watched, because the chart's vertical axis and the table use them.
        /// </summary>
        void UpdateUnitsWatched()
        {
            UnitsWatched = new IUnitId[]
            {
                    AxisUnitMode.ToUnitId(),
                    UnitId.ColorChannel,
                    UnitId.Length,
                    UnitId.RelativeValue,
            };
        }

        void UpdateButtons()
        {
            // The icon and tooltip text are computed on the calling thread; only the assignment to
            // the button is passed through InvokeSmart.
            Image img_ProfileNormalizationMode = ShowCumulative ? Resources.Icons.PreDef.DoseProfileCumulative.ToBitmap(ComboBoxItemIconSize) : ProfileNormalizationMode.ToImage(ComboBoxItemIconSize);
            string txt_ProfileNormalizationMode = "Profile normalization mode\nClick to change how the profile data are normalized.\nRight click to select from context menu.\n\n" +
                                                  "Selected: " + ProfileNormalizationMode.DisplayName() + "\n  " + ProfileNormalizationMode.ToolTipText();
            InvokeSmart((ss, ee) =>
            {
                bt_ProfileNormalizationMode.Image = img_ProfileNormalizationMode;
                bt_ProfileNormalizationMode.ToolTip_Caption = txt_ProfileNormalizationMode;
            });
        }

        public UnitNumberChartWinCtrl UnitNumberChartWinCtrl { get { return unc_Profile; } }

        /// <summary>
        /// The split container is sized to the full client area; this runs on Load and on every
        /// size change.
        /// </summary>
        void UpdateControl()
        {
            sc_ProfileAndResults.Size = ClientSize;
        }
        void UpdateControl(object s, EventArgs e) { UpdateControl(); }

        void InvalidateData(object ss, EventArgs ee) { InvalidateData(); }
        /// <summary>
        /// Only marks the synchronizer; the actual rebuild happens later in
        /// es_Update_ValidationEvent, unless UpdateDataNow runs first.
        /// </summary>
        void InvalidateData() { es_Update.Invalidate(); }
        /// <summary>
        /// Chart and table are filled in separate try blocks, so an exception while building series
        /// still lets the table update, and the reverse. Both failures are reported through
        /// ExceptionRequest rather than thrown.
        /// </summary>
        void UpdateData()
        {
            FlatnessSymmetryData fsd = FlatnessSymmetryData;
            if (fsd == null)
                UpdateData_ClearAll();
            else
            {
                try
                {
                    unc_Profile.DataSource_Clear();
                    // The vertical axis unit is chosen by mode. Mode 0 uses the color channel
                    // unit. NoneRangeValue uses the first path's bitmap unit when a path exists.
                    // Every other case uses the reduced unit.
                    unc_Profile.DataSource_Label("Flatness symmetry profile", UnitSystem[AxisUnitMode.ToUnitId()],
                                                              ProfileNormalizationMode == 0 ? UnitSystem[UnitId.ColorChannel] :
                                                              ProfileNormalizationMode == FlatnessSymmetryProfileNormalizationModes.NoneRangeValue && fsd.ProfilePath.LengthSafe() > 0 ? UnitSystem[fsd.ProfilePath[0].BitmapManagedUnitId] : UnitSystem[UnitId.Reduced],
                                                              "position",
                                                              ProfileNormalizationMode.DisplayProfileName(),
                                                              "pos",
                                                              ProfileNormalizationMode.DisplayProfileShortName(fsd.ProfilePath.LengthSafe() > 0 ? fsd.ProfilePath[0].BitmapManagedUnitId.Name : string.Empty));
                    if (fsd.Profiles.LengthSafe() >= 1)
                    {
                        // The first path's bitmap width and its horizontal DPI serve as the
                        // reference for every profile's x conversion, so all profiles are plotted
                        // on the first path's scale.
                        RangeScalar ReferenceRange = new RangeScalar(0, fsd.ProfilePath[0].BitmapManagedSize.Width);
                        double ResolutionDpi = fsd.ProfilePath[0].BitmapManagedResolutionDpi.X;

                        var ColorsUserDef = PicketFenceSingleProfileWinCtrl.ColorsUserDef;
                        var PointerStylesChart = new List<PointerStyles>();
                        var ColorsUserDefChart = new List<Color>();
                        // The pointer style list starts with one entry before any series, so at
                        // the end it holds one more element than the color list.
                        PointerStylesChart.Add(PointerStyles.Nothing);
                        for (int iProfile = 0; iProfile < fsd.Profiles.Length; ++iProfile)
                        {
                            var p = fsd.Profiles[iProfile];
                            // A profile with no x values gets no series. iProfile still advances,
                            // so the color index and the AnalysisPathTypeArray lookup stay tied to
                            // the profile index.
                            if (p.x.LengthSafe() > 0)
                            {
                                double[] y = p.y_Norm;
                                // Running sum of the normalized values: y = [1, 2, 3] becomes [1,
                                // 3, 6]. The cumulative view skips the normalization-mode
                                // rescaling in the else branch.
                                if (ShowCumulative && y.LengthSafe() > 0)
                                {
                                    var yNew = new double[y.Length];
                                    yNew[0] = y[0];
                                    for (int i = 1; i < y.Length; ++i)
                                        yNew[i] = yNew[i - 1] + y[i];
                                    y = yNew;
                                }
                                else
                                    switch (ProfileNormalizationMode)
                                    {
                                        case FlatnessSymmetryProfileNormalizationModes.NoneRangeValue:
                                            // For NoneRangeValue the normalized values are mapped
                                            // back onto the first path's bitmap value range with
                                            // ScaleFrom01, so the curve is plotted in raw bitmap
                                            // units.
                                            y = y.Convert(dx => fsd.ProfilePath[0].BitmapManagedRange.ScaleFrom01(dx));
                                            break;
                                    }
                                PointerStylesChart.Add(PointerStyles.Nothing);
                                // The value range of the plotted curve, cumulative or not, is used
                                // below to set the height of the flatness markers.
                                IRangeScalar rs = y.ToRange();
                                unc_Profile.DataSource_Value(fsd.AnalysisPathTypeArray[iProfile].DisplayName() + " path",
                                                             p.x.Convert(dx => AxisUnitMode.ToAxisUnitValue(dx, ResolutionDpi, ReferenceRange)),
                                                             y,
                                                             false, 2, DashStyle.Solid);
                                // Colors cycle through the palette by profile index; with four
                                // colors, profile 5 reuses color 1.
                                ColorsUserDefChart.Add(ColorsUserDef[iProfile % ColorsUserDef.Length]);

                                if (ShowAnalysisLines)
                                {
                                    // The vertical span for the flatness markers is taken from the
                                    // maximum of the plotted curve, so the markers sit just around
                                    // the curve's top.
                                    RangeScalar rsMinMax = new RangeScalar((1 - RangeLineHeightRelative) * rs.Max, (1 + RangeLineHeightRelative) * rs.Max);
                                    if (p.FlatnessRangeX != null)
                                    {
                                    PointerStylesChart.Add(PointerStyles.Nothing);
                                    ColorsUserDefChart.Add(ColorsUserDef[iProfile % ColorsUserDef.Length].Lighten(32));
                                    // Each flatness boundary is drawn as a vertical dotted line:
                                    // both points share the same x, and the y values come from
                                    // rsMinMax.
                                    unc_Profile.DataSource_Value(fsd.AnalysisPathTypeArray[iProfile].DisplayName() + " min",
                                                                 new double[] { p.FlatnessRangeX.Min, p.FlatnessRangeX.Min }.Convert(dx => AxisUnitMode.ToAxisUnitValue(dx, ResolutionDpi, ReferenceRange)),
                                                                 rsMinMax.ToArray(), false, 2, DashStyle.Dot);
                                    PointerStylesChart.Add(PointerStyles.Nothing);
                                    ColorsUserDefChart.Add(ColorsUserDef[iProfile % ColorsUserDef.Length].Lighten(32));
                                    unc_Profile.DataSource_Value(fsd.AnalysisPathTypeArray[iProfile].DisplayName() + " max",
                                                                 new double[] { p.FlatnessRangeX.Max, p.FlatnessRangeX.Max }.Convert(dx => AxisUnitMode.ToAxisUnitValue(dx, ResolutionDpi, ReferenceRange)),
                                                                 rsMinMax.ToArray(), false, 2, DashStyle.Dot);
                                    }
                                    if (p.RangeX_HalfValue != null)
                                    {
                                    PointerStylesChart.Add(PointerStyles.Nothing);
                                    ColorsUserDefChart.Add(ColorsUserDef[iProfile % ColorsUserDef.Length].Darken(32));
                                    // Draws a horizontal dotted line at Y_HalfValue between the
                                    // two x positions of the half-value range, marking the field
                                    // width that the table reports.
                                    unc_Profile.DataSource_Value(fsd.AnalysisPathTypeArray[iProfile].DisplayName() + " half range",
                                                                 p.RangeX_HalfValue.ToArray().Convert(dx => AxisUnitMode.ToAxisUnitValue(dx, ResolutionDpi, ReferenceRange)),
                                                                 new double[] { p.Y_HalfValue, p.Y_HalfValue },
                                                                 false, 2, DashStyle.Dot);
                                    }


                                    if (p.PenumbraRangeLeftX != null)
                                    {
                                    PointerStylesChart.Add(PointerStyles.Nothing);
                                    ColorsUserDefChart.Add(ColorsUserDef[iProfile % ColorsUserDef.Length].Blend(Color.Orange, 0.5f));
                                    // Taking ToArray as [Min, Max], the x list becomes [Min, Min,
                                    // Max, Max, Min]. Paired with y [YMax, YMin, YMin, YMax,
                                    // YMax], this traces a closed rectangle around the left
                                    // penumbra.
                                    unc_Profile.DataSource_Value(fsd.AnalysisPathTypeArray[iProfile].DisplayName() + " penumbra left",
                                                                 p.PenumbraRangeLeftX.ToArray()
                                                                    .InsertRange(1, p.PenumbraRangeLeftX.ToArray())
                                                                    .Append(new double[] { p.PenumbraRangeLeftX.Min })
                                                                    .Convert(dx => AxisUnitMode.ToAxisUnitValue(dx, ResolutionDpi, ReferenceRange)),
                                                                 new double[] { p.PenumbraRangeLeftY.Max, p.PenumbraRangeLeftY.Min, p.PenumbraRangeLeftY.Min, p.PenumbraRangeLeftY.Max, p.PenumbraRangeLeftY.Max },
                                                                 false, 2, DashStyle.Dash);
                                    }

                                    if (p.PenumbraRangeRightX != null)
                                    {
                                    PointerStylesChart.Add(PointerStyles.Nothing);
                                    ColorsUserDefChart.Add(ColorsUserDef[iProfile % ColorsUserDef.Length].Blend(Color.Orange, 0.5f));
                                    // Builds the same closed rectangle for the right penumbra,
                                    // from its own x and y ranges.
                                    unc_Profile.DataSource_Value(fsd.AnalysisPathTypeArray[iProfile].DisplayName() + " penumbra right",
                                                                 p.PenumbraRangeRightX.ToArray()
                                                                    .InsertRange(1, p.PenumbraRangeRightX.ToArray())
                                                                    .Append(new double[] { p.PenumbraRangeRightX.Min })
                                                                    .Convert(dx => AxisUnitMode.ToAxisUnitValue(dx, ResolutionDpi, ReferenceRange)),
                                                                 new double[] { p.PenumbraRangeRightY.Max, p.PenumbraRangeRightY.Min, p.PenumbraRangeRightY.Min, p.PenumbraRangeRightY.Max, p.PenumbraRangeRightY.Max },
                                                                 false, 2, DashStyle.Dash);
                                    }
                                }
                            }
                        }

                        // Colors and pointer styles are assigned only after every series exists,
                        // and UserDef mode makes the chart use these lists instead of its own
                        // defaults.
                        unc_Profile.ColorsUserDef = ColorsUserDefChart.ToArray();
                        unc_Profile.PointerStyles = PointerStylesChart.ToArray();
                        unc_Profile.PointerMode = UnitNumberChartWinCtrl.PointerModes.UserDef;
                        InvokeSmart((ss, ee) => unc_Profile.DataSource_Update());
                    }
                }
                catch (Exception exc)
                {
                    ExceptionRequest(GetType().Name + ".UpdateData: Exception assigning chart data.", exc);
                }
                try
                {
                    // The table and tooltips are built before InvokeSmart; only the grid
                    // assignment and tooltip writes are passed through it.
                    string[][] TableData = this.TableData(UnitWithNumber);
                    string[] TableDataToolTip = this.TableDataToolTip;
                    InvokeSmart((ss, ee) =>
                    {
                        dgv_Results.DataSource = DataGridViewWinCtrl.DataTableFromString(DataGridViewWinCtrl.StringArrayToStringMatrix(TableData), true);
                        // Assigns tooltip i to the first cell of grid row i, which relies on
                        // TableDataToolTip listing the rows in TableData's order.
                        TableDataToolTip.Iterate((sx, ix) => dgv_Results.DataGridView.Rows[ix].Cells[0].ToolTipText = sx);
                    });
                }
                catch (Exception exc)
                {
                    ExceptionRequest(GetType().Name + ".UpdateData: Exception assigning grid data.", exc);
                }
            }
        }
        /// <summary>
        /// Clears the chart values and detaches the grid's data source, leaving both empty while no
        /// data is attached.
        /// </summary>
        private void UpdateData_ClearAll()
        {
            InvokeSmart((s, e) =>
            {
                unc_Profile.DataSource_ValueClear();
                dgv_Results.DataSource = null;
            });
        }

        bool UpdateDataNowActive = false;
        /// <summary>
        /// Cancels any pending invalidation first, so the synchronizer does not repeat this rebuild
        /// after its period. The flag makes nested calls return while a rebuild is running.
        /// </summary>
        public void UpdateDataNow()
        {
            if (UpdateDataNowActive)
                return;
            UpdateDataNowActive = true;

            try
            {
                es_Update.CancelInvalidation();
                UpdateData();
            }
            finally
            {
                UpdateDataNowActive = false;
            }
        }

        /// <summary>
        /// Clamps pos to the range 0 to Count: pos -3 becomes 0, and pos 10 with four items becomes
        /// 4. Inserts one submenu with an item per enum value, checked for the current mode, and
        /// returns how many items were added.
        /// </summary>
        public int AddMenuItem_ProfileNormalizationMode(ToolStripItemCollection tsic, int pos)
        {
            int posInit = tsic.Count;
            pos = pos.Max(0).Min(posInit);

            tsic.Insert(pos++, ToolStripMenuItemNew(ProfileNormalizationMode.ToImage(ToolStripMenuItemIconSize),
                                             "Profile normalization",
                                             (Enum.GetValues(typeof(FlatnessSymmetryProfileNormalizationModes)) as FlatnessSymmetryProfileNormalizationModes[]).
                                                                      Convert
                                                                       (pnmx => ToolStripMenuItemNew(pnmx.ToImage(ToolStripMenuItemIconSize),
                                                                                                     pnmx.DisplayName().CapitalizeFirst(),
                                                                                                     (ss, ee) => ProfileNormalizationMode = pnmx,
                                                                                                     ProfileNormalizationMode == pnmx,
                                                                                                     true,
                                                                                                     pnmx.ToolTipText()))));
            return tsic.Count - posInit;
        }
        /// <summary>
        /// The item is enabled only if data is attached when the menu is built. Clicking it shows
        /// the save dialog, calls Update to repaint before the write, serializes the data, and
        /// stores the chosen folder as the dialog's next initial directory.
        /// </summary>
        public int AddMenuItem_SaveFlatnessSymmetryData(ToolStripItemCollection tsic, int pos)
        {
            int posInit = tsic.Count;
            pos = pos.Max(0).Min(posInit);

            tsic.Insert(pos++, ToolStripMenuItemNew( Resources.Icons.PreDef.FlatnessSymmetry.ToBitmap(ToolStripMenuItemIconSize).
                                                     Overlay(Resources.Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft), 
                                                     "Save flatness symmetry data", 
                                                     (ss, ee) => 
                                                     {
                                                         ProgressStatusRequest("Accessing file dialog ...");
                                                         SaveFileDialog sfd = FileDialogsFilmQa.FlatnessSymmetryDataFileSaveDialog;
                                                         if (sfd.ShowDialog() == DialogResult.OK)
                                                         { 
                                                             Update();
                                                             FlatnessSymmetryData fsd = FlatnessSymmetryData;
                                                             string sFileName = sfd.FileName;
                                                             RecurSerializable.SerializeToFile(sFileName, fsd);
                                                             sfd.InitialDirectory = Path.GetDirectoryName(sFileName);
                                                             ProgressStatusRequest("Flatness symmetry data written to '" + sfd.FileName + "'.");
                                                         }
                                                     },
                                                     false, FlatnessSymmetryData != null, "Save binary flatness symmetry data."));
            return tsic.Count - posInit;
        }

        void bt_ProfileNormalizationMode_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // Cleared and rebuilt on every opening: the mode submenu, a separator, then toggles
            // for the cumulative view and the analysis lines. Their labels and icons describe the
            // state each toggle switches to.
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();
            AddMenuItem_ProfileNormalizationMode(tsic, tsic.Count);
            tsic.SeparatorAdd();
            tsic.Add(ToolStripMenuItemNew(ShowCumulative ? Resources.Icons.PreDef.DoseProfile.ToBitmap(ComboBoxItemIconSize) : Resources.Icons.PreDef.DoseProfileCumulative.ToBitmap(ComboBoxItemIconSize),
                                          ShowCumulative ? "Show direct profile" : "Show cumulative profile",
                                          (ss, ee) => ShowCumulative = !ShowCumulative,
                                          false, true,
                                          "Toggles between direct and cumulative profile data.\n\n" +
                                          "Selected: " + (ShowCumulative ? "Cumulative data" : "Direct profile data")));
            tsic.Add(ToolStripMenuItemNew(ShowAnalysisLines ? Resources.Icons.PreDef.DoseProfile.ToBitmap(ComboBoxItemIconSize) : Resources.Icons.PreDef.DoseProfileAnalysisLines.ToBitmap(ComboBoxItemIconSize),
                                          (ShowAnalysisLines ? "Hide" : "Show") + " analysis data",
                                          (ss, ee) => ShowAnalysisLines = !ShowAnalysisLines,
                                          ShowAnalysisLines));
        }
        /// <summary>
        /// Inserts the length and relative-value unit selectors and their format items at the top,
        /// followed by a separator. The save item is placed right after the "Copy table" entry.
        /// </summary>
        void dgv_Results_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            int pos = 0;
            tsic.Insert(pos++, UnitWinCtrl.ToolStripMenuItemFromUnit(UnitSystem[UnitId.Length]));
            tsic.Insert(pos++, UnitWinCtrl.ToolStripMenuItemFromUnit(UnitSystem[UnitId.RelativeValue]));
            tsic.Insert(pos++, UnitWinCtrl.ToolStripMenuItemFromUnitFormat("Format " + UnitId.Length.Name, UnitSystem[UnitId.Length]));
            tsic.Insert(pos++, UnitWinCtrl.ToolStripMenuItemFromUnitFormat("Format " + UnitId.RelativeValue.Name, UnitSystem[UnitId.RelativeValue]));
            tsic.SeparatorAdd(pos++);

            pos = ToolStripItemIdxFromText("Copy table", tsic) +1;
            if (pos >= 0)
                AddMenuItem_SaveFlatnessSymmetryData(tsic, pos);
        }
        /// <summary>
        /// Places the save item right after the chart menu's "Save table" entry.
        /// </summary>
        void unc_Profile_ContextMenuStrip_Chart_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;

            int pos = ToolStripItemIdxFromText("Save table", tsic) + 1;
            if (pos >= 0)
                AddMenuItem_SaveFlatnessSymmetryData(tsic, pos);
        }

        void this_Load(object sender, EventArgs e)
        {
            UpdateControl();
        }
        /// <summary>
        /// Disposes the synchronizer once and clears the reference, so a repeated Disposed event
        /// does nothing.
        /// </summary>
        void this_Disposed(object sender, EventArgs e)
        {
            if (es_Update != null)
            {
                if (!es_Update.Disposed)
                    es_Update.Dispose();
                es_Update = null;
            }
        }

        void BitmapManaged_BitmapChanged(object sender, EventArgs args) { InvalidateData(); }
        /// <summary>
        /// Waits 10 ms, then rebuilds. Any exception is swallowed here; failures inside the two
        /// blocks of UpdateData are already reported through ExceptionRequest.
        /// </summary>
        void es_Update_ValidationEvent(object sender, EventArgs e)
        {
            try
            {
                System.Threading.Thread.Sleep(10);
                UpdateData();
            }
            catch
            {
                // do nothing because we can't do anything from within another thread
            }
        }

        /// <summary>
        /// A left click opens the same context menu that a right click shows, at the mouse position
        /// shifted by ContextMenuStripOffset.
        /// </summary>
        void bt_ProfileNormalizationMode_Click(object sender, EventArgs e)
        {
            bt_ProfileNormalizationMode.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));
        }
    }
}
