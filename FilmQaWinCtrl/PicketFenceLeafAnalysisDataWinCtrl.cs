/*
 * Hosts a picket fence leaf analysis view. It combines a leaf profile chart with a detection
 * threshold slider, a leaf offset analysis panel, a statistics grid, read-only averages, and
 * spinners that pick the beam-line and leaf index ranges. Settings changes call InvalidateData,
 * which asks the es_Update synchronizer for an update; its ValidationEvent then runs UpdateData.
 * UpdateData builds a fresh PicketFenceLeafAnalysisData from BitmapManaged, the assigned
 * PicketFenceData and a parameter snapshot of the spinners, fills the chart, and finishes with
 * UpdateAnalysisAndStatistics. Indices are 0-based internally and shown 1-based in the spinners.
 * Flags such as UpdateDataActive, SetObjectDataActive and AxisUnitModeActive stop setters from
 * re-entering the update or restore paths they trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using Basics;
using BasicsWinCtrl;
using Steema.TeeChart.Styles;
using System.Drawing.Drawing2D;
using Numerics;
using Font = System.Drawing.Font;
using Point = System.Drawing.Point;
using Pen = System.Drawing.Pen;
using Brushes = System.Drawing.Brushes;

namespace FilmQaWinCtrl
{
/// <summary>
/// Draws to bitmaps and reports content size by delegating to the profile chart unc_Profile, so
/// exported images show the profile chart only.
/// </summary>
public class PicketFenceLeafAnalysisDataWinCtrl : BaseControlBitmapManagedRef, IPicketFenceDataRef, IBitmapManagedRef, IRecurSerializable, IPausable,
	IGraphicsContentControl, IGraphicsContent, IAxisUnitMode
	{
	/// <summary>
	/// Chooses which panels the DisplayMode setter hides; ProfileAnalysisStatistics has no case of
	/// its own and reaches the default branch, which shows all four panels.
	/// </summary>
	public enum DisplayModes
		{
		Analysis, ProfileAnalysis, ProfileStatistics, AnalysisStatistics, ProfileAnalysisStatistics
		}

	/// <summary>
	/// Selects how UpdateAnalysisAndStatistics fills the grid: per-beam raw ranges, aggregated
	/// min/max/average/bias rows, or one minus the threshold passing rates.
	/// </summary>
	public enum StatisticsGridModes
		{
		Values, MinMaxAveBias, ThresholdPassingRates
		}

	// ----------------------------- Constant ---------------------------------------------

	const int ClassVersion = 5;

	/// <summary>
	/// Also the base of the chart label that UpdateData replaces with "leaf profile - " plus the
	/// bitmap name.
	/// </summary>
	const string txt_ChartLabelPrefix = "leaf profile";
	/// <summary>
	/// Series name of the red threshold line; UpdateLeafWidthThreshold finds and removes the old
	/// line by this name, so it must differ from the "leaf N", "beam N", "min N" and "max N" series
	/// names.
	/// </summary>
	const string txt_LeafWidthThreshold = "detection threshold";

	const string txt_Analysis = "leaf positioning analysis";
	const string txt_LeafStatistics = "leaf statistics";

	/// <summary>
	/// Upper bound for the leaf spinners when neither the picket fence data nor the MLC data supply
	/// a leaf count.
	/// </summary>
	const int LeafIndexMaximum = 500;
	/// <summary>
	/// Upper bound for the beam spinners while no picket fence data is assigned.
	/// </summary>
	const int BeamLineIndexMaximum = 100;

	/// <summary>
	/// Initial smoothing length passed to DetectLeafOpening and serialized under prefix_19.
	/// </summary>
	const int LengthAveragingLeafProfilesToOpeningDefault = 0;
	const int LengthAveragingLeafProfilesToOpeningMin = 0;
	const int LengthAveragingLeafProfilesToOpeningMax = 15;

	static Padding cb_ImagePadding = new Padding (2);

	static int[] RegressionPointsPixelPreDef = new int[] { 3, 5, 7, 11, 15, 19, 25, 41, 61, 81, 101, 141, 201 };
	static readonly IRangeScalar RegressionPointsPixelRange = new RangeScalar (0.001, 0.1);

	static double[] MinMaxCutoffRelativePreDef = new double[] { 0, 0.03, 0.05, 0.07, 0.1, 0.15, 0.2, 0.25, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9 };

	// ---	 Threshold default,pre-definintions (not Defaults)

	static float[] LeafWidthThresholdPreDef = new float[] { 0.02f, 0.05f, 0.1f, 0.15f, 0.2f, 0.25f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f };
	/// <summary>
	/// Step sizes offered in the threshold options menu; the chosen one is used by the up and down
	/// threshold buttons.
	/// </summary>
	static float[] LeafWidthThresholdStepSizePreDef = new float[] { 0.005f, 0.01f, 0.025f, 0.05f, 0.1f, 0.15f, 0.2f };
	/// <summary>
	/// Initial value of LeafWidthThresholdStep, so each button click moves the threshold by 5 % of
	/// profile height until the user picks another step.
	/// </summary>
	static float LeafWidthThresholdStepDefault = 0.05f;

	/// <summary>
	/// The LeafWidthThreshold setter clamps every value into [Min, Max]; for example 0.98 plus a
	/// step of 0.05 gives 1.03, stored as 0.99.
	/// </summary>
	static float LeafWidthThresholdMin = 0.01f;
	static float LeafWidthThresholdMax = 0.99f;
	/// <summary>
	/// Starting threshold and the target of the "Reset threshold to default" menu item.
	/// </summary>
	static float LeafWidthThresholdDefault = 0.50f;

	/// <summary>
	/// Fractions offered in the analysis-path menu for the part of each leaf width used to build
	/// its profile.
	/// </summary>
	static float[] ProfilePathRangeWidthRelativePreDef = new float[] { 0.05f, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f };
	/// <summary>
	/// The ProfilePathRangeWidthRelative setter clamps into [0.05, 1.00]; 0.01 becomes 0.05.
	/// </summary>
	const float ProfilePathRangeWidthRelativeMin = 0.05f; // 5%
	const float ProfilePathRangeWidthRelativeMax = 1.00f; // Whole width

	// ---	 Offset threshold


	static double[] OffsetWidthPreDef = new double[] { 0.1, 0.2, 0.3, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2, 3, 4, 5 };
	static double[] OffsetBiasPreDef = new double[] { 0.1, 0.2, 0.3, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2, 3, 4, 5 };
	/// <summary>
	/// Magnitudes offered in the statistics grid menu for the leaf opening thresholds; the minimum
	/// side uses them negated, so 2 becomes -2 in the axis unit shown.
	/// </summary>
	static double[] OffsetRangePreDef = new double[] { 0.5, 0.75, 1.0, 1.2, 1.5, 2, 2.5, 3, 4, 5, 6, 7, 8, 9, 10, 12, 15, 20, 25, 30, 40, 50, 60, 80, 100 };



	// ----------------------------- Controls ---------------------------------------------

	UnitNumberChartWinCtrl unc_Profile;
	/// <summary>
	/// Threshold slider over [0, 1]; its ValueEntered event is routed to LeafWidthThreshold, which
	/// applies the tighter clamp.
	/// </summary>
	UnitNumberTrackBarWinCtrl untb_LeafWidthThreshold;
	/// <summary>
	/// The four index spinners show 1-based numbers; BeamIndexGet and LeafIndexGet subtract one to
	/// obtain the 0-based indices used by the data.
	/// </summary>
	UnitNumberWinCtrl un_BeamIndexMin;
	UnitNumberWinCtrl un_BeamIndexMax;
	UnitNumberWinCtrl un_LeafIndexMin;
	UnitNumberWinCtrl un_LeafIndexMax;
	UnitNumberWinCtrl un_CenterLineAngleAve;
	/// <summary>
	/// Read-only result fields filled at the end of UpdateAnalysisAndStatistics with the width,
	/// bias and center line angle averages.
	/// </summary>
	AxisUnitNumberWinCtrl aun_LeafRangeWidthAve;
	AxisUnitNumberWinCtrl aun_LeafRangeBiasAve;
	/// <summary>
	/// Leaf offset view; it receives the analysis data and supplies the offset range thresholds
	/// used by the threshold statistics.
	/// </summary>
	PicketFenceLeafOffsetWinCtrl pflo_Analysis;
	BaseControlLabelled bcl_Analysis;
	/// <summary>
	/// Read-only statistics grid whose columns and row texts are rebuilt on every statistics
	/// update.
	/// </summary>
	UnitNumberGridWinCtrl ung_LeafStatistics;
	BaseControl bc_PanelAnalysis;
	BaseControl bc_PanelProfile;
	/// <summary>
	/// Splits the profile panel from the analysis panel; DisplayMode hides its first panel to
	/// remove the profile chart.
	/// </summary>
	SplitContainerWinCtrl sc_ProfileAndAnalysis;
	/// <summary>
	/// Splits the offset view from the statistics grid inside the analysis panel.
	/// </summary>
	SplitContainerWinCtrl sc_AnalysisAndStatistics;
	ButtonWinCtrl bt_ProfileNormalizationMode;
	ButtonWinCtrl bt_ShowBeamPointMode;
	ButtonWinCtrl bt_BitmapManagedAnalysisPath;
	ButtonWinCtrl bt_Update;
	ButtonWinCtrl bt_BeamOptions;
	ButtonWinCtrl bt_LeafOptions;
	ButtonWinCtrl bt_BeamDown;
	ButtonWinCtrl bt_BeamUp;
	ButtonWinCtrl bt_LeafDown;
	ButtonWinCtrl bt_LeafUp;
	ButtonWinCtrl bt_LeafWidthThresholdUp;
	ButtonWinCtrl bt_LeafWidthThresholdOptions;
	ButtonWinCtrl bt_LeafWidthThresholdDown;

	// ----------------------------- Data -------------------------------------------------

	PicketFenceData PicketFenceData_;
	/// <summary>
	/// Rebuilt by UpdateData on each update and replaced through the private
	/// PicketFenceLeafAnalysisData setter.
	/// </summary>
	PicketFenceLeafAnalysisData PicketFenceLeafAnalysisData_;
	/// <summary>
	/// Collects invalidations; its ValidationEvent runs UpdateData, and Pause toggles its Enabled
	/// flag.
	/// </summary>
	EventSynchronizer es_Update;

	/// <summary>
	/// Host hooks raised at the end of the matching context menu handlers, after this control has
	/// inserted its own items, so a host can add or remove entries.
	/// </summary>
	public CancelEventHandler ContextMenuStrip_Analysis_Opening;
	public CancelEventHandler ContextMenuStrip_Profile_Opening;
	public UnitNumberGridWinCtrl.CancelEventHandler ContextMenuStrip_Statistics_Opening;

	/// <summary>
	/// Returns a new instance on every read, so callers never share one default object.
	/// </summary>
	public static PicketFenceLeafAnalysisData PicketFenceLeafAnalysisDataDefault
		{
		get { return new PicketFenceLeafAnalysisData (); }
		}

	/// <summary>
	/// Step used by the threshold up and down buttons, serialized under prefix_26.
	/// </summary>
	float LeafWidthThresholdStep = LeafWidthThresholdStepDefault;
	int LengthAveragingLeafProfilesToOpening = LengthAveragingLeafProfilesToOpeningDefault;
	/// <summary>
	/// When set, newly assigned picket fence data selects all beam lines; the leaf flag below does
	/// the same for leaves.
	/// </summary>
	bool BeamAutoSelectAll = true;
	bool LeafAutoSelectAll = true;
	/// <summary>
	/// Copied into es_Update.ValidationPeriod_ms during construction; changing it later has no
	/// effect on the running synchronizer.
	/// </summary>
	int Update_ValidationPeriod_ms = 199;



	// ----------------------------- Constructors -----------------------------------------

	/// <summary>Initializes the control.</summary>
	public PicketFenceLeafAnalysisDataWinCtrl () : base ()
		{
		// --- panels and general controls

			{
			// Buttons are created first because the chart button bar and the analysis panel below
			// take references to them.
			bt_ProfileNormalizationMode = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_ShowBeamPointMode = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_BitmapManagedAnalysisPath = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_Update = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_BeamOptions = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_BeamDown = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_BeamUp = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_LeafOptions = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_LeafDown = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_LeafUp = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_LeafWidthThresholdDown = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_LeafWidthThresholdOptions = new ButtonWinCtrl (BaseControl.ButtonImagePadding);
			bt_LeafWidthThresholdUp = new ButtonWinCtrl (BaseControl.ButtonImagePadding);

			unc_Profile = new UnitNumberChartWinCtrl ();
			unc_Profile.LabelChart.Text = txt_ChartLabelPrefix;
			unc_Profile.DisplayMode = UnitNumberChartWinCtrl.DisplayModes.ChartOnlyShortBottom;
			unc_Profile.TitleModeChart = UnitNumberChartWinCtrl.TitleModes.SeriesTitles;
			unc_Profile.LegendAlignment = UnitNumberChartWinCtrl.LegendAlignments.Right;
			// Puts the update, threshold down/options/up and analysis-path buttons in front of the
			// chart's own buttons, in that order.
			unc_Profile.ButtonBarWinCtrl.ClientControls = unc_Profile.ButtonBarWinCtrl.ClientControls.InsertRange
				(0,
				new Control[] { bt_Update, bt_LeafWidthThresholdDown, bt_LeafWidthThresholdOptions, bt_LeafWidthThresholdUp, bt_BitmapManagedAnalysisPath }
				);


			untb_LeafWidthThreshold = new UnitNumberTrackBarWinCtrl ();
			untb_LeafWidthThreshold.SizeAutoAdapt = true;
			// The slider accepts [0, 1] while the property clamps to [0.01, 0.99], so slider
			// values at the ends are pulled inward when entered.
			untb_LeafWidthThreshold.ValueEnvelope = new RangeScalar (0, 1);
			untb_LeafWidthThreshold.PanelOrientation = SplitContainerWinCtrl.PanelOrientation.Panel2;
			untb_LeafWidthThreshold.UnitId = UnitId.RelativeValue;
			untb_LeafWidthThreshold.Text = "leaf opening detection threshold";
			untb_LeafWidthThreshold.ToolTip_Caption = "Threshold value to detect leaf opening from profile data.";
			untb_LeafWidthThreshold.ShowTickLabel = false;
			untb_LeafWidthThreshold.TrackBarWinCtrlX.SliderShape = TrackBarSliderShapes.DoubleTriangle;
			// Field initializers have already run, so this reads the default threshold of 0.5.
			untb_LeafWidthThreshold.Value = LeafWidthThreshold_;

			bc_PanelProfile = new BaseControl ();
			bc_PanelProfile.Controls_Add (unc_Profile);
			bc_PanelProfile.Controls_Add (untb_LeafWidthThreshold);
			}

		// --- panel analysis

			{
			un_BeamIndexMin = new UnitNumberWinCtrl ();
			un_BeamIndexMin.UnitId = UnitId.NoneInteger;
			un_BeamIndexMin.HeightAutoAdapt = true;
			// Every spinner starts at 1 (index 0) and is re-ranged and re-assigned by
			// UpdateLeafAndBeamIndex and AutoSelectLeafAndBeamIndex once data exists.
			un_BeamIndexMin.Value = 1;
			un_BeamIndexMin.SpinStepSize = 1;
			un_BeamIndexMin.SpinStepSizeChangeable = false;
			// SpinArrowsLeafBeam still holds its initializer value true here; the property keeps
			// all four spinners in step later.
			un_BeamIndexMin.SpinArrows = SpinArrowsLeafBeam;
			un_BeamIndexMin.Width = 10;
			un_BeamIndexMax = new UnitNumberWinCtrl ();
			un_BeamIndexMax.UnitId = UnitId.NoneInteger;
			un_BeamIndexMax.HeightAutoAdapt = true;
			un_BeamIndexMax.Value = 1;
			un_BeamIndexMax.SpinStepSize = 1;
			un_BeamIndexMax.SpinStepSizeChangeable = false;
			un_BeamIndexMax.SpinArrows = SpinArrowsLeafBeam;
			un_LeafIndexMin = new UnitNumberWinCtrl ();
			un_LeafIndexMin.UnitId = UnitId.NoneInteger;
			un_LeafIndexMin.HeightAutoAdapt = true;
			un_LeafIndexMin.Value = 1;
			un_LeafIndexMin.SpinStepSize = 1;
			un_LeafIndexMin.SpinStepSizeChangeable = false;
			un_LeafIndexMin.SpinArrows = SpinArrowsLeafBeam;
			un_LeafIndexMax = new UnitNumberWinCtrl ();
			un_LeafIndexMax.UnitId = UnitId.NoneInteger;
			un_LeafIndexMax.HeightAutoAdapt = true;
			un_LeafIndexMax.Value = 1;
			un_LeafIndexMax.SpinStepSize = 1;
			un_LeafIndexMax.SpinStepSizeChangeable = false;
			un_LeafIndexMax.SpinArrows = SpinArrowsLeafBeam;
			un_LeafIndexMin.LabelText = "1st leaf";
			un_LeafIndexMax.LabelText = "last leaf";
			un_BeamIndexMin.LabelText = "1st beam";
			un_BeamIndexMax.LabelText = "last beam";

			aun_LeafRangeWidthAve = new AxisUnitNumberWinCtrl ();
			aun_LeafRangeWidthAve.SpinArrowsCanChange = false;
			aun_LeafRangeWidthAve.SizeAutoAdapt = true;
			aun_LeafRangeWidthAve.LabelText = "width average";
			aun_LeafRangeWidthAve.UnitLabelLocation = UnitLabelLocation.GlobalStringFirst;
			// Result fields are display-only; UpdateAnalysisAndStatistics writes their values.
			aun_LeafRangeWidthAve.ReadOnly = true;
			aun_LeafRangeWidthAve.BaseControlLabelled.ToolTip_Caption = "Average leaf opening.";
			aun_LeafRangeBiasAve = new AxisUnitNumberWinCtrl ();
			aun_LeafRangeBiasAve.SpinArrowsCanChange = false;
			aun_LeafRangeBiasAve.SizeAutoAdapt = true;
			aun_LeafRangeBiasAve.LabelText = "Δ average";
			aun_LeafRangeBiasAve.UnitLabelLocation = UnitLabelLocation.GlobalStringFirst;
			aun_LeafRangeBiasAve.ReadOnly = true;
			aun_LeafRangeBiasAve.BaseControlLabelled.ToolTip_Caption = "Average bias of leaf opening center (average offset).";
			un_CenterLineAngleAve = new UnitNumberWinCtrl ();
			un_CenterLineAngleAve.SpinArrowsCanChange = false;
			un_CenterLineAngleAve.SizeAutoAdapt = true;
			un_CenterLineAngleAve.LabelText = "α average";
			un_CenterLineAngleAve.UnitLabelLocation = UnitLabelLocation.GlobalStringFirst;
			un_CenterLineAngleAve.ReadOnly = true;
			un_CenterLineAngleAve.UnitId = UnitId.Angle;
			un_CenterLineAngleAve.BaseControlLabelled.ToolTip_Caption = "Average angle of leaf opening center lines.";

			pflo_Analysis = new PicketFenceLeafOffsetWinCtrl ();
			// Starts in millimetres; the control's own AxisUnitMode is set to the same value at
			// the end of the constructor and pushed back here on later changes.
			pflo_Analysis.AxisUnitMode = AxisUnitModes.MilliMeter;
			pflo_Analysis.SizeAutoAdapt = true;
			pflo_Analysis.ColorChartBackMode = PicketFenceLeafOffsetWinCtrl.ColorChartBackModes.FromBackColor;
			bcl_Analysis = new BaseControlLabelled (pflo_Analysis);
			// The labelled wrapper is sized by the split container rather than by its content.
			bcl_Analysis.SizeAutoAdapt = false;

			ung_LeafStatistics = new UnitNumberGridWinCtrl ();
			ung_LeafStatistics.NumberFormatButtons = true;
			ung_LeafStatistics.ColumnHeadersVisible = true;
			ung_LeafStatistics.ColumnWithText = true;
			ung_LeafStatistics.ReadOnly = true;
			ung_LeafStatistics.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
			ung_LeafStatistics.NumberWithUnit = false;
			ung_LeafStatistics.SizeAutoAdapt = false;
			ung_LeafStatistics.BackColorUsedForGridBackgroundColor = true;
			ung_LeafStatistics.Label.Text = txt_LeafStatistics;

			// Vertical split, offset view in the first panel and statistics grid in the second;
			// DisplayMode hides one or the other.
			sc_AnalysisAndStatistics = new SplitContainerWinCtrl (SplitContainerWinCtrl.PanelOrientation.Vertical, bcl_Analysis, ung_LeafStatistics);
			sc_AnalysisAndStatistics.SplitRatio = 0.49f;

			// The analysis panel holds the split container plus the bottom row of spinners,
			// buttons and averages laid out by bc_PanelAnalysis_UpdateControl.
			bc_PanelAnalysis = new BaseControl ();
			bc_PanelAnalysis.Controls_Add (sc_AnalysisAndStatistics);
			bc_PanelAnalysis.Controls_Add (aun_LeafRangeWidthAve);
			bc_PanelAnalysis.Controls_Add (aun_LeafRangeBiasAve);
			bc_PanelAnalysis.Controls_Add (un_CenterLineAngleAve);

			bc_PanelAnalysis.Controls_Add (un_BeamIndexMin);
			bc_PanelAnalysis.Controls_Add (un_BeamIndexMax);
			bc_PanelAnalysis.Controls_Add (un_LeafIndexMin);
			bc_PanelAnalysis.Controls_Add (un_LeafIndexMax);
			bc_PanelAnalysis.Controls_Add (bt_BeamOptions);
			bc_PanelAnalysis.Controls_Add (bt_BeamDown);
			bc_PanelAnalysis.Controls_Add (bt_BeamUp);
			bc_PanelAnalysis.Controls_Add (bt_LeafOptions);
			bc_PanelAnalysis.Controls_Add (bt_LeafDown);
			bc_PanelAnalysis.Controls_Add (bt_LeafUp);
			}

		// --- sc

			{
			// Horizontal split with the profile panel first, so hiding Panel1 removes the profile
			// chart.
			sc_ProfileAndAnalysis = new SplitContainerWinCtrl (SplitContainerWinCtrl.PanelOrientation.Horizontal, bc_PanelProfile, bc_PanelAnalysis);
			sc_ProfileAndAnalysis.SplitRatio = 0.49f;
			Controls_Add (sc_ProfileAndAnalysis);
			}

		// --- configure

			{
			unc_Profile.ContextMenuStrip_Chart_Opening += unc_Profile_ContextMenuStrip_Chart_Opening;
			pflo_Analysis.ContextMenuStrip_Opening += pflo_Analysis_ContextMenuStrip_Opening;
			ung_LeafStatistics.ContextMenuStrip_Opening += ung_LeafStatistics_ContextMenuStrip_Opening;
			// The grid label gets its own menu whose opening handler replaces all items with the
			// statistics mode submenu.
			ung_LeafStatistics.BaseControlLabelled.ContextMenuStrip =
				BaseControl.ContextMenuStripNew (ung_LeafStatistics_BaseControlLabelled_ContextMenuStrip_Opening);
			untb_LeafWidthThreshold.ContextMenuStrip_Slider_Opening += untb_LeafWidthThreshold_ContextMenuStrip_Slider_Opening;
			untb_LeafWidthThreshold.ContextMenuStrip_UnitNumber_Opening += untb_LeafWidthThreshold_ContextMenuStrip_UnitNumber_Opening;
			// These buttons get fresh ContextMenuStrips whose opening handlers clear and rebuild
			// the items each time, so checked states follow the current settings.
			bt_ProfileNormalizationMode.ContextMenuStrip = BaseControl.ContextMenuStripNew (bt_ProfileNormalizationMode_ContextMenuStrip_Opening);
			bt_ShowBeamPointMode.ContextMenuStrip = BaseControl.ContextMenuStripNew (bt_ShowBeamPointMode_ContextMenuStrip_Chart_Opening);
			bt_BitmapManagedAnalysisPath.ContextMenuStrip = BaseControl.ContextMenuStripNew (bt_BitmapManagedAnalysisPath_ContextMenuStrip_Opening);
			bt_BeamOptions.ContextMenuStrip = BaseControl.ContextMenuStripNew (bt_BeamOptions_ContextMenuStrip_Opening);
			bt_LeafOptions.ContextMenuStrip = BaseControl.ContextMenuStripNew (bt_LeafOptions_ContextMenuStrip_Opening);
			bt_LeafWidthThresholdOptions.ContextMenuStrip = BaseControl.ContextMenuStripNew (bt_LeafWidthThresholdOptions_ContextMenuStrip_Opening);
			bc_PanelAnalysis.ContextMenuStrip = BaseControl.ContextMenuStripNew (bc_PanelAnalysis_ContextMenuStrip_Opening);
			}

		// --- events (non-control)

			{
			Load += this_Load;
			// Resizing the control resizes the outer split container to the client area.
			SizeChanged += UpdateControl;
			Disposed += this_Disposed;
			// Both unit change events go to the same handler, which re-lays out the profile panel
			// and rebuilds the data.
			UnitsWatchedChanged += this_UnitsWatchedChanged;
			UnitsWatchedStandardChanged += this_UnitsWatchedChanged;
			BitmapManagedBitmapChanged += this_BitmapManagedBitmapChanged;
			FontChanged += UpdateFont;
			// A label font change changes label sizes, so both panels are laid out again.
			FontLabelChanged += UpdateFont;
			}

		// --- events (controls)

			{
			// Each panel lays out its own children when its size changes.
			bc_PanelAnalysis.SizeChanged += bc_PanelAnalysis_UpdateControl;
			bc_PanelProfile.SizeChanged += bc_PanelProfile_UpdateControl;
			// When the offset view changes its axis unit, the control adopts it; the
			// AxisUnitModeActive guard stops the value from bouncing back.
			pflo_Analysis.AxisUnitModeChanged += pflo_Analysis_AxisUnitModeChanged;
			// Offset threshold changes only matter to the statistics grid, so the handlers rebuild
			// only when statistics are shown.
			pflo_Analysis.OffsetRangeWidthChanged += pflo_Analysis_OffsetRangeWidthChanged;
			pflo_Analysis.OffsetRangeBiasLowChanged += pflo_Analysis_OffsetRangeBiasLowChanged;
			untb_LeafWidthThreshold.ValueEntered += untb_LeafWidthThreshold_ValueEntered;
			bt_ProfileNormalizationMode.Click += bt_ProfileNormalizationMode_Click;
			bt_ShowBeamPointMode.Click += bt_ShowBeamPointMode_Click;
			bt_BitmapManagedAnalysisPath.Click += (ss, ee) => 
				bt_BitmapManagedAnalysisPath.ContextMenuStrip.Show (Control.MousePosition.Add (BaseControl.ContextMenuStripOffset));
			// The update button only schedules a rebuild through the synchronizer; it does not run
			// UpdateData directly.
			bt_Update.Click += (ss, ee) => InvalidateData ();
			bt_BeamOptions.Click += (ss, ee) => bt_BeamOptions.ContextMenuStrip.Show (Control.MousePosition.Add (BaseControl.ContextMenuStripOffset));
			bt_LeafWidthThresholdUp.Click += bt_LeafWidthThresholdUp_Click;
			bt_LeafWidthThresholdDown.Click += bt_LeafWidthThresholdDown_Click;
			bt_LeafWidthThresholdOptions.Click += (ss, ee) =>
				bt_LeafWidthThresholdOptions.ContextMenuStrip.Show (Control.MousePosition.Add (BaseControl.ContextMenuStripOffset));
			bt_LeafOptions.Click += (ss, ee) => bt_LeafOptions.ContextMenuStrip.Show (Control.MousePosition.Add (BaseControl.ContextMenuStripOffset));
			bt_BeamDown.Click += bt_BeamDown_Click;
			bt_BeamUp.Click += bt_BeamUp_Click;
			bt_LeafDown.Click += bt_LeafDown_Click;
			bt_LeafUp.Click += bt_LeafUp_Click;
			// Toggling spin arrows on any one spinner propagates to all four through
			// SpinArrowsLeafBeam.
			un_LeafIndexMin.SpinArrowsChanged += un_XXX_SpinArrowsChanged;
			un_LeafIndexMax.SpinArrowsChanged += un_XXX_SpinArrowsChanged;
			un_BeamIndexMin.SpinArrowsChanged += un_XXX_SpinArrowsChanged;
			un_BeamIndexMax.SpinArrowsChanged += un_XXX_SpinArrowsChanged;
			// Typed values keep min ≤ max by moving the other spinner of the pair, then schedule a
			// rebuild.
			un_LeafIndexMin.ValueEntered += un_LeafIndexMin_ValueEntered;
			un_LeafIndexMax.ValueEntered += un_LeafIndexMax_ValueEntered;
			un_BeamIndexMin.ValueEntered += un_BeamIndexMin_ValueEntered;
			un_BeamIndexMax.ValueEntered += un_BeamIndexMax_ValueEntered;
			}

		// --- synchronizer

			{
			es_Update = new EventSynchronizer ();
			// The synchronizer starts with the control's Enabled state; Pause toggles it
			// afterwards.
			es_Update.Enabled = Enabled;
			es_Update.EnableOnInvalidation = false;
			// Uses the 199 ms value from Update_ValidationPeriod_ms.
			es_Update.ValidationPeriod_ms = Update_ValidationPeriod_ms;
			// Every scheduled update ends in UpdateData through this handler.
			es_Update.ValidationEvent += es_Update_ValidationEvent;
			es_Update.Owner = this;
			ExceptionInvoker_Add (es_Update);
			}

		// --- Init

			{
			// Runs before any data exists, so the spinners get their fallback ranges and the
			// buttons get their images and tooltips.
			UpdateUnitsWatched ();
			UpdateLeafAndBeamIndex ();
			UpdateButtons ();
			// Assigning the default analysis data syncs its threshold with the control's, while
			// PicketFenceData is still null.
			PicketFenceLeafAnalysisData = PicketFenceLeafAnalysisDataDefault;
			// DisplayMode_ starts at -1, so this first assignment never matches the current value
			// and always sets the split panels.
			DisplayMode = DisplayModes.ProfileAnalysis;
			UpdateControl ();
			}

		// --- Final Line

			{
			// Split ratios are set again after all panels are populated.
			sc_AnalysisAndStatistics.SplitRatio = 0.5f;
			sc_ProfileAndAnalysis.SplitRatio = 0.5f;
			// Changing from the Pixel default to millimetres updates the watched units, the offset
			// view and the average fields, and schedules an update.
			AxisUnitMode = AxisUnitModes.MilliMeter;
			// The field starts true, so this toggle leaves the threshold slider hidden; no layout
			// runs here because the control is not loaded yet.
			ShowLeafWidthThresholdSlider = !ShowLeafWidthThresholdSlider;
			// Runs a first update directly; with no bitmap or picket fence data it only clears and
			// labels the chart and refreshes the averages.
			UpdateData ();
			}
		}



	// ----------------------------- Operation ---------------------------------------

	/// <summary>Writes the control settings to the specified object data.</summary>
	public virtual void GetObjectData (string prefix, ISerializationInfo info, IStreamingContext context)
		{
		// Child controls use keys prefix_0 to prefix_7 and this class uses prefix_10 onward, so
		// each key can be read back independently of call order.
		prefix += "_";
		unc_Profile.GetObjectData (prefix + 0, info, context);
		pflo_Analysis.GetObjectData (prefix + 1, info, context);
		untb_LeafWidthThreshold.GetObjectData (prefix + 2, info, context);
		un_BeamIndexMin.GetObjectData (prefix + 3, info, context);
		un_BeamIndexMax.GetObjectData (prefix + 4, info, context);
		un_LeafIndexMin.GetObjectData (prefix + 5, info, context);
		un_LeafIndexMax.GetObjectData (prefix + 6, info, context);
		ung_LeafStatistics.GetObjectData (prefix + 7, info, context);

		// The version is stored before the fields so SetObjectData can decide which later keys
		// exist.
		info.AddValue (prefix + 10, ClassVersion);
		// Enums are stored as int; SetObjectData casts them back and each setter replaces
		// undefined values with its default.
		info.AddValue (prefix + 11, (int)ProfileNormalizationMode_);

		info.AddValue (prefix + 12, ShowBeamsInProfileData_);
		info.AddValue (prefix + 13, SameBeamSameColor_);
		info.AddValue (prefix + 14, SameLeafSameColor_);
		info.AddValue (prefix + 15, (int)ShowBeamPointMode_);
		info.AddValue (prefix + 16, ProfilePathRangeWidthRelative_);
		info.AddValue (prefix + 17, (int)AxisUnitMode_);
		info.AddValue (prefix + 18, LeafWidthThreshold_);
		info.AddValue (prefix + 19, LengthAveragingLeafProfilesToOpening);
		info.AddValue (prefix + 20, (int)StatisticsGridMode_);
		info.AddValue (prefix + 21, (int)DisplayMode_);
		info.AddValue (prefix + 22, BeamAutoSelectAll);
		info.AddValue (prefix + 23, LeafAutoSelectAll);
		info.AddValue (prefix + 24, ShowLeafWidthThresholdSlider_);
		info.AddValue (prefix + 25, SpinArrowsLeafBeam_);
		info.AddValue (prefix + 26, LeafWidthThresholdStep);
		}


	/// <summary>
	/// Set while SetObjectData restores settings; blocks re-entry, stops the threshold setter from
	/// re-running leaf detection and stops ShowBeamsInProfileData from refreshing buttons midway.
	/// </summary>
	bool SetObjectDataActive = false;

	public virtual void SetObjectData (string prefix, ISerializationInfo info, IStreamingContext context)
		{
		// A restore triggered from inside a restore is ignored.
		if(SetObjectDataActive)
			return;
		SetObjectDataActive = true;

		try 
			{
			prefix += "_";
			// Children restore first, in the same key order GetObjectData wrote them.
			unc_Profile.SetObjectData (prefix + 0, info, context);
			pflo_Analysis.SetObjectData (prefix + 1, info, context);
			untb_LeafWidthThreshold.SetObjectData (prefix + 2, info, context);
			un_BeamIndexMin.SetObjectData (prefix + 3, info, context);
			un_BeamIndexMax.SetObjectData (prefix + 4, info, context);
			un_LeafIndexMin.SetObjectData (prefix + 5, info, context);
			un_LeafIndexMax.SetObjectData (prefix + 6, info, context);
			ung_LeafStatistics.SetObjectData (prefix + 7, info, context);

			// Keys 11 to 16 are read for every version; the rest are read only when the stored
			// version includes them.
			int iv = info.GetInt32 (prefix + 10);

			ProfileNormalizationMode = (ProfileNormalizationModes)info.GetInt32 (prefix + 11);

			ShowBeamsInProfileData = info.GetBoolean (prefix + 12);
			SameBeamSameColor = info.GetBoolean (prefix + 13);
			SameLeafSameColor = info.GetBoolean (prefix + 14);
			ShowBeamPointMode = (ExtremaDetectionModes)info.GetInt32 (prefix + 15);
			ProfilePathRangeWidthRelative = info.GetSingle (prefix + 16);

			// Data written with version 0 lacks keys 17 to 23, so those settings keep their
			// current values.
			if(iv >= 1) 
				{
				AxisUnitMode = (AxisUnitModes)info.GetInt32 (prefix + 17);
				LeafWidthThreshold = info.GetSingle (prefix + 18);
				LengthAveragingLeafProfilesToOpening = info.GetInt32 (prefix + 19);
				StatisticsGridMode = (StatisticsGridModes)info.GetInt32 (prefix + 20);
				DisplayMode = (DisplayModes)info.GetInt32 (prefix + 21);
				BeamAutoSelectAll = info.GetBoolean (prefix + 22);
				LeafAutoSelectAll= info.GetBoolean (prefix + 23);
				}
			if(iv >= 2)
				ShowLeafWidthThresholdSlider = info.GetBoolean (prefix + 24);
			// No key is read for version 3; version 4 adds the spin arrow flag and version 5 the
			// threshold step.
			if(iv >= 4)
				SpinArrowsLeafBeam = info.GetBoolean (prefix + 25);
			if(iv >= 5)
				LeafWidthThresholdStep = info.GetSingle (prefix + 26);
			}
		finally
			{ SetObjectDataActive = false; }

		// Before loading the refresh is left to the normal startup path; once loaded, buttons and
		// data are refreshed for the restored settings.
		if(Loaded)
			{
			UpdateButtons ();
			InvalidateData ();
			}
		}



	// --- interface BitmapManaged:

		/// <summary>Draws the content of the profile chart to a bitmap.</summary>
		public void DrawContentToBitmap (Bitmap Bitmap, Rectangle BitmapTargetBound)
			{
			// Bitmap export of this control is the profile chart's content.
			unc_Profile.DrawContentToBitmap (Bitmap, BitmapTargetBound);
			}



	// --- interface ContentSizeAsker:

		/// <summary>Gets the content size of the profile chart.</summary>
		public Size ContentSize
			{
 			get { return unc_Profile.ContentSize; }
			}



	/// <summary>Retrieves the actual control size that corresponds to a required content size.</summary>
	public Size SizeFromContentSize (Size ContentSize)
		{
		// Size conversion also comes from the profile chart, matching ContentSize.
		return unc_Profile.SizeFromContentSize (ContentSize);
		}



	// --- interface IPicketFenceDataRef:



		/// <summary>Gets or sets a Picket Fence data reference.</summary>
		public PicketFenceData PicketFenceData
			{
 			get
				{ return PicketFenceData_; }
			set
				{ 
				// Assigning the same reference does nothing, so events are not raised twice.
				if(PicketFenceData_ == value)
					return;
				// The old object is unsubscribed before replacement so it no longer forwards MLC
				// changes here.
				if(PicketFenceData_ != null)
					PicketFenceData_.MlcDataChanged -= PicketFenceData_MlcDataChanged;

				PicketFenceData_ = value;

				// The current analysis object is pointed at the new data before indices are
				// re-selected.
				if(PicketFenceLeafAnalysisData_ != null)
					PicketFenceLeafAnalysisData_.PicketFenceData = PicketFenceData_;

				// Auto-selection runs before the spinner ranges are set, then
				// UpdateLeafAndBeamIndex clamps the spinners into the ranges of the new data.
				AutoSelectLeafAndBeamIndex ();
				UpdateLeafAndBeamIndex ();
				InvalidateData ();
				InvokeSmart (UpdateEnable);
				UpdateButtons ();

				if(PicketFenceData_ != null)
					PicketFenceData_.MlcDataChanged += PicketFenceData_MlcDataChanged;
				// Raised directly even when the new value is null, so MlcDataChanged listeners
				// re-read MlcData for every data change.
				PicketFenceData_MlcDataChanged (this, EventArgs.Empty);
				if(PicketFenceDataChanged != null)
					PicketFenceDataChanged (this, EventArgs.Empty);
				}
			}

		public event EventHandler PicketFenceDataChanged;



		/// <summary>
		/// With auto-selection on, selects every beam line and every leaf of the picket fence data;
		/// for 4 lines the line index becomes [0,1,2,3] and the beam spinners show 1 to 4.
		/// </summary>
		void AutoSelectLeafAndBeamIndex ()
			{
			if(BeamAutoSelectAll && PicketFenceLeafAnalysisData_ != null && PicketFenceData_ != null && PicketFenceData_.Lines.LengthSafe () > 0)
				{ 
				PicketFenceLeafAnalysisData_.PicketFenceLineIndex = new int[PicketFenceData_.Lines.Length].Assign ((int ix) => ix); 
				BeamIndexAssign (PicketFenceLeafAnalysisData_.PicketFenceLineIndex.Min (), PicketFenceLeafAnalysisData_.PicketFenceLineIndex.Max ());
				}
			if(LeafAutoSelectAll && PicketFenceLeafAnalysisData_ != null && PicketFenceData_ != null && PicketFenceData_.LeafIndexRange != null)
				{ 
				// A leaf index range 10 to 49 gives 40 entries 10..49, shown as 11 to 50; each
				// assignment also schedules an update.
				PicketFenceLeafAnalysisData_.LeafIndex = new int[PicketFenceData_.LeafIndexRange.Max - PicketFenceData_.LeafIndexRange.Min + 1].Assign
					((int ix) => PicketFenceData_.LeafIndexRange.Min + ix); 
				LeafIndexAssign (PicketFenceLeafAnalysisData_.LeafIndex.Min (), PicketFenceLeafAnalysisData_.LeafIndex.Max ());
				}
			}



		public BitmapPicketFenceRegistrationAndResultTabWinCtrl BitmapPicketFenceRegistrationAndResultTabWinCtrl
		  {
			// The result can be null, and the registration lookup below handles that by returning
			// null.
			get { return this.FindParentOfType<BitmapPicketFenceRegistrationAndResultTabWinCtrl> (10); }
		  }



		public BitmapPicketFenceRegistrationWinCtrl BitmapPicketFenceRegistrationWinCtrl
			{
			get 
				{ 
				var bprrawc = BitmapPicketFenceRegistrationAndResultTabWinCtrl;
				var rt = bprrawc == null ? null : bprrawc.FindChildOfType<BitmapPicketFenceRegistrationWinCtrl> ();
				return rt;
				}
			}



	// --- property Pause:

		public bool Pause
			{
			// Paused means the synchronizer is disabled, so invalidations collect without running
			// UpdateData until Pause is cleared.
			get { return !es_Update.Enabled; }
			set { es_Update.Enabled = !value; }
			}
		public event EventHandler PauseChanged
			{
			// Subscriptions are forwarded to the synchronizer's EnabledChanged event.
			add { es_Update.EnabledChanged += value; }
			remove { es_Update.EnabledChanged -= value; }
			}



	// --- property AxisUnitMode:

		BasicsWinCtrl.AxisUnitModes AxisUnitMode_ = AxisUnitModes.Pixel;
		public BasicsWinCtrl.AxisUnitModes AxisUnitMode
			{
			get
				{ return AxisUnitMode_; }
			set
				{ 
				// The offset view raises AxisUnitModeChanged when this setter pushes the mode to
				// it, and its handler assigns the mode back; the flag ends that loop.
				if(AxisUnitModeActive)
					return;
				AxisUnitModeActive = true;
				try
					{
					// Undefined values, for example from a restore, fall back to Pixel.
					if(!value.IsDefined ())
						value = AxisUnitModes.Pixel;
					// This return still runs the finally block, so the guard flag is always
					// cleared.
					if(AxisUnitMode_ == value)
						return;

					AxisUnitMode_ = value;
					// The new mode is pushed to the offset view and both average fields before the
					// data is rebuilt in the new unit.
					pflo_Analysis.AxisUnitMode = AxisUnitMode_;
					aun_LeafRangeWidthAve.AxisUnitMode = AxisUnitMode_;
					aun_LeafRangeBiasAve.AxisUnitMode = AxisUnitMode_;
					UpdateUnitsWatched ();
					InvalidateData ();

					if(AxisUnitModeChanged != null)
						AxisUnitModeChanged (this, EventArgs.Empty);
					}
				finally
					{ AxisUnitModeActive = false; }
				}
			}
		bool AxisUnitModeActive = false;
		public event EventHandler AxisUnitModeChanged;



	// --- property PicketFenceLeafAnalysisData:

		public PicketFenceLeafAnalysisData PicketFenceLeafAnalysisData
			{
			get
				{ return PicketFenceLeafAnalysisData_; }
			private set
				{
				// UpdateData assigns a fresh object every time, so this check only skips repeated
				// assignment of the same one.
				if(PicketFenceLeafAnalysisData_ == value)
					return;
				PicketFenceLeafAnalysisData_ = value;
				if(PicketFenceLeafAnalysisData_ != null)
					{
					PicketFenceLeafAnalysisData_.PicketFenceData = PicketFenceData;
					// A positive threshold carried by the new object wins and is applied to the
					// control, which re-runs detection on it; otherwise the control's threshold is
					// written into the object.
					if(PicketFenceLeafAnalysisData_.LeafWidthThreshold > 0)
						LeafWidthThreshold = PicketFenceLeafAnalysisData_.LeafWidthThreshold;
					else
						PicketFenceLeafAnalysisData_.LeafWidthThreshold = LeafWidthThreshold;
					}
				UpdateEnable ();
				// Spinner ranges and selections are refreshed for the new object, taking its leaf
				// and line indices when present.
				UpdateLeafAndBeamIndex ();

				if(PicketFenceLeafAnalysisDataChanged != null)
					PicketFenceLeafAnalysisDataChanged (this, EventArgs.Empty);
				}
			}
		public event EventHandler PicketFenceLeafAnalysisDataChanged;



	// --- Property MlcData:

		/// <summary>Gets or sets a multi leaf collimator (MLC) data object (positions and other informations).</summary>
		public MlcData MlcData
			{
			// Without picket fence data this returns a new MlcData_None instead of null, so
			// callers can test validity without a null check.
			get
				{ return PicketFenceData == null ? MlcData_None.New : PicketFenceData.MlcData; }
			private set
				{ 
				if(value == null)
					value = MlcData_None.New;
				if(PicketFenceData != null)
					PicketFenceData.MlcData = value;
				UpdateEnable ();
				}
			}
		public event EventHandler MlcDataChanged;



		#region Property: LeafWidthThreshold

		public float LeafWidthThreshold
			{
			get
				{ return LeafWidthThreshold_; }
			set 
				{
				// Clamps to [0.01, 0.99] before comparing, so values beyond either limit count as
				// a change only once.
				value = value.Min (LeafWidthThresholdMax).Max (LeafWidthThresholdMin);
				if(value == LeafWidthThreshold_)
					return;
				LeafWidthThreshold_ = value;
				// Keeps the slider in step when the threshold is set from a menu, a button or a
				// restore.
				untb_LeafWidthThreshold.Value = LeafWidthThreshold_;
				// Redraws the horizontal threshold line in the profile chart at the new height.
				UpdateLeafWidthThreshold ();
				var tmp = PicketFenceLeafAnalysisData;
				// Re-detects leaf openings on the existing analysis object instead of rebuilding
				// it from the bitmap; this is skipped during a restore, which refreshes
				// afterwards.
				if(tmp != null && !SetObjectDataActive)
					{
					try
						{ tmp.DetectLeafOpening (ProfileNormalizationMode, LeafWidthThreshold, LengthAveragingLeafProfilesToOpening); }
					catch(Exception e)
						{ ExceptionRequest (GetType ().Name + nameof (LeafWidthThreshold) + ".set: Excpetion detecting leaf opening.", e); }
					// Runs even when detection threw, so the panels show whatever state the
					// analysis object holds.
					UpdateAnalysisAndStatistics ();
					}
				if(LeafWidthThresholdChanged != null)
					LeafWidthThresholdChanged (this, EventArgs.Empty);
				}
			}
		float LeafWidthThreshold_ = LeafWidthThresholdDefault;
		public event EventHandler LeafWidthThresholdChanged;

		#endregion



		public bool SpinArrowsLeafBeam
			{
			get
				{ return SpinArrowsLeafBeam_; }
			set
				{
				// The spinners are set before the equality check, so all four match the value even
				// when the stored flag is unchanged.
				un_BeamIndexMin.SpinArrows = value;
				un_BeamIndexMax.SpinArrows = value;
				un_LeafIndexMin.SpinArrows = value;
				un_LeafIndexMax.SpinArrows = value;

				if(SpinArrowsLeafBeam_ == value)
					return;
				SpinArrowsLeafBeam_ = value;
				if(SpinArrowsLeafBeamChanged != null)
					SpinArrowsLeafBeamChanged (this, EventArgs.Empty);
				}
			}
		bool SpinArrowsLeafBeam_ = true;
		public event EventHandler SpinArrowsLeafBeamChanged;



	// --- Property: PicketFenceLeafAnalysisDataWinCtrlParameter

		/// <summary>
		/// Gets or sets the parameters of the class <see cref="PicketFenceLeafAnalysisDataWinCtrlParameter"/>.
		/// </summary>
		public PicketFenceLeafAnalysisDataWinCtrlParameter PicketFenceLeafAnalysisDataWinCtrlParameter
			{
			// Turns the 0-based spinner ranges into contiguous index arrays; leaf spinners 3 to 5
			// give LeafIndexGet 2..4 and LeafIndex [2,3,4], clamped to the data's leaf range.
			get
				{
				var bli = BeamIndexGet ();
				var lli = LeafIndexGet ();
				return new PicketFenceLeafAnalysisDataWinCtrlParameter
					{
					LeafIndex = new int[lli.Max - lli.Min + 1].Assign ((int ix) => lli.Min + ix),
					PicketFenceLineIndex = new int[bli.Max - bli.Min + 1].Assign ((int ix) => bli.Min + ix),
					ProfilePathRangeWidthRelative = ProfilePathRangeWidthRelative,
					ProfileNormalizationMode = ProfileNormalizationMode,
					LeafWidthThreshold = LeafWidthThreshold,
					StatisticsGridMode = StatisticsGridMode,
					OffsetRange_pix = pflo_Analysis.OffsetRange_pix,
					OffsetRangeBiasLow_pix = pflo_Analysis.OffsetRangeBiasLow_pix,
					OffsetRangeWidth_pix = pflo_Analysis.OffsetRangeWidth_pix
					};
				}
			set
				{
				if(value == null)
					return;

				// Only the minimum and maximum of each array are used, so a non-contiguous
				// selection becomes the range that covers it.
				LeafIndexAssign (value.LeafIndex.Min (), value.LeafIndex.Max ());
				BeamIndexAssign (value.PicketFenceLineIndex.Min (), value.PicketFenceLineIndex.Max ());
				ProfilePathRangeWidthRelative = value.ProfilePathRangeWidthRelative;
				ProfileNormalizationMode = value.ProfileNormalizationMode;
				// Goes through the clamping setter, so stored values outside [0.01, 0.99] are
				// adjusted.
				LeafWidthThreshold = value.LeafWidthThreshold;
				StatisticsGridMode = value.StatisticsGridMode;
				pflo_Analysis.OffsetRange_pix = value.OffsetRange_pix;
				pflo_Analysis.OffsetRangeBiasLow_pix = value.OffsetRangeBiasLow_pix;
				pflo_Analysis.OffsetRangeWidth_pix = value.OffsetRangeWidth_pix;

				if(PicketFenceLeafAnalysisDataWinCtrlParameterChanged != null)
					PicketFenceLeafAnalysisDataWinCtrlParameterChanged (this, EventArgs.Empty);
				}
			}
		public event EventHandler PicketFenceLeafAnalysisDataWinCtrlParameterChanged;



		public UnitNumberChartWinCtrl UnitNumberChartWinCtrl
			{
			get { return unc_Profile; }
			}



		public PicketFenceLeafOffsetWinCtrl PicketFenceLeafOffsetWinCtrl
			{
			get { return pflo_Analysis; }
			}



		public ButtonWinCtrl ButtonAnalysisPath
			{
			get { return bt_BitmapManagedAnalysisPath; }
			}



		void UpdateUnitsWatched ()
			{
			// Units watched are the axis length unit, the color channel unit and the slider's
			// relative unit; changes to any of them trigger this_UnitsWatchedChanged.
			UnitsWatched = new IUnitId[] { AxisUnitMode_.ToUnitId (), UnitId.ColorChannel, untb_LeafWidthThreshold.UnitId };
			}



		void UpdateButtons ()
			{
			// All images and texts are built first and then assigned together in one InvokeSmart
			// call.
			Image img_ProfileNormalizationMode = ProfileNormalizationMode.ToImage (BaseControl.ComboBoxItemIconSize);
			string txt_ProfileNormalizationMode = "Normalize profile values to [0,1]\n" +
				"Click to change how the profile data are normalized.\nRight click to select from context menu.\n\nSelected: " +
				ProfileNormalizationMode.DisplayName ().CapitalizeFirst () + "\n" + ProfileNormalizationMode.Description ();

			Image img_ShowBeamPointMode = ShowBeamPointMode.ToImage (BaseControl.ComboBoxItemIconSize);
			string txt_ShowBeamPointMode =
				"Show detected beam points\n" +
				"Click to toggle.\n\n" +
				"Selected: " + ShowBeamPointMode.DisplayName ();

			Image img_Update = Resources.Icons.PreDef.New1Blue.ToBitmap (BaseControl.ComboBoxItemIconSize);
			string txt_Update = "Update analysis data now";

			// The analysis-path button shows the normalization mode image, and its tooltip
			// summarizes normalization, extrema, analysed width and beam visibility.
			Image img_BitmapManagedAnalysisPath = ProfileNormalizationMode.ToImage (BaseControl.ComboBoxItemIconSize);
			string txt_BitmapManagedAnalysisPath =
				"Analysis options\nClick to change options.\n\n" +
				"Selected: \n" +
				"  Normalization: " + ProfileNormalizationMode.DisplayName ().CapitalizeFirst () + "\n" +
				"  Extrema: " + ShowBeamPointMode.DisplayName ().CapitalizeFirst () + "\n" +
				"  Analyzed leaf width: " + ProfilePathRangeWidthRelative.ToString ("0.## %") + "\n" +
				"  Beams: " + (ShowBeamsInProfileData ? "Shown" : "Hidden");

			Image img_BeamOptions = Resources.Icons.PreDef.PicketFenceMarkedCenter.ToBitmap (BaseControl.ComboBoxItemIconSize).Overlay
				(Resources.Icons.PreDef.Settings2.ToBitmap (BaseControl.ComboBoxItemIconSize), 0.65f, ContentAlignment.MiddleCenter);
			string txt_BeamOptions = "Beam line index options";

			Image img_LeafOptions = Resources.Icons.PreDef.MLCBlock.ToBitmap (BaseControl.ComboBoxItemIconSize).Overlay
				(Resources.Icons.PreDef.Settings2.ToBitmap (BaseControl.ComboBoxItemIconSize), 0.65f, ContentAlignment.MiddleCenter);
			string txt_LeafOptions = "Leaf index options";

			// Beam arrows are the green arrow icons hue-shifted to blue, so they can be told apart
			// from the green leaf arrows.
			Image img_BeamDown = Resources.Icons.PreDef.ArrowLeftGreen.ToBitmap (BaseControl.ComboBoxItemIconSize).TransformHue (Color.Green, Color.Blue);
			Image img_BeamUp = Resources.Icons.PreDef.ArrowRightGreen.ToBitmap (BaseControl.ComboBoxItemIconSize).TransformHue (Color.Green, Color.Blue);
			string txt_BeamDown = "Shift beam index range down.";
			string txt_BeamUp = "Shift beam index range up.";


			Image img_LeafDown = Resources.Icons.PreDef.ArrowLeftGreen.ToBitmap (BaseControl.ComboBoxItemIconSize);
			Image img_LeafUp = Resources.Icons.PreDef.ArrowRightGreen.ToBitmap (BaseControl.ComboBoxItemIconSize);
			string txt_LeafDown = "Shift leaf index range down.";
			string txt_LeafUp = "Shift leaf index range up.";

			Image img_LeafWidthThresholdOptions = Resources.Icons.PreDef.LineHorizontalRed.ToBitmap (BaseControl.ComboBoxItemIconSize).Overlay
				(Resources.Icons.PreDef.Settings2.ToBitmap (BaseControl.ComboBoxItemIconSize), 0.65f, ContentAlignment.MiddleCenter);
			string txt_LeafWidthThresholdOptions = "Leaf width detection options";

			Image img_LeafWidthThresholdDown = Resources.Icons.PreDef.LineHorizontalRed.ToBitmap (BaseControl.ComboBoxItemIconSize).Overlay
				(Resources.Icons.PreDef.ArrowDownGreen.ToBitmap (BaseControl.ComboBoxItemIconSize), 0.75f, ContentAlignment.BottomCenter);
			// The up icon is the red line image rotated and flipped before the up arrow is
			// overlaid at the top.
			Image img_LeafWidthThresholdUp = Resources.Icons.PreDef.LineHorizontalRed.ToBitmap (BaseControl.ComboBoxItemIconSize, RotateFlipType.Rotate180FlipX).Overlay
				(Resources.Icons.PreDef.ArrowUpGreen.ToBitmap (BaseControl.ComboBoxItemIconSize), 0.75f, ContentAlignment.TopCenter);
			string txt_LeafWidthThresholdDown = "Shift leaf width detection level down (smaller beam width).";
			string txt_LeafWidthThresholdUp = "Shift leaf width detection level up (wider beam width).";

			InvokeSmart ((ss, ee) =>
				{
				bt_BeamOptions.Image = img_BeamOptions;
				bt_BeamOptions.ToolTip_Caption = txt_BeamOptions;
				bt_LeafOptions.Image = img_LeafOptions;
				bt_LeafOptions.ToolTip_Caption = txt_LeafOptions;
				bt_LeafWidthThresholdOptions.Image = img_LeafWidthThresholdOptions;
				bt_LeafWidthThresholdOptions.ToolTip_Caption = txt_LeafWidthThresholdOptions;
				bt_ShowBeamPointMode.Image = img_ShowBeamPointMode;
				bt_ShowBeamPointMode.ToolTip_Caption = txt_ShowBeamPointMode;
				bt_ProfileNormalizationMode.Image = img_ProfileNormalizationMode;
				bt_ProfileNormalizationMode.ToolTip_Caption = txt_ProfileNormalizationMode;
				bt_BitmapManagedAnalysisPath.Image = img_BitmapManagedAnalysisPath;
				bt_BitmapManagedAnalysisPath.ToolTip_Caption = txt_BitmapManagedAnalysisPath;
				bt_Update.Image = img_Update;
				bt_Update.ToolTip_Caption = txt_Update;
				bt_BeamDown.Image = img_BeamDown;
				bt_BeamDown.ToolTip_Caption = txt_BeamDown;
				bt_BeamUp.Image = img_BeamUp;
				bt_BeamUp.ToolTip_Caption = txt_BeamUp;
				bt_LeafDown.Image = img_LeafDown;
				bt_LeafDown.ToolTip_Caption = txt_LeafDown;
				bt_LeafUp.Image = img_LeafUp;
				bt_LeafUp.ToolTip_Caption = txt_LeafUp;
				bt_LeafWidthThresholdDown.Image = img_LeafWidthThresholdDown;                                    
				bt_LeafWidthThresholdDown.ToolTip_Caption = txt_LeafWidthThresholdDown;
				bt_LeafWidthThresholdUp.Image = img_LeafWidthThresholdUp;
				bt_LeafWidthThresholdUp.ToolTip_Caption = txt_LeafWidthThresholdUp;
				}
				);
			}



		ColorChannel ColorChannel
			{
			get 
				{
				var tmp = PicketFenceData;
				if(tmp != null)
					return tmp.Color;
				return ColorChannel.RGB; 
				}
			}



		#region property: ProfileDefintionMode



		public ProfileNormalizationModes ProfileNormalizationMode
			{
			get
				{ return ProfileNormalizationMode_; }
			set
				{ 
				// Undefined values fall back to Raw, while the field default is NormalizeGlobal.
				if(!value.IsDefined ())
					value = ProfileNormalizationModes.Raw;
				if(ProfileNormalizationMode_ == value)
					return;

				ProfileNormalizationMode_ = value;
				// Buttons are refreshed because their images and tooltips show the normalization
				// mode.
				UpdateButtons ();
				InvalidateData ();

				if(ProfileNormalizationModeChanged != null)
					ProfileNormalizationModeChanged (this, EventArgs.Empty);
				}
			}
		ProfileNormalizationModes ProfileNormalizationMode_ = ProfileNormalizationModes.NormalizeGlobal;
		public event EventHandler ProfileNormalizationModeChanged;



		public float ProfilePathRangeWidthRelative
			{
			get
				{ return ProfilePathRangeWidthRelative_; }
			set
				{ 
				// Clamps into [0.05, 1.00]; 1.00 uses the whole leaf width.
				value = value.Max (ProfilePathRangeWidthRelativeMin).Min (ProfilePathRangeWidthRelativeMax);
				if(ProfilePathRangeWidthRelative == value)
					return;

				ProfilePathRangeWidthRelative_ = value;
				UpdateButtons ();
				InvalidateData ();

				if(ProfilePathRangeWidthRelativeChanged != null)
					ProfilePathRangeWidthRelativeChanged (this, EventArgs.Empty);
				}
			}
		float ProfilePathRangeWidthRelative_ = 0.7f;
		public event EventHandler ProfilePathRangeWidthRelativeChanged;



		public IUnitCast AxisUnit
			{
			// Resolves the standard unit of the current axis mode, used to label and convert the
			// threshold menu values.
			get { return UnitSystem[AxisUnitMode.ToUnitId ()].Standard; }
			}



		float ResolutionDpi
			{
			get 
				{
				var tmp = PicketFenceLeafAnalysisData;
				var pfd = tmp == null ? null : tmp.PicketFenceData;
				return pfd == null ? 72 : pfd.BitmapManagedResolutionDpi.X;
				}
			}



		public ExtremaDetectionModes ShowBeamPointMode
			{
			get
				{ return ShowBeamPointMode_; }
			set
				{ 
				// Undefined values fall back to Both, showing minimum and maximum markers.
				if(!value.IsDefined ())
					value = ExtremaDetectionModes.Both;
				if(ShowBeamPointMode_ == value)
					return;

				ShowBeamPointMode_ = value;
				UpdateButtons ();
				InvalidateData ();

				if(ShowBeamPointModeChanged != null)
					ShowBeamPointModeChanged (this, EventArgs.Empty);
				}
			}
		ExtremaDetectionModes ShowBeamPointMode_ = ExtremaDetectionModes.Both;
		public event EventHandler ShowBeamPointModeChanged;


		public bool ShowBeamsInProfileData
			{
			get
				{ return ShowBeamsInProfileData_; }
			set
				{ 
				if(ShowBeamsInProfileData_ == value)
					return;

				ShowBeamsInProfileData_ = value;
				// During a restore the button refresh is left to the end of SetObjectData.
				if(!SetObjectDataActive) 
					UpdateButtons ();
				InvalidateData ();

				if(ShowBeamsInProfileDataChanged != null)
					ShowBeamsInProfileDataChanged (this, EventArgs.Empty);
				}
			}
		bool ShowBeamsInProfileData_ = true;
		public event EventHandler ShowBeamsInProfileDataChanged;



		#endregion



		#region Property: SameBeamSameColor

		public bool SameBeamSameColor
			{
			get
				{ return SameBeamSameColor_; }
			set 
				{
				if(SameBeamSameColor_ == value)
					return;
				SameBeamSameColor_ = value;
				// The color choice is applied when the chart is rebuilt, so the data is
				// invalidated.
				InvalidateData ();

				if(SameBeamSameColorChanged != null)
					SameBeamSameColorChanged (this, EventArgs.Empty);
				}
			}
		bool SameBeamSameColor_ = false;
		public event EventHandler SameBeamSameColorChanged;

		#endregion

		#region Property: SameLeafSameColor

		public bool SameLeafSameColor
			{
			get
				{ return SameLeafSameColor_; }
			set 
				{
				if(SameLeafSameColor_ == value)
					return;
				SameLeafSameColor_ = value;
				// Switches leaf profile colors between position in the selection and MLC leaf
				// index on the next rebuild.
				InvalidateData ();

				if(SameLeafSameColorChanged != null)
					SameLeafSameColorChanged (this, EventArgs.Empty);
				}
			}
		bool SameLeafSameColor_ = false;
		public event EventHandler SameLeafSameColorChanged;

		#endregion


		#region Property: StatisticsGridMode

		public StatisticsGridModes StatisticsGridMode
			{
			get
				{ return StatisticsGridMode_; }
			set 
				{
				// Undefined values fall back to MinMaxAveBias.
				if(!value.IsDefined ())
					value = StatisticsGridModes.MinMaxAveBias;
				if(StatisticsGridMode == value)
					return;
				StatisticsGridMode_ = value;

				// Rebuilds only when the grid is visible and the control is loaded; otherwise the
				// mode applies at the next update.
				if(Loaded && DisplayMode.ContainsStatistics ())
					InvalidateData ();

				if(StatisticsGridModeChanged != null)
					StatisticsGridModeChanged (this, EventArgs.Empty);

				}
			}
		StatisticsGridModes StatisticsGridMode_ = StatisticsGridModes.MinMaxAveBias;
		public event EventHandler StatisticsGridModeChanged;

		#endregion


		#region Property: ShowLeafWidthThresholdSlider



		public bool ShowLeafWidthThresholdSlider
			{
			get
				{ return ShowLeafWidthThresholdSlider_; }
			set 
				{
				if(ShowLeafWidthThresholdSlider_ == value)
					return;
				ShowLeafWidthThresholdSlider_ = value;

				// Layout only runs once loaded; before that this_Load lays out the profile panel.
				if(Loaded)
					{
					if(Loaded)
						InvokeSmart (bc_PanelProfile_UpdateControl);
					}

				if(ShowLeafWidthThresholdSliderChanged != null)
					ShowLeafWidthThresholdSliderChanged (this, EventArgs.Empty);

				}
			}
		bool ShowLeafWidthThresholdSlider_ = true;
		public event EventHandler ShowLeafWidthThresholdSliderChanged;

		#endregion



		#region Property: DisplayMode



		public DisplayModes DisplayMode
			{
			get
				{ return DisplayMode_; }
			set
				{ 
				// Compares against the property, which at first holds the cast -1, so the
				// constructor's first assignment is always applied.
				if(DisplayMode == value)
					return;
				DisplayMode_ = value;

				// --- actuate display

				switch(DisplayMode_)
					{
					// Analysis: hides the profile panel and the statistics grid, leaving the
					// offset view.
					case DisplayModes.Analysis: 
						sc_ProfileAndAnalysis.HidePanel1 = true;
						sc_AnalysisAndStatistics.HidePanel2 = true;
						break;
					// AnalysisStatistics: hides the profile panel and shows both halves of the
					// analysis split.
					case DisplayModes.AnalysisStatistics: 
						sc_ProfileAndAnalysis.HidePanel1 = true; 
						sc_AnalysisAndStatistics.HidePanel1 = false;
						sc_AnalysisAndStatistics.HidePanel2 = false;
						break;
					// ProfileAnalysis: shows profile and analysis panels and hides the statistics
					// grid.
					case DisplayModes.ProfileAnalysis: 
						sc_AnalysisAndStatistics.HidePanel2 = true;
						sc_ProfileAndAnalysis.HidePanel1 = false; 
						sc_ProfileAndAnalysis.HidePanel2 = false;
						break;
					// ProfileStatistics: hides the offset view and shows the profile panel next to
					// the statistics grid.
					case DisplayModes.ProfileStatistics: 
						sc_AnalysisAndStatistics.HidePanel1 = true; 
						sc_ProfileAndAnalysis.HidePanel1 = false; 
						sc_ProfileAndAnalysis.HidePanel2 = false;
						break;
					default:
						sc_ProfileAndAnalysis.HidePanel1 = false; 
						sc_ProfileAndAnalysis.HidePanel2 = false;
						sc_AnalysisAndStatistics.HidePanel1 = false;
						sc_AnalysisAndStatistics.HidePanel2 = false;
						break;
					}
				// The analysis and statistics panels are refilled because each is only populated
				// while its DisplayMode includes it.
				UpdateAnalysisAndStatistics ();

				// --- call event

				if(DisplayModeChanged != null)
					DisplayModeChanged (this, EventArgs.Empty);
				}
			}
		DisplayModes DisplayMode_ = (DisplayModes)(-1);
		public event EventHandler DisplayModeChanged;



		#endregion



		public IRangeScalar OffsetRangeThreshold_pix
			{ 
			get 
				{
				// Converts the stored threshold using the bitmap's horizontal resolution, or 72
				// dpi when no bitmap is present, so the pixel value follows the current image.
				double bresbmx = BitmapManaged.IsNotNullOrEmpty () ? BitmapManaged.Resolution.X : 72;
				return AxisUnitModes.MilliMeter.FromAxisUnitValue (OffsetRangeThreshold_m_, bresbmx, RangeScalar.One2PosInf);
				}
			set
				{
				double bresbmx = BitmapManaged.IsNotNullOrEmpty () ? BitmapManaged.Resolution.X : 72;
				OffsetRangeThreshold_m = AxisUnitModes.MilliMeter.ToAxisUnitValue (value, bresbmx, RangeScalar.One2PosInf);
				}
			}

		/// <summary>
		/// Default threshold range of -0.002 to +0.002 in the unit of the _m property.
		/// </summary>
		IRangeScalar OffsetRangeThreshold_m_ = new RangeScalar (-0.002, +0.002);
		/// <summary>Gets or sets the offset range threshold in meters.</summary>
		public IRangeScalar OffsetRangeThreshold_m
			{ 
			get
				{ return OffsetRangeThreshold_m_; }
			set
				{ 
				// IRangeScalar is an interface, so == compares references and any newly built
				// range counts as a change even with equal bounds.
				if(OffsetRangeThreshold_m == value)
					return;
				OffsetRangeThreshold_m_ = value;

				// Only the statistics grid uses these thresholds, so a rebuild is scheduled only
				// while it is visible.
				if(DisplayMode.ContainsStatistics ())
					InvalidateData ();

				if(OffsetRangeThresholdChanged != null)
					OffsetRangeThresholdChanged (this, EventArgs.Empty);
				}
			}
		public event EventHandler OffsetRangeThresholdChanged;



	// --- Basics

		void UpdateControl ()
			{ sc_ProfileAndAnalysis.Size = ClientSize; }

		/// <summary>
		/// The outer split container always fills the client area.
		/// </summary>
		void UpdateControl (object s, EventArgs e)
			{ UpdateControl (); }



		/// <summary>
		/// Lays out the bottom row of the analysis panel and gives the split container the space
		/// above it.
		/// </summary>
		void bc_PanelAnalysis_UpdateControl ()
			{
			var clRec = bc_PanelAnalysis.ClientRectangle;

			var dx = bc_PanelAnalysis.dX;
			var dy = bc_PanelAnalysis.dY;
			var p00 = new Point (clRec.Right + 10, 0);
			int bottomWithCenterlinePlots = clRec.Bottom;
			int left = clRec.Left;

			// The bottom row from left to right is beam down, beam options, beam up, first beam,
			// last beam, leaf down, leaf options, leaf up, first leaf, last leaf; the averages
			// follow on the same row or on a new row above.
			int labelWidthM = (1.25f * un_BeamIndexMin.LabelTextSize.Width.Max (un_BeamIndexMax.LabelTextSize.Width, un_LeafIndexMin.LabelTextSize.Width, un_LeafIndexMax.LabelTextSize.Width)).ToInt ().Max (20);
			int textFieldWidthM = (1.15f * BaseControl.Graphics.MeasureString ("123456", un_BeamIndexMin.Font).Width.Max (
				un_BeamIndexMin.LabelTextSize.Width, un_LeafIndexMin.LabelTextSize.Width)).ToIntMax ();

			// This height is computed but the placement below uses each control's own Height.
			int controlHeight = un_BeamIndexMin.Height.Max (un_BeamIndexMin.BaseControlLabelled.LabelHeight () + un_BeamIndexMin.TextBox.Height);

			var bco = BaseControl.ComboBoxItemIconSize.ToSize ();
			bt_BeamOptions.Size = bco;
			bt_BeamUp.Size = bco;
			bt_BeamDown.Size = bco;

			bt_LeafOptions.Size = bco;
			bt_LeafUp.Size = bco;
			bt_LeafDown.Size = bco;


			// With width 600, 16-pixel buttons and dx 4: (600 - 96 - 20) / 2 = 242, limited to 2 ×
			// textFieldWidthM + dx; a 50-pixel field gives 104, and each spinner gets (104 - 4) /
			// 2 = 50.
			int wfieldBeamLeaf = ((clRec.Width - 6 * bco.Width - 5 * dx) / 2).Min (2 * textFieldWidthM + dx);
			int firstpairBeamLeaf = (wfieldBeamLeaf - dx) / 2;
			un_BeamIndexMin.Width = un_BeamIndexMax.Width = un_LeafIndexMin.Width = un_LeafIndexMax.Width = firstpairBeamLeaf;

			// --- analysis

			int anaBottom = clRec.Bottom - bt_BeamDown.Height.Max (un_BeamIndexMin.Height);
			bt_BeamDown.Invalidate ();
			bt_BeamDown.Location = new Point (left, anaBottom);
			left = bt_BeamDown.Right;
			bt_BeamOptions.Location = new Point (left, anaBottom);
			left = bt_BeamOptions.Right;
			bt_BeamUp.Location = new Point (left, anaBottom);
			left = bt_BeamUp.Right;
			// Spinners are aligned to the bottom edge but never above the panel top when the panel
			// is shorter than a spinner.
			un_BeamIndexMin.Location = new Point (left + dx, (clRec.Bottom - un_BeamIndexMin.Height).Max (clRec.Top));
			left = un_BeamIndexMin.Right;
			un_BeamIndexMax.Location = new Point (left + dx, (clRec.Bottom - un_BeamIndexMax.Height).Max (clRec.Top));
			left = un_BeamIndexMax.Right;
			left += dx;
			bt_LeafDown.Location = new Point (left, anaBottom);
			left = bt_LeafDown.Right;
			bt_LeafOptions.Location = new Point (left, anaBottom);
			left = bt_LeafOptions.Right;
			bt_LeafUp.Location = new Point (left, anaBottom);
			left = bt_LeafUp.Right;
			un_LeafIndexMin.Location = new Point (left + dx, (clRec.Bottom - un_LeafIndexMin.Height).Max (clRec.Top));
			left = un_LeafIndexMin.Right;
			un_LeafIndexMax.Location = new Point (left + dx, (clRec.Bottom - un_LeafIndexMax.Height).Max (clRec.Top));
			left = un_LeafIndexMax.Right;

			// If three more fields of spinner width do not fit after the last spinner, the
			// averages move to their own row above, sharing the row's width in thirds.
			if(left + 3 * (firstpairBeamLeaf + dx) > clRec.Right)
				{
				int wfieldCenterlineAnalysis = (left - clRec.Left - 2 * dx) / 3;
				aun_LeafRangeWidthAve.Width =
				aun_LeafRangeBiasAve.Width =
				un_CenterLineAngleAve.Width = wfieldCenterlineAnalysis;
				left = clRec.Left;
				// The new row's top is one row height plus dy above the buttons, but not above the
				// panel's top.
				anaBottom = (anaBottom - dy - un_CenterLineAngleAve.Height.Max (aun_LeafRangeWidthAve.Height, aun_LeafRangeBiasAve.Height)).Max (clRec.Top);
				}
			else
				aun_LeafRangeWidthAve.Width =
				aun_LeafRangeBiasAve.Width =
				un_CenterLineAngleAve.Width = firstpairBeamLeaf;

			aun_LeafRangeWidthAve.Location = new Point (left + dx, anaBottom);
			left = aun_LeafRangeWidthAve.Right;
			aun_LeafRangeBiasAve.Location = new Point (left + dx, anaBottom);
			left = aun_LeafRangeBiasAve.Right;
			un_CenterLineAngleAve.Location = new Point (left + dx, anaBottom);
			left = un_CenterLineAngleAve.Right;



			// --- statistics

			bottomWithCenterlinePlots = anaBottom - dy;

			// The split container gets the full width and the height down to dy above the topmost
			// bottom-row control.
			sc_AnalysisAndStatistics.Size = new Size (clRec.Width, bottomWithCenterlinePlots - clRec.Top);
			sc_AnalysisAndStatistics.Location = clRec.TopLeft ();
			}
		void bc_PanelAnalysis_UpdateControl (object sender, EventArgs e)
			{ bc_PanelAnalysis_UpdateControl (); }



		void bc_PanelProfile_UpdateControl ()
			{
			var clRec = bc_PanelProfile.ClientRectangle;

			var dx = bc_PanelProfile.dX;
			var dy = bc_PanelProfile.dY;
			var p00 = new Point (clRec.Right + 10, 0);
			int wndRight = clRec.Right;

			// The slider is given the full client size and then right-aligned by its resulting
			// width; the chart takes the remaining width left of it.
			if(ShowLeafWidthThresholdSlider)
				{
				untb_LeafWidthThreshold.Size = clRec.Size;
				untb_LeafWidthThreshold.Location = new Point (clRec.Right - untb_LeafWidthThreshold.Width, clRec.Top);
				wndRight = untb_LeafWidthThreshold.Left - dx;
				}
			else
				untb_LeafWidthThreshold.Location = p00;
			unc_Profile.Size = new Size (wndRight - clRec.Left, clRec.Height);
			unc_Profile.Location = clRec.TopLeft ();
			}
		void bc_PanelProfile_UpdateControl (object sender, EventArgs e)
			{ bc_PanelProfile_UpdateControl (); }



		// --- Data Handling

		public void InvalidateData ()
			{ 
			// While UpdateData runs, setters it triggers, such as index assignments through the
			// analysis data setter, would otherwise schedule another rebuild.
			if(UpdateDataActive)
				return;
			es_Update.Invalidate (); 
			}
		void InvalidateData (object ss, EventArgs ee)
			{ InvalidateData (); }

		bool UpdateDataActive = false;
		/// <summary>
		/// Rebuilds the chart and analysis data from the current settings, then refreshes the
		/// analysis and statistics panels; the flag blocks re-entry.
		/// </summary>
		void UpdateData ()
			{
			if(UpdateDataActive)
				return;
			UpdateDataActive = true;

			try
				{
				var pfd = PicketFenceData;
				var bli = BeamIndexGet ();
				var lli = LeafIndexGet ();

				// --- reset

				unc_Profile.DataSource_Clear ();
				// For beams 0 to 3 the title reads "Leaf Profiles - Beams 1 - 4"; the y unit is
				// the color channel for Raw and the reduced unit for every normalized mode.
				unc_Profile.DataSource_Label
					(
					"Leaf Profiles" +
					(
					pfd == null || !pfd.MlcData.IsNotNullAndValid () ?
					" - MLC not assigned" :
					" - Beam" + (bli.Min == bli.Max ? " " + (bli.Min + 1) : "s " + (bli.Min + 1) + " - " + (bli.Max + 1))
					),
					UnitSystem[AxisUnitMode_.ToUnitId ()],
					ProfileNormalizationMode == ProfileNormalizationModes.Raw ? UnitSystem[UnitId.ColorChannel] : UnitSystem[UnitId.Reduced],
					"vertical position",
					ProfileNormalizationMode.DisplayProfileName (),
					"pos", ProfileNormalizationMode.DisplayProfileShortName ()
					);

				// Without a bitmap or picket fence data the chart stays cleared and the previous
				// analysis object is kept.
				if(BitmapManaged.IsNotNullOrEmpty () && pfd != null)
					{
					// --- to analysed data

					var p = PicketFenceLeafAnalysisDataWinCtrlParameter;
					// A new analysis object is built for every update from the bitmap, the data
					// and the spinner parameters.
					var pff = new PicketFenceLeafAnalysisData (BitmapManaged, pfd, p);

					// --- to UnitNumberChart

					var IsoCenter = pfd.IsoCenterMachine;
					var lineXatYs = pfd.Lines.Filter (pff.PicketFenceLineIndex).Convert (ln => ln.XfromY (IsoCenter.Y));
					// Pixel positions are converted against the range 0 to the bitmap width at the
					// bitmap's horizontal resolution.
					var dRange = new RangeScalar (0.0, BitmapManaged.Width);
					double resdpi = BitmapManaged.Resolution.X;
					var leail__ = p.LeafIndex;

					Color[] clrkrys = PicketFenceSingleProfileWinCtrl.ColorsUserDef;

					// Pointer styles and colors are collected in chart series order and applied
					// after all series are added.
					var lst_ptrsms = new List<PointerStyles> ();
					var lst_clrkrys = new List<Color> ();
					lst_ptrsms.Add (PointerStyles.Nothing);

					if(pff.LeafProfiles.LengthSafe () >= 1)
						{
						double[] dkrys;
						Basics.IRangeScalar rngglbl = null;
						for(int i_lprfl = 0; i_lprfl < pff.LeafProfiles.Length; i_lprfl++)
							{
							// Leaves with empty profiles are skipped, so series positions can
							// differ from positions in the leaf index array.
							if(pff.LeafProfiles[i_lprfl].x.LengthSafe () > 0)
								{
								dkrys = pff.LeafProfiles[i_lprfl].y;
								Basics.IRangeScalar rnglprfl = dkrys.ToRange ();

								switch(ProfileNormalizationMode)
									{
									// NormalizeGlobal and Equalize use the precomputed y_truncated
									// and y_equalized arrays of the profile.
									case ProfileNormalizationModes.NormalizeGlobal:
										dkrys = pff.LeafProfiles[i_lprfl].y_truncated;
										break;
									case ProfileNormalizationModes.Equalize:
										dkrys = pff.LeafProfiles[i_lprfl].y_equalized;
										break;
									// Maps the leaf's own minimum and maximum to 0 and 1; values
									// 40 to 200 put 120 at 0.5.
									case ProfileNormalizationModes.NormalizeByLeaf:
										dkrys = dkrys.ToRange ().ScaleTo01 (dkrys.CloneSmart ());
										break;
									// Raw keeps the values and grows a shared value envelope, used
									// below as the height of the beam lines.
									case ProfileNormalizationModes.Raw:
										rngglbl = rngglbl == null ? rnglprfl : rngglbl.Envelope (rnglprfl);
										break;
									}

								unc_Profile.DataSource_Value ("leaf " + (leail__[i_lprfl] + 1), 
									pff.LeafProfiles[i_lprfl].x.Convert (dx => AxisUnitMode.ToAxisUnitValue (dx, resdpi, dRange)), dkrys, false, 2, DashStyle.Solid);
								lst_ptrsms.Add (PointerStyles.Nothing);
								// With SameLeafSameColor the MLC leaf index picks the color, so a
								// leaf keeps its color when the selection changes; with 8 colors,
								// leaf index 12 gets color 4.
								lst_clrkrys.Add (clrkrys[(SameLeafSameColor_ ? leail__[i_lprfl] : i_lprfl) % clrkrys.Length]);
								}
							}

						// --- beams

						if(ShowBeamsInProfileData)
							{
							int[] iprnumsBeamLine = pff.PicketFenceLineIndex;
							LineF[] lineFs = pfd.Lines;
							// Beam lines span the value range 0 to 1 for normalized modes or the
							// raw envelope, each widened by 1 %, and their two x positions are
							// taken from the beam line at those two values.
							dkrys = 
								(ProfileNormalizationMode != ProfileNormalizationModes.Raw ? RangeScalar.Zero2One : rngglbl)
								.WidenRelative (0.01).ToArray ();
							Color clrkry0 = Color.Blue;
							Color clrkryD = Color.Green;
							for(int i_brln = 0; i_brln < iprnumsBeamLine.Length; i_brln++)
								{
								unc_Profile.DataSource_Value ("beam " + (iprnumsBeamLine[i_brln] + 1), new double[]
									{
									lineFs[iprnumsBeamLine[i_brln]].XfromY (dkrys[0].ToFloat ()),
									lineFs[iprnumsBeamLine[i_brln]].XfromY (dkrys[1].ToFloat ()),
									}.Convert (dx => AxisUnitMode.ToAxisUnitValue (dx, resdpi, dRange)), dkrys, false, 1, DashStyle.Solid);

								lst_ptrsms.Add (PointerStyles.Nothing);

								// Colors blend from blue to green; with 5 lines and
								// SameBeamSameColor, line index 2 gives 2 / 4 = 0.5, halfway,
								// while otherwise the position in the selection is used.
								lst_clrkrys.Add (clrkry0.Blend (
									clrkryD,
									SameBeamSameColor_ ?
										iprnumsBeamLine[i_brln] / (lineFs.LengthSafe () - 1f).Max (1f) :
										i_brln / (iprnumsBeamLine.Length - 1f).Max (1f)
									));
								}
							}

						// - Min

						if(ShowBeamPointMode.IncludesMin ())
							{
							for(int i_lprfl = 0; i_lprfl < pff.LeafProfiles.Length; i_lprfl++)
								{
								if(pff.LeafProfiles[i_lprfl].x.LengthSafe () > 0)
									{
									// Minimum markers keep the leaf's scaling for NormalizeByLeaf,
									// sit at 0 for Equalize and NormalizeGlobal, and stay raw for
									// Raw.
									dkrys = pff.LeafProfiles[i_lprfl].MinData.Convert (mmdx => mmdx.y);
									switch(ProfileNormalizationMode)
										{
										case ProfileNormalizationModes.NormalizeByLeaf:
											dkrys = pff.LeafProfiles[i_lprfl].y.ToRange ().ScaleTo01 (dkrys.CloneSmart ());
											break;
										case ProfileNormalizationModes.Equalize:
										case ProfileNormalizationModes.NormalizeGlobal:
											dkrys = dkrys.Assign (ix => 0);
											break;
										}

									unc_Profile.DataSource_Value ("min " + (leail__[i_lprfl] + 1), 
										pff.LeafProfiles[i_lprfl].MinData.Convert (mmdx => AxisUnitMode.ToAxisUnitValue (mmdx.x, resdpi, dRange)), dkrys, true);

									lst_ptrsms.Add ((PointerStyles)(-1));
									// Marker colors use the loop position, not SameLeafSameColor.
									lst_clrkrys.Add (clrkrys[i_lprfl % clrkrys.Length]);
									}
								}
							}

						// - Max

						if(ShowBeamPointMode.IncludesMax ())
							{
							for(int i_lprfl = 0; i_lprfl < pff.LeafProfiles.Length; i_lprfl++)
								{
								if(pff.LeafProfiles[i_lprfl].x.LengthSafe () > 0)
									{
									dkrys = pff.LeafProfiles[i_lprfl].MaxData.Convert (mmdx => mmdx.y);
									switch(ProfileNormalizationMode)
										{
										case ProfileNormalizationModes.NormalizeByLeaf: 
											dkrys = pff.LeafProfiles[i_lprfl].y.ToRange ().ScaleTo01 (dkrys.CloneSmart ());
											break;
										case ProfileNormalizationModes.Equalize:
										case ProfileNormalizationModes.NormalizeGlobal:
											// Maximum markers sit at 1 for Equalize and
											// NormalizeGlobal.
											dkrys = dkrys.Assign (ix => 1);
											break;
										}

									unc_Profile.DataSource_Value ("max " + (leail__[i_lprfl] + 1), 
										pff.LeafProfiles[i_lprfl].MaxData.Convert (mmdx => AxisUnitMode.ToAxisUnitValue (mmdx.x, resdpi, dRange)), dkrys, true);

									lst_ptrsms.Add ((PointerStyles)(-1));
									lst_clrkrys.Add (clrkrys[i_lprfl % clrkrys.Length]);
									}
								}
							}
						}

					unc_Profile.ColorsUserDef = lst_clrkrys.ToArray ();
					unc_Profile.PointerStyles = lst_ptrsms.ToArray ();
					unc_Profile.PointerMode = UnitNumberChartWinCtrl.PointerModes.MinMax;
					unc_Profile.LabelChart.Text = "leaf profile - " + BitmapManaged.Name;

					// The chart is redrawn from its data source through InvokeSmart.
					InvokeSmart (aul);

					// --- to PicketFenceLeafAnalysisData

					PicketFenceLeafAnalysisData = pff;
					// The threshold line is drawn after the analysis object is assigned because it
					// spans that object's profiles.
					UpdateLeafWidthThreshold ();
					}

				// Runs on every update, also when no new analysis data was built.
				UpdateAnalysisAndStatistics ();
				}
			catch(Exception e)
				{ ExceptionRequest (GetType ().Name + nameof (UpdateData) + ": Excpetion updating panel data.", e); }
			finally
				{ UpdateDataActive = false; }
			}
		void aul (object ss, EventArgs ee)
			{ unc_Profile.DataSource_Update (); }



		void UpdateData_ClearAll ()
			{
			InvokeSmart
				(
				(s, e) =>
					{
					unc_Profile.DataSource_ValueClear ();
					unc_Profile.LabelChart.Text = txt_ChartLabelPrefix;
					}
				);
			}



		bool UpdateDataNowActive = false;
		/// <summary>
		/// Drops any pending invalidation and rebuilds at once, so the synchronizer does not repeat
		/// the work.
		/// </summary>
		public void UpdateDataNow ()
			{
			if(UpdateDataNowActive)
				return;
			UpdateDataNowActive = true;
			try
				{
				es_Update.CancelInvalidation ();
				UpdateData ();
				}
			finally
				{ UpdateDataNowActive = false; }
			}



		void UpdateEnable ()
			{
			// Before loading nothing changes; this_Load calls this again.
			if(Loaded == false)
				return;
			// Beam controls need a bitmap and picket fence data; leaf controls also need analysis
			// data.
			var b_bmpManagedNotNull = BitmapManaged.IsNotNullOrEmpty () && PicketFenceData != null;
			var b_picFenceDataNotNull = b_bmpManagedNotNull && PicketFenceLeafAnalysisData != null;
			un_BeamIndexMin.Enabled = un_BeamIndexMax.Enabled = bt_BeamDown.Enabled = bt_BeamUp.Enabled = b_bmpManagedNotNull;
			un_LeafIndexMin.Enabled = un_LeafIndexMax.Enabled = bt_LeafDown.Enabled = bt_LeafUp.Enabled = b_picFenceDataNotNull;
			}
		void UpdateEnable (object ss, EventArgs ee)
			{ UpdateEnable (); }



		// --- Analysis

		void UpdateLeafAndBeamIndex ()
			{
			// --- get data

			var plad = PicketFenceLeafAnalysisData;
			var pfd = PicketFenceData;
			var mlcd = MlcData;
			// The leaf range comes from the data's leaf index range shifted to 1-based (10..49
			// shows 11 to 50), otherwise 1 to the MLC leaf count, or 1 to 500 as a fallback.
			var pflirg = pfd == null ? null : pfd.LeafIndexRange;

			// --- Processing	

			un_LeafIndexMin.ValueRange = pflirg == null ?
				new RangeScalar (1, mlcd != null ? mlcd.LeafWidth_m.LengthSafe ().Max (1) : LeafIndexMaximum) :
				pflirg.ToRangeScalar ().Shift (1);
			un_LeafIndexMax.ValueRange = un_LeafIndexMin.ValueRange.CloneSmart ();
			// Current spinner values are moved to the nearest value inside the new range.
			un_LeafIndexMin.Value = un_LeafIndexMin.ValueRange.Nearest (un_LeafIndexMin.Value);
			un_LeafIndexMax.Value = un_LeafIndexMax.ValueRange.Nearest (un_LeafIndexMax.Value);

			// Tooltips list both the full MLC leaf numbers and the range available for analysis.
			var ttsleaf = "\nLeaf indices: " +
				(mlcd.IsNotNullAndValid () ? "1 - " + mlcd.LeafWidth_m.LengthSafe ().Max (1) : "N/A") +
				"\nLeaf analysis indices: " + (pflirg == null ? "N/A" :
				(pflirg.Min + 1) + " - " + (pflirg.Max + 1)
				);
			un_LeafIndexMin.ToolTip_Caption = "Leaf minimum index\n" + ttsleaf;
			un_LeafIndexMax.ToolTip_Caption = "Leaf maximum index\n" + ttsleaf;

			// Beams

			un_BeamIndexMin.ValueRange = new RangeScalar (1, pfd == null ? BeamLineIndexMaximum : (pfd.Lines.LengthSafe () - 1).Max (0) + 1);
			// Beam spinners range from 1 to the line count, with at least 1 when no lines exist
			// and 100 when no data is assigned.
			un_BeamIndexMax.ValueRange = un_BeamIndexMin.ValueRange.CloneSmart ();
			un_BeamIndexMin.Value = un_BeamIndexMin.ValueRange.Nearest (un_BeamIndexMin.Value);
			un_BeamIndexMax.Value = un_BeamIndexMax.ValueRange.Nearest (un_BeamIndexMax.Value);

			// --- Analysis Data
			
			if(plad != null && plad.LeafIndex.LengthSafe () > 0)
				LeafIndexAssign (plad.LeafIndex.Min (), plad.LeafIndex.Max ());
			else if(LeafAutoSelectAll && plad != null && pfd != null && pfd.LeafIndexRange != null)
				{ 
				// An analysis object without a leaf selection gets all leaves of the data when
				// auto-selection is on; an existing selection is copied to the spinners.
				plad.LeafIndex = new int[pfd.LeafIndexRange.Max - pfd.LeafIndexRange.Min + 1].Assign
					((int ix) => pfd.LeafIndexRange.Min + ix); 
				LeafIndexAssign (plad.LeafIndex.Min (), plad.LeafIndex.Max ());
				}

			// The same rule holds for beam lines: the analysis object's own line index takes
			// precedence over auto-selection.
			if(plad != null && plad.PicketFenceLineIndex.LengthSafe () > 0)
				BeamIndexAssign (plad.PicketFenceLineIndex.Min (), plad.PicketFenceLineIndex.Max ());
			else if(BeamAutoSelectAll && plad != null && pfd != null && pfd.Lines.LengthSafe () > 0)
				{ 
				plad.PicketFenceLineIndex = new int[pfd.Lines.Length].Assign ((int ix) => ix); 
				BeamIndexAssign (plad.PicketFenceLineIndex.Min (), plad.PicketFenceLineIndex.Max ());
				}
			}



		void UpdateLeafWidthThreshold ()
			{
			var pflad = this.PicketFenceLeafAnalysisData;
			if(pflad == null || pflad.LeafProfiles.LengthSafe () == 0)
				return;

			// The old threshold line is removed by name; the return value tells whether it existed
			// and so whether colors and pointer styles already include it.
			bool found = unc_Profile.DataSource_ValueClear (txt_LeafWidthThreshold);

			// --- Values
			double resdpi = BitmapManaged == null ? 1 : BitmapManaged.Resolution.X;
			// The line spans the envelope of the first and last x of all non-empty profiles, in
			// the current axis unit.
			IRangeScalar envelOpngRg = null;
			var rngdbsc = new RangeScalar (0, BitmapManaged == null ? 1 : BitmapManaged.Width);
			for(int i_lprfl = 0; i_lprfl < pflad.LeafProfiles.Length; i_lprfl++)
				{
				double[] dx_lprfl = pflad.LeafProfiles[i_lprfl].x;
				if(dx_lprfl.LengthSafe () > 0)
					envelOpngRg = envelOpngRg.Envelope (new RangeScalar (
						BasicsWinCtrl.ClassExtensions.ToAxisUnitValue (AxisUnitMode, dx_lprfl[0], resdpi, rngdbsc),
						BasicsWinCtrl.ClassExtensions.ToAxisUnitValue (AxisUnitMode, dx_lprfl[dx_lprfl.Length - 1], resdpi, rngdbsc))
						);
				}
			unc_Profile.DataSource_Value (txt_LeafWidthThreshold, new double[] { envelOpngRg.Min, envelOpngRg.Max }, new double[] { LeafWidthThreshold, LeafWidthThreshold });
			if(!found)
				{
				// Colors and pointer styles grow only for a new series, keeping them aligned with
				// the series list.
				unc_Profile.ColorsUserDef = unc_Profile.ColorsUserDef.Append (Color.Red);
				unc_Profile.PointerStyles = unc_Profile.PointerStyles.Append (PointerStyles.Nothing);
				}

			unc_Profile.DataSource_Update ();
			}


		// --- Dialogue



		void UpdateFont (object sender, EventArgs e)
			{
			bc_PanelAnalysis_UpdateControl ();
			bc_PanelProfile_UpdateControl ();
			}



		/// <summary>
		/// Fills the offset view header, the statistics grid and the three averages from the
		/// current analysis data, according to DisplayMode and StatisticsGridMode.
		/// </summary>
		void UpdateAnalysisAndStatistics ()
			{
			var pfla = PicketFenceLeafAnalysisData;
			var pfd = PicketFenceData;
			var mlcd = MlcData;


			// --- Analysis

			if(DisplayMode.ContainsAnalyis ())
				{
				// For leaves 0 to 39 and beams 0 to 3 the header reads "Leaf Analysis <MLC
				// name>\nLeafs 1 - 40, Beams 1 - 4"; without valid MLC data it ends in " - MLC not
				// assigned".
				pflo_Analysis.TextHeader = "Leaf Analysis" + (
					!mlcd.IsNotNullAndValid () ? " - MLC not assigned" :
					pfla == null ? string.Empty :
					" " + mlcd.Name +
					(pfla.LeafIndex.LengthSafe () <= 0 ? string.Empty :
					"\nLeaf" + (pfla.LeafIndex.LengthSafe () <= 1 ? " " + (pfla.LeafIndex[0] + 1) : "s " + (pfla.LeafIndex.Min () + 1) + " - " + (pfla.LeafIndex.Max () + 1))
					) +
					(pfla.PicketFenceLineIndex.LengthSafe () <= 0 ? string.Empty :
					", Beam" + (pfla.PicketFenceLineIndex.LengthSafe () <= 1 ? " " + (pfla.PicketFenceLineIndex[0] + 1) : "s " + (pfla.PicketFenceLineIndex.Min () + 1) + " - " + (pfla.PicketFenceLineIndex.Max () + 1))
					)
					);
				pflo_Analysis.PicketFenceLeafAnalysisData = pfla;
				bcl_Analysis.Label.Text = txt_Analysis + (!mlcd.IsNotNullAndValid () ? string.Empty : " - " + mlcd.Name);
				}

			// --- Statistics

			double rangewidthavetotal = Double.NaN, rangebiasavetotal = Double.NaN, rangecenterlineangleavetotal = Double.NaN;
			if(DisplayMode.ContainsStatistics ())
				{
				// Column unit for the grid; the threshold mode switches it to a rate unit.
				IUnit un_Values = UnitSystem[AxisUnitMode.ToUnitId ()];
				// Writes a row's text into both the text column and the row header.
				void uptstatgrd (string sx, int ix)
					{
					ung_LeafStatistics.ColumnWithText_set (ix, sx);
					ung_LeafStatistics.RowHeader_set (ix, sx);
					}

				var lst_Headers = new List<string> ();
				var lst_ValueColumns = new List<double[]> ();
				var lst_Text = new List<string> ();
				ung_LeafStatistics.DataSource_Clear ();

				if(pfla != null && pfd != null)
					{
					var iprnumsBeamLine = pfla.PicketFenceLineIndex;
					var leail__ = pfla.LeafIndex;
					var resdpi = pfd.BitmapManagedResolutionDpi.X;
					var rngdbsc = new RangeScalar (0, pfd.BitmapManagedSize.Width);
					// Opening ranges are indexed [leaf][beam]; a range's center is used as the
					// bias and its width as the opening width.
					var rngopngs = pfla.LeafOpeningRange;

					switch(StatisticsGridMode)
						{
						case StatisticsGridModes.MinMaxAveBias:
							{
							// Global extremes are seeded from leaf 0 of beam 0 and widened by each
							// beam's values below.
							var rnggglobl = rngopngs[0][0];
							double[] opngmina = new double[iprnumsBeamLine.Length], opngmaxa = new double[iprnumsBeamLine.Length],
								wdthmina = new double[iprnumsBeamLine.Length], wdthmaxa = new double[iprnumsBeamLine.Length],
								wdthavea = new double[iprnumsBeamLine.Length], bsmina = new double[iprnumsBeamLine.Length], bsmaxa = new double[iprnumsBeamLine.Length],
								bsavea = new double[iprnumsBeamLine.Length];

							var opngmin = rnggglobl.Min;
							var opngmax = rnggglobl.Max;
							var wdthmin = rnggglobl.Width;
							var wdthmax = rnggglobl.Width;
							var bsmin = rnggglobl.Center ();                                     
							var bsmax = rnggglobl.Center ();
							rangewidthavetotal = 0;
							rangebiasavetotal = 0;
							rangecenterlineangleavetotal = 0;
																								  
							// Per beam over all leaves: seeded from leaf 0 and folded over leaves
							// 1 and up, with width and bias sums divided by the leaf count
							// afterwards.
							for(int i_len_iprnumsBeamLine = 0; i_len_iprnumsBeamLine < iprnumsBeamLine.Length; i_len_iprnumsBeamLine++)
								{
								var rngopng = rngopngs[0][i_len_iprnumsBeamLine];
								opngmina[i_len_iprnumsBeamLine] = rngopng.Min;
								opngmaxa[i_len_iprnumsBeamLine] = rngopng.Max;
								wdthmina[i_len_iprnumsBeamLine] = rngopng.Width;
								wdthmaxa[i_len_iprnumsBeamLine] = rngopng.Width;
								bsmina[i_len_iprnumsBeamLine] = rngopng.Center ();
								bsmaxa[i_len_iprnumsBeamLine] = rngopng.Center ();
								wdthavea[i_len_iprnumsBeamLine] = rngopng.Width;
								bsavea[i_len_iprnumsBeamLine] = rngopng.Center ();
								for(int i_nprfbdx = 1; i_nprfbdx < leail__.Length; i_nprfbdx++)
									{
									var rngopngijk = rngopngs[i_nprfbdx][i_len_iprnumsBeamLine];

									// --- min, max

									opngmina[i_len_iprnumsBeamLine] = opngmina[i_len_iprnumsBeamLine].Min (rngopngijk.Min);
									opngmaxa[i_len_iprnumsBeamLine] = opngmaxa[i_len_iprnumsBeamLine].Max (rngopngijk.Max);

									// --- width, bias

									wdthmina[i_len_iprnumsBeamLine] = wdthmina[i_len_iprnumsBeamLine].Min (rngopngijk.Width);
									wdthmaxa[i_len_iprnumsBeamLine] = wdthmaxa[i_len_iprnumsBeamLine].Max (rngopngijk.Width);
									bsmina[i_len_iprnumsBeamLine] = bsmina[i_len_iprnumsBeamLine].Min (rngopngijk.Center ());
									bsmaxa[i_len_iprnumsBeamLine] = bsmaxa[i_len_iprnumsBeamLine].Max (rngopngijk.Center ());

									// --- sums	

									wdthavea[i_len_iprnumsBeamLine] += rngopngijk.Width;
									bsavea[i_len_iprnumsBeamLine] += rngopngijk.Center ();
									}
								opngmin = opngmin.Min (opngmina[i_len_iprnumsBeamLine]);
								opngmax = opngmax.Max (opngmaxa[i_len_iprnumsBeamLine]);
								wdthmin = wdthmin.Min (wdthmina[i_len_iprnumsBeamLine]);
								wdthmax = wdthmax.Max (wdthmaxa[i_len_iprnumsBeamLine]);
								bsmin = bsmin.Min (bsmina[i_len_iprnumsBeamLine]);
								bsmax = bsmax.Max (bsmaxa[i_len_iprnumsBeamLine]);
								// Grand totals add the raw sums before they are turned into
								// averages.
								rangewidthavetotal += wdthavea[i_len_iprnumsBeamLine];
								rangebiasavetotal += bsavea[i_len_iprnumsBeamLine];

								wdthavea[i_len_iprnumsBeamLine] /= leail__.Length;
								bsavea[i_len_iprnumsBeamLine] /= leail__.Length;
								}
							// Divides by leaves × beams; 2 leaves and 2 beams with widths 10, 12,
							// 11, 13 give 46 / 4 = 11.5 pixels.
							rangewidthavetotal /= leail__.Length * iprnumsBeamLine.Length;
							rangebiasavetotal /= leail__.Length * iprnumsBeamLine.Length;

							// --- per leaf, over all beams

							double[] opngminb = new double[leail__.Length], opngmaxb = new double[leail__.Length],
								wdthminb = new double[leail__.Length], wdthmaxb = new double[leail__.Length],
								wdthaveb = new double[leail__.Length], bsminb = new double[leail__.Length], bsmaxb = new double[leail__.Length],
								bsaveb = new double[leail__.Length];

							// Per leaf over all beams, the same folding with the roles of leaf and
							// beam swapped.
							for(int i_nprfbdx = 0; i_nprfbdx < leail__.Length; i_nprfbdx++)
								{
								var rngopng = rngopngs[i_nprfbdx][0];
								opngminb[i_nprfbdx] = rngopng.Min;
								opngmaxb[i_nprfbdx] = rngopng.Max;
								wdthminb[i_nprfbdx] = rngopng.Width;
								wdthmaxb[i_nprfbdx] = rngopng.Width;
								bsminb[i_nprfbdx] = rngopng.Center ();
								bsmaxb[i_nprfbdx] = rngopng.Center ();
								wdthaveb[i_nprfbdx] = rngopng.Width;
								bsaveb[i_nprfbdx] = rngopng.Center ();
								for(int i_len_iprnumsBeamLine = 1; i_len_iprnumsBeamLine < iprnumsBeamLine.Length; i_len_iprnumsBeamLine++)
									{
									var rngopngnbr = rngopngs[i_nprfbdx][i_len_iprnumsBeamLine];

									opngminb[i_nprfbdx] = opngminb[i_nprfbdx].Min (rngopngnbr.Min);
									opngmaxb[i_nprfbdx] = opngmaxb[i_nprfbdx].Max (rngopngnbr.Max);

									wdthminb[i_nprfbdx] = wdthminb[i_nprfbdx].Min (rngopngnbr.Width);
									wdthmaxb[i_nprfbdx] = wdthmaxb[i_nprfbdx].Max (rngopngnbr.Width);
									bsminb[i_nprfbdx] = bsminb[i_nprfbdx].Min (rngopngnbr.Center ());
									bsmaxb[i_nprfbdx] = bsmaxb[i_nprfbdx].Max (rngopngnbr.Center ());

									wdthaveb[i_nprfbdx] += rngopngnbr.Width;
									bsaveb[i_nprfbdx] += rngopngnbr.Center ();
									}
								wdthaveb[i_nprfbdx] /= iprnumsBeamLine.Length;
								bsaveb[i_nprfbdx] /= iprnumsBeamLine.Length;
								}

							// --- copy data

							lst_Text.Add ("total");
							// Row order is total, then one row per beam, then one per leaf; beams
							// 0 to 2 and leaves 10 to 12 give "total", "beam 1" to "beam 3", "leaf
							// 11" to "leaf 13".
							lst_Text.AddRange (iprnumsBeamLine.Convert (ix => "beam " + (ix + 1)).Append (leail__.Convert (ix => "leaf " + (ix + 1))));

							lst_Headers.Add ("min");
							// Each column is the total in front, then per-beam and per-leaf
							// values, converted from pixels to the axis unit.
							lst_ValueColumns.Add (opngmina.Insert (0, opngmin).Append (opngminb).Convert (dx => AxisUnitMode.ToAxisUnitValue (dx, resdpi, rngdbsc)));
							lst_Headers.Add ("max");
							lst_ValueColumns.Add (opngmaxa.Insert (0, opngmax).Append (opngmaxb).Convert (dx => AxisUnitMode.ToAxisUnitValue (dx, resdpi, rngdbsc)));

							lst_Headers.Add ("width min");
							lst_ValueColumns.Add (wdthmina.Insert (0, wdthmin).Append (wdthminb).Convert (dx => AxisUnitMode.ToAxisUnitValue (dx, resdpi, rngdbsc)));
							lst_Headers.Add ("width ave");
							lst_ValueColumns.Add (wdthavea.Insert (0, rangewidthavetotal).Append (wdthaveb).Convert (dx => AxisUnitMode.ToAxisUnitValue (dx, resdpi, rngdbsc)));
							lst_Headers.Add ("width max");
							lst_ValueColumns.Add (wdthmaxa.Insert (0, wdthmax).Append (wdthmaxb).Convert (dx => AxisUnitMode.ToAxisUnitValue (dx, resdpi, rngdbsc)));

							lst_Headers.Add ("bias min");
							lst_ValueColumns.Add (bsmina.Insert (0, bsmin).Append (bsminb).Convert (dx => AxisUnitMode.ToAxisUnitValue (dx, resdpi, rngdbsc)));
							lst_Headers.Add ("bias ave");
							lst_ValueColumns.Add (bsavea.Insert (0, rangebiasavetotal).Append (bsaveb).Convert (dx => AxisUnitMode.ToAxisUnitValue (dx, resdpi, rngdbsc)));
							lst_Headers.Add ("bias max");
							lst_ValueColumns.Add (bsmaxa.Insert (0, bsmax).Append (bsmaxb).Convert (dx => AxisUnitMode.ToAxisUnitValue (dx, resdpi, rngdbsc)));
							break;
							}
						// One row per leaf and three columns per beam; these headers number beams
						// by position in the selection, not by line index as the other modes do.
						case StatisticsGridModes.Values:
							{
							// --- leaf opening ranges of each beam

							lst_Text.AddRange (leail__.Convert (ix => "leaf " + (ix + 1)));
							for(int iBeam = 0; iBeam < iprnumsBeamLine.Length; iBeam++)
								{
								lst_Headers.Add ("beam " + (iBeam + 1) + "\nmin");
								lst_ValueColumns.Add (rngopngs.Convert (rsx => AxisUnitMode.ToAxisUnitValue (rsx[iBeam].Min, resdpi, rngdbsc)));

								lst_Headers.Add ("beam " + (iBeam + 1) + "\nbias");
								lst_ValueColumns.Add (rngopngs.Convert (rsx => AxisUnitMode.ToAxisUnitValue (rsx[iBeam].Center (), resdpi, rngdbsc)));

								lst_Headers.Add ("beam " + (iBeam + 1) + "\nmax");
								lst_ValueColumns.Add (rngopngs.Convert (rsx => AxisUnitMode.ToAxisUnitValue (rsx[iBeam].Max, resdpi, rngdbsc)));
								}
							break;
							}
						case StatisticsGridModes.ThresholdPassingRates:
							{
							// --- Threshold sort

							var thrshW = pflo_Analysis.OffsetRangeWidth_pix;
							double thrshB = pflo_Analysis.OffsetRangeBiasLow_pix;
							double thrshL = OffsetRangeThreshold_pix.Min, thrshH = OffsetRangeThreshold_pix.Max;
							un_Values = UnitSystem[UnitId.NoneRate];

							// Statistics are built for all ranges merged, per beam after swapping
							// the [leaf][beam] layout to [beam][leaf], and per leaf.
							var rnggobl = new RangeScalarThresholdStatistics (thrshL, thrshH, thrshB, thrshW.Max, rngopngs.Merge ());
							var rtstatabc = rngopngs.ToColumnRowSwap (RangeScalar.Zero2Zero).Convert (rsx => new RangeScalarThresholdStatistics (thrshL, thrshH, thrshB, thrshW.Max, rsx));
							var rtstatdef = rngopngs.Convert (rsx => new RangeScalarThresholdStatistics (thrshL, thrshH, thrshB, thrshW.Max, rsx));

							lst_Text.Add ("total");
							lst_Text.AddRange (iprnumsBeamLine.Convert (ix => "beam " + (ix + 1)).Append (leail__.Convert (ix => "leaf " + (ix + 1))));

							lst_Headers.Add ("bias");
							// Cells show one minus the passing rate, so 0 means every range
							// passed.
							lst_ValueColumns.Add (rtstatabc.Convert (rstsx => 1 - rstsx.PassingRateCenter).Insert (0, 1 - rnggobl.PassingRateCenter)
								.Append (rtstatdef.Convert (rstsx => 1 - rstsx.PassingRateCenter)));
							lst_Headers.Add ("width");
							lst_ValueColumns.Add (rtstatabc.Convert (rstsx => 1 - rstsx.PassingRateWidth).Insert (0, 1 - rnggobl.PassingRateWidth)
								.Append (rtstatdef.Convert (rstsx => 1 - rstsx.PassingRateWidth)));
							lst_Headers.Add ("min");
							lst_ValueColumns.Add (rtstatabc.Convert (rstsx => 1 - rstsx.PassingRateMin).Insert (0, 1 - rnggobl.PassingRateMin)
								.Append (rtstatdef.Convert (rstsx => 1 - rstsx.PassingRateMin)));
							lst_Headers.Add ("max");
							lst_ValueColumns.Add (rtstatabc.Convert (rstsx => 1 - rstsx.PassingRateMax).Insert (0, 1 - rnggobl.PassingRateMax)
								.Append (rtstatdef.Convert (rstsx => 1 - rstsx.PassingRateMax)));
							break;
							}
					 	}
					}

				InvokeSmart (
					(ss, ee) =>
						{
						// Every column gets the same unit, the axis unit or the rate unit.
						ung_LeafStatistics.DataSource_Set (lst_Headers.ToArray (), new IUnit[lst_Headers.Count].AssignConst (un_Values), lst_ValueColumns.ToArray ());
						switch(StatisticsGridMode)
							{
							case StatisticsGridModes.MinMaxAveBias:
								{
								ung_LeafStatistics.ColumnWithTextHeader = "reference\nquantity";
								ung_LeafStatistics.Label.Text = "leaf statistics (passing rates)";
								break;
								}
							case StatisticsGridModes.ThresholdPassingRates:
								{
								ung_LeafStatistics.ColumnWithTextHeader = "reference\nquantity";
								ung_LeafStatistics.Label.Text = "leaf statistics (cummulated)";
								break;
								}
							case StatisticsGridModes.Values:
								{
								ung_LeafStatistics.ColumnWithTextHeader = string.Empty;
								ung_LeafStatistics.Label.Text = "leaf statistics (range values)";
								break;
								}
							}

						// Row texts are applied after the data, once the grid has rows.
						lst_Text.ToArray ().Iterate (uptstatgrd);
						}
					);
				}
			else
				{
				// With the statistics grid hidden, the averages are computed here and the center
				// line angle is derived as well.
				if(pfla != null)
					{
					var rngopngs = pfla.LeafOpeningRange;
					var cltposs = pfla.LeafCenter_pix;
					if(!rngopngs.IsNullOrEmpty ())
						{
						var iprnumsBeamLine = pfla.PicketFenceLineIndex;
						var leail__ = pfla.LeafIndex;

						var lst_lnpnts = new List<PointF> ();
						rangecenterlineangleavetotal =
						rangewidthavetotal =
						rangebiasavetotal = 0;
						for(int i_brln = 0; i_brln < iprnumsBeamLine.Length; i_brln++)
							{
							lst_lnpnts.Clear ();
							for(int ilprf = 0; ilprf < leail__.Length; ilprf++)
								{
								var rngopng = rngopngs[ilprf][i_brln];
								rangewidthavetotal += rngopng.Width;
								rangebiasavetotal += rngopng.Center ();
								// Each point pairs a leaf's opening center with that leaf's center
								// position, so each beam yields one fitted center line.
								lst_lnpnts.Add (new PointF (rngopng.Center ().ToFloat (), cltposs[ilprf]));
								}
							rangecenterlineangleavetotal += new LineF (lst_lnpnts.ToArray ()).AngleDeg;
							}

						rangewidthavetotal /= leail__.Length * iprnumsBeamLine.Length;
						rangebiasavetotal /= leail__.Length * iprnumsBeamLine.Length;
						// The angle is averaged over beams, the width and bias over all leaf and
						// beam pairs.
						rangecenterlineangleavetotal /= iprnumsBeamLine.Length;
						}
					}
				}

			InvokeSmart (
				(ss, ee) =>
					{
					if(pfd != null)
						{
						// Resolution and reference range let the average fields convert pixel
						// values into the current axis unit.
						aun_LeafRangeWidthAve.ResolutionDpi = pfd.BitmapManagedResolutionDpi.X;
						aun_LeafRangeWidthAve.ValueReferenceRange = new RangeScalar (0, pfd.BitmapManagedSize.Width);
						aun_LeafRangeBiasAve.ResolutionDpi = pfd.BitmapManagedResolutionDpi.X;
						aun_LeafRangeBiasAve.ValueReferenceRange = new RangeScalar (0, pfd.BitmapManagedSize.Width);
						}
					aun_LeafRangeWidthAve.Value = rangewidthavetotal;
					aun_LeafRangeBiasAve.Value = rangebiasavetotal;
					// The shown angle is the average line angle minus 90 degrees; an average of
					// 91.5 shows as 1.5.
					un_CenterLineAngleAve.Value = rangecenterlineangleavetotal + -90.0;
					}
				);
			}



		void BeamIndexAssign (Basics.RangeScalar<int> Range)
			{
			BeamIndexAssign (Range.Min, Range.Max);
			}
		/// <summary>
		/// Converts 0-based indices to the 1-based spinner values, (0, 3) shows 1 to 4, and
		/// schedules a rebuild.
		/// </summary>
		void BeamIndexAssign (int RangeMin, int RangeMax)
			{
			un_BeamIndexMin.Value = RangeMin + 1;
			un_BeamIndexMax.Value = RangeMax + 1;
			InvalidateData ();
			}



		void LeafIndexAssign (Basics.RangeScalar<int> Range)
			{
			LeafIndexAssign (Range.Min, Range.Max);
			}
		/// <summary>
		/// Same conversion for leaves; the spinners clamp to their own value range.
		/// </summary>
		void LeafIndexAssign (int RangeMin, int RangeMax)
			{
			un_LeafIndexMin.Value = RangeMin + 1;
			un_LeafIndexMax.Value = RangeMax + 1;
			InvalidateData ();
			}



		Basics.RangeScalar<int> BeamIndexGet ()
			{
			// Reads the spinners back as 0-based indices without clamping.
			return new Basics.RangeScalar<int> ((un_BeamIndexMin.Value - 1).ToInt (), (un_BeamIndexMax.Value - 1).ToInt ());
			}
		Basics.RangeScalar<int> LeafIndexGet ()
			{
			// Leaf indices are clamped at both ends into the data's leaf range; spinners 5 to 60
			// with range 10..49 give 4..59, clamped to 10..49.
			var rt = new Basics.RangeScalar<int> ((un_LeafIndexMin.Value - 1).ToInt (), (un_LeafIndexMax.Value - 1).ToInt ());
			var tmp = PicketFenceData;
			if(tmp != null)
				{
				var lirg = tmp.LeafIndexRange;
				if(lirg != null)
					rt = new Basics.RangeScalar<int> (rt.Min.Max (lirg.Min).Min (lirg.Max), rt.Max.Max (lirg.Min).Min (lirg.Max));
				}
			return rt;
			}



		/// <summary>
		/// The context menu items of the display mode.
		/// </summary>
		public ToolStripItem[] MenuItems_DisplayMode
			{
			get
				{
				var tsis = new List<ToolStripItem> ();

				// One item per display mode, checked for the current one; clicking sets
				// DisplayMode.
				tsis.AddRange ((typeof (DisplayModes).GetEnumValues () as DisplayModes[])
					.Convert<DisplayModes, ToolStripMenuItem>
					(
					dmx => BaseControl.ToolStripMenuItemNew (dmx.ToIcon ().ToBitmap (BaseControl.ToolStripMenuItemIconSize),
					dmx.DisplayName ().CapitalizeFirst (), (ss, ee) => DisplayMode = dmx, DisplayMode == dmx)
					)
					);

				return tsis.ToArray ();
				}
			}



		public ToolStripItem MenuItem_StatisticsGridMode
			{
			get
				{
				var bmp = Resources.Icons.PreDef.Empty.ToBitmap (BaseControl.ToolStripBarIconSize);
				string txt = "Statistics grid content";
				// One item per grid mode; the flag after the checked state follows whether the
				// statistics grid is shown.
				var lst = (typeof (StatisticsGridModes).GetEnumValues () as StatisticsGridModes[]).Convert<StatisticsGridModes, ToolStripMenuItem>
					(
					sgmx => BaseControl.ToolStripMenuItemNew (sgmx.DisplayName ().CapitalizeFirst (), (ss, ee) => StatisticsGridMode = sgmx,
						StatisticsGridMode == sgmx, DisplayMode.ContainsStatistics ()
						));
				return BaseControl.ToolStripMenuItemNew (bmp, txt, lst);
				}
			}



		public int AddMenuItem_DisplayMode (ToolStripItemCollection tsic, int pos)
			{
			int cnt_in = tsic.Count;
			// Positions outside 0..Count are clamped, and the return value is the number of
			// inserted items so callers can advance their position.
			pos = pos.Min (cnt_in).Max (0);
			tsic.Insert
				(
				pos++,
				BaseControl.ToolStripMenuItemNew (DisplayMode.ToIcon ().ToBitmap ( (BaseControl.ToolStripMenuItemIconSize)), "Display mode", MenuItems_DisplayMode)
				);
			return tsic.Count - cnt_in;
			}



		public int AddMenuItem_ShowLeafWidthThresholdSlider (ToolStripItemCollection tsic, int pos)
			{
			int cnt_in = tsic.Count;
			pos = pos.Min (cnt_in).Max (0);
			tsic.Insert
				(
				pos++, BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.TrackBarHorizontal.ToBitmap (BaseControl.ToolStripMenuItemIconSize, RotateFlipType.Rotate90FlipNone),
					"Show detection threshold slider", (ss, ee) => ShowLeafWidthThresholdSlider = !ShowLeafWidthThresholdSlider, ShowLeafWidthThresholdSlider)
				);
			return tsic.Count - cnt_in;
			}



		public int AddMenuItem_LeafWidthThresholdPreDef (ToolStripItemCollection tsic, int pos)
			{
			int cnt_in = tsic.Count;
			pos = pos.Min (cnt_in).Max (0);

			string txt = "Leaf width detection threshold ";
			var lst = LeafWidthThresholdPreDef.Convert<float, ToolStripMenuItem>
				(
				fx => BaseControl.ToolStripMenuItemNew (fx.ToString ("0.## %"), (ss, ee) => LeafWidthThreshold = fx, 
				LeafWidthThreshold == fx, true,
				fx.ToString ("0.## %") + " of profile height\n \nThreshold to detect leaf opening.")
				);
			tsic.Insert (pos++, BaseControl.ToolStripMenuItemNew (txt, lst));

			return tsic.Count - cnt_in;
			}



		public int AddMenuItem_PicketFenceData (ToolStripItemCollection tsic, int pos)
			{
			int cnt_in = tsic.Count;
			pos = pos.Min (cnt_in).Max (0);

			// --- save Picket Fence Data

			tsic.Insert (pos++, BaseControl.ToolStripMenuItemNew
				(
				Resources.Icons.PreDef.PicketFenceGray.ToBitmap (BaseControl.ToolStripMenuItemIconSize).Overlay
					(Resources.Icons.PreDef.DiskSave.ToBitmap (BaseControl.ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft),
				"Save Picket Fence data",
				(ss, ee) =>
					{
					try
						{
						ProgressStatusRequest ("Accessing file dialog ...");
						var sfd = FileDialogsFilmQa.PicketFenceDataFileSaveDialog;
						// Only a confirmed dialog writes the file; the folder is kept as the
						// dialog's initial directory for the next save.
						if(sfd.ShowDialog () == DialogResult.OK)
							{
							Update ();
							var pfd = PicketFenceData;

							// --- serialize 

							var path = sfd.FileName;
							// The whole picket fence data object is serialized to the chosen file.
							RecurSerializable.SerializeToFile (path, pfd);

							// --- restore

							sfd.InitialDirectory = Path.GetDirectoryName (path);
							ProgressStatusRequest ("PicketFence data written to '" + sfd.FileName + "'.");
							}
						}
					catch(Exception e)
						{ ExceptionRequest (GetType ().Name + "." + nameof (AddMenuItem_PicketFenceData) + ": Exception saving profile data.", e); }
					},
				false, PicketFenceData != null, "Saves picket fence data as binary file."
				)
				);

			return tsic.Count - cnt_in;
			}



		void unc_Profile_ContextMenuStrip_Chart_Opening (object sender, CancelEventArgs e)
			{
			var lstItems = (sender as ContextMenuStrip).Items;

			// --- axis type

			int posSep = lstItems.SeparatorIndexFromTop (1);
			// The axis type submenu is inserted at the position found for the first separator from
			// the top.
			lstItems.Insert (posSep++, BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.AxisBottom.ToBitmap (BaseControl.ToolStripMenuItemIconSize), "Axis type",
				(typeof (AxisUnitModes).GetEnumValues () as AxisUnitModes[]).Convert
				(
				aumx => BaseControl.ToolStripMenuItemNew (aumx.DisplayName ().CapitalizeFirst (), (ss, ee) => AxisUnitMode = aumx, AxisUnitMode == aumx))
				));

			// Display mode quick selection

			posSep = BaseControl.ToolStripItemIdxFromText ("Display mode", lstItems);
			// The chart's existing "Display mode" item gets the current mode icon, with the mode
			// items and a separator added at the top of its drop-down.
			var tsmi_Display = lstItems[posSep] as ToolStripMenuItem;
			tsmi_Display.Image = DisplayMode.ToIcon ().ToBitmap (BaseControl.ToolStripMenuItemIconSize);
			posSep++;
			tsmi_Display.DropDownItems.SeparatorAdd (0);
			tsmi_Display.DropDownItems.InsertRange (0, MenuItems_DisplayMode);

			// Threshold slider

			posSep += AddMenuItem_ShowLeafWidthThresholdSlider (lstItems, posSep);

			// --- Save chart table

			posSep = BaseControl.ToolStripItemIdxFromText ("Save table", lstItems)+1;
			posSep += AddMenuItem_PicketFenceData (lstItems, posSep);

			// --- External handler

			if(ContextMenuStrip_Profile_Opening != null)
				ContextMenuStrip_Profile_Opening (sender, e);
			}



		void ung_LeafStatistics_ContextMenuStrip_Opening (object sender, CancelEventArgs ca, UnitNumberGridWinCtrl.UnitNumberGridEventArgs unga)
			{
			var lstItems = (sender as ContextMenuStrip).Items;

			var AxisUnit = this.AxisUnit;
			var plad = PicketFenceLeafAnalysisData;
			var pfd = plad == null ? null : plad.PicketFenceData;
			// Menu values are converted with the data's resolution and width, or 72 dpi and width
			// 500 without data.
			var ResolutionDpi = pfd == null ? 72.0f : pfd.BitmapManagedResolutionDpi.X;
			var RangeX = new RangeScalar (0, pfd == null ? 500 : pfd.BitmapManagedSize.Width);

			// --- Options

			int posst = BaseControl.ToolStripItemIdxFromText (BaseControl.ToolStripMenuItemText_Options, lstItems);
			posst += AddMenuItem_DisplayMode (lstItems, posst);
			lstItems.SeparatorAdd (posst++);

			// --- Setting the threholds

			if(StatisticsGridMode == StatisticsGridModes.ThresholdPassingRates)
				{
				// Threshold choices are shown only in threshold passing rate mode, where they
				// affect the grid.
				var tsmiRangeThesholds = BaseControl.ToolStripMenuItemNew ("Threshold values");

				tsmiRangeThesholds.DropDownItems.Add (BaseControl.ToolStripMenuItemNew
					(Resources.Icons.PreDef.RangeSignMin.ToBitmap (BaseControl.ToolStripMenuItemIconSize), "Leaf opening minimum",
					OffsetRangePreDef.Convert<double, ToolStripMenuItem>
					(dx => BaseControl.ToolStripMenuItemNew ((-dx).ToString () + " " + AxisUnit.ShortName, (ss, ee) => OffsetRangeThreshold_pix = new RangeScalar (
						AxisUnitMode.FromAxisUnitValue (AxisUnit.ToSI (-dx), ResolutionDpi, RangeX), OffsetRangeThreshold_pix.Max),
					OffsetRangeThreshold_pix.Min == AxisUnitMode.FromAxisUnitValue (AxisUnit.ToSI (-dx), ResolutionDpi, RangeX), true, "Threshold of leaf opening minimum (usually negative).")))
					);
				tsmiRangeThesholds.DropDownItems.Add (BaseControl.ToolStripMenuItemNew
					(Resources.Icons.PreDef.RangeSignMin.ToBitmap (BaseControl.ToolStripMenuItemIconSize, RotateFlipType.RotateNoneFlipX), "Leaf opening maximum",
					OffsetRangePreDef.Convert<double, ToolStripMenuItem>
					(dx => BaseControl.ToolStripMenuItemNew (dx.ToString () + " " + AxisUnit.ShortName, (ss, ee) => OffsetRangeThreshold_pix = new RangeScalar (OffsetRangeThreshold_pix.Min,
						AxisUnitMode.FromAxisUnitValue (AxisUnit.ToSI (dx), ResolutionDpi, RangeX)),
					OffsetRangeThreshold_pix.Max == AxisUnitMode.FromAxisUnitValue (AxisUnit.ToSI (dx), ResolutionDpi, RangeX), true, "Threshold of leaf opening maximum (usually positive).")))
					);
				tsmiRangeThesholds.DropDownItems.SeparatorAdd ();
				tsmiRangeThesholds.DropDownItems.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.PanelBlank.ToBitmap (BaseControl.ToolStripMenuItemIconSize), "Enter values",
					(ss, ee) =>
						{
						}));

				lstItems.Insert (posst++, tsmiRangeThesholds);
				lstItems.SeparatorAdd (posst++);
				}

			// The grid mode submenu comes after the optional threshold submenu.
			lstItems.Insert (posst++, MenuItem_StatisticsGridMode);

			// --- External handler

			if(ContextMenuStrip_Statistics_Opening != null)
				ContextMenuStrip_Statistics_Opening (sender, ca, unga);
			}



		void ung_LeafStatistics_BaseControlLabelled_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
			{
			var lstItems = (sender as ContextMenuStrip).Items;

			// The label's menu is rebuilt from scratch with only the grid mode submenu.
			lstItems.Clear ();
			lstItems.Add (MenuItem_StatisticsGridMode);
			}



		void untb_LeafWidthThreshold_ContextMenuStrip_Slider_Opening (object sender, CancelEventArgs e)
			{
			var lstitm__ = (sender as ContextMenuStrip).Items;

			// Predefined thresholds go at the end, followed by an options submenu with the slider
			// shape and tooltip entries.
			AddMenuItem_LeafWidthThresholdPreDef (lstitm__, lstitm__.Count);
			lstitm__.SeparatorAdd ();
			var tsmi = BaseControl.ToolStripMenuItemNew (BaseControl.ToolStripMenuItemText_Options_Icon.ToBitmap (BaseControl.ToolStripMenuItemIconSize), BaseControl.ToolStripMenuItemText_Options);
			lstitm__.Add (tsmi);
			untb_LeafWidthThreshold.TrackBarWinCtrlX.AddMenuItem_SliderShapes (tsmi.DropDownItems, tsmi.DropDownItems.Count);
			untb_LeafWidthThreshold.TrackBarWinCtrlX.AddMenuItem_SliderToolTip (tsmi.DropDownItems, tsmi.DropDownItems.Count);
			}



		void untb_LeafWidthThreshold_ContextMenuStrip_UnitNumber_Opening (object sender, CancelEventArgs e)
			{
			var lstItems = (sender as ContextMenuStrip).Items;

			// Predefined thresholds are inserted at the position found for the first separator
			// from the bottom, with a separator added there.
			int pos = lstItems.SeparatorIndexFromBottom (1);
			AddMenuItem_LeafWidthThresholdPreDef (lstItems, pos);
			lstItems.SeparatorAdd (pos);
			}



		void pflo_Analysis_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
			{
			var lstitm__ = (sender as ContextMenuStrip).Items;
			int i_pos;

			// Display mode goes at the options entry and picket fence saving after "Copy table",
			// then the host hook runs.
			i_pos = BaseControl.ToolStripItemIdxFromText (BaseControl.ToolStripMenuItemText_Options, lstitm__);
			i_pos += AddMenuItem_DisplayMode (lstitm__, i_pos);

			i_pos = BaseControl.ToolStripItemIdxFromText ("Copy table", lstitm__)+1;
			i_pos += AddMenuItem_PicketFenceData (lstitm__, i_pos);

			// --- External handler

			if(ContextMenuStrip_Analysis_Opening != null)
				ContextMenuStrip_Analysis_Opening (sender, e);
			}



		void bt_ProfileNormalizationMode_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
			{
			var lstitm__ = (sender as ContextMenuStrip).Items;
			// The menu is cleared and refilled on each opening so the checked mode matches the
			// current setting.
			lstitm__.Clear ();
			(typeof (ProfileNormalizationModes).GetEnumValues () as ProfileNormalizationModes[]).Convert
				(
				pnmx => BaseControl.ToolStripMenuItemNew (pnmx.ToImage (BaseControl.ToolStripMenuItemIconSize), 
					pnmx.DisplayName ().CapitalizeFirst (), (ss, ee) => ProfileNormalizationMode = pnmx, ProfileNormalizationMode == pnmx, true, pnmx.Description ())
				).AddTo (lstitm__);
			}



		void bt_ShowBeamPointMode_ContextMenuStrip_Chart_Opening (object sender, CancelEventArgs e)
			{
			var lstitm__ = (sender as ContextMenuStrip).Items;
			lstitm__.Clear ();
			(typeof (ExtremaDetectionModes).GetEnumValues () as ExtremaDetectionModes[]).Convert
				(
				edmx => BaseControl.ToolStripMenuItemNew (edmx.ToImage (BaseControl.ToolStripBarIconSize),
					edmx.DisplayShortName ().CapitalizeFirst (), (ss, ee) => ShowBeamPointMode = edmx, ShowBeamPointMode == edmx)
				).AddTo (lstitm__);
			}



		void bt_BitmapManagedAnalysisPath_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
			{
			var lstitm__ = (sender as ContextMenuStrip).Items;
			// Rebuilt on each opening with normalization, beam visibility, extrema and analysed
			// width choices, each reflecting the current value.
			lstitm__.Clear ();

			lstitm__.Add (BaseControl.ToolStripMenuItemNew (ProfileNormalizationMode.ToImage (BaseControl.ToolStripMenuItemIconSize), "Profile normalization",
				(typeof (ProfileNormalizationModes).GetEnumValues () as ProfileNormalizationModes[]).Convert
				(
				pnmx => BaseControl.ToolStripMenuItemNew (pnmx.ToImage (BaseControl.ToolStripMenuItemIconSize),
					pnmx.DisplayName ().CapitalizeFirst (), (ss, ee) => ProfileNormalizationMode = pnmx, ProfileNormalizationMode == pnmx, true, pnmx.Description ())
					)));
			lstitm__.Add (BaseControl.ToolStripMenuItemNew ((ShowBeamsInProfileData ? Resources.Icons.PreDef.PicketFenceProfileWithBeamLine :
				Resources.Icons.PreDef.PicketFenceProfile).ToBitmap (BaseControl.ToolStripMenuItemIconSize), "Show beams in profile chart",
				(ss, ee) => ShowBeamsInProfileData = !ShowBeamsInProfileData, ShowBeamsInProfileData, true, "When selected positions of the detected beam lines are shown."
				));

			lstitm__.Add (BaseControl.ToolStripMenuItemNew (ShowBeamPointMode.ToImage (BaseControl.ToolStripMenuItemIconSize), "Shown extremea",
				(typeof (ExtremaDetectionModes).GetEnumValues () as ExtremaDetectionModes[]).Convert
				(
				edmx => BaseControl.ToolStripMenuItemNew (edmx.ToImage (BaseControl.ToolStripMenuItemIconSize),
					edmx.DisplayName ().CapitalizeFirst (), (ss, ee) => ShowBeamPointMode = edmx, ShowBeamPointMode == edmx)
				)));
			ToolStripMenuItem tsmi = BaseControl.ToolStripMenuItemNew (
				Resources.Icons.PreDef.SizeHeight.ToBitmap (BaseControl.ToolStripMenuItemIconSize),
				"Relative analysed leaf width range" + " (" + ProfilePathRangeWidthRelative.ToString ("0 %") + ")",
				ProfilePathRangeWidthRelativePreDef.Convert
				(
				fx => BaseControl.ToolStripMenuItemNew (fx.ToString ("0 %"), (ss, ee) => ProfilePathRangeWidthRelative = fx, ProfilePathRangeWidthRelative == fx)
				));
			tsmi.ToolTipText = "Used width of each leaf to analyze opening.\n" +
				"100 % for entire leaf width (not recommended)";
			lstitm__.Add (tsmi);
			}



		void bt_BeamOptions_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
			{
			var lstitm__ = (sender as ContextMenuStrip).Items;
			lstitm__.Clear ();

			var plad = PicketFenceLeafAnalysisData;
			var pfd = PicketFenceData;

			// The current first beam, 0-based and at least 0, anchors the single, two and three
			// beam choices.
			int BeamIndexMin = (un_BeamIndexMin.Value - 1).ToInt ();
			BeamIndexMin = BeamIndexMin.Max (0);
			int BeamCntCurrent = (un_BeamIndexMax.Value - un_BeamIndexMin.Value + 1).ToInt ();
			lstitm__.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.All.ToBitmap (BaseControl.ToolStripMenuItemIconSize), "All beam lines",
				(ss, ee) => BeamIndexAssign (0, pfd == null ? 0 : pfd.Lines.LengthSafe () - 1), false, pfd != null
				));

			lstitm__.SeparatorAdd ();

			lstitm__.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.PicketFenceMarkedCenter.ToBitmap (BaseControl.ToolStripMenuItemIconSize), 
				"Single beam",
				(ss, ee) => BeamIndexAssign (BeamIndexMin, BeamIndexMin), BeamCntCurrent == 1, plad != null && pfd != null
				));
			lstitm__.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.PicketFenceMarkedCenter2.ToBitmap (BaseControl.ToolStripMenuItemIconSize), 
				"Two beams",
				(ss, ee) =>
					{
					// Keeps two beams inside the line count; 5 lines with first beam 4 gives
					// Min(3).Max(0) = 3, beams 3..4 shown as 4 and 5.
					BeamIndexMin = BeamIndexMin.Min (pfd.Lines.LengthSafe () - 2).Max (0);
					BeamIndexAssign (BeamIndexMin, BeamIndexMin + 1);
					}
				, BeamCntCurrent == 2, plad != null && pfd != null
				));
			lstitm__.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.PicketFenceMarkedCenter3.ToBitmap (BaseControl.ToolStripMenuItemIconSize), 
				"Three beams",
				(ss, ee) =>
					{
					BeamIndexMin = BeamIndexMin.Min (pfd.Lines.LengthSafe () - 3).Max (0);
					BeamIndexAssign (BeamIndexMin, BeamIndexMin + 2);
					}
				, BeamCntCurrent == 3, plad != null && pfd != null
				));

			lstitm__.SeparatorAdd ();

			// Toggles whether new picket fence data selects all beams.
			lstitm__.Add (BaseControl.ToolStripMenuItemNew ("Select all beams when new data assigned",
				(ss, ee) => BeamAutoSelectAll = !BeamAutoSelectAll, BeamAutoSelectAll));

			lstitm__.Add (BaseControl.ToolStripMenuItemNew ("Use always same color for same beam",
				(ss, ee) => SameBeamSameColor = !SameBeamSameColor, SameBeamSameColor, true, "When selected, same color is used for each beam at the same image position."));
			}



		void bt_LeafOptions_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
			{
			var lstitm__ = (sender as ContextMenuStrip).Items;
			lstitm__.Clear ();

			var plad = PicketFenceLeafAnalysisData;
			var pfd = PicketFenceData;
			var mlcd = MlcData;

			// The current first leaf anchors the single, two and three leaf choices.
			int LeafIndexMin = (un_LeafIndexMin.Value - 1).ToInt ();
			LeafIndexMin = LeafIndexMin.Max (0);
			int LeafCountCurrent = (un_LeafIndexMax.Value - un_LeafIndexMin.Value + 1).ToInt ();
			lstitm__.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.All.ToBitmap (BaseControl.ToolStripMenuItemIconSize), "All leaves",
				(ss, ee) =>
					{
					// Uses the data's leaf range when present, otherwise 0 to the MLC leaf count
					// minus one.
					var LeafIndexRange = pfd.LeafIndexRange;
					if(LeafIndexRange != null)
						LeafIndexAssign (LeafIndexRange);
					else
						LeafIndexAssign (0, (mlcd.LeafWidth_Length - 1).Max (0));
					}
				, false, mlcd != null && !(mlcd is MlcData_None) && pfd != null
				));

			lstitm__.SeparatorAdd ();

			lstitm__.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.MLCBlockMarked.ToBitmap (BaseControl.ToolStripMenuItemIconSize), 
				"Single leaf",
				(ss, ee) => LeafIndexAssign (LeafIndexMin, LeafIndexMin), LeafCountCurrent == 1, mlcd != null && !(mlcd is MlcData_None) && plad != null
				));
			lstitm__.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.MLCBlockMarked2.ToBitmap (BaseControl.ToolStripMenuItemIconSize), 
				"Two leaves",
				(ss, ee) =>
					{
					LeafIndexMin =LeafIndexMin.Min (mlcd.LeafWidth_Length - 2);
					LeafIndexAssign (LeafIndexMin, LeafIndexMin + 1);
					}
				, LeafCountCurrent == 2, mlcd != null && !(mlcd is MlcData_None) && plad != null
				));
			lstitm__.Add (BaseControl.ToolStripMenuItemNew (Resources.Icons.PreDef.MLCBlockMarked3.ToBitmap (BaseControl.ToolStripMenuItemIconSize), 
				"Three leaves",
				(ss, ee) =>
					{
					LeafIndexMin = LeafIndexMin.Min (mlcd.LeafWidth_Length - 3);
					LeafIndexAssign (LeafIndexMin, LeafIndexMin + 2);
					}
				, LeafCountCurrent == 3, mlcd != null && !(mlcd is MlcData_None) && plad != null
				));

			lstitm__.SeparatorAdd ();

			// The offset view contributes its offset range entries here.
			pflo_Analysis.AddMenuItem_Options_OffsetRange_pix (lstitm__, lstitm__.Count);
			pflo_Analysis.AddMenuItem_Options_OffsetRangeXxx (lstitm__, lstitm__.Count);

			lstitm__.SeparatorAdd ();

			lstitm__.Add (BaseControl.ToolStripMenuItemNew ("Select all leaves when new data assigned",
				(ss, ee) => LeafAutoSelectAll = !LeafAutoSelectAll, LeafAutoSelectAll));

			lstitm__.Add (BaseControl.ToolStripMenuItemNew ("Use always same color for same leam",
				(ss, ee) => SameLeafSameColor = !SameLeafSameColor, SameLeafSameColor, true, "When selected same color is used for each leaf at the same MLC position."));
			}



		void bt_LeafWidthThresholdOptions_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
			{
			var lstitm__ = (sender as ContextMenuStrip).Items;
			lstitm__.Clear ();

			AddMenuItem_LeafWidthThresholdPreDef (lstitm__, lstitm__.Count);
			// Entries set the step used by the up and down threshold buttons, checked when equal
			// to the current step.
			lstitm__.Add (BaseControl.ToolStripMenuItemNew ("Detection threshold step size", LeafWidthThresholdStepSizePreDef.Convert
					(fx => BaseControl.ToolStripMenuItemNew (fx.ToString (), (ss, ee) => LeafWidthThresholdStep = fx, LeafWidthThresholdStep == fx))
					));
			lstitm__.Add (BaseControl.ToolStripMenuItemNew
				(
				Resources.Icons.PreDef.LineHorizontalRed.ToBitmap (BaseControl.ToolStripMenuItemIconSize).Overlay
					(Resources.Icons.PreDef.New1.ToBitmap (BaseControl.ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft),
				"Reset threshold to default", (ss, ee) => LeafWidthThreshold = LeafWidthThresholdDefault)
				);

			lstitm__.SeparatorAdd ();

			AddMenuItem_ShowLeafWidthThresholdSlider (lstitm__, lstitm__.Count);
			}



		void bc_PanelAnalysis_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
			{
			var lstitm__ = (sender as ContextMenuStrip).Items;
			lstitm__.Clear ();

			// The panel menu holds only the display mode submenu.
			AddMenuItem_DisplayMode (lstitm__, lstitm__.Count);
			lstitm__.SeparatorRemoveAllOdds ();
			}



		void this_Load (object sender, EventArgs e)
			{
			// Applies the enable states and layouts that were skipped before the control was
			// loaded.
			UpdateEnable ();
			UpdateControl ();
			bc_PanelProfile_UpdateControl ();
			}

		void this_Disposed (object sender, EventArgs e)
			{
			if(es_Update != null)
				{
				// The synchronizer is disposed and dropped with the control.
				if(!es_Update.Disposed)
					es_Update.Dispose ();
				es_Update = null;
				}
			}



		void this_BitmapManagedBitmapChanged (object sender, EventArgs args)
			{
			// A new bitmap changes which controls apply and requires a rebuild.
			InvokeSmart (UpdateEnable);
			InvalidateData ();
			}



		void this_UnitsWatchedChanged (object sender, EventArgs e)
			{
			// Units change labels and sizes, so the profile panel is laid out again and the data
			// rebuilt.
			bc_PanelProfile_UpdateControl ();
			InvalidateData ();
			}



		// --- Button Handler

		void bt_BeamDown_Click (object sender, EventArgs e)
			{
			var Range = BeamIndexGet ();
			// ValueRange.Min is 1-based, so minus one is the lowest 0-based index; a range
			// starting at 0 is not shifted down.
			if(Range.Min > un_BeamIndexMin.ValueRange.Min - 1)
				BeamIndexAssign (Range.Min - 1, Range.Max - 1);
			}
		void bt_BeamUp_Click (object sender, EventArgs e)
			{
			var Range = BeamIndexGet ();
			// Shifts up only while the last index is below the top; with 4 lines a selection
			// ending at 3 stays put.
			if(Range.Max < un_BeamIndexMax.ValueRange.Max - 1)
				BeamIndexAssign (Range.Min + 1, Range.Max + 1);
			}
		void bt_LeafDown_Click (object sender, EventArgs e)
			{
			var Range = LeafIndexGet ();
			// Uses the clamped leaf range, so the shift starts from indices inside the data's leaf
			// range.
			if(Range.Min > un_LeafIndexMin.ValueRange.Min - 1)
				LeafIndexAssign (Range.Min - 1, Range.Max - 1);
			}
		void bt_LeafUp_Click (object sender, EventArgs e)
			{
			var Range = LeafIndexGet ();
			if(Range.Max < un_LeafIndexMax.ValueRange.Max - 1)
				LeafIndexAssign (Range.Min + 1, Range.Max + 1);
			}



		void bt_ProfileNormalizationMode_Click (object sender, EventArgs e)
			{
			// Cycles Raw → NormalizeByLeaf → Equalize → NormalizeGlobal → Raw.
			switch(ProfileNormalizationMode)
				{
				case ProfileNormalizationModes.Raw:
					ProfileNormalizationMode = ProfileNormalizationModes.NormalizeByLeaf;
					break;
				case ProfileNormalizationModes.NormalizeByLeaf:
					ProfileNormalizationMode = ProfileNormalizationModes.Equalize;
					break;
				case ProfileNormalizationModes.Equalize:
					ProfileNormalizationMode = ProfileNormalizationModes.NormalizeGlobal;
					break;
				default:
					ProfileNormalizationMode = ProfileNormalizationModes.Raw;
					break;
				}
			}



		void bt_ShowBeamPointMode_Click (object sender, EventArgs e)
			{
			// Cycles None → Min → Both → Max → None; any other value goes to Min.
			switch(ShowBeamPointMode)
				{
				case ExtremaDetectionModes.None:
					ShowBeamPointMode = ExtremaDetectionModes.Min;
					break;
				case ExtremaDetectionModes.Min:
					ShowBeamPointMode = ExtremaDetectionModes.Both;
					break;
				case ExtremaDetectionModes.Both:
					ShowBeamPointMode = ExtremaDetectionModes.Max;
					break;
				case ExtremaDetectionModes.Max:
					ShowBeamPointMode = ExtremaDetectionModes.None;
					break;
				default:
					ShowBeamPointMode = ExtremaDetectionModes.Min;
					break;
				}

			}



		/// <summary>
		/// The setter clamps the result, so repeated clicks stop at 0.99 or 0.01.
		/// </summary>
		void bt_LeafWidthThresholdUp_Click (object sender, EventArgs e)
			{ LeafWidthThreshold += LeafWidthThresholdStep; }
		void bt_LeafWidthThresholdDown_Click (object sender, EventArgs e)
			{ LeafWidthThreshold -= LeafWidthThresholdStep; }



		// --- Value entered

		void un_BeamIndexMin_ValueEntered (object sender, EventArgs e)
			{
			// Raising the first beam above the last pulls the last beam up with it.
			if(un_BeamIndexMin.Value > un_BeamIndexMax.Value)
				un_BeamIndexMax.Value = un_BeamIndexMin.Value;
			InvalidateData ();
			}
		void un_BeamIndexMax_ValueEntered (object sender, EventArgs e)
			{
			// Lowering the last beam below the first pulls the first beam down with it.
			if(un_BeamIndexMin.Value > un_BeamIndexMax.Value)
				un_BeamIndexMin.Value = un_BeamIndexMax.Value;
			InvalidateData ();
			}
		void un_LeafIndexMin_ValueEntered (object sender, EventArgs e)
			{
			if(un_LeafIndexMin.Value > un_LeafIndexMax.Value)
				un_LeafIndexMax.Value = un_LeafIndexMin.Value;
			InvalidateData ();
			}
		void un_LeafIndexMax_ValueEntered (object sender, EventArgs e)
			{
			if(un_LeafIndexMin.Value > un_LeafIndexMax.Value)
				un_LeafIndexMin.Value = un_LeafIndexMax.Value;
			InvalidateData ();
			}



		void un_XXX_SpinArrowsChanged (object sender, EventArgs e)
			{ 
			// The spinner's new spin arrow state is applied to all four spinners.
			if(sender is UnitNumberWinCtrl)
				SpinArrowsLeafBeam = (sender as UnitNumberWinCtrl).SpinArrows;
			}





		// --- Synchronizer Events

		void es_Update_ValidationEvent (object sender, EventArgs e)
			{ 
			try
				{
				// Waits 10 ms before rebuilding; exceptions escaping here are dropped, and
				// UpdateData reports its own through ExceptionRequest.
				System.Threading.Thread.Sleep (10);
				UpdateData (); 
				}
			catch
				{}
			}



		// --- Event Handler

		void PicketFenceData_MlcDataChanged (object sender, EventArgs e)
			{
			// Re-raises the data's MLC change with this control as sender.
			if(MlcDataChanged != null)
				MlcDataChanged (this, EventArgs.Empty);
			}



		void pflo_Analysis_AxisUnitModeChanged (object sender, EventArgs e)
			{
			// Adopts the offset view's unit; the setter's guard stops the loop back to the view.
			AxisUnitMode = pflo_Analysis.AxisUnitMode;
			}



		void untb_LeafWidthThreshold_ValueEntered (object sender, EventArgs e)
			{
			// Slider values pass through the clamping setter, which also re-runs detection.
			LeafWidthThreshold = untb_LeafWidthThreshold.Value.ToFloat ();
			}



		void pflo_Analysis_OffsetRangeBiasLowChanged (object sender, EventArgs e)
			{
			// The bias limit feeds only the threshold statistics, so the grid is rebuilt only
			// while shown.
			if(DisplayMode.ContainsStatistics ())
				InvalidateData ();
			}



		void pflo_Analysis_OffsetRangeWidthChanged (object sender, EventArgs e)
			{
			// The width limit likewise affects only the statistics grid.
			if(DisplayMode.ContainsStatistics ())
				InvalidateData ();
			}
		}
}
