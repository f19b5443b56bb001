/*
 * A film quick-scan control's fields and its constructor, which builds the control tree. The image
 * side shows the scanned image above an image stack. The panel side shows dose statistics; the
 * measure charts or the calibration table and chart; the patient id and calibration fields; and
 * the scan buttons. The constructor creates the children bottom up, nests them in split containers
 * and labelled wrappers, attaches the context menus, event handlers and exception and progress
 * forwarding, and then sets the region selector, display mode and button states. Four event
 * synchronizers defer the updates of the measured data, image, contour and iso-map. this_Disposed
 * releases them and clears Twain. Re-entry flags let the update methods skip nested calls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{
	//##########################################################################
	/// <summary>
	/// The part that declares the quick-scan control's state and child controls, and whose
	/// constructor creates, lays out and wires them to the handlers of the other parts.
	/// </summary>
	public partial class SingleExposureQuickScanWinCtrl : BaseControl, IRecurSerializable, IBitmapManagedRef
	{
		//======================================================================
		#region Constants

		private const string txt_ScanMeasure = "Scan";
		/// <summary>
		/// Alternative captions for the scan button. txt_Scan starts as the measure caption, and
		/// bt_Scan is created with it.
		/// </summary>
		private const string txt_ScanCalibration = "Scan calibration film";
		private const string txt_Scanning = "Scanning ...";
		private const string txt_PatientNone = "none";
		/// <summary>
		/// The initial label of the read-only average dose field.
		/// </summary>
		private const string DoseAve_LabelText_Prefix = "average dose";

		/// <summary>
		/// Field-level colour constant for warnings, kept with the other constants.
		/// </summary>
		private static readonly Color ForeColor_Warning = Color.Red;

		/// <summary>
		/// An expression-bodied property, so the inherited combo box icon size is read at each use.
		/// </summary>
		private static IconSize ComboBoxIconSize => ComboBoxItemIconSize;
		private static readonly IconSize ImageSizeButton = IconSize.Size32x32;

		/// <summary>Scanner pixel formats accepted without the optional 16 bit gray and 24 bit formats.</summary>
		private static readonly EnumSet<PixelFormat> PixelFormat_Acceptable_Default = new EnumSet<PixelFormat>(PixelFormat.Format48bppRgb, PixelFormat.Format64bppArgb);

		/// <summary>
		/// Choices offered for the maximum length of the image stack. The default of 10 in
		/// BitmapManagedHistory_LengthMax_ is one of them.
		/// </summary>
		private static readonly int[] BitmapManagedHistory_LengthMax_PreDef = { 1, 2, 3, 5, 10, 20, 50 };

		/// <summary>Target quantities a calibration of this control may describe.</summary>
		private static readonly IUnitId[] UnitIdTarget_Allowed = { UnitId.RadiationAbsorbedDose, UnitId.RadiationDoseEquivalent, UnitId.RadiationExposure };

		/// <summary>Film darkens with dose, so the largest target belongs to the lowest colour value.</summary>
		private const bool CalibrationColorTargetReverseProportional = true;

		/// <summary>The calibration equation types the user has configured.</summary>
		private static Type[] CalibrationEquationTypes => CalibrationFunctionEquationWinCtrl.CalibrationEquationTypes_Default.Convert(ntx => ntx.Type);

		/// <summary>
		/// For example, a size of 1200 by 900 gives "1200 x 900 pixels".
		/// </summary>
		private static string ToStringConverter_Size(Size Size)
		{
			return Size.Width.ToString() + " x " + Size.Height.ToString() + " pixels";
		}
		#endregion // Constants

		//======================================================================
		#region State

		private OperationModes OperationMode_ = OperationModes.Measure;
		/// <summary>
		/// The field default is Histogram, but the constructor sets HistogramAndContour through the
		/// DisplayMode property.
		/// </summary>
		private DisplayModes DisplayMode_ = DisplayModes.Histogram;

		/// <summary>
		/// The current image and its dose image both start as null.
		/// </summary>
		private BitmapManaged BitmapManaged_ = null;
		private BitmapManaged BitmapManagedDose_ = null;
		private IBitmap64 Bitmap64 = null;
		/// <summary>
		/// PointF.Empty starts as 0 by 0 dpi and the scanner data start as null until an image
		/// brings its own values.
		/// </summary>
		private PointF BitmapManaged_Resolution_dpi = PointF.Empty;
		private ScannerHeader BitmapManaged_ScannerHeader = null;
		private BitmapRegionSelector BitmapRegionSelector_ = null;

		/// <summary>
		/// The stack starts as an empty array instead of null, with a maximum length of 10.
		/// </summary>
		private BitmapManaged[] BitmapManagedHistory = new BitmapManaged[0];
		private int BitmapManagedHistory_LengthMax_ = 10;
		/// <summary>
		/// Calibration film images are kept separately from the image stack.
		/// </summary>
		private BitmapManaged[] BitmapManagedCalibration = new BitmapManaged[0];
		/// <summary>
		/// Counters for the generated names, numbered separately: after two images the first
		/// calibration film is still "calibration film 1".
		/// </summary>
		private int ApplicationImageNumber = 0;
		private int CalibrationImageNumber = 0;

		private CalibrationFunction CalibrationFunction_ = null;
		private string CalibrationFunctionFileNameLastKnown_ = null;
		/// <summary>
		/// The calibration equation type used until another is chosen.
		/// </summary>
		private Type CalibrationEquationType_ = typeof(CalibrationEquation_ReciprocalLinear);
		/// <summary>
		/// The calibration points start empty.
		/// </summary>
		private ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
		private ColorChannel Calibration_ColorChannel_ = ColorChannel.Red;
		private bool CalibrationAutoSynchronize = true;
		/// <summary>
		/// Starts at the calibration function's default unit. UnitIdTarget_Allowed lists the
		/// quantities a target may take.
		/// </summary>
		private IUnitId UnitIdTarget_ = CalibrationFunction.UnitIdDefault;
		private bool UnitIdTargetLocked_ = false;
		private bool LockCalibration_ = false;
		private bool LockColorChannel_ = false;
		private bool ColorRangeSpreading_ = false;
		private bool UsePatientId_ = false;
		private bool UsePixelStatMinMax_ = false;
		private ContourLevelPalette Palette_ = null;
		/// <summary>
		/// Keeps at most 16 patient ids.
		/// </summary>
		private HistoryBuffer<string> PatientIdHistory = new HistoryBuffer<string>() { LengthMax = 16 };

		private ITwain Twain_ = null;
		/// <summary>
		/// Both axes start at the same default dpi, taken from the tree view control's constant.
		/// </summary>
		private PointF TwainResolution_dpi = new PointF(TreatmentCaseTreeViewWinCtrl.TwainResolutionDefaultDpi, TreatmentCaseTreeViewWinCtrl.TwainResolutionDefaultDpi);
		/// <summary>
		/// Scans start in transmission mode.
		/// </summary>
		private ImageInfo.LightPathModes TwainLightPath = ImageInfo.LightPathModes.Transmission;

		/// <summary>
		/// The scan button caption currently in use. It starts as the measure caption.
		/// </summary>
		private string txt_Scan = txt_ScanMeasure;

		// Re-entry guards of the update methods and setters.
		private bool SetObjectDataActive = false;
		private bool UpdateBitmapManagedActive = false;
		private bool UpdateOperationModeActive = false;
		private bool UpdateCalibrationDataActive = false;
		private bool ct_CalibrationTable_CalibrationPointsChangedActive = false;
		private bool PaletteActive = false;

		/// <summary>
		/// The increment comes before the read, so the first call returns "image 1" and the second
		/// "image 2".
		/// </summary>
		private string ApplicationImageName_New()
		{
			return "image " + (++ApplicationImageNumber).ToString();
		}

		/// <summary>
		/// Counts separately from ApplicationImageName_New, so the first call returns "calibration
		/// film 1".
		/// </summary>
		private string CalibrationImageName_New()
		{
			return "calibration film " + (++CalibrationImageNumber).ToString();
		}
		#endregion // State

		//======================================================================
		#region Controls

		// Image side: the scanned image above the image stack.
		private SplitContainerWinCtrl sc_SplitPanelImage;
		/// <summary>
		/// Nested inside sc_SplitPanelImage as its image panel.
		/// </summary>
		private SplitContainerWinCtrl sc_ImageAndHistory;
		private ImageWithAxisWinCtrl iwa_Image;
		private BaseControlLabelled bcl_Image;
		private ControlArrayWinCtrl ca_ImageButtons;
		private ButtonWinCtrl bt_ImageColorChannel;
		private ButtonWinCtrl bt_ImageColorRangeSpreading;
		private BitmapManagedSelectorWinCtrl bms_ImageHistory;
		private BaseControlLabelled bcl_ImageHistory;
		private ButtonWinCtrl bt_ImageHistoryConfiguration;

		// Panel side: dose statistics, charts or calibration, patient, calibration and scan.
		private BaseControl bc_Panel;
		/// <summary>
		/// The four dose fields are read only. Only the average field sits directly on bc_Panel;
		/// the others go into ca_DoseStat.
		/// </summary>
		private UnitNumberWinCtrl un_DoseAve;
		private UnitNumberWinCtrl un_DoseStdDev;
		private UnitNumberWinCtrl un_DoseMin;
		private UnitNumberWinCtrl un_DoseMax;
		private ControlArrayWinCtrl ca_DoseStat;
		private ButtonWinCtrl bt_DoseColorChannel;
		private TextBox tb_PatientId;
		private BaseControlLabelled bcl_PatientId;
		private ButtonWinCtrl bt_PatientId;
		private TextBox tb_Calibration;
		private BaseControlLabelled bcl_Calibration;
		private ButtonWinCtrl bt_Calibration;
		private ButtonWinCtrl bt_ScanConfiguration;
		private ButtonWinCtrl bt_Scan;

		// Measure mode charts.
		private SplitContainerWinCtrl sc_Charts;
		/// <summary>
		/// A blank control for a chart panel that is hidden.
		/// </summary>
		private BaseControl bc_Dummy;
		private HistogramWinCtrl hg_Histogram;
		private ButtonWinCtrl bt_HistogramConfiguration;
		private BitmapContour2DWinCtrl bc2d_Contour;
		private ControlArrayWinCtrl ca_ContourButtonBar;
		private BitmapIsoMapWinCtrl bim_IsoMap;
		private ControlArrayWinCtrl ca_IsoMapButtonBar;

		// Calibrate mode table and chart.
		private SplitContainerWinCtrl sc_Calibration;
		private CalibrationTableWinCtrl ct_CalibrationTable;
		private ButtonWinCtrl bt_CalibrationTableSort;
		private CalibrationFunctionWinCtrl cf_CalibrationChart;
		private ButtonWinCtrl bt_CalibrationEquationType;

		// Deferred updates.
		private EventSynchronizer es_UpdateMeasuredData;
		private EventSynchronizer es_UpdateImage;
		private EventSynchronizer es_UpdateContour;
		private EventSynchronizer es_UpdateIsoMap;
		#endregion // Controls

		//======================================================================
		#region Constructor

		public SingleExposureQuickScanWinCtrl()
		{
			#region Image

			iwa_Image = new ImageWithAxisWinCtrl();
			{
				// The image fits the available area.
				iwa_Image.AutoFitMode = BitmapManagedTool_AutoFitModes.Fit;
			}

			// Created without an image. bt_ImageColorChannel_Update sets its look at the end of
			// the constructor and on every ColorChannelsChanged.
			bt_ImageColorChannel = new ButtonWinCtrl();

			// A toggle: its state is the colour range spreading.
			bt_ImageColorRangeSpreading = new ButtonWinCtrl(Icons.PreDef.RangeAutoOff, Icons.PreDef.RangeAuto);
			{
				bt_ImageColorRangeSpreading.PushButtonMode = false;
			}

			// The image's own grid button joins the two image buttons in one row with no
			// horizontal gap.
			ca_ImageButtons = new ControlArrayWinCtrl(Orientation.Horizontal, bt_ImageColorChannel, bt_ImageColorRangeSpreading, iwa_Image.ButtonGrid);
			{
				ca_ImageButtons.dX = 0;
				ca_ImageButtons.dXYconst = true;
			}

			bcl_Image = new BaseControlLabelled(iwa_Image, ca_ImageButtons);
			{
				bcl_Image.Text = "scanned image";
				bcl_Image.LabelCounterWinCtrl_AssignLabelHeight = false;
			}

			// The stack starts empty and is filled as images arrive.
			bms_ImageHistory = new BitmapManagedSelectorWinCtrl(Orientation.Horizontal, new BitmapManaged[0]);

			bt_ImageHistoryConfiguration = new ButtonWinCtrl();

			bcl_ImageHistory = new BaseControlLabelled(bms_ImageHistory, "image stack");
			{
				// The configuration button sits in the stack label's counter slot.
				bcl_ImageHistory.LabelCounterControl = bt_ImageHistoryConfiguration;
				bcl_ImageHistory.LabelCounterWinCtrl_AssignLabelHeight = false;
			}

			// The image stack lies below the image.
			sc_ImageAndHistory = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Bottom, bcl_Image, bcl_ImageHistory) { SplitRatio = 0.8f };

			#endregion Image
			#region Dose statistics

			un_DoseAve = new UnitNumberWinCtrl() { ReadOnly = true, LabelText = DoseAve_LabelText_Prefix };
			un_DoseStdDev = new UnitNumberWinCtrl() { ReadOnly = true, LabelText = "standard deviation" };
			un_DoseMin = new UnitNumberWinCtrl() { ReadOnly = true, LabelText = "minimum" };
			un_DoseMax = new UnitNumberWinCtrl() { ReadOnly = true, LabelText = "maximum" };

			// UpdateOperationMode assigns the statistics shown in each mode.
			ca_DoseStat = new ControlArrayWinCtrl(Orientation.Horizontal, un_DoseStdDev);
			{
				ca_DoseStat.dXYconst = true;
			}

			bt_DoseColorChannel = new ButtonWinCtrl();

			#endregion Dose statistics
			#region Patient, calibration and scan

			tb_PatientId = new TextBox();
			// Both labelled text fields adapt their height.
			bcl_PatientId = new BaseControlLabelled(tb_PatientId, "patient id") { HeightAutoAdapt = true };
			bt_PatientId = new ButtonWinCtrl(Icons.PreDef.User1);

			tb_Calibration = new TextBox();
			bcl_Calibration = new BaseControlLabelled(tb_Calibration, "calibration") { HeightAutoAdapt = true };
			bt_Calibration = new ButtonWinCtrl();

			bt_ScanConfiguration = new ButtonWinCtrl();
			{
				bt_ScanConfiguration.ImageStretchToMax = true;
			}

			// Created with txt_Scan, which holds the measure caption at this point.
			bt_Scan = new ButtonWinCtrl() { Text = txt_Scan };

			#endregion Patient, calibration and scan
			#region Charts

			hg_Histogram = new HistogramWinCtrl();

			bt_HistogramConfiguration = new ButtonWinCtrl();
			// Appends the histogram configuration button to the histogram's own button bar instead
			// of adding a separate row.
			hg_Histogram.ButtonBarWinCtrl.ClientControls = hg_Histogram.ButtonBarWinCtrl.ClientControls.Append(bt_HistogramConfiguration);

			bc2d_Contour = new BitmapContour2DWinCtrl();
			// The contour and iso-map button bars are the charts' own bars, kept in fields.
			ca_ContourButtonBar = bc2d_Contour.ButtonBarWinCtrl;

			bim_IsoMap = new BitmapIsoMapWinCtrl();
			ca_IsoMapButtonBar = bim_IsoMap.ButtonBarWinCtrl;

			// Stands in a chart panel that DisplayMode hides.
			bc_Dummy = new BaseControl();

			// DisplayMode assigns the panels.
			sc_Charts = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.LeftRight, hg_Histogram, bc2d_Contour);

			#endregion Charts
			#region Calibration

			ct_CalibrationTable = new CalibrationTableWinCtrl();

			bt_CalibrationTableSort = new ButtonWinCtrl();
			// The sort button is inserted first among the table grid's label buttons.
			ct_CalibrationTable.UnitNumberGridWinCtrl.LabelCounterButton_Insert(0, bt_CalibrationTableSort);

			cf_CalibrationChart = new CalibrationFunctionWinCtrl();

			bt_CalibrationEquationType = new ButtonWinCtrl();
			// The equation type button is inserted first among the chart's label buttons.
			cf_CalibrationChart.LabelCounterButton_Insert(0, bt_CalibrationEquationType);

			// The table lies above the chart of the fitted function.
			sc_Calibration = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Bottom, ct_CalibrationTable, cf_CalibrationChart);

			#endregion Calibration
			#region Aggregation

			// bc_Panel_UpdateControl places these; the charts of the mode not shown lie outside.
			bc_Panel = new BaseControl();
			bc_Panel.Controls_Add(un_DoseAve);
			bc_Panel.Controls_Add(bt_DoseColorChannel);
			bc_Panel.Controls_Add(ca_DoseStat);
			bc_Panel.Controls_Add(sc_Charts);
			bc_Panel.Controls_Add(sc_Calibration);
			bc_Panel.Controls_Add(bt_ScanConfiguration);
			bc_Panel.Controls_Add(bt_Scan);
			bc_Panel.Controls_Add(bt_Calibration);
			bc_Panel.Controls_Add(bcl_Calibration);
			bc_Panel.Controls_Add(bt_PatientId);
			bc_Panel.Controls_Add(bcl_PatientId);

			// The scanned image lies right of the panel (see the Preferences items that move it).
			sc_SplitPanelImage = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Right, bc_Panel, sc_ImageAndHistory) { SplitRatio = 0.35f };
			// The outer split container is the only control added directly to this control.
			// Everything else hangs below it.
			Controls_Add(sc_SplitPanelImage);

			#endregion Aggregation
			#region Updates

			// Unlike es_UpdateImage, these three synchronizers get no Owner. Each is registered
			// with ExceptionInvoker_Add, like the child controls further down.
			es_UpdateMeasuredData = new EventSynchronizer();
			es_UpdateMeasuredData.ValidationEvent += es_UpdateMeasuredData_ValidationEvent;
			ExceptionInvoker_Add(es_UpdateMeasuredData);

			// UpdateImage sets the image's colour range directly, so it runs on the control's thread.
			es_UpdateImage = new EventSynchronizer() { Owner = this };
			es_UpdateImage.ValidationEvent += es_UpdateImage_ValidationEvent;
			ExceptionInvoker_Add(es_UpdateImage);

			es_UpdateContour = new EventSynchronizer();
			es_UpdateContour.ValidationEvent += es_UpdateContour_ValidationEvent;
			ExceptionInvoker_Add(es_UpdateContour);

			es_UpdateIsoMap = new EventSynchronizer();
			es_UpdateIsoMap.ValidationEvent += es_UpdateIsoMap_ValidationEvent;
			ExceptionInvoker_Add(es_UpdateIsoMap);

			#endregion Updates
			#region Menus

			// Handlers that clear the items get a strip of their own; those that add to a
			// control's own items are hooked to its strip.
			bt_ImageColorChannel.ContextMenuStrip = ContextMenuStripNew(bt_ImageColorChannel_ContextMenuStrip_Opening);
			bt_ImageHistoryConfiguration.ContextMenuStrip = ContextMenuStripNew(bt_ImageHistoryConfiguration_ContextMenuStrip_Opening);
			bt_HistogramConfiguration.ContextMenuStrip = ContextMenuStripNew(bt_HistogramConfiguration_ContextMenuStrip_Opening);
			bt_ScanConfiguration.ContextMenuStrip = ContextMenuStripNew(bt_ScanConfiguration_ContextMenuStrip_Opening);
			bt_DoseColorChannel.ContextMenuStrip = ContextMenuStripNew(bt_DoseColorChannel_ContextMenuStrip_Opening);
			bt_Calibration.ContextMenuStrip = ContextMenuStripNew(bt_Calibration_ContextMenuStrip_Opening);
			bt_PatientId.ContextMenuStrip = ContextMenuStripNew(bt_PatientId_ContextMenuStrip_Opening);
			bt_CalibrationEquationType.ContextMenuStrip = ContextMenuStripNew(bt_CalibrationEquationType_ContextMenuStrip_Opening);
			bt_CalibrationTableSort.ContextMenuStrip = ContextMenuStripNew(bt_CalibrationTableSort_ContextMenuStrip_Opening);
			bt_Scan.ContextMenuStrip = ContextMenuStripNew(bt_Scan_ContextMenuStrip_Opening);
			bcl_Calibration.ContextMenuStrip = ContextMenuStripNew(bcl_Calibration_ContextMenuStrip_Opening);
			bms_ImageHistory.ContextMenuStrip = ContextMenuStripNew(bms_ImageHistory_ContextMenuStrip_Opening);
			// The image stack also gets a handler for the menu of a single image in the stack.
			bms_ImageHistory.ContextMenuStrip_Image_Opening += bms_ImageHistory_ContextMenuStrip_Image_Opening;
			iwa_Image.ContextMenuStrip_Opening += iwa_Image_ContextMenuStrip_Opening;
			iwa_Image.ButtonGrid.ContextMenuStrip = ContextMenuStripNew(iwa_Image_ButtonGrid_ContextMenuStrip_Opening);
			// The histogram and contour handlers add to the strips those controls already have, so
			// no new strip is assigned.
			hg_Histogram.ContextMenuStrip.Opening += hg_Histogram_ContextMenuStrip_Opening;
			bc2d_Contour.ContextMenuStrip.Opening += bc2d_Contour_ContextMenuStrip_Opening;
			bc2d_Contour.Button_ContourPalette.ContextMenuStrip.Opening += bc2d_Contour_Button_ContourPalette_ContextMenuStrip_Opening;
			bim_IsoMap.Button_ContourPalette.ContextMenuStrip.Opening += bim_IsoMap_Button_ContourPalette_ContextMenuStrip_Opening;
			// The dose field's unit menu also opens over its label, where the area unit is added.
			un_DoseAve.ContextMenuStrip = un_DoseAve.TextBox.ContextMenuStrip;
			// The handler is attached to the text box's strip, which the label now shares.
			un_DoseAve.ContextMenuStrip.Opening += un_DoseAve_ContextMenuStrip_Opening;
			ct_CalibrationTable.UnitNumberGridWinCtrl.ContextMenuStrip_Opening += ct_CalibrationTable_UnitNumberGridWinCtrl_ContextMenuStrip_Opening;

			#endregion Menus
			#region Event handlers

			// Load handlers run in the order they were subscribed: first the operation mode, then
			// the colours, then the layout.
			Load += UpdateOperationMode;
			Load += UpdateColor;
			Load += UpdateControl;
			SizeChanged += UpdateControl;
			BackColorChanged += UpdateColor;
			MainMenuStripChanged += this_MainMenuStripChanged;
			Disposed += this_Disposed;
			// bc_Panel lays out its own children whenever its size changes, separately from this
			// control's UpdateControl.
			bc_Panel.SizeChanged += bc_Panel_UpdateControl;
			bcl_Image.SizeChanged += bcl_Image_SizeChanged;
			bcl_ImageHistory.SizeChanged += bcl_ImageHistory_SizeChanged;

			(bt_ImageColorChannel as Control).Click += bt_ImageColorChannel_Click;
			(bt_ImageHistoryConfiguration as Control).Click += bt_ImageHistoryConfiguration_Click;
			(bt_HistogramConfiguration as Control).Click += bt_HistogramConfiguration_Click;
			(bt_Scan as Control).Click += bt_Scan_Click;
			(bt_Calibration as Control).Click += bt_Calibration_Click;
			(bt_PatientId as Control).Click += bt_PatientId_Click;
			(bt_CalibrationTableSort as Control).Click += bt_CalibrationTableSort_Click;
			(bt_CalibrationEquationType as Control).Click += bt_CalibrationEquationType_Click;
			(bt_ScanConfiguration as Control).Click += bt_ScanConfiguration_Click;
			(bt_DoseColorChannel as Control).Click += bt_DoseColorChannel_Click;
			// The toggle's state changes are reported here instead of through a click handler.
			bt_ImageColorRangeSpreading.StateChanged += bt_ImageColorRangeSpreading_StateChanged;

			tb_Calibration.TextChanged += tb_Calibration_TextChanged;
			tb_PatientId.TextChanged += tb_PatientId_TextChanged;

			// Changes to the stack's contents and to its selected image are handled separately.
			bms_ImageHistory.BitmapManagedArrayChange += bms_ImageHistory_BitmapManagedArrayChange;
			bms_ImageHistory.BitmapManagedSelectedIndexChanged += bms_ImageHistory_BitmapManagedSelectedIndexChanged;
			ct_CalibrationTable.CalibrationPointsChanged += ct_CalibrationTable_CalibrationPointsChanged;
			bim_IsoMap.PaletteChanged += bim_IsoMap_PaletteChanged;
			bc2d_Contour.PaletteChanged += bc2d_Contour_PaletteChanged;

			iwa_Image.ClientControl.MouseMove += iwa_Image_ClientControl_MouseMove;
			iwa_Image.ClientControl.MouseLeave += iwa_Image_ClientControl_MouseLeave;
			iwa_Image.ClientControl.MouseEnter += iwa_Image_ClientControl_MouseEnter;
			iwa_Image.StretchFactorChanged += iwa_Image_StretchFactorChanged;
			// Two handlers share this event and run in this order: the image handler first, then
			// the button refresh.
			iwa_Image.ColorChannelsChanged += iwa_Image_ColorChannelsChanged;
			iwa_Image.ColorChannelsChanged += bt_ImageColorChannel_Update;
			iwa_Image.ColorRangeChanged += iwa_Image_ColorRangeChanged;
			iwa_Image.UseImageCoordinatesChanged += iwa_Image_UseImageCoordinatesChanged;

			// Each of these seven children is registered for both exception forwarding and
			// progress reporting.
			ExceptionInvoker_Add(iwa_Image);
			ExceptionInvoker_Add(bms_ImageHistory);
			ExceptionInvoker_Add(hg_Histogram);
			ExceptionInvoker_Add(bc2d_Contour);
			ExceptionInvoker_Add(bim_IsoMap);
			ExceptionInvoker_Add(ct_CalibrationTable);
			ExceptionInvoker_Add(cf_CalibrationChart);
			ProgressReporter_Add(iwa_Image);
			ProgressReporter_Add(bms_ImageHistory);
			ProgressReporter_Add(hg_Histogram);
			ProgressReporter_Add(bc2d_Contour);
			ProgressReporter_Add(bim_IsoMap);
			ProgressReporter_Add(ct_CalibrationTable);
			ProgressReporter_Add(cf_CalibrationChart);

			#endregion Event handlers
			#region Initial state

			// A null selector is replaced by the default one, hooked to the image.
			BitmapRegionSelector = null;
			// Has to come after sc_Charts and all three charts exist, because the display mode
			// assigns the panels.
			DisplayMode = DisplayModes.HistogramAndContour;
			// Brings the unit, buttons and image title to their initial state before the first
			// Load event.
			UpdateUnitIdTarget();
			UpdateButtons();
			bt_ImageColorChannel_Update();
			bt_ImageHistoryConfiguration_Update();
			bt_HistogramConfiguration_Update();
			UpdateImageTitle();

			#endregion Initial state
		}

		private void this_Disposed(object sender, EventArgs e)
		{
			// The four synchronizers are released only when the control is disposed.
			es_UpdateMeasuredData.Dispose();
			es_UpdateImage.Dispose();
			es_UpdateContour.Dispose();
			es_UpdateIsoMap.Dispose();
			// Clears Twain through the property, not the Twain_ field.
			Twain = null;
		}
		#endregion // Constructor
	}
	//##########################################################################
}
