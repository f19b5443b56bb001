using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Basics;
using Steema.TeeChart;
using Steema.TeeChart.Styles;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A chart of value series (SI) drawn by the chart control, in the display units of the X
    /// and Y quantities given with DataSource_Label. A button bar in the label row holds the
    /// range lock buttons; the context menu offers the display settings, copying and saving the
    /// data, and what the owner adds through ContextMenuStrip_Chart_Opening.
    /// </summary>
    public class UnitNumberChartWinCtrl : BaseControl, IGraphicsContent, IGraphicsContentControl, IRecurSerializable
    {
        #region Modes
        /// <summary>
        /// What the chart shows. Chart: axes, titles and legend; Chart2dAxesAndScale: axes with
        /// titles, no legend; ChartOnlyShortBottom: the plot with a bottom axis only;
        /// RightAxisCoverPlotView: the legend beside the plot. dataSaveable adds copying and saving
        /// the data to the context menu; referenceValue adds each series' mean to its legend title.
        /// </summary>
        [Flags]
        public enum DisplayModes
        {
            Chart = 1,
            Chart2dAxesAndScale = 2,
            ChartOnlyShortBottom = 4,
            RightAxisCoverPlotView = 8,
            dataSaveable = 16,
            referenceValue = 32,
        }
        /// <summary>
        /// Markers of the series: none (a line only) for WithLine, at every value for Values and
        /// dataPointers, at each series' minimum and maximum for MinMax, the owner's PointerStyles
        /// for UserDef, and for Cross as well (the marks of the chart control are its only markers).
        /// </summary>
        public enum PointerModes
        {
            WithLine = 0,
            Values = 1,
            dataPointers = 2,
            MinMax = 3,
            UserDef = 4,
            Cross = 5,
        }
        /// <summary>
        /// Where the title goes: the chart's header, the label above the chart, or the series
        /// titles only.
        /// </summary>
        public enum TitleModes
        {
            ChartTitle = 0,
            LabelChart = 1,
            SeriesTitles = 2,
        }
        public enum LegendAlignments
        {
            Right = 0,
            Bottom = 1,
        }
        #endregion Modes

        #region Series
        private class Series
        {
            public string Name;
            public double[] X, Y;
            public bool PointsOnly;
            public int LineWidth;
            public DashStyle DashStyle;
        }
        private readonly List<Series> Series_ = new List<Series>();
        #endregion Series

        #region Constructor
        public UnitNumberChartWinCtrl()
        {
            tc_Chart = new TChart() { Dock = DockStyle.Fill };
            ButtonRangeXLocked_ = new ButtonWinCtrl(Resources.Icons.PreDef.Lock) { PushButtonMode = false, ToolTip_Caption = "Keep the x range" };
            ButtonRangeYLocked_ = new ButtonWinCtrl(Resources.Icons.PreDef.Lock) { PushButtonMode = false, ToolTip_Caption = "Keep the y range" };
            ButtonRangeXLocked_.StateChanged += (s, e) => DataSource_Update();
            ButtonRangeYLocked_.StateChanged += (s, e) => DataSource_Update();
            ButtonBarWinCtrl_ = new ControlArrayWinCtrl(Orientation.Horizontal, ButtonRangeXLocked_, ButtonRangeYLocked_) { dXYconst = true, SizeAutoAdapt = true };
            bcl_Chart = new BaseControlLabelled(tc_Chart, ButtonBarWinCtrl_) { Dock = DockStyle.Fill, LabelCounterWinCtrl_AssignLabelHeight = false };
            Controls.Add(bcl_Chart);
            tc_Chart.ContextMenuStrip = ContextMenuStripNew(tc_Chart_ContextMenuStrip_Opening);
            Size = new Size(300, 200);
        }
        #endregion Constructor

        #region Controls
        private readonly TChart tc_Chart;
        private readonly BaseControlLabelled bcl_Chart;
        private readonly ControlArrayWinCtrl ButtonBarWinCtrl_;
        private readonly ButtonWinCtrl ButtonRangeXLocked_, ButtonRangeYLocked_;

        public ControlArrayWinCtrl ButtonBarWinCtrl => ButtonBarWinCtrl_;
        public Label LabelChart => bcl_Chart.Label;
        public ButtonWinCtrl ButtonRangeXLocked => ButtonRangeXLocked_;
        public ButtonWinCtrl ButtonRangeYLocked => ButtonRangeYLocked_;

        public bool ShowRangeLockButtons
        {
            get => ButtonRangeXLocked_.Visible;
            set { ButtonRangeXLocked_.Visible = value; ButtonRangeYLocked_.Visible = value; }
        }
        public bool ShowRangeLockButtonsUserChangeable { get; set; } = true;
        /// <summary>
        /// The context menu offers normalizing the series to their maximum.
        /// </summary>
        public bool ShowRangeNormalizationUserChangeable { get; set; } = true;
        public bool DisplayModeUserChangable { get; set; } = true;
        /// <summary>
        /// The chart control draws in two dimensions only; the flag is kept for the owners that set
        /// it.
        /// </summary>
        public bool Chart3D { get; set; } = false;

        private DisplayModes DisplayMode_ = DisplayModes.Chart;
        public DisplayModes DisplayMode { get => DisplayMode_; set { DisplayMode_ = value; DataSource_Update(); } }
        private PointerModes PointerMode_ = PointerModes.WithLine;
        public PointerModes PointerMode { get => PointerMode_; set { PointerMode_ = value; DataSource_Update(); } }
        private TitleModes TitleModeChart_ = TitleModes.ChartTitle;
        public TitleModes TitleModeChart { get => TitleModeChart_; set { TitleModeChart_ = value; DataSource_Update(); } }
        private LegendAlignments LegendAlignment_ = LegendAlignments.Right;
        public LegendAlignments LegendAlignment { get => LegendAlignment_; set { LegendAlignment_ = value; DataSource_Update(); } }

        private Color[] ColorsUserDef_ = { Color.Red, Color.Green, Color.Blue, Color.Black, Color.Orange, Color.Magenta, Color.Cyan, Color.Brown };
        /// <summary>
        /// Colours of the series in turn.
        /// </summary>
        public Color[] ColorsUserDef { get => (Color[])ColorsUserDef_.Clone(); set { ColorsUserDef_ = value == null || value.Length == 0 ? ColorsUserDef_ : (Color[])value.Clone(); DataSource_Update(); } }
        private PointerStyles[] PointerStyles_ = new PointerStyles[0];
        /// <summary>
        /// Markers of the series in turn with PointerMode UserDef.
        /// </summary>
        public PointerStyles[] PointerStyles { get => (PointerStyles[])PointerStyles_.Clone(); set { PointerStyles_ = value ?? new PointerStyles[0]; DataSource_Update(); } }
        private int LineWidth_ = 1;
        public int LineWidth { get => LineWidth_; set { LineWidth_ = Math.Max(1, value); DataSource_Update(); } }

        public static float[] LineWidth_PreDef { get; } = { 0.5f, 1f, 1.5f, 2f, 3f, 4f, 6f };
        public static int[] PointerSize_PreDef { get; } = { 1, 2, 3, 4, 6, 8 };
        /// <summary>
        /// Index of the predefined line width equal to (or, with Nearest, closest to) the width.
        /// </summary>
        public static int LineWidth_PreDefIndex(float Width, bool Nearest)
        {
            int idx = Array.IndexOf(LineWidth_PreDef, Width);
            if (idx >= 0 || !Nearest) return idx;
            return Enumerable.Range(0, LineWidth_PreDef.Length).OrderBy(ix => Math.Abs(LineWidth_PreDef[ix] - Width)).First();
        }
        /// <summary>
        /// A horizontal line of the predefined width at the index, as menu image.
        /// </summary>
        public static Bitmap LineWidth_PreDefImage(int Index, IconSize IconSize)
        {
            int n = IconSize.ToInt();
            Bitmap bmp = new Bitmap(n, n);
            float w = Index >= 0 && Index < LineWidth_PreDef.Length ? LineWidth_PreDef[Index] : 1f;
            using (Graphics gr = Graphics.FromImage(bmp))
            using (Pen p = new Pen(Color.Black, w))
                gr.DrawLine(p, 1, n / 2f, n - 2, n / 2f);
            return bmp;
        }
        #endregion Controls

        #region Data source
        private string Title_ = string.Empty, LabelX_ = string.Empty, LabelY_ = string.Empty, SymbolX_ = string.Empty, SymbolY_ = string.Empty;
        private IUnit UnitX_, UnitY_;

        /// <summary>
        /// Title, quantities (units), axis labels and symbols of the chart.
        /// </summary>
        public void DataSource_Label(string Title, IUnit UnitX, IUnit UnitY, string LabelX, string LabelY, string SymbolX, string SymbolY)
        {
            Title_ = Title ?? string.Empty;
            UnitX_ = UnitX;
            UnitY_ = UnitY;
            LabelX_ = LabelX ?? string.Empty;
            LabelY_ = LabelY ?? string.Empty;
            SymbolX_ = SymbolX ?? string.Empty;
            SymbolY_ = SymbolY ?? string.Empty;
        }
        public void DataSource_Value(string Name, double[] X, double[] Y)
        {
            DataSource_Value(Name, X, Y, false);
        }
        public void DataSource_Value(string Name, double[] X, double[] Y, bool PointsOnly)
        {
            DataSource_Value(Name, X, Y, PointsOnly, LineWidth_, DashStyle.Solid);
        }
        /// <summary>
        /// Adds a series of values (SI), drawn as points only or as a line of the width and dash.
        /// A series of the same name is replaced.
        /// </summary>
        public void DataSource_Value(string Name, double[] X, double[] Y, bool PointsOnly, int LineWidth, DashStyle DashStyle)
        {
            Series_.RemoveAll(sx => sx.Name == Name);
            Series_.Add(new Series() { Name = Name, X = X ?? new double[0], Y = Y ?? new double[0], PointsOnly = PointsOnly, LineWidth = LineWidth, DashStyle = DashStyle });
        }
        public void DataSource_ValueClear() => Series_.Clear();
        /// <summary>
        /// Removes the series of that name; true if there was one.
        /// </summary>
        public bool DataSource_ValueClear(string Name) => Series_.RemoveAll(sx => sx.Name == Name) > 0;
        /// <summary>
        /// Removes the series and the labels.
        /// </summary>
        public void DataSource_Clear()
        {
            Series_.Clear();
            DataSource_Label(string.Empty, null, null, string.Empty, string.Empty, string.Empty, string.Empty);
            RangeX_ = RangeY_ = RangeXForced_ = null;
            DataSource_Update();
        }

        private IRangeScalar RangeX_, RangeY_, RangeXForced_;
        /// <summary>
        /// Axis ranges (SI) the chart shows; null lets the data decide. A locked range stays.
        /// </summary>
        public void DataSource_Range(IRangeScalar RangeX, IRangeScalar RangeY)
        {
            if (!ButtonRangeXLocked_.State) RangeX_ = RangeX;
            if (!ButtonRangeYLocked_.State) RangeY_ = RangeY;
        }
        /// <summary>
        /// The x range (SI) shown whatever the data and the lock.
        /// </summary>
        public void DataSource_ForceRangeX(IRangeScalar RangeX)
        {
            RangeXForced_ = RangeX;
            DataSource_Update();
        }

        private bool Normalize_ = false;
        private double FromSI(IUnit Unit, double v) => Unit == null ? v : Unit.Standard.FromSI(v);
        private string AxisTitle(string Label, string Symbol, IUnit Unit)
        {
            string u = Unit != null ? " [" + Unit.Standard.ShortName + "]" : string.Empty;
            return (Label + (Symbol.Length > 0 ? " " + Symbol : string.Empty) + u).Trim();
        }

        /// <summary>
        /// Hands the series to the chart control and redraws.
        /// </summary>
        public void DataSource_Update()
        {
            if (tc_Chart == null) return;
            tc_Chart.Series.Clear();
            for (int i = 0; i < Series_.Count; i++)
            {
                Series sx = Series_[i];
                string title = sx.Name;
                if ((DisplayMode_ & DisplayModes.referenceValue) != 0)
                {
                    double[] finite = sx.Y.Where(yx => !double.IsNaN(yx) && !double.IsInfinity(yx)).ToArray();
                    if (finite.Length > 0) title += " (mean " + FromSI(UnitY_, finite.Average()).ToString("G4", CultureInfo.CurrentCulture) + (UnitY_ != null ? " " + UnitY_.Standard.ShortName : string.Empty) + ")";
                }
                Line l = new Line(title) { Color = ColorsUserDef_[i % ColorsUserDef_.Length], Width = sx.LineWidth, DashStyle = sx.DashStyle, LineVisible = !sx.PointsOnly };
                double norm = Normalize_ ? sx.Y.Where(yx => !double.IsNaN(yx) && !double.IsInfinity(yx)).Select(Math.Abs).DefaultIfEmpty(1).Max() : 1;
                if (norm == 0) norm = 1;
                int n = Math.Min(sx.X.Length, sx.Y.Length);
                for (int j = 0; j < n; j++) l.Add(FromSI(UnitX_, sx.X[j]), Normalize_ ? sx.Y[j] / norm : FromSI(UnitY_, sx.Y[j]));
                switch (PointerMode_)
                {
                    case PointerModes.Values:
                    case PointerModes.dataPointers:
                    case PointerModes.Cross:
                        l.PointerStyle = (PointerStyles)(-1);
                        break;
                    case PointerModes.UserDef:
                        if (PointerStyles_.Length > 0) l.PointerStyle = PointerStyles_[i % PointerStyles_.Length];
                        break;
                }
                tc_Chart.Series.Add(l);
                if (PointerMode_ == PointerModes.MinMax && n > 0)
                {
                    int iMin = Enumerable.Range(0, n).OrderBy(jx => sx.Y[jx]).First(), iMax = Enumerable.Range(0, n).OrderBy(jx => -sx.Y[jx]).First();
                    Line m = new Line(sx.Name + " min/max") { Color = l.Color, LineVisible = false, ShowInLegend = false };
                    m.Add(FromSI(UnitX_, sx.X[iMin]), FromSI(UnitY_, sx.Y[iMin]));
                    m.Add(FromSI(UnitX_, sx.X[iMax]), FromSI(UnitY_, sx.Y[iMax]));
                    tc_Chart.Series.Add(m);
                }
            }
            IRangeScalar rx = RangeXForced_ ?? RangeX_;
            tc_Chart.AxisBottom.Automatic = rx == null;
            if (rx != null) tc_Chart.AxisBottom.SetMinMax(FromSI(UnitX_, rx.Min), FromSI(UnitX_, rx.Max));
            tc_Chart.AxisLeft.Automatic = RangeY_ == null || Normalize_;
            if (RangeY_ != null && !Normalize_) tc_Chart.AxisLeft.SetMinMax(FromSI(UnitY_, RangeY_.Min), FromSI(UnitY_, RangeY_.Max));
            bool axisTitles = (DisplayMode_ & (DisplayModes.Chart | DisplayModes.Chart2dAxesAndScale | DisplayModes.RightAxisCoverPlotView | DisplayModes.dataSaveable | DisplayModes.referenceValue)) != 0;
            tc_Chart.AxisBottom.Title = axisTitles ? AxisTitle(LabelX_, SymbolX_, UnitX_) : string.Empty;
            tc_Chart.AxisLeft.Title = axisTitles ? (Normalize_ ? "normalized " + LabelY_ : AxisTitle(LabelY_, SymbolY_, UnitY_)) : string.Empty;
            tc_Chart.AxisLeft.Visible = (DisplayMode_ & DisplayModes.ChartOnlyShortBottom) == 0;
            tc_Chart.LegendVisible = (DisplayMode_ & (DisplayModes.Chart2dAxesAndScale | DisplayModes.ChartOnlyShortBottom)) == 0 || (DisplayMode_ & DisplayModes.RightAxisCoverPlotView) != 0;
            tc_Chart.Header = TitleModeChart_ == TitleModes.ChartTitle ? Title_ : string.Empty;
            if (TitleModeChart_ == TitleModes.LabelChart && Title_.Length > 0) LabelChart.Text = Title_;
            tc_Chart.Invalidate();
        }
        #endregion Data source

        #region Context menu
        /// <summary>
        /// Raised when the chart's context menu opens, with the menu as sender.
        /// </summary>
        public event CancelEventHandler ContextMenuStrip_Chart_Opening;

        private void tc_Chart_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection items = (sender as ContextMenuStrip).Items;
            items.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize), "Copy chart", (s, ee) =>
            {
                Bitmap bmp = new Bitmap(Math.Max(1, tc_Chart.Width), Math.Max(1, tc_Chart.Height));
                DrawContentToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                Clipboard.SetImage(bmp);
            }));
            if ((DisplayMode_ & DisplayModes.dataSaveable) != 0)
            {
                items.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.CSV.ToBitmap(ToolStripMenuItemIconSize), "Copy data", (s, ee) => Clipboard.SetText(DataToCsv())));
                // One filter for each registered profile writer; the filter picked picks the writer.
                IFileHandler<UnitNumberChartWinCtrl>[] writers = (~UnitNumberProfileFileHandlerColl.HandlerTypes).Select(tx => Activator.CreateInstance(tx) as IFileHandler<UnitNumberChartWinCtrl>).Where(hx => hx != null && hx.CanWrite).ToArray();
                string[] patterns = writers.Select(hx => "*." + string.Join(";*.", FileExtensionAttribute.GetExtensions(hx.GetType()))).ToArray();
                items.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), "Save data as ...", (s, ee) =>
                {
                    using (SaveFileDialog sfd = new SaveFileDialog() { Filter = string.Join("|", writers.Select((hx, ix) => hx.GetType().DisplayName() + " (" + patterns[ix] + ")|" + patterns[ix])) })
                        if (sfd.ShowDialog(this) == DialogResult.OK) writers[sfd.FilterIndex - 1].Writer(this, sfd.FileName);
                }, false, writers.Length > 0));
            }
            if (ShowRangeLockButtonsUserChangeable) items.Add(ToolStripMenuItemNew("Show range lock buttons", (s, ee) => ShowRangeLockButtons = !ShowRangeLockButtons, ShowRangeLockButtons));
            if (ShowRangeNormalizationUserChangeable) items.Add(ToolStripMenuItemNew("Normalize to maximum", (s, ee) => { Normalize_ = !Normalize_; DataSource_Update(); }, Normalize_));
            if (DisplayModeUserChangable)
                items.Add(ToolStripMenuItemNew("Legend", (s, ee) => { DisplayMode = DisplayMode_ ^ DisplayModes.RightAxisCoverPlotView; }, tc_Chart.LegendVisible));
            items.Add(ToolStripMenuItemNew("Line width", LineWidth_PreDef.Select((fx, ix) => (ToolStripItem)ToolStripMenuItemNew(LineWidth_PreDefImage(ix, ToolStripMenuItemIconSize), fx.ToString(CultureInfo.CurrentCulture), (s, ee) => LineWidth = (int)Math.Ceiling(fx), LineWidth_ == (int)Math.Ceiling(fx)))));
            ContextMenuStrip_Chart_Opening?.Invoke(sender, e);
        }

        /// <summary>
        /// The series as tab separated columns (x and y of each series, display units).
        /// </summary>
        public string DataToCsv()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Join("\t", Series_.SelectMany(sx => new[] { sx.Name + " " + AxisTitle(LabelX_, SymbolX_, UnitX_), sx.Name + " " + AxisTitle(LabelY_, SymbolY_, UnitY_) })));
            int rows = Series_.Select(sx => Math.Min(sx.X.Length, sx.Y.Length)).DefaultIfEmpty(0).Max();
            for (int j = 0; j < rows; j++)
                sb.AppendLine(string.Join("\t", Series_.SelectMany(sx => j < Math.Min(sx.X.Length, sx.Y.Length)
                    ? new[] { FromSI(UnitX_, sx.X[j]).ToString(CultureInfo.CurrentCulture), FromSI(UnitY_, sx.Y[j]).ToString(CultureInfo.CurrentCulture) }
                    : new[] { string.Empty, string.Empty })));
            return sb.ToString();
        }
        #endregion Context menu

        #region IGraphicsContent
        public Size ContentSize => tc_Chart.ClientSize;
        public Size SizeFromContentSize(Size ContentSize) => new Size(ContentSize.Width + (Width - tc_Chart.Width), ContentSize.Height + (Height - tc_Chart.Height));
        public void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
        {
            using (Graphics gr = Graphics.FromImage(Bitmap)) tc_Chart.Draw(gr, BitmapTargetBound);
        }
        #endregion IGraphicsContent

        #region IRecurSerializable
        private const int ClassVersion = 0;
        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, LineWidth_);
            info.AddValue(prefix + 2, Normalize_);
            info.AddValue(prefix + 3, ShowRangeLockButtons);
            info.AddValue(prefix + 4, ColorsUserDef_.Select(cx => cx.ToArgb()).ToArray());
        }
        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.GetInt32(prefix + 0);
            LineWidth_ = info.GetInt32(prefix + 1);
            Normalize_ = info.GetBoolean(prefix + 2);
            ShowRangeLockButtons = info.GetBoolean(prefix + 3);
            if (info.GetValue(prefix + 4, typeof(int[])) is int[] colors && colors.Length > 0) ColorsUserDef_ = colors.Select(Color.FromArgb).ToArray();
            DataSource_Update();
        }
        #endregion IRecurSerializable
    }
}
