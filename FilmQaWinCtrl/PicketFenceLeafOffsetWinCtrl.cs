/*
 * Draws a picket fence leaf analysis chart with one column per selected picket line (beam), where
 * each selected MLC leaf's opening range is drawn relative to the beam position. Fill colors come
 * from comparing each leaf's opening width with a two-value threshold range and its absolute
 * center bias with one threshold. Display settings are properties whose setters repaint and raise
 * change events. The context menu is rebuilt from the AddMenuItem_* helpers each time it opens,
 * and its items read and write those properties, sometimes through lazily created, reused dialogs.
 * this_Paint lays out captions and labels, shrinks the drawing rectangle and stores it in
 * LeafRectangle, which HitTest and the mouse-move tooltip later use to map a mouse point back to
 * leaf and beam positions. Settings persist through GetObjectData/SetObjectData under numbered
 * keys plus a class version.
 */
using Basics;
using BasicsWinCtrl;
using Numerics;
using Resources;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// The control is also a serializable settings holder (IRecurSerializable), a graphics content
    /// source for bitmap export and a unit-mode aware control. Most state lives in backing fields
    /// with a trailing underscore, and the public properties guard against no-op assignments before
    /// invalidating.
    /// </summary>
    public class PicketFenceLeafOffsetWinCtrl : BaseControl, IPicketFenceLeafAnalysisDataRef, IRecurSerializable, IGraphicsContentControl, IGraphicsContent, IAxisUnitMode
    {
        /// <summary>
        /// When true, mouse enter and leave clear ToolTip_Caption and mouse move fills it with the
        /// data of the leaf under the cursor. The constructor turns it on, and it is persisted
        /// under key 26.
        /// </summary>
        public bool ToolTipLeafData { get; set; }

        /// <summary>
        /// Written under key 0 by GetObjectData. SetObjectData branches on the stored value: below
        /// 1, key 17 holds a single width number, and below 2, key 22 holds the mid color and no
        /// low color exists.
        /// </summary>
        const int ClassVersion = 2;
        /// <summary>
        /// Column separator handed to LeafOpeningRangeToCsv by the "Copy table" item; it is a tab
        /// character.
        /// </summary>
        const string HyphenCSV = "\t";
        const int TickLength = 5;
        const int TickLabelOffset = 4;

        /// <summary>
        /// Initial value of OffsetRange_m_ for every new instance, symmetric around 0, which is the
        /// beam position in the drawn columns.
        /// </summary>
        static IRangeScalar OffsetRangeDefault_m = new RangeScalar(-0.004, 0.004);

        /// <summary>
        /// Candidate half-widths for the "Displayed leaf offset range" submenu. Each is converted
        /// with AxisUnitMode.ToAxisUnitValue, rounded in the display unit and deduplicated, then
        /// offered as a symmetric range [-x, x]. OffsetRangeBiasLow_m also checks membership here
        /// to decide whether a value goes into its history.
        /// </summary>
        static double[] OffsetRangePreDef = new double[]
        {
            0.5, 0.75,
            1, 1.2, 1.5, 2, 2.5,
            3, 4, 5, 6, 7, 8, 9,
            10, 12, 15, 20, 25, 30, 40, 50, 60, 80, 100
        };
        /// <summary>
        /// Upper ends of candidate width threshold ranges. Each value dx becomes [0, dx] in the
        /// "Threshold leaf opening width" submenu, merged with the width history. Entries repeated
        /// here collapse into one after the duplicate removal done there.
        /// </summary>
        static double[] OffsetWidthPreDef = new double[]
        {
            0.001, 0.002, 0.005,
            0.001, 0.0015, 0.002, 0.0025, 0.003, 0.004, 0.005, 0.006, 0.007, 0.008, 0.01
        };
        /// <summary>
        /// Candidate center bias thresholds for the "Threshold leaf opening bias" submenu. They are
        /// converted to pixels and then to the axis unit, NaN values are dropped, and values within
        /// 1 % of each other are merged before sorting.
        /// </summary>
        static double[] OffsetBiasPreDef = new double[]
        {
            0.0001, 0.0002, 0.0003, 0.0005,
            0.001, 0.002, 0.0025, 0.003, 0.005, 0.0075, 0.001, 0.0015, 0.002, 0.003, 0.004, 0.005
        };

        /// <summary>
        /// Swatch lists for the Colors submenu. They are static, so the InsertIfNotExists calls in
        /// the color setters, which put a newly chosen color at the front when it is absent, change
        /// the lists seen by every instance of this control.
        /// </summary>
        static Color[] ColorLowPredDef = new Color[] { Color.Purple, Color.BlueViolet, Color.Red, Color.Orange };
        static Color[] ColorMidPredDef = new Color[] { Color.Green, Color.Blue, Color.YellowGreen, Color.LightGray, Color.LightYellow };
        static Color[] ColorHighPredDef = new Color[] { Color.Red, Color.Orange, Color.Purple, Color.BlueViolet };
        static Color[] ColorChartBackPredDef = new Color[] { Color.White, Color.LightGray, Color.LemonChiffon, Color.Beige };
        static Color[] ColorCenterPredDef = new Color[] { Color.Red, Color.Black, Color.Purple, Color.Blue };

        /// <summary>
        /// Result of HitTest. LeafIndex and BeamIndex are values taken from the analysis index
        /// arrays, while LeafIndexIndex and BeamIndexIndex are positions in those arrays and are
        /// what LeafOpeningRange is indexed with. All four are -1 when the point is outside the
        /// leaf area or no data fits.
        /// </summary>
        public class HitTestInfo
        {
            public int LeafIndex;
            public int LeafIndexIndex;
            public int BeamIndex;
            public int BeamIndexIndex;

            public bool InLeafArea;
        }

        /// <summary>
        /// Cached dialog behind RangeScalarDialog; stays null until first use.
        /// </summary>
        InputDialog RangeScalarDialog_;
        /// <summary>
        /// Builds the dialog on first access, centered on the parent form as it is at that moment.
        /// On every access it resets the editor's unit id to the current AxisUnitMode and calls
        /// CopyFrom(this) before returning, so callers only need to set the value.
        /// </summary>
        InputDialog RangeScalarDialog
        {
            get
            {
                if (RangeScalarDialog_ == null)
                {
                    var rswc = new RangeScalarWinCtrl();
                    rswc.LabelText = "leaf range";
                    rswc.HeightAutoAdapt = true;
                    rswc.UnitId = AxisUnitModes.pix.ToUnitId();
                    RangeScalarDialog_ = new InputDialog(rswc, "Enter leaf offset range.  Display range of the leaf area per beam.  Position of cooresponding beam is at 0.");
                    RangeScalarDialog_.Text = "Leaf range";
                    RangeScalarDialog_.SizeAutoAdapt = true;
                    RangeScalarDialog_.Width = 300;
                    RangeScalarDialog_.CenterToForm(ParentForm);
                }
                (RangeScalarDialog_.InputWinCtrl.ClientControl as RangeScalarWinCtrl).UnitId = AxisUnitMode.ToUnitId();
                RangeScalarDialog_.CopyFrom(this);
                return RangeScalarDialog_;
            }
        }

        /// <summary>
        /// Cached slider dialog for the width thresholds; created by the property below on first
        /// access.
        /// </summary>
        RangeScalarAxisUnitSliderDialog UnitNumberWidthTresholdDialog_;
        /// <summary>
        /// Created once with its own context menu, which offers only the continuous-color toggle.
        /// On every access the slider gets the current unit mode and resolution and a value range
        /// of 0 to the average line distance at the iso center, or 0 to 100 when no picket fence
        /// data is loaded.
        /// </summary>
        RangeScalarAxisUnitSliderDialog UnitNumberWidthTresholdDialog
        {
            get
            {
                if (UnitNumberWidthTresholdDialog_ == null)
                {
                    UnitNumberWidthTresholdDialog_ = new RangeScalarAxisUnitSliderDialog();
                    UnitNumberWidthTresholdDialog_.Text = "Leaf range color threshold range";
                    UnitNumberWidthTresholdDialog_.SizeAutoAdapt = true;
                    UnitNumberWidthTresholdDialog_.CenterToForm(ParentForm);
                    UnitNumberWidthTresholdDialog_.RangeScalarAxisUnitSliderWinCtrl.ContextMenuStrip = ContextMenuStripNew(UnitNumberWidthTresholdDialog_RangeScalarAxisUnitSliderWinCtrl_ContextMenuStrip_Opening);
                }
                var pfd = PicketFenceLeafAnalysisData?.PicketFenceData;
                IRangeScalar valueRange = new RangeScalar(0, pfd != null ? pfd.LinesDistanceStatisticsAtIsoCenter().Ave : 100);
                var raswc = UnitNumberWidthTresholdDialog_.RangeScalarAxisUnitSliderWinCtrl;
                raswc.AxisUnitMode = AxisUnitMode;
                raswc.ResolutionDpi = ResolutionDpi;
                raswc.ValueRange = valueRange;
                UnitNumberWidthTresholdDialog_.CopyFrom(this);
                return UnitNumberWidthTresholdDialog_;
            }
        }

        /// <summary>
        /// Cached number dialog for the bias threshold; created by the property below on first
        /// access.
        /// </summary>
        InputDialog UnitNumberBiasTresholdDialog_;
        /// <summary>
        /// Created once. On every access the editor gets the current unit mode and resolution and a
        /// value range of 0 to the managed bitmap width, or 0 to 500 without data. The caller then
        /// writes the current value and reads it back on OK.
        /// </summary>
        InputDialog UnitNumberBiasTresholdDialog
        {
            get
            {
                if (UnitNumberBiasTresholdDialog_ == null)
                {
                    var aunwc = new AxisUnitNumberWinCtrl();
                    aunwc.LabelText = "leaf range bias color threshold";
                    aunwc.HeightAutoAdapt = true;
                    UnitNumberBiasTresholdDialog_ = new InputDialog(aunwc, "Enter leaf range bias threshold to change color.");
                    UnitNumberBiasTresholdDialog_.Text = "Leaf range bias color threshold";
                    UnitNumberBiasTresholdDialog_.SizeAutoAdapt = true;
                    UnitNumberBiasTresholdDialog_.Width = 200;
                    UnitNumberBiasTresholdDialog_.CenterToForm(ParentForm);
                }
                var pfd = PicketFenceLeafAnalysisData?.PicketFenceData;
                IRangeScalar valueRange = new RangeScalar(0, pfd != null ? pfd.BitmapManagedSize.Width : 500);
                var ctrl = UnitNumberBiasTresholdDialog_.InputWinCtrl.ClientControl as AxisUnitNumberWinCtrl;
                ctrl.AxisUnitMode = AxisUnitMode;
                ctrl.ResolutionDpi = ResolutionDpi;
                ctrl.ValueRange = valueRange;
                UnitNumberBiasTresholdDialog_.CopyFrom(this);
                return UnitNumberBiasTresholdDialog_;
            }
        }

        /// <summary>
        /// Backing field of the analysis data; this_Paint, HitTest, the tooltip and the menus all
        /// read it through the property.
        /// </summary>
        PicketFenceLeafAnalysisData PicketFenceLeafAnalysisData_;
        public PicketFenceLeafAnalysisData PicketFenceLeafAnalysisData
        {
            get => PicketFenceLeafAnalysisData_;
            set
            {
                // object.Equals also covers null against null, so clearing an already empty
                // control does not repaint or raise the event.
                if (object.Equals(PicketFenceLeafAnalysisData_, value)) return;

                PicketFenceLeafAnalysisData_ = value;
                Invalidate();
                PicketFenceLeafAnalysisDataChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler PicketFenceLeafAnalysisDataChanged;

        /// <summary>
        /// Defaults to millimetres. It selects how offsets are labeled and converted in the menus,
        /// tooltip and axis labels, not how the thresholds are stored.
        /// </summary>
        AxisUnitModes AxisUnitMode_ = AxisUnitModes.mm;
        public AxisUnitModes AxisUnitMode
        {
            get => AxisUnitMode_;
            set
            {
                if (AxisUnitMode_ == value) return;

                AxisUnitMode_ = value;
                // Keeps the base control's watched unit list in step with the mode, so unit format
                // menus and watched-unit events refer to the displayed unit.
                UpdateUnitsWatched();
                Invalidate();
                AxisUnitModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler AxisUnitModeChanged;

        /// <summary>
        /// PenText and BrushText take their color from UpdateColor, and PenGrid takes ForeColor.
        /// All three are created in the constructor before UpdateColor first runs.
        /// </summary>
        Pen PenText;
        Pen PenGrid;
        SolidBrush BrushText;

        /// <summary>
        /// Used for the chart area only in UserDefined mode; otherwise this_Paint fills with a
        /// freshly made brush.
        /// </summary>
        SolidBrush BrushChartBack;
        /// <summary>
        /// Assigning a color also switches ColorChartBackMode to UserDefined and adds the color to
        /// the chart back swatches.
        /// </summary>
        public Color ColorChartBack
        {
            get => BrushChartBack.Color;
            set
            {
                if (ColorChartBack == value) return;

                BrushChartBack.Color = value;
                ColorChartBackPredDef = ColorChartBackPredDef?.InsertIfNotExists(0, value);
                ColorChartBackMode = ColorChartBackModes.UserDefined;
                Invalidate();
                ColorChartBackChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ColorChartBackChanged;

        ColorChartBackModes ColorChartBackMode_ = ColorChartBackModes.SystemColor;
        /// <summary>
        /// The setter repaints through UpdateColor, which also picks the text color for the new
        /// mode.
        /// </summary>
        public ColorChartBackModes ColorChartBackMode
        {
            get => ColorChartBackMode_;
            set
            {
                if (ColorChartBackMode == value) return;

                ColorChartBackMode_ = value;
                UpdateColor();
            }
        }
        /// <summary>
        /// UserDefined paints with ColorChartBack. FromBackColor blends SystemColors.Control toward
        /// BackColor by 0.87 in this_Paint, and SystemColor paints SystemColors.Control. Text is
        /// drawn in SystemColors.ControlText only in SystemColor mode and in ForeColor otherwise.
        /// </summary>
        public enum ColorChartBackModes
        {
            UserDefined,
            FromBackColor,
            SystemColor,
        }


        /// <summary>
        /// Dotted pen that MlcData.DrawMLC uses for leaf center lines.
        /// </summary>
        Pen PenLeafCenter;
        public Color ColorLeafCenter
        {
            get => PenLeafCenter.Color;
            set
            {
                if (ColorLeafCenter == value) return;

                PenLeafCenter.Color = value;
                ColorCenterPredDef = ColorCenterPredDef?.InsertIfNotExists(0, value);
                Invalidate();
                ColorLeafCenterChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ColorLeafCenterChanged;

        /// <summary>
        /// Dotted pen for the vertical line marking offset 0 in each beam column.
        /// </summary>
        Pen PenBeamCenter;
        public Color ColorBeamCenter
        {
            get => PenBeamCenter.Color;
            set
            {
                if (ColorBeamCenter == value) return;

                PenBeamCenter.Color = value;
                Invalidate();
                ColorBeamCenterChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ColorBeamCenterChanged;

        /// <summary>
        /// Outline pen for the opened leaves; handed to DrawOpenedMLC only while ShowLeafEdge is
        /// true.
        /// </summary>
        Pen PenOffsetEgde;
        public Color ColorOffsetEgde
        {
            get => PenOffsetEgde.Color;
            set
            {
                if (ColorOffsetEgde == value) return;

                PenOffsetEgde.Color = value;
                Invalidate();
                ColorOffsetEgdeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ColorOffsetEgdeChanged;

        /// <summary>
        /// Near is used when the absolute center bias is below OffsetRangeBiasLow_pix, and Far when
        /// it is at or above it.
        /// </summary>
        SolidBrush BrushOffsetLowNear;
        SolidBrush BrushOffsetLowFar;
        /// <summary>
        /// The getter rebuilds an opaque color from the near brush, so it returns the RGB last
        /// assigned. The setter gives the near brush alpha 127, and the far brush alpha 191 after
        /// blending the color 0.67 toward the inverse of ColorChartBack.
        /// </summary>
        public Color ColorOffsetLow
        {
            get => Color.FromArgb(255, BrushOffsetLowNear.Color);
            set
            {
                if (ColorOffsetLow == value) return;

                BrushOffsetLowNear.Color = Color.FromArgb(127, value);
                BrushOffsetLowFar.Color = Color.FromArgb(191, value.Blend(ColorChartBack.Invers(), 0.67f));
                // The swatch list is static, so the chosen color is offered at the front of this
                // submenu in every instance.
                ColorLowPredDef = ColorLowPredDef?.InsertIfNotExists(0, value);
                Invalidate();
                ColorOffsetLowChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ColorOffsetLowChanged;

        /// <summary>
        /// Brushes for leaves whose opening width lies inside the width threshold range; near and
        /// far split by center bias as for the low brushes.
        /// </summary>
        SolidBrush BrushOffsetMidNear;
        SolidBrush BrushOffsetMidFar;
        /// <summary>
        /// Same alpha and blend rules as ColorOffsetLow, with its own swatch list.
        /// </summary>
        public Color ColorOffsetMid
        {
            get => Color.FromArgb(255, BrushOffsetMidNear.Color);
            set
            {
                if (ColorOffsetMid == value) return;

                BrushOffsetMidNear.Color = Color.FromArgb(127, value);
                BrushOffsetMidFar.Color = Color.FromArgb(191, value.Blend(ColorChartBack.Invers(), 0.67f));
                ColorMidPredDef = ColorMidPredDef?.InsertIfNotExists(0, value);
                Invalidate();
                ColorOffsetMidChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ColorOffsetMidChanged;

        /// <summary>
        /// Brushes for leaves at or above the width threshold maximum; near and far as for the low
        /// brushes.
        /// </summary>
        SolidBrush BrushOffsetHighNear;
        SolidBrush BrushOffsetHighFar;
        /// <summary>
        /// Same alpha and blend rules as ColorOffsetLow. This setter does not add the color to
        /// ColorHighPredDef.
        /// </summary>
        public Color ColorOffsetHigh
        {
            get => Color.FromArgb(255, BrushOffsetHighNear.Color);
            set
            {
                if (ColorOffsetHigh == value) return;

                BrushOffsetHighNear.Color = Color.FromArgb(127, value);
                BrushOffsetHighFar.Color = Color.FromArgb(191, value.Blend(ColorChartBack.Invers(), 0.67f));
                Invalidate();
                ColorOffsetHighChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ColorOffsetHighChanged;

        /// <summary>
        /// Called last by the constructor and by the "Reset colors" item. It sets only the three
        /// fill colors, each through its setter, so the brushes, swatch lists and change events all
        /// follow.
        /// </summary>
        public void ColorResetToDefault()
        {
            ColorOffsetLow = Color.Purple;
            ColorOffsetMid = Color.YellowGreen;
            ColorOffsetHigh = Color.Red;
        }

        bool UseColorContinuous_ = false;
        /// <summary>
        /// False gives three discrete color classes from the width thresholds. True blends between
        /// them by how far the width lies outside the threshold range (see brushFunc in
        /// this_Paint).
        /// </summary>
        public bool UseColorContinuous
        {
            get => UseColorContinuous_;
            set
            {
                if (UseColorContinuous_ == value) return;

                UseColorContinuous_ = value;
                Invalidate();
                UseColorContinuousChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler UseColorContinuousChanged;


        bool ShowHeader_ = true;
        /// <summary>
        /// The header is drawn only when TextHeader is also non-empty. The constructor does not set
        /// TextHeader, so nothing appears until it is assigned.
        /// </summary>
        public bool ShowHeader
        {
            get => ShowHeader_;
            set
            {
                if (ShowHeader_ == value) return;

                ShowHeader_ = value;
                Invalidate();
                ShowHeaderChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ShowHeaderChanged;

        bool ShowLeafEdge_ = true;
        /// <summary>
        /// Controls whether PenOffsetEgde outlines the opened leaves.
        /// </summary>
        public bool ShowLeafEdge
        {
            get => ShowLeafEdge_;
            set
            {
                if (ShowLeafEdge_ == value) return;

                ShowLeafEdge_ = value;
                Invalidate();
                ShowLeafEdgeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ShowLeafEdgeChanged;

        bool NumberWithUnit_ = false;
        /// <summary>
        /// When true, the bottom caption loses its " / unit" suffix and the bottom label size is
        /// measured with the unit's short name appended.
        /// </summary>
        public bool NumberWithUnit
        {
            get => NumberWithUnit_;
            set
            {
                if (NumberWithUnit == value) return;

                NumberWithUnit_ = value;
                Invalidate();
                NumberWithUnitChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler NumberWithUnitChanged;

        bool ShowLeafCounterLeft_ = true;
        /// <summary>
        /// Controls both the rotated left caption and the leaf numbers to the left of the columns.
        /// On the first beam it also decides whether the symmetric range label is repeated at the
        /// left edge.
        /// </summary>
        public bool ShowLeafCounterLeft
        {
            get => ShowLeafCounterLeft_;
            set
            {
                if (ShowLeafCounterLeft == value) return;

                ShowLeafCounterLeft_ = value;
                Invalidate();
                ShowLeafCounterLeftChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ShowLeafCounterLeftChanged;

        bool ShowLeafCounterRight_ = true;
        /// <summary>
        /// Controls the rotated right caption and the leaf numbers on the right. It also lets the
        /// last column draw its symmetric range label at the right edge.
        /// </summary>
        public bool ShowLeafCounterRight
        {
            get => ShowLeafCounterRight_;
            set
            {
                if (ShowLeafCounterRight == value) return;

                ShowLeafCounterRight_ = value;
                Invalidate();
                ShowLeafCounterRightChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ShowLeafCounterRightChanged;

        bool ShowBeamCounterTop_ = true;
        /// <summary>
        /// Controls the top caption, the "B" beam labels above each column and the margin the beam
        /// center lines extend into.
        /// </summary>
        public bool ShowBeamCounterTop
        {
            get => ShowBeamCounterTop_;
            set
            {
                if (ShowBeamCounterTop == value) return;

                ShowBeamCounterTop_ = value;
                Invalidate();
                ShowBeamCounterTopChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ShowBeamCounterTopChanged;

        bool ShowOffsetScaleBottom_ = true;
        /// <summary>
        /// Controls the bottom caption, the tick marks and the range and zero labels under each
        /// column.
        /// </summary>
        public bool ShowOffsetScaleBottom
        {
            get => ShowOffsetScaleBottom_;
            set
            {
                if (ShowOffsetScaleBottom == value) return;

                ShowOffsetScaleBottom_ = value;
                Invalidate();
                ShowOffsetScaleBottomChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ShowOffsetScaleBottomChanged;

        string TextHeader_;
        /// <summary>
        /// Unlike the counter captions, line breaks are kept, because it is drawn unrotated in
        /// FontHeader.
        /// </summary>
        public string TextHeader
        {
            get => TextHeader_;
            set
            {
                if (TextHeader == value) return;

                TextHeader_ = value;
                Invalidate();
                TextHeaderChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler TextHeaderChanged;

        string TextLeafCounterLeft_;
        public string TextLeafCounterLeft
        {
            get => TextLeafCounterLeft_;
            set
            {
                if (TextLeafCounterLeft == value) return;

                // Line breaks become spaces so the caption, drawn rotated, stays one line whose
                // height is the strip taken from the left. CRLF pairs are replaced first, so each
                // pair becomes a single space.
                TextLeafCounterLeft_ = value.Replace(Environment.NewLine, " ").Replace('\n', ' ');
                Invalidate();
                TextLeafCounterLeftChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler TextLeafCounterLeftChanged;

        string TextLeafCounterRight_;
        public string TextLeafCounterRight
        {
            get => TextLeafCounterRight_;
            set
            {
                if (TextLeafCounterRight == value) return;

                // Same single-line rule as the left caption; the caption is drawn rotated 90
                // degrees at the right.
                TextLeafCounterRight_ = value.Replace(Environment.NewLine, " ").Replace('\n', ' ');
                Invalidate();
                TextLeafCounterRightChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler TextLeafCounterRightChanged;

        string TextBeamCounterTop_;
        public string TextBeamCounterTop
        {
            get => TextBeamCounterTop_;
            set
            {
                if (TextBeamCounterTop == value) return;

                // Same single-line rule; this caption sits above the beam columns.
                TextBeamCounterTop_ = value.Replace(Environment.NewLine, " ").Replace('\n', ' ');
                Invalidate();
                TextBeamCounterTopChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler TextBeamCounterTopChanged;

        string TextOffsetScaleBottom_;
        public string TextOffsetScaleBottom
        {
            get => TextOffsetScaleBottom_;
            set
            {
                if (TextOffsetScaleBottom == value) return;

                // Same single-line rule; in this_Paint, " / " and the unit short name may be
                // appended to it.
                TextOffsetScaleBottom_ = value.Replace(Environment.NewLine, " ").Replace('\n', ' ');
                Invalidate();
                TextOffsetScaleBottomChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler TextOffsetScaleBottomChanged;


        /// <summary>
        /// Set by this_Paint to the grid rectangle shrunk by the grid pen width. Until the first
        /// paint it is empty, so HitTest reports no leaf area.
        /// </summary>
        public RectangleF LeafRectangle { get; private set; }

        /// <summary>
        /// The leaf comes from the vertical position and the beam from the horizontal position,
        /// both measured inside LeafRectangle, which the last paint left behind.
        /// </summary>
        public HitTestInfo HitTest(Point pt)
        {
            var pflad = PicketFenceLeafAnalysisData;
            var result = new HitTestInfo();

            result.InLeafArea = LeafRectangle.Contains(pt);
            if (result.InLeafArea && pflad != null && pflad.LeafIndex?.Length > 0
                    && pflad.PicketFenceData != null
                    && pflad.PicketFenceData.MlcData != null)
            {
                var leafIndex = pflad.LeafIndex;
                // Only the widths of the selected leaves are kept, matching the filtered MlcData
                // that this_Paint draws, so a Y position maps onto the same stacked leaves that
                // are visible.
                var leafWidth_m = pflad.PicketFenceData.MlcData.LeafWidth_m.Filter(leafIndex);
                var mlc = new MlcData() { LeafWidth_m = leafWidth_m };
                var leafIndexIndex = mlc.HitTestLeaf(LeafRectangle.RangeY(), pt.Y);
                result.LeafIndexIndex = leafIndexIndex;
                // HitTestLeaf returns a position within the filtered list; it is translated back
                // to a leaf number, or -1 when it falls outside.
                result.LeafIndex = leafIndexIndex >= 0 && leafIndexIndex < leafIndex.Length ? leafIndex[leafIndexIndex] : -1;

                var lineIndex = pflad.PicketFenceLineIndex;
                // Columns share the width equally. The offset from the left edge is scaled into
                // the beam count, converted with ToIntMax and reduced by 1. For example Left 10,
                // Width 300, three beams and X 160 give 1.5 before conversion.
                var beamIndexIndex = ((pt.X - LeafRectangle.Left) * lineIndex.Length / LeafRectangle.Width).ToIntMax() - 1;
                result.BeamIndexIndex = beamIndexIndex;
                result.BeamIndex = beamIndexIndex >= 0 && beamIndexIndex < lineIndex.Length ? lineIndex[beamIndexIndex] : -1;
            }
            else
            {
                result.LeafIndexIndex = -1;
                result.BeamIndexIndex = -1;
                result.LeafIndex = -1;
                result.BeamIndex = -1;
            }

            return result;
        }
   
        /// <summary>
        /// Standard unit cast of the watched unit system for the current mode; it supplies
        /// FromSI/ToSI, the format and the short name used in labels.
        /// </summary>
        public IUnitCast AxisUnit => UnitSystem[AxisUnitMode.ToUnitId()].Standard;

        /// <summary>
        /// Horizontal resolution of the managed bitmap, or 72 dpi without data. The _pix properties
        /// convert through it, so their values change when the data's resolution changes.
        /// </summary>
        private float ResolutionDpi => PicketFenceLeafAnalysisData?.PicketFenceData?.BitmapManagedResolutionDpi.X ?? ResolutionDpi_Default;

        
        /// <summary>
        /// Horizontal display window of each beam column, with 0 at the beam position.
        /// </summary>
        IRangeScalar OffsetRange_m_ = OffsetRangeDefault_m;
        public IRangeScalar OffsetRange_m
        {
            get => OffsetRange_m_;
            set
            {
                // SameAs is used instead of reference equality, so assigning an equal range does
                // not repaint.
                if (value.SameAs(OffsetRange_m)) return;

                OffsetRange_m_ = value;
                Invalidate();
                OffsetRangeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Pixel view of the same field, converted through AxisUnitModes.mm with the data
        /// resolution. The setter writes the field directly and raises the same OffsetRangeChanged
        /// event.
        /// </summary>
        public IRangeScalar OffsetRange_pix
        {
            get => AxisUnitModes.mm.FromAxisUnitValue(OffsetRange_m_, ResolutionDpi, RangeScalar.One2PosInf);
            set
            {
                if (value.SameAs(OffsetRange_pix)) return;

                OffsetRange_m_ = AxisUnitModes.mm.ToAxisUnitValue(value, ResolutionDpi, RangeScalar.One2PosInf);
                Invalidate();
                OffsetRangeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler OffsetRangeChanged;



        /// <summary>
        /// Leaf opening width thresholds: a width below Min selects the low colors, below Max the
        /// mid colors, and anything else the high colors.
        /// </summary>
        IRangeScalar OffsetRangeWidth_m_ = new RangeScalar(0, 0.004);
        public IRangeScalar OffsetRangeWidth_m
        {
            get => OffsetRangeWidth_m_;
            set
            {
                // IRangeScalar is an interface, so == compares references here and any new range
                // object counts as a change.
                if (value == OffsetRangeWidth_m) return;

                // While the slider dialog pushes live values the history is skipped; the dialog
                // adds the final value on OK instead.
                if (!UnitNumberWidthTresholdDialogActive) OffsetRangeWidth_m_History.Add(value);

                OffsetRangeWidth_m_ = value;

                Invalidate();
                OffsetRangeWidthChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public IRangeScalar OffsetRangeWidth_pix
        {
            // Pixel view; the setter goes through OffsetRangeWidth_m, so the history rule and the
            // change event apply to pixel assignments too.
            get => AxisUnitModes.mm.FromAxisUnitValue(OffsetRangeWidth_m_, ResolutionDpi, RangeScalar.One2PosInf);
            set
            {
                if (value == OffsetRangeWidth_pix) return;

                OffsetRangeWidth_m = AxisUnitModes.mm.ToAxisUnitValue(value, ResolutionDpi, RangeScalar.One2PosInf);
            }
        }

        /// <summary>
        /// Recent width ranges, at most 16, merged into the width threshold submenu.
        /// </summary>
        HistoryBuffer<IRangeScalar> OffsetRangeWidth_m_History = new HistoryBuffer<IRangeScalar>() { LengthMax = 16 };

        public event EventHandler OffsetRangeWidthChanged;

        /// <summary>
        /// Threshold for the absolute center of a leaf's opening range: below it the near brush is
        /// used, at or above it the far brush.
        /// </summary>
        double OffsetRangeBiasLow_m_ = 1e-3;
        public double OffsetRangeBiasLow_m
        {
            get => OffsetRangeBiasLow_m_;
            set
            {
                if (value == OffsetRangeBiasLow_pix) return;

                // Values found in OffsetRangePreDef are not added to the history.
                if (OffsetRangePreDef.IndexOf(value) < 0 ) OffsetRangeBiasLow_m_History.Add(value);

                OffsetRangeBiasLow_m_ = value;
                Invalidate();
                OffsetRangeBiasLowChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public double OffsetRangeBiasLow_pix
        {
            // Pixel view through AxisUnitModes.mm and the data resolution. The setter converts and
            // goes through OffsetRangeBiasLow_m.
            get => AxisUnitModes.mm.FromAxisUnitValue(OffsetRangeBiasLow_m_, ResolutionDpi, Basics.RangeScalar.One2PosInf);
            set
            {
                if (value == OffsetRangeBiasLow_pix) return;

                OffsetRangeBiasLow_m = AxisUnitModes.mm.ToAxisUnitValue(value, ResolutionDpi, Basics.RangeScalar.One2PosInf);
            }
        }

        /// <summary>
        /// IsSameObject treats values as one entry when they differ by less than 1 % of the larger
        /// magnitude. For example 1.000e-3 and 1.005e-3 differ by 5e-6, below 1.005e-5, so they
        /// merge.
        /// </summary>
        HistoryBuffer<double> OffsetRangeBiasLow_m_History = new HistoryBuffer<double>
        {
            LengthMax = 16,
            IsSameObject = (dx1, dx2) => dx1 == dx2 || Math.Abs(dx1 - dx2) < 0.01 * Math.Max(Math.Abs(dx1), Math.Abs(dx2))
        };

        public event EventHandler OffsetRangeBiasLowChanged;


        /// <summary>
        /// True only while the slider dialog's assign handler writes OffsetRangeWidth_pix.
        /// </summary>
        private bool UnitNumberWidthTresholdDialogActive = false;



        /// <summary>
        /// UnitsWatched is a base control list. Replacing it raises UnitsWatchedChanged, which the
        /// constructor wires to a repaint.
        /// </summary>
        private void UpdateUnitsWatched()
        {
            UnitsWatched = new []
            {
                AxisUnitMode_.ToUnitId(),
            };
        }

        private void UpdateColor()
        {
            // The text color follows the chart back mode; the grid pen always follows ForeColor.
            PenText.Color = ColorChartBackMode == ColorChartBackModes.SystemColor ? SystemColors.ControlText : ForeColor;
            BrushText.Color = PenText.Color;
            PenGrid.Color = ForeColor;
            Invalidate();
        }
        /// <summary>
        /// Adapter so ForeColorChanged can recompute the derived pen and brush colors.
        /// </summary>
        private void UpdateColor(Object sender, EventArgs e)
        {
            UpdateColor();
        }

        /// <summary>
        /// Event-signature adapter that lets base events trigger a repaint; it calls
        /// base.Invalidate directly.
        /// </summary>
        private void Invalidate(Object ss, EventArgs ee)
        {
            base.Invalidate();
        }



        /// <summary>
        /// Builds a fresh item array each time it is read. Locals capture the unit, resolution and
        /// bitmap width range, so click handlers convert with the values current when the menu was
        /// built.
        /// </summary>
        public ToolStripItem[] MenuItems_OffsetRange_pix
        {
            get
            {
                var AxisUnitMode = this.AxisUnitMode;
                var AxisUnit = this.AxisUnit;
                var pflad = PicketFenceLeafAnalysisData;
                var pfd = pflad?.PicketFenceData;
                var ResolutionDpi = this.ResolutionDpi;
                var RangeX = new RangeScalar(0, pfd?.BitmapManagedSize.Width ?? 0);
                // Used by "Make range symmetric": for a pixel range [-3, 5] it gives 5, and the
                // new range is [-5, 5].
                var OffsetRangeAbsMax_pix = Math.Max(Math.Abs(OffsetRange_pix.Min), Math.Abs(OffsetRange_pix.Max));


                var result = new System.Collections.Generic.List<ToolStripItem>();

                // Each predefined number is turned into a length through the current mode, then
                // into the display unit and rounded. Values that end up almost equal are removed,
                // so one choice per distinct label remains.
                var items1_m = OffsetRangePreDef.Convert(dx => AxisUnitMode.ToAxisUnitValue(dx, ResolutionDpi, RangeX));
                var items1a_m = items1_m.Convert(dx => AxisUnit.FromSI(dx * 1).RoundSmart()).RemoveDoublets((dx1, dx2) => (dx1 - dx2).IsNearZero());
                // Each item sets the symmetric pixel range [-dx, dx] converted back from the
                // display unit, and is checked when the current range matches it.
                result.AddRange(items1a_m.Convert(dx => ToolStripMenuItemNew(
                    text: ("[ " + (-dx).ToString(AxisUnit.Format) + " , " + dx.ToString(AxisUnit.Format) + " ] " + AxisUnit.ShortName).TrimEnd(),
                    onClick: new EventHandler((ss, ee) => OffsetRange_pix = new RangeScalar(
                        -AxisUnitMode.FromAxisUnitValue(AxisUnit.ToSI(dx), ResolutionDpi, RangeX),
                         AxisUnitMode.FromAxisUnitValue(AxisUnit.ToSI(dx), ResolutionDpi, RangeX))),
                    isChecked: OffsetRange_pix.SameAs(new RangeScalar(
                        -AxisUnitMode.FromAxisUnitValue(AxisUnit.ToSI(dx), ResolutionDpi, RangeX),
                         AxisUnitMode.FromAxisUnitValue(AxisUnit.ToSI(dx), ResolutionDpi, RangeX))),
                    enabled: true,
                    toolTipText: ("[ " + (-dx).ToString() + " , " + dx.ToString() + " ] " + AxisUnit.ShortName).TrimEnd()
                        + "\n\nRange used to display opening of the leafs,\ni.e. size of the MLC area around beam center shown in the alaysis chart."
                    ))
                    );

                result.Add(new ToolStripSeparator());
                // Shows the current range in axis units in the cached range dialog; on OK the
                // edited value is converted back to pixels and assigned.
                result.Add(ToolStripMenuItemNew(
                    icon: Icons.PreDef.PanelBlank.ToBitmap(ToolStripMenuItemIconSize),
                    text: "Enter leaf range",
                    onClick: new EventHandler((ss, ee) =>
                    {
                        var dlg = RangeScalarDialog;
                        var rswc = dlg.InputWinCtrl.ClientControl as RangeScalarWinCtrl;
                        rswc.UnitId = AxisUnitMode.ToUnitId();
                        rswc.Value = AxisUnitMode.ToAxisUnitValue(OffsetRange_pix, ResolutionDpi, RangeX);
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            OffsetRange_pix = AxisUnitMode.FromAxisUnitValue(rswc.Value, ResolutionDpi, RangeX);
                        }
                    })
                    ));

                // Offered only when the range is not already symmetric about 0.
                if (OffsetRange_pix.Min != -OffsetRange_pix.Max)
                {
                    result.Add(ToolStripMenuItemNew(
                        icon: Icons.PreDef.RangeSignAuto.ToBitmap(ToolStripMenuItemIconSize),
                        text: "Make range symmetric",
                        onClick: new EventHandler((ss, ee) => OffsetRange_pix = new RangeScalar(-OffsetRangeAbsMax_pix, OffsetRangeAbsMax_pix))
                        ));
                }
                // Both half-range items appear only when the range straddles 0. Their lambdas read
                // OffsetRange_pix when clicked, not when the menu is built.
                if (OffsetRange_pix.Min < 0 && OffsetRange_pix.Max > 0)
                {
                    result.Add(ToolStripMenuItemNew(
                        icon: Icons.PreDef.RangeZeroRight.ToBitmap(ToolStripMenuItemIconSize, RotateFlipType.RotateNoneFlipX),
                        text: "Reduce to positive part of the range",
                        onClick: new EventHandler((ss, ee) => OffsetRange_pix = new RangeScalar(0, OffsetRange_pix.Max))
                        ));
                }
                if (OffsetRange_pix.Min < 0 && OffsetRange_pix.Max > 0)
                {
                    result.Add(ToolStripMenuItemNew(
                        icon: Icons.PreDef.RangeZeroRight.ToBitmap(ToolStripMenuItemIconSize),
                        text: "Reduce to negative part of the range",
                        onClick: new EventHandler((ss, ee) => OffsetRange_pix = new RangeScalar(OffsetRange_pix.Min, 0))
                        ));
                }

                return result.ToArray();
            }
        }



        /// <summary>
        /// pos is clamped to [0, Count] before inserting. The return value is the number of items
        /// added, which is one submenu.
        /// </summary>
        public int AddMenuItem_Options_OffsetRange_pix(ToolStripItemCollection tsic, int pos)
        {
            var cnt = tsic.Count;
            pos = Math.Min(Math.Max(pos, 0), cnt);

            tsic.Insert(pos, ToolStripMenuItemNew
            (
                text: "Displayed leaf offset range",
                items: MenuItems_OffsetRange_pix
            ));

            return tsic.Count - cnt;
        }

        /// <summary>
        /// Appends the width and bias threshold submenus and returns how many items were added.
        /// </summary>
        public int AddMenuItem_Options_OffsetRangeXxx(ToolStripItemCollection tsic, int pos)
        {
            var cnt = tsic.Count;
            pos = Math.Min(Math.Max(pos, 0), cnt);

            var AxisUnit = this.AxisUnit;
            var pflad = PicketFenceLeafAnalysisData;
            var pfd = pflad?.PicketFenceData;
            // Without data this local resolution and the bitmap range are 0, unlike the property's
            // 72 dpi fallback; the conversions in this method use these locals.
            var ResolutionDpi = pfd != null ? pfd.BitmapManagedResolutionDpi.X : 0;
            var RangeX = new RangeScalar(0, pfd != null ? pfd.BitmapManagedSize.Width : 0);

            {
                IRangeScalar[] rswpd = OffsetWidthPreDef.Convert(dx => new RangeScalar(0, dx));

                // Predefined and remembered ranges are converted through
                // AxisUnitModes.mm.FromAxisUnitValue and then AxisUnitMode.ToAxisUnitValue.
                // Non-finite results are dropped, ranges equal within 1e-5 are merged, and the
                // rest are sorted with the range's IComparable.
                rswpd = rswpd.Append(OffsetRangeWidth_m_History.Objects).Convert
                (
                    rsx => AxisUnitMode.ToAxisUnitValue(AxisUnitModes.mm.FromAxisUnitValue(rsx, ResolutionDpi, RangeX), ResolutionDpi, RangeX)
                )
                .Filter(rsx => rsx.IsFinite())
                .RemoveDoublets((rsx1, rsx2) => rsx1.SameAs(rsx2, 1e-5))
                .Sort((rsx1, rsx2) => ((IComparable)rsx1).CompareTo(rsx2))
                ;
                var bmp = Icons.PreDef.MLCHighLow.ToBitmap(ToolStripMenuItemIconSize);
                // Each choice assigns its range to OffsetRangeWidth_m and is checked when SameAs
                // the current thresholds.
                var gui = ToolStripMenuItemNew
                (
                    icon: bmp,
                    text: "Threshold leaf opening width",
                    items: rswpd.Convert
                    (
                        rsx => ToolStripMenuItemNew
                        (
                            RangeScalar.ToStringConverter(AxisUnitMode.ToAxisUnitValue(AxisUnitModes.mm.FromAxisUnitValue(rsx, ResolutionDpi, RangeX), ResolutionDpi, RangeX), AxisUnit),
                            new EventHandler((ss, ee) => OffsetRangeWidth_m = rsx),
                            OffsetRangeWidth_m.SameAs(rsx),
                            true,
                            RangeScalar.ToStringConverter(AxisUnitMode.ToAxisUnitValue(AxisUnitModes.mm.FromAxisUnitValue(rsx, ResolutionDpi, RangeX), ResolutionDpi, RangeX), AxisUnit) 
                            + "\n\nRange defines two threshold values to change leaf fill color,\nthree colors are used, below range minimum, in range and above range maximum."
                        )
                    )
                );
                tsic.Add(gui);

                // The separator is added only when the submenu already holds choices.
                gui.DropDownItems.SeparatorAddIfNonEmpty();
                gui.DropDownItems.Add(ToolStripMenuItemNew
                (
                    Icons.PreDef.PanelBlank.ToBitmap(ToolStripMenuItemIconSize).Overlay(Icons.PreDef.RangeSignAuto.ToBitmap(ToolStripMenuItemIconSize), 0.75f),
                    "Enter range",
                    new EventHandler((ss, ee) =>
                    {
                        var dlg = UnitNumberWidthTresholdDialog;
                        // Apply and live updates run this handler; the flag keeps the history free
                        // of intermediate slider values.
                        var act = new EventHandler((sss, eee) =>
                        {
                            UnitNumberWidthTresholdDialogActive = true;
                            OffsetRangeWidth_pix = dlg.RangeScalarAxisUnitSliderWinCtrl.Value;
                            UnitNumberWidthTresholdDialogActive = false;
                        });
                        // The dialog is cached, so the handler is removed in finally; otherwise
                        // each opening would add another subscriber.
                        try
                        {
                            dlg.RangeScalarAxisUnitSliderWinCtrl.Value = OffsetRangeWidth_pix;
                            dlg.InputWinCtrl.ButtonApply_Visisble = true;
                            dlg.OnAssign += act;
                            var dr = dlg.ShowDialog();
                            // On OK the final thresholds go into the history once.
                            if (dr == DialogResult.OK) OffsetRangeWidth_m_History.Add(OffsetRangeWidth_m);
                        }
                        finally
                        {
                            dlg.OnAssign -= act;
                        }
                    })
                ));
            }

            {
                var xx = OffsetBiasPreDef;
                var yy = xx.Convert(dx => AxisUnitModes.mm.FromAxisUnitValue(dx, ResolutionDpi, RangeX));
                var zz = yy.Convert(dx => AxisUnitMode.ToAxisUnitValue(dx, ResolutionDpi, RangeX));
                // NaN values, which the conversion can produce without data, are dropped, and
                // values within 1 % of each other are merged with the same rule as the bias
                // history.
                zz = zz.Filter(dx => !double.IsNaN(dx)).RemoveDoublets((dx1, dx2) => dx1 == dx2 || Math.Abs(dx1 - dx2) < 0.01 * Math.Max(Math.Abs(dx1), Math.Abs(dx2)));
                zz.Sort(true);
                var bmp = Icons.PreDef.RangeSignAuto.ToBitmap(ToolStripMenuItemIconSize);
                // Each choice converts its axis value back to pixels and assigns
                // OffsetRangeBiasLow_pix. The check mark needs exact equality with the current
                // pixel value.
                var gui = ToolStripMenuItemNew
                (
                    icon: bmp,
                    text: "Threshold leaf opening bias",
                    items: zz.Convert
                    (
                        dx => ToolStripMenuItemNew
                        (
                            Unit.UnitStringFromSI(dx, AxisUnit),
                            new EventHandler((ss, ee) => OffsetRangeBiasLow_pix = AxisUnitMode.FromAxisUnitValue(dx, ResolutionDpi, RangeX)),
                            OffsetRangeBiasLow_pix == AxisUnitMode.FromAxisUnitValue(dx, ResolutionDpi, RangeX),
                            true,
                            AxisUnit.FromSI(dx).ToString() + " " + AxisUnit.ShortName + "\n\nThreshold of leaf opening bias (offset) to change color of the leaf presentation."
                        )
                    )
                );
                tsic.Add(gui);
                gui.DropDownItems.SeparatorAddIfNonEmpty();
                gui.DropDownItems.Add(ToolStripMenuItemNew
                (
                    Icons.PreDef.PanelBlank.ToBitmap(ToolStripMenuItemIconSize).Overlay(Icons.PreDef.Numbers123.ToBitmap(ToolStripMenuItemIconSize), 0.6f),
                    "Enter value",
                    new EventHandler((ss, ee) =>
                    {
                        // The cached dialog gets the current pixel threshold, and on OK the edited
                        // pixel value is written back.
                        var dlg = UnitNumberBiasTresholdDialog;
                        (dlg.InputWinCtrl.ClientControl as AxisUnitNumberWinCtrl).Value = OffsetRangeBiasLow_pix;
                        if (dlg.ShowDialog() == DialogResult.OK) OffsetRangeBiasLow_pix = (dlg.InputWinCtrl.ClientControl as AxisUnitNumberWinCtrl).Value;
                    })
                ));
            }


            return tsic.Count - cnt;
        }

        /// <summary>
        /// The icon and text name the mode the click switches to, not the current one.
        /// </summary>
        public int AddMenuItem_UseColorContinuous(ToolStripItemCollection tsic, int pos)
        {
            var cnt = tsic.Count;
            pos = Math.Min(Math.Max(pos, 0), cnt);

            tsic.Add(ToolStripMenuItemNew(
                icon: (!UseColorContinuous ? Icons.PreDef.PaletteContinuous : Icons.PreDef.PaletteClustered).ToBitmap(ToolStripMenuItemIconSize),
                text: !UseColorContinuous ? "Change to continuous color map" : "Change to clustered color map",
                onClick: new EventHandler((ss, ee) => UseColorContinuous = !UseColorContinuous)
                ));

            return tsic.Count - cnt;
        }


        /// <summary>
        /// Inserts one "Colors" submenu at the clamped position and returns the number of items
        /// added.
        /// </summary>
        public int AddMenuItem_Options_Colors(ToolStripItemCollection tsic, int pos)
        {
            var cnt = tsic.Count;
            pos = Math.Min(Math.Max(pos, 0), cnt);

            var iconSize = ToolStripBarIconSize;
            // Swatch icons are rendered at IconSize.Medium whatever ToolStripBarIconSize is.
            iconSize = IconSize.Medium;


            var gui = ToolStripMenuItemNew(
                icon: Icons.PreDef.Colors.ToBitmap(ToolStripMenuItemIconSize),
                text: "Colors");
            tsic.Insert(pos++, gui);

            // Deduplicated by ARGB, so a named color and an equal unnamed color appear once.
            var colorMidPredDef = ColorMidPredDef.RemoveDoublets((cx1, cx2) => cx1.ToArgb() == cx2.ToArgb());

            var item = ToolStripMenuItemNew_ColorSelector(
                icon: Icons.PreDef.BackBoxRedPlain.ToBitmap(iconSize).TransformColor(Color.Red, ColorOffsetMid),
                text: "Inside offset range color",
                colors: colorMidPredDef,
                color: ColorOffsetMid,
                onClick: new EventHandler((ss, ee) => ColorOffsetMid = (ss as ColorToolStripMenuItem).Color)
            );
            item.DropDownItems.SeparatorAdd();
            item.DropDownItems.Add(ToolStripMenuItemNew_ColorDialog(
                text: "Pick new color",
                colors: colorMidPredDef,
                color: ColorOffsetMid,
                onColorChanged: new ColorEventHandler((ss, ee) => ColorOffsetMid = ee.Color)
            ));
            gui.DropDownItems.Add(item);

            item = ToolStripMenuItemNew_ColorSelector(
                icon: Icons.PreDef.BackBoxRedPlain.ToBitmap(iconSize).TransformColor(Color.Red, ColorOffsetLow),
                text: "Below offset range color",
                colors: ColorLowPredDef,
                color: ColorOffsetLow,
                onClick: new EventHandler((ss, ee) => ColorOffsetLow = (ss as ColorToolStripMenuItem).Color)
            );
            item.DropDownItems.SeparatorAdd();
            item.DropDownItems.Add(ToolStripMenuItemNew_ColorDialog(
                text: "Pick new color",
                colors: ColorLowPredDef,
                color: ColorOffsetLow,
                onColorChanged: new ColorEventHandler((ss, ee) => ColorOffsetLow = ee.Color)
            ));
            gui.DropDownItems.Add(item);

            item = ToolStripMenuItemNew_ColorSelector(
                icon: Icons.PreDef.BackBoxRedPlain.ToBitmap(iconSize).TransformColor(Color.Red, ColorOffsetHigh),
                text: "Above offset range color",
                colors: ColorHighPredDef,
                color: ColorOffsetHigh,
                onClick: new EventHandler((ss, ee) => ColorOffsetHigh = (ss as ColorToolStripMenuItem).Color)
            );
            item.DropDownItems.SeparatorAdd();
            item.DropDownItems.Add(ToolStripMenuItemNew_ColorDialog(
                text: "Pick new color",
                colors: ColorHighPredDef,
                color: ColorOffsetHigh,
                onColorChanged: new ColorEventHandler((ss, ee) => ColorOffsetHigh = ee.Color)
            ));
            gui.DropDownItems.Add(item);

            // END Offset colors

            gui.DropDownItems.SeparatorAdd();


            // Outside UserDefined mode, Color.Empty is passed as the current color. The icon shows
            // BackColor in FromBackColor mode and ColorChartBack otherwise.
            item = ToolStripMenuItemNew_ColorSelector(
                icon: Icons.PreDef.BackBoxRedPlain.ToBitmap(iconSize).TransformColor(Color.Red, ColorChartBackMode == ColorChartBackModes.FromBackColor ? BackColor : ColorChartBack),
                text: "Chart back color",
                colors: ColorChartBackPredDef,
                color: ColorChartBackMode == ColorChartBackModes.UserDefined ? ColorChartBack : Color.Empty,
                onClick: new EventHandler((ss, ee) => ColorChartBack = (ss as ColorToolStripMenuItem).Color)
            );
            item.DropDownItems.SeparatorAdd();
            // The two non-user modes are offered as items; UserDefined is reached by picking a
            // color, since the ColorChartBack setter switches to it.
            new[] { ColorChartBackModes.SystemColor, ColorChartBackModes.FromBackColor }
                .Convert(ccbmx => ToolStripMenuItemNew(
                ccbmx.DisplayName().CapitalizeFirst(),
                new EventHandler((ss, ee) => ColorChartBackMode = ccbmx),
                ColorChartBackMode == ccbmx)
                )
                .AddTo(item);
            item.DropDownItems.Add(ToolStripMenuItemNew_ColorDialog(
                text: "Pick new color",
                colors: ColorChartBackPredDef,
                color: ColorChartBack,
                onColorChanged: new ColorEventHandler((ss, ee) => ColorChartBack = ee.Color)
            ));
            gui.DropDownItems.Add(item);

            item = ToolStripMenuItemNew_ColorSelector(
                icon: Icons.PreDef.BackBoxRedPlain.ToBitmap(iconSize).TransformColor(Color.Red, ColorLeafCenter),
                text: "Leaf center color",
                colors: ColorCenterPredDef,
                color: ColorLeafCenter,
                onClick: new EventHandler((ss, ee) => ColorLeafCenter = (ss as ColorToolStripMenuItem).Color)
            );
            item.DropDownItems.SeparatorAdd();
            item.DropDownItems.Add(ToolStripMenuItemNew_ColorDialog(
                text: "Pick new color",
                colors: ColorCenterPredDef,
                color: ColorLeafCenter,
                onColorChanged: new ColorEventHandler((ss, ee) => ColorLeafCenter = ee.Color)
            ));
            gui.DropDownItems.Add(item);

            gui.DropDownItems.SeparatorAdd();
            // Calls ColorResetToDefault, which resets the low, mid and high fill colors.
            gui.DropDownItems.Add(ToolStripMenuItemNew(
                icon: Icons.PreDef.Undo.ToBitmap(ToolStripMenuItemIconSize),
                text: "Reset colors",
                onClick: new EventHandler((ss, ee) => ColorResetToDefault()),
                isChecked: false,
                enabled: true,
                toolTipText: "Resets all colors to its default values."
                ));

            return tsic.Count - cnt;
        }


        /// <summary>
        /// Inserts the "Options" submenu with the visibility toggles and the base tooltip items,
        /// and returns the count added.
        /// </summary>
        public int AddMenuItem_Options(ToolStripItemCollection tsic, int pos)
        {
            var cnt = tsic.Count;
            pos = Math.Min(Math.Max(pos, 0), cnt);

            var gui = ToolStripMenuItemNew(
                ToolStripMenuItemText_Options_Icon.ToBitmap(ToolStripMenuItemIconSize),
                ToolStripMenuItemText_Options);
            tsic.Insert(pos++, gui);


            var AxisUnit = this.AxisUnit;
            var pflad = PicketFenceLeafAnalysisData;
            var pfd = pflad?.PicketFenceData;
            var ResolutionDpi = pfd?.BitmapManagedResolutionDpi.X ?? 0;
            var RangeX = new RangeScalar(0, pfd?.BitmapManagedSize.Width ?? 0);


            // Visual items
            gui.DropDownItems.Add(ToolStripMenuItemNew
            (
                text: "Draw leaf edges",
                onClick: new EventHandler((ss, ee) => ShowLeafEdge = !ShowLeafEdge),
                isChecked: ShowLeafEdge
            ));
            gui.DropDownItems.Add(ToolStripMenuItemNew
            (
                text: "Show chart header",
                onClick: new EventHandler((ss, ee) => ShowHeader = !ShowHeader),
                isChecked: ShowHeader
            ));
            gui.DropDownItems.Add(ToolStripMenuItemNew
            (
                text: "Show beam counter at top",
                onClick: new EventHandler((ss, ee) => ShowBeamCounterTop = !ShowBeamCounterTop),
                isChecked: ShowBeamCounterTop
            ));
            gui.DropDownItems.Add(ToolStripMenuItemNew
            (
                text: "Show leaf counter at left",
                onClick: new EventHandler((ss, ee) => ShowLeafCounterLeft = !ShowLeafCounterLeft),
                isChecked: ShowLeafCounterLeft
            ));
            gui.DropDownItems.Add(ToolStripMenuItemNew
            (
                text: "Show leaf counter at right",
                onClick: new EventHandler((ss, ee) => ShowLeafCounterRight = !ShowLeafCounterRight),
                isChecked: ShowLeafCounterRight
            ));
            gui.DropDownItems.Add(ToolStripMenuItemNew
            (
                text: "Show offset scale at bottom",
                onClick: new EventHandler((ss, ee) => ShowOffsetScaleBottom = !ShowOffsetScaleBottom),
                isChecked: ShowOffsetScaleBottom
            ));

            gui.DropDownItems.SeparatorAdd();

            // Tool tips                
            AddMenuItems_ToolTip(gui.DropDownItems);

            return tsic.Count - cnt;
        }


        /// <summary>
        /// Inserts the two copy items at the clamped position and returns the number added.
        /// </summary>
        public int AddMenuItem_Copy(ToolStripItemCollection tsic, int pos)
        {
            var cnt = tsic.Count;
            pos = Math.Min(Math.Max(pos, 0), cnt);

            var pflad = PicketFenceLeafAnalysisData;
            tsic.Insert(pos++, ToolStripMenuItemNew(
                icon: Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize),
                text: "Copy chart",
                onClick: new EventHandler((ss, ee) => {
                    // The whole control, border and captions included, is rendered at its current
                    // size into a new bitmap for the clipboard.
                    var chartBmp = new Bitmap(Width, Height);
                    DrawToBitmap(chartBmp, Size.ToRectangle());
                    Clipboard.SetImage(chartBmp);
                })
                ));
            // pflad is captured when the menu is built. The item is disabled without data, and the
            // table is written in the current axis unit with tab separators.
            tsic.Insert(pos++, ToolStripMenuItemNew(
               text: "Copy table",
               onClick: new EventHandler((ss, ee) => Clipboard.SetText(pflad.LeafOpeningRangeToCsv(AxisUnitMode,UnitSystem, HyphenCSV))),
               enabled: pflad != null
               ));
            return tsic.Count - cnt;
        }

        /// <summary>
        /// Fallback resolution used by ResolutionDpi when no bitmap data is present.
        /// </summary>
        public const float ResolutionDpi_Default = 72;

        const int ColorPredDefLengthMax = 12;



        /// <summary>
        /// Raised after this control has added its items and before stray separators are removed,
        /// so subscribers can append their own entries.
        /// </summary>
        public event CancelEventHandler ContextMenuStrip_Opening;

        /// <summary>
        /// The menu is cleared and rebuilt on every opening, so check marks and enabled states
        /// reflect the current properties. When nothing is left after separators are cleaned up,
        /// opening is cancelled.
        /// </summary>
        void this_ContextMenuStrip_Opening(Object sender, CancelEventArgs e)
        {
            var cms = sender as ContextMenuStrip;
            var cmsi = cms.Items;
            cmsi.Clear();

            AddMenuItems_UnitsWatched(cmsi);
            AddMenuItems_UnitsWatchedFormat(cmsi);

            cmsi.Add(ToolStripMenuItemNew(
                icon: AxisUnitMode.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
                text: "Axis unit",
                items: ((Enum.GetValues(typeof(AxisUnitModes)) as AxisUnitModes[])
                    .Convert(aumx => ToolStripMenuItemNew(
                        icon: aumx.ToIcon().ToBitmap(ToolStripMenuItemIconSize),
                        text: aumx.DisplayName(),
                        onClick: new EventHandler((ss, ee) => AxisUnitMode = aumx),
                        isChecked: AxisUnitMode == aumx
                    )
                    )))
            );

            cmsi.SeparatorAdd();

            AddMenuItem_Copy(cmsi, cmsi.Count);

            cmsi.SeparatorAdd();

            AddMenuItem_Options_OffsetRange_pix(cmsi, cmsi.Count);
            AddMenuItem_Options_OffsetRangeXxx(cmsi, cmsi.Count);

            cmsi.SeparatorAdd();

            AddMenuItem_Options_Colors(cmsi, cmsi.Count);
            AddMenuItem_UseColorContinuous(cmsi, cmsi.Count);

            cmsi.SeparatorAdd();

            AddMenuItem_Options(cmsi, cmsi.Count);

            ContextMenuStrip_Opening?.Invoke(sender, e);

            cmsi.SeparatorRemoveAllOdds();

            if (cmsi.Count == 0) e.Cancel = true;
        }

        /// <summary>
        /// The slider dialog's menu offers only the continuous-color toggle and is rebuilt on each
        /// opening the same way.
        /// </summary>
        private void UnitNumberWidthTresholdDialog_RangeScalarAxisUnitSliderWinCtrl_ContextMenuStrip_Opening(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            var cms = sender as ContextMenuStrip;
            var cmsi = cms.Items;
            cmsi.Clear();

            AddMenuItem_UseColorContinuous(cmsi, cmsi.Count);
            cmsi.SeparatorRemoveAllOdds();
            if (cmsi.Count == 0) e.Cancel = true;
        }


        /// <summary>
        /// Event wiring comes first, but those events fire only later. The pens and brushes must
        /// exist before UpdateColor, the caption setters and ColorResetToDefault run, since those
        /// read and write them.
        /// </summary>
        public PicketFenceLeafOffsetWinCtrl() : base()
        {
            ToolTipLeafData = true;
            ToolTip_Active = true;

            this.ContextMenuStrip = ContextMenuStripNew(this_ContextMenuStrip_Opening);

            Load += this.Invalidate;
            ClientSizeChanged += this.Invalidate;
            UnitsWatchedChanged += this.Invalidate;
            UnitsWatchedStandardChanged += this.Invalidate;
            ForeColorChanged += UpdateColor;
            FontChanged += this.Invalidate;
            FontHeaderChanged += this.Invalidate;
            FontLabelChanged += this.Invalidate;
            Paint += this_Paint;

            MouseEnter += this_MouseEnter;
            MouseLeave += this_MouseLeave;
            MouseMove += this_MouseMove;

            PenText = new Pen(SystemColors.ControlText);
            PenGrid = new Pen(ForeColor, 2);

            PenOffsetEgde = new Pen(Color.Black);
            PenLeafCenter = new Pen(Color.Red) { DashStyle = DashStyle.Dot };
            PenBeamCenter = new Pen(Color.Black) { DashStyle = DashStyle.Dot };

            BrushOffsetLowNear = new SolidBrush(Color.FromArgb(127, Color.Purple));
            BrushOffsetLowFar = new SolidBrush(Color.FromArgb(127, Color.Purple.Lighten(64)));
            BrushOffsetMidNear = new SolidBrush(Color.FromArgb(175, Color.YellowGreen));
            BrushOffsetMidFar = new SolidBrush(Color.FromArgb(255, Color.Yellow.Lighten(64)));
            BrushOffsetHighNear = new SolidBrush(Color.FromArgb(175, Color.Red));
            BrushOffsetHighFar = new SolidBrush(Color.FromArgb(255, Color.Red.Lighten(64)));
            BrushText = new SolidBrush(Color.Black);
            BrushChartBack = new SolidBrush(Color.LightGray);

            UpdateUnitsWatched();
            UpdateColor();
            // Double buffering avoids flicker, because each paint first fills the whole client
            // area and then draws everything on top.
            DoubleBuffered = true;

            // The caption setters strip line breaks and raise their events here as well.
            TextLeafCounterLeft = "leaf index";
            TextLeafCounterRight = "leaf index";
            TextBeamCounterTop = "beam index";
            TextOffsetScaleBottom = "leaf offset";


            ColorResetToDefault();
        }

        /// <summary>
        /// Keys are the prefix plus "_" and a number. The mid color, added later, uses "20a" so the
        /// older numbering stays valid; ranges are stored as objects.
        /// </summary>
        public virtual void GetObjectData(String prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";

            info.AddValue(prefix + (0).ToString(), ClassVersion);
            info.AddValue(prefix + (10).ToString(), ShowLeafEdge);
            info.AddValue(prefix + (11).ToString(), ShowHeader);
            info.AddValue(prefix + (12).ToString(), ShowLeafCounterLeft);
            info.AddValue(prefix + (13).ToString(), ShowLeafCounterRight);
            info.AddValue(prefix + (14).ToString(), ShowBeamCounterTop);
            info.AddValue(prefix + (15).ToString(), ShowOffsetScaleBottom);
            info.AddValue(prefix + (16).ToString(), (object)OffsetRange_m);
            info.AddValue(prefix + (17).ToString(), (object)OffsetRangeWidth_m);
            info.AddValue(prefix + (18).ToString(), OffsetRangeBiasLow_m);
            RecurSerializableDrawing.AddColor(info, prefix + (19).ToString(), ColorLeafCenter);
            RecurSerializableDrawing.AddColor(info, prefix + (20).ToString(), ColorOffsetEgde);
            RecurSerializableDrawing.AddColor(info, prefix + (20).ToString() + "a", ColorOffsetMid);
            RecurSerializableDrawing.AddColor(info, prefix + (21).ToString(), ColorOffsetHigh);
            RecurSerializableDrawing.AddColor(info, prefix + (22).ToString(), ColorOffsetLow);
            RecurSerializableDrawing.AddColor(info, prefix + (23).ToString(), ColorChartBack);
            RecurSerializableDrawing.AddColor(info, prefix + (24).ToString(), ColorBeamCenter);
            info.AddValue(prefix + (25).ToString(), (int)ColorChartBackMode);
            info.AddValue(prefix + (26).ToString(), ToolTipLeafData);
        }
        /// <summary>
        /// Values are assigned through the property setters, so each one repaints and raises its
        /// event. ColorChartBack at key 23 switches the mode to UserDefined, which is why the
        /// stored mode at key 25 is applied after it.
        /// </summary>
        public virtual void SetObjectData(String prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";

            // Local copy of the stored version; it hides the ClassVersion constant inside this
            // method.
            var ClassVersion = info.GetInt32(prefix + (0).ToString());
            ShowLeafEdge = info.GetBoolean(prefix + (10).ToString());
            ShowHeader = info.GetBoolean(prefix + (11).ToString());
            ShowLeafCounterLeft = info.GetBoolean(prefix + (12).ToString());
            ShowLeafCounterRight = info.GetBoolean(prefix + (13).ToString());
            ShowBeamCounterTop = info.GetBoolean(prefix + (14).ToString());
            ShowOffsetScaleBottom = info.GetBoolean(prefix + (15).ToString());
            OffsetRange_m = info.GetValue<IRangeScalar>(prefix + (16).ToString());
            // Before version 1 only a width maximum was stored, so it becomes the range [0,
            // value].
            OffsetRangeWidth_m = ClassVersion < 1 
                ? new RangeScalar(0, info.GetDouble(prefix + (17).ToString())) 
                : info.GetValue<IRangeScalar>(prefix + (17).ToString());
            OffsetRangeBiasLow_m = info.GetDouble(prefix + (18).ToString());
            ColorLeafCenter = RecurSerializableDrawing.GetColor(info, prefix + (19).ToString());
            ColorOffsetEgde = RecurSerializableDrawing.GetColor(info, prefix + (20).ToString());
            // Before version 2 there was no mid key; YellowGreen is a placeholder that the else
            // branch below replaces.
            ColorOffsetMid = ClassVersion >= 2 ? RecurSerializableDrawing.GetColor(info, prefix + (20).ToString() + "a") : Color.YellowGreen;
            ColorOffsetHigh = RecurSerializableDrawing.GetColor(info, prefix + (21).ToString());
            if (ClassVersion >= 2)
            {
                ColorOffsetLow = RecurSerializableDrawing.GetColor(info, prefix + (22).ToString());
            }
            else
            {
                // In version 1 data, key 22 held the in-range color, and no low color existed, so
                // purple is used.
                ColorOffsetMid = RecurSerializableDrawing.GetColor(info, prefix + (22).ToString());
                ColorOffsetLow = Color.Purple;
            }
            ColorChartBack = RecurSerializableDrawing.GetColor(info, prefix + (23).ToString());
            ColorBeamCenter = RecurSerializableDrawing.GetColor(info, prefix + (24).ToString());
            ColorChartBackMode = (ColorChartBackModes)info.GetInt32(prefix + (25).ToString());
            ToolTipLeafData = info.GetBoolean(prefix + (26).ToString());
        }

        /// <summary>
        /// Clearing on leave keeps an old leaf description from reappearing on the next hover.
        /// </summary>
        private void this_MouseLeave(object sender, EventArgs e)
        {
            if (ToolTipLeafData) ToolTip_Caption = String.Empty;
        }

        private void this_MouseEnter(object sender, EventArgs e)
        {
            if (ToolTipLeafData) ToolTip_Caption = String.Empty;
        } 

        /// <summary>
        /// Builds a multi-line tooltip for the leaf and beam under the cursor. Any exception goes
        /// to ExceptionRequest, so a bad index never escapes the mouse event.
        /// </summary>
        private void this_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (ToolTipLeafData)
                {
                    var htr = HitTest(e.Location);
                    var pflad = PicketFenceLeafAnalysisData;
                    var pfd = pflad?.PicketFenceData;

                    if (htr.InLeafArea && pfd != null && pflad != null && htr.LeafIndexIndex >= 0
                        && htr.BeamIndexIndex >= 0 && pflad.LeafOpeningRange.LengthSafe() > htr.LeafIndexIndex)
                    {
                        // LeafOpeningRange is indexed first by leaf position and then by beam
                        // position, in pixels.
                        IRangeScalar leafOpeningRange_Value = pflad.LeafOpeningRange[htr.LeafIndexIndex][htr.BeamIndexIndex];
                        var ResolutionDpi = pfd.BitmapManagedResolutionDpi.X;
                        var AxisUnit = this.AxisUnit;
                        var RangeX = new RangeScalar(0, pfd.BitmapManagedSize.Width);

                        if (leafOpeningRange_Value != null && ResolutionDpi > 0 && AxisUnit != null)
                        {
                            // Beam and leaf numbers are shown from 1. Ranges, center bias, width
                            // and both thresholds are converted from pixels to the axis unit.
                            ToolTip_Caption = "Beam " + (htr.BeamIndex + 1).ToString()
                            + "\nLeaf " + (htr.LeafIndex + 1).ToString()
                            + "\nOpening range  = " + RangeScalar.ToStringConverter(AxisUnitMode.ToAxisUnitValue(leafOpeningRange_Value, ResolutionDpi, RangeX), AxisUnit)
                            + "\nBias opening center = " + Unit.UnitStringFromSI(AxisUnitMode.ToAxisUnitValue(leafOpeningRange_Value.Center(), ResolutionDpi, RangeX), AxisUnit)
                            + "\nOpening width = " + Unit.UnitStringFromSI(AxisUnitMode.ToAxisUnitValue(leafOpeningRange_Value.Width, ResolutionDpi, RangeX), AxisUnit)
                            + "\n\nThresholds:"
                            + "\n  center bias = " + Unit.UnitStringFromSI(AxisUnitMode.ToAxisUnitValue(OffsetRangeBiasLow_pix, ResolutionDpi, RangeX), AxisUnit)
                            + "\n  opening width  = " + RangeScalar.ToStringConverter(AxisUnitMode.ToAxisUnitValue(OffsetRangeWidth_pix, ResolutionDpi, RangeX), AxisUnit)
                            ;
                        }
                        else
                        {
                            ToolTip_Caption = String.Empty;
                        }
                    }
                    else
                    {
                        ToolTip_Caption = String.Empty;
                    }
                }
            }
            catch (System.Exception exc)
            {
                ExceptionRequest(GetType().Name + ".this_MouseMove: Exception generation tool tip.", exc);

            }
        }


        /// <summary>
        /// Lays out from the outside in: background and border, captions, label margins, chart
        /// area, leaves and their numbers, colored opened leaves per beam, and finally axis marks.
        /// Any exception is reported through ExceptionRequest instead of breaking the paint cycle.
        /// </summary>
        void this_Paint(Object sender, PaintEventArgs e)
        {
            try
            {
                var gr = e.Graphics;

                PicketFenceLeafAnalysisData pflad = PicketFenceLeafAnalysisData;
                var pfd = pflad?.PicketFenceData;
                var mlc = pfd?.MlcData;
                // Filtered MLC holding only the selected leaves; null when there is no MLC or no
                // leaf selection, which skips all leaf drawing.
                var mlc_ = mlc == null || pflad.LeafIndex.LengthSafe() <= 0 ? null : new MlcData() { LeafWidth_m = mlc.LeafWidth_m.Filter(pflad.LeafIndex) };
                // HasMlc checks the full MLC, which is also what sizes the leaf counter margins.
                var HasMlc = mlc.IsNotNullAndValid();
                var beamIndex = pflad != null ? pflad.PicketFenceLineIndex : null;
                var leafIndex = pflad != null ? pflad.LeafIndex : null;

                Rectangle clientRectangle = ClientRectangle;
                var ResolutionDpi = pfd?.BitmapManagedResolutionDpi.X ?? 0;
                var RangeX = new RangeScalar(0, pfd?.BitmapManagedSize.Width ?? 0);
                // This local hides the ColorChartBack property for the rest of the method; it is
                // the outer fill, the chart fill outside UserDefined mode and the blend target in
                // continuous coloring.
                var ColorChartBack = ColorChartBackMode == ColorChartBackModes.FromBackColor ? SystemColors.Control.Blend(BackColor, 0.87f) : SystemColors.Control;

                {
                    var brush = new SolidBrush(ColorChartBack);
                    gr.FillRectangle(brush, clientRectangle);
                    brush.Dispose();
                }
                // After the raised border, 6 pixels are taken off each side before captions are
                // placed.
                ControlPaint.DrawBorder3D(gr, clientRectangle, Border3DStyle.Raised);
                clientRectangle = clientRectangle.Shrink(6);

                SizeF sizeF;

                // Each caption is drawn at the edge of the rectangle that is still free, and its
                // height is then removed from that side. Header and beam caption stack at the top,
                // the offset caption sits at the bottom, and the leaf captions are rotated to the
                // sides.
                if (ShowHeader && !TextHeader.IsNullOrEmpty())
                {
                    sizeF = gr.DrawString(TextHeader, FontHeader, BrushText, clientRectangle.TopCenter(), 0, ContentAlignment.TopCenter);
                    clientRectangle = clientRectangle.Deflate(0, sizeF.Height.ToIntMax() + 1, 0, 0);
                }
                if (ShowBeamCounterTop && !TextBeamCounterTop.IsNullOrEmpty())
                {
                    sizeF = gr.DrawString(TextBeamCounterTop, Font, BrushText, clientRectangle.TopCenter(), 0, ContentAlignment.TopCenter);
                    clientRectangle = clientRectangle.Deflate(0, sizeF.Height.ToIntMax() + 1, 0, 0);
                }
                if (ShowOffsetScaleBottom && !TextOffsetScaleBottom.IsNullOrEmpty())
                {
                    sizeF = gr.DrawString(TextOffsetScaleBottom + (NumberWithUnit ? String.Empty : " / " + AxisUnit.ShortName), Font, BrushText, clientRectangle.BottomCenter(), 0, ContentAlignment.BottomCenter);
                    clientRectangle = clientRectangle.Deflate(0, 0, 0, sizeF.Height.ToIntMax());
                }
                if (ShowLeafCounterLeft && !TextLeafCounterLeft.IsNullOrEmpty())
                {
                    sizeF = gr.DrawString(TextLeafCounterLeft, Font, BrushText, clientRectangle.MiddleLeft(), 270, ContentAlignment.TopCenter);
                    clientRectangle = clientRectangle.Deflate(sizeF.Height.ToIntMax(), 0, 0, 0);
                }
                if (ShowLeafCounterRight && !TextLeafCounterRight.IsNullOrEmpty())
                {
                    sizeF = gr.DrawString(TextLeafCounterRight, Font, BrushText, clientRectangle.MiddleRight(), 90, ContentAlignment.TopCenter);
                    clientRectangle = clientRectangle.Deflate(0, 0, sizeF.Height.ToIntMax(), 0);
                }

                // The pixel window is converted to whole numbers in the display unit for the axis
                // labels. Each end is converted as a magnitude and given its sign back.
                var offsetRangeInt_pix = new RangeScalar<int>
                (
                    AxisUnit.FromSI(Math.Sign(OffsetRange_pix.Min) * AxisUnitMode.ToAxisUnitValue(Math.Abs(OffsetRange_pix.Min), ResolutionDpi, RangeX)).ToIntMax(),
                    AxisUnit.FromSI(Math.Sign(OffsetRange_pix.Max) * AxisUnitMode.ToAxisUnitValue(Math.Abs(OffsetRange_pix.Max), ResolutionDpi, RangeX)).ToIntMax()
                );

                var offsetRangeInt_pix_ = offsetRangeInt_pix.ToRangeScalar();

                // The integer ends are converted back to pixels, so the drawn window matches the
                // rounded labels exactly.
                var offsetRange_pix_ = new RangeScalar
                (
                      Math.Sign(AxisUnit.ToSI(offsetRangeInt_pix_.Min)) * AxisUnitMode.FromAxisUnitValue(Math.Abs(AxisUnit.ToSI(offsetRangeInt_pix_.Min)), ResolutionDpi, RangeX),
                      Math.Sign(AxisUnit.ToSI(offsetRangeInt_pix_.Max)) * AxisUnitMode.FromAxisUnitValue(Math.Abs(AxisUnit.ToSI(offsetRangeInt_pix_.Max)), ResolutionDpi, RangeX)
                );

                // Margins for the labels: leaf numbers use the width of the highest index of the
                // full MLC, beam labels the largest line index, and the bottom the wider of the
                // two range end strings.
                var counterDgtCountLef = ShowLeafCounterLeft && HasMlc ? BaseControl.Graphics.MeasureString((mlc.LeafWidth_Length - 1).ToString(), FontLabel) : SizeF.Empty;
                var counterDgtCountRig = ShowLeafCounterRight && HasMlc ? BaseControl.Graphics.MeasureString((mlc.LeafWidth_Length - 1).ToString(), FontLabel) : SizeF.Empty;
                var counterDgtCountTop = ShowBeamCounterTop && pflad != null && pflad.PicketFenceLineIndex.LengthSafe() > 0 ? BaseControl.Graphics.MeasureString(pflad.PicketFenceLineIndex.Max().ToString(), FontLabel) : SizeF.Empty;
                var lbl = NumberWithUnit ? AxisUnit.ShortName : String.Empty;
                var counterDgtCountBot = ShowOffsetScaleBottom && HasMlc && pflad != null && !offsetRangeInt_pix.IsSinglePoint ? BaseControl.Graphics.MeasureStringMax(new string[] { offsetRangeInt_pix.Min.ToString() + lbl, offsetRangeInt_pix.Max.ToString() + lbl }, FontLabel) : SizeF.Empty;

                // Each margin in use gets 9 extra pixels as a gap between the labels and the chart
                // frame.
                clientRectangle = clientRectangle.Deflate(
                    (counterDgtCountLef.Width + (counterDgtCountLef.Width > 0 ? 9 : 0)).ToInt(),
                    (counterDgtCountTop.Height + (counterDgtCountTop.Height > 0 ? 9 : 0)).ToInt(),
                    (counterDgtCountRig.Width + (counterDgtCountRig.Width > 0 ? 9 : 0)).ToInt(),
                    (counterDgtCountBot.Height + (counterDgtCountBot.Height > 0 ? 9 : 0)).ToInt()
                    );

                if (ColorChartBackMode != ColorChartBackModes.UserDefined)
                {
                    var brush = new SolidBrush(ColorChartBack);
                    gr.FillRectangle(brush, clientRectangle.Deflate(0, 0, 1, 1));
                    brush.Dispose();
                }
                else
                {
                    gr.FillRectangle(BrushChartBack, clientRectangle.Deflate(0, 0, 1, 1));
                }

                gr.DrawRectangle(PenGrid, clientRectangle.Deflate(0, 0, 1, 1));

                // LeafRectangle excludes the grid frame, so hit testing and column positions start
                // inside it.
                LeafRectangle = clientRectangle.ToRectangleF().Shrink(PenGrid.Width / 1);

                if (mlc_ != null)
                {
                    // The leaf drawing is widened by 5 plus the pen width on each side that shows
                    // numbers, matching the 9 pixel gap reserved above.
                    var rect = LeafRectangle.Grow(counterDgtCountLef.Width > 0 ? (5 + PenGrid.Width) : 0, 0, counterDgtCountRig.Width > 0 ? (5 + PenGrid.Width) : 0, 0);
                    MlcData.DrawMLC(gr, mlc_.LeafWidth_m, rect.Width, rect, FontLabel, null, null, null, PenLeafCenter, null);
                    // Pixels per leaf width unit: a height of 400 over a total width of 0.2 gives
                    // 2000, so a leaf center at 0.05 lands 100 pixels below the top.
                    var LeafCenterFac = LeafRectangle.Height / mlc_.LeafWidthTotal_m;
                    var LeafCenter_Px = mlc_.LeafCenter_m.Convert(dx => (float)(LeafRectangle.Top + dx * LeafCenterFac));

                    // dY is the lowest pixel used by the last number drawn, and a number is
                    // skipped when it would overlap it. With a height of 12, a number at 50 sets
                    // dY to 57; one at 60 (top 54) is skipped and one at 70 (top 64) is drawn. The
                    // start value -100 lets the first one through.
                    var dY = -100f;
                    var hei = BaseControl.Graphics.MeasureString("1234", FontLabel).Height;
                    for (int ix = 0; ix < leafIndex.Length; ix++)
                    {
                        if (dY < LeafCenter_Px[ix] - 0.5f * hei)
                        {
                            if (ShowLeafCounterLeft) sizeF = gr.DrawString((leafIndex[ix] + 1).ToString(), FontLabel, BrushText, new PointF(rect.Left - 4, LeafCenter_Px[ix]), 0, ContentAlignment.MiddleRight);
                            if (ShowLeafCounterRight) sizeF = gr.DrawString((leafIndex[ix] + 1).ToString(), FontLabel, BrushText, new PointF(rect.Right + 4, LeafCenter_Px[ix]), 0, ContentAlignment.MiddleLeft);
                            dY = LeafCenter_Px[ix] + 0.5f * hei + 1;
                        }
                    }
                }

                if (beamIndex.LengthSafe() > 0)
                {
                    // Columns share the width equally minus one pen width each: a width of 600
                    // with 3 beams and a 2 pixel pen gives 198.
                    float beamWidth = LeafRectangle.Width / beamIndex.Length - PenGrid.Width;
                    SizeF rectangleSize = new SizeF(beamWidth, LeafRectangle.Height);
                    // botX is the bottom of the tick area, and topX is the distance from there up
                    // to the top of the beam counter margin; the beam center lines span botX -
                    // topX to botX.
                    var botX = LeafRectangle.Bottom + (ShowOffsetScaleBottom ? (PenGrid.Width + 5) : 0);
                    var hhh = botX - LeafRectangle.Top;
                    var topX = hhh + (ShowBeamCounterTop ? (PenGrid.Width + 5) : 0);

                    var LeafOpeningRange_Indexed = pflad.LeafOpeningRange;
                    // In continuous mode one cloned brush is recolored for every leaf and disposed
                    // after all columns are drawn.
                    var BrushOffsetContinuous = UseColorContinuous ? BrushOffsetLowNear.CloneSmart() : null;
                    for (int iBeam = 0; iBeam < beamIndex.Length; iBeam++)
                    {
                        // Each column is shifted left by half a pen width and widened by one pen
                        // width, so the leaf fills reach under the separators.
                        var rect = new PointF
                        (
                            LeafRectangle.Left - PenGrid.Width / 2 + iBeam * (rectangleSize.Width + PenGrid.Width),
                            LeafRectangle.Top - 1
                        ).ToRectangle(rectangleSize.Inflate(PenGrid.Width, 0));

                        // The incoming range is replaced by the stored one for this leaf and beam.
                        // Bias is the absolute center of the opening range in pixels.
                        Func<IRangeScalar, int, Brush> brushFunc = (rsx, ix) =>
                        {
                            rsx = LeafOpeningRange_Indexed[ix][iBeam];
                            var Bias = Math.Abs(rsx.Center());

                            if (UseColorContinuous)
                            {
                                if (rsx.Width < OffsetRangeWidth_pix.Center())
                                {
                                    // For widths below the threshold center, fac is 0 from Min
                                    // upward and reaches 1 half a range width below Min. With
                                    // thresholds [2, 6], a width of 1 gives (2 - 1) * 2 / 4 = 0.5.
                                    var fac = ((OffsetRangeWidth_pix.Center() - 0.5 * OffsetRangeWidth_pix.Width - rsx.Width) * 2 / OffsetRangeWidth_pix.Width).Min(1).Max(0);
                                    BrushOffsetContinuous.Color = Color.FromArgb(127, BrushOffsetLowNear.Color.Blend(BrushOffsetMidNear.Color, fac.ToFloat()));
                                }
                                else
                                {
                                    // For widths at or above the center, fac grows from 0 at Max
                                    // to 1 half a range width above Max. With [2, 6], a width of 8
                                    // gives 1.
                                    var fac = ((rsx.Width - (OffsetRangeWidth_pix.Center() + 0.5 * OffsetRangeWidth_pix.Width)) * 2 / OffsetRangeWidth_pix.Width).Min(1).Max(0);
                                    BrushOffsetContinuous.Color = Color.FromArgb(127, BrushOffsetHighNear.Color.Blend(BrushOffsetMidNear.Color, fac.ToFloat()));
                                }
                                // Leaves at or beyond the bias threshold get the same far
                                // treatment as the discrete brushes: alpha 191 after blending 0.67
                                // toward the inverse chart background.
                                if (Bias >= OffsetRangeBiasLow_pix) BrushOffsetContinuous.Color = Color.FromArgb(191, BrushOffsetContinuous.Color.Blend(ColorChartBack.Invers(), 0.67f));

                                return BrushOffsetContinuous;
                            }
                            else
                            {
                                // With width thresholds [2, 6] and a bias threshold of 1.5, a
                                // width of 4 centered at -2 is mid and at or beyond the bias
                                // threshold, so BrushOffsetMidFar is used.
                                if (rsx.Width < OffsetRangeWidth_pix.Min)
                                {
                                    return Bias < OffsetRangeBiasLow_pix ? BrushOffsetLowNear : BrushOffsetLowFar;
                                }
                                else if (rsx.Width < OffsetRangeWidth_pix.Max)
                                {
                                    return Bias < OffsetRangeBiasLow_pix ? BrushOffsetMidNear : BrushOffsetMidFar;
                                }
                                else
                                {
                                    return Bias < OffsetRangeBiasLow_pix ? BrushOffsetHighNear : BrushOffsetHighFar;
                                }
                            }
                        };
                        // The leaves of this beam are drawn inside offsetRange_pix_ as the
                        // horizontal window, with brushFunc choosing each fill.
                        if (mlc_ != null) MlcData.DrawOpenedMLC(gr, mlc_.LeafWidth_m, LeafOpeningRange_Indexed.Convert(rsx => rsx[iBeam]), offsetRange_pix_, rect, ShowLeafEdge ? PenOffsetEgde : null, null, ShowLeafEdge ? PenOffsetEgde : null, brushFunc);
                    }
                    if (BrushOffsetContinuous != null) BrushOffsetContinuous.Dispose();

                    // A second pass draws center lines, labels, ticks and separators over the
                    // filled columns, so fills never cover them.
                    for (int iBeam = 0; iBeam < beamIndex.Length; iBeam++)
                    {
                        var rect = new PointF
                        (
                            LeafRectangle.Left + iBeam * (rectangleSize.Width + PenGrid.Width),
                            LeafRectangle.Top
                        ).ToRectangle(rectangleSize);

                        if (!offsetRangeInt_pix.IsSinglePoint)
                        {
                            // Horizontal pixel of offset 0 inside the column: with [-4, 4] and a
                            // width of 200, x = Left + 100.
                            var x = rect.Left - rect.Width * offsetRangeInt_pix.Min / (offsetRangeInt_pix.Max - offsetRangeInt_pix.Min);
                            gr.DrawLine(PenBeamCenter, x, botX - topX, x, botX);
                            if (ShowBeamCounterTop) gr.DrawString("B" + (beamIndex[iBeam] + 1).ToString(), FontLabel, BrushText, new PointF(x, botX - topX - 4), 0, ContentAlignment.BottomCenter);

                            if (ShowOffsetScaleBottom)
                            {
                                // The first column also gets a tick at its left edge. The others
                                // tick at their right edge, and the last uses LeafRectangle.Right
                                // - 1.
                                if (iBeam == 0) gr.DrawLine(PenGrid, rect.BottomLeft().Add(-PenGrid.Width, 0), rect.BottomLeft().Add(-PenGrid.Width, 5));
                                var pnt = (iBeam + 1) < beamIndex.Length ? rect.BottomRight() : new PointF(LeafRectangle.Right - 1, rect.Bottom);
                                gr.DrawLine(PenGrid, pnt.Add(PenGrid.Width, 0), pnt.Add(PenGrid.Width, 5));

                                float lef, rig;
                                // For a symmetric range one label sits centered on each column
                                // boundary, so neighboring columns share it. lef and rig then mark
                                // the free space left for the zero label.
                                if (-offsetRangeInt_pix.Min == offsetRangeInt_pix.Max)
                                {
                                    lef = rect.Left - PenGrid.Width;
                                    rig = rect.Right + PenGrid.Width;
                                    if ((iBeam + 1) < beamIndex.Length || ShowLeafCounterRight)
                                    {
                                        var siz = gr.DrawString(offsetRangeInt_pix.Max.ToString(), FontLabel, BrushText, rect.BottomRight().Add(PenGrid.Width, 9), 0, ContentAlignment.TopCenter);
                                        lef = rect.Left - PenGrid.Width + ((0.5f * siz.Width).ToIntMax() + 1);
                                        rig = rect.Right + PenGrid.Width - ((0.5f * siz.Width).ToIntMax() + 1);
                                    }
                                    if (iBeam == 0 && ShowLeafCounterLeft)
                                    {
                                        var siz = gr.DrawString(offsetRangeInt_pix.Max.ToString(), FontLabel, BrushText, rect.BottomLeft().Add(PenGrid.Width, 9), 0, ContentAlignment.TopCenter);
                                    }
                                }
                                else
                                {
                                    // An asymmetric range gets both end labels inside the column,
                                    // right and left aligned, and lef and rig move inward past
                                    // them.
                                    var siz = gr.DrawString(offsetRangeInt_pix.Max.ToString(), FontLabel, BrushText, rect.BottomRight().Add(-(PenGrid.Width + 1), 9), 0, ContentAlignment.TopRight);
                                    rig = rect.Right - (PenGrid.Width + 1 + siz.Width);
                                    siz = gr.DrawString(offsetRangeInt_pix.Min.ToString(), FontLabel, BrushText, rect.BottomLeft().Add((PenGrid.Width + 1), 9), 0, ContentAlignment.TopLeft);
                                    lef = rect.Left + (PenGrid.Width + 1 + siz.Width);
                                }

                                // The zero label is drawn only when it fits between lef and rig
                                // and the range actually contains 0.
                                float siz0 = BaseControl.Graphics.MeasureString(0.ToString(), FontLabel).Width + 1;
                                if (lef < x - 0.5f * siz0 && rig > x + 0.5f * siz0 && offsetRangeInt_pix.Min < 0 && offsetRangeInt_pix.Max > 0)
                                    gr.DrawString(0.ToString(), FontLabel, BrushText, new PointF(x, rect.Bottom + 5 + 4), 0, ContentAlignment.TopCenter);

                            }
                        }
                        // Vertical separator between neighboring columns, starting one pen width
                        // above the top.
                        if (iBeam > 0)
                        {
                            gr.DrawLine(PenGrid, rect.TopLeft().Add(0f, -PenGrid.Width), rect.BottomLeft());
                        }

                    }
                }

            }
            catch (System.Exception exc)
            {
                ExceptionRequest(GetType().Name + ".this_Paint: Exception drawing chart.", exc);

            }
        }

        /// <summary>
        /// IGraphicsContent export renders the control as it would paint on screen.
        /// </summary>
        public void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
        {
            DrawToBitmap(Bitmap, BitmapTargetBound);
        }

        /// <summary>
        /// The content size equals the control size, so the content-to-control size mapping is the
        /// identity.
        /// </summary>
        public Size ContentSize => Size;

        public Size SizeFromContentSize(Size ContentSize) => ContentSize;


    }

}
