/*
 * Hosts a registration control that shows a picket fence film image and measures its beam lines.
 * Intensity profiles of one color channel are sampled along up to five horizontal paths spread
 * over an adjustable analysis frame. Local minima or maxima are found in each profile, and the
 * n-th extremum of every path is joined into beam line n. Changing a setting calls InvalidateData,
 * which only marks the registrant's projected image stale; when the registrant raises its
 * projected event, UpdateData re-spreads the paths if the frame was flagged, computes a
 * PicketFenceData result (optionally rotating the registration so chosen lines become vertical)
 * and assigns it. The result is stored in the bitmap's Tags, shown as distance, angle and count
 * statistics, and painted over the image with an optional MLC leaf template. Several setters use
 * boolean re-entrancy guards because sliders, the registrant and this control echo changes back to
 * one another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;



namespace FilmQaWinCtrl
{
	
	/// <summary>
	/// Picket fence image registration and analysis control
	/// </summary>
	public class BitmapPicketFenceRegistrationWinCtrl :
		BaseControl,
		IPicketFenceDataRef,
		IRecurSerializable,
		IPausable,
		IAxisUnitMode,
		IGraphicsContentControl,
		IGraphicsContent
	{
		#region Construction
		
		/// <summary>
		/// Single dialog shared by every instance of the control, created on first use by the
		/// property below; because it is static, edits made in it carry over between instances and
		/// openings.
		/// </summary>
		private static MlcDataDialog MlcDataDialog_ = null;
		/// <summary>
		/// Creates the shared dialog on first access and resets its caption on every access, so a
		/// caption changed by one caller does not carry into the next opening.
		/// </summary>
		private static MlcDataDialog MlcDataDialog
		{
			get
			{
				if(MlcDataDialog_ == null)
				{
					MlcDataDialog_ = new MlcDataDialog();
				}
				MlcDataDialog_.Text = "MLC Data";
				return MlcDataDialog_;
			}
		}
		/// <summary>
		/// Written as key 0 by GetObjectData; SetObjectData reads the MLC data entry (key 35) only
		/// when the stored version is above 0, so streams written with version 0 still load.
		/// </summary>
		private const int ClassVersion = 1;
		/// <summary>
		/// Fixed first part of the text that UpdateLabel writes into the label above the image.
		/// </summary>
		private const string txt_RegistrantLabel = "picket fence";
		/// <summary>
		/// Key under which a PicketFenceData result is stored in the picket fence bitmap's Tags.
		/// The key is the class name, so every instance uses the same key. A bitmap that is
		/// assigned again brings back its last result in this_BitmapManagedPicketFenceChanged.
		/// </summary>
		public readonly string BitmapManagedPicketFence_TagID = typeof(BitmapPicketFenceRegistrationWinCtrl).Name;
		/// <summary>
		/// Client width in pixels that must be exceeded before the path sliders are laid out and
		/// before ClientControl_Paint draws any results.
		/// </summary>
		private const int ClientRectangle_WidthMin = 40;
		/// <summary>
		/// Only the center of this range is read. It becomes the height of the fallback frame that
		/// the BitmapManagedAnalysisPathFrame setter builds around the iso center when an irregular
		/// rectangle is assigned.
		/// </summary>
		private static RangeScalar<float> BitmapManagedAnalysisPathRangeHeightDefault = new RangeScalar<float>(-200,200);
		/// <summary>
		/// Upper bound on the number of analysis paths. The BitmapManagedAnalysisPath setter cuts
		/// longer arrays to this count, and the length property clamps requests to 0 through this
		/// value.
		/// </summary>
		private const int BitmapManagedAnalysisPath_LengthMax = 5;
		/// <summary>
		/// Reference direction for line angles. Each line's AngleDeg minus this value is wrapped
		/// into RangeAngleDegPeriod, so a line at -88° reports 2°, one at -92° reports -2°, and a
		/// vertical beam line reads as 0°.
		/// </summary>
		private const float AngleDeg0 = -90;
		/// <summary>
		/// Diameter in display pixels of the filled circles drawn at each detected line point.
		/// </summary>
		private static float MarkerWidthDefault = 9;

		/// <summary>
		/// Wraps angle differences into -180..180 so that averages and statistics over line angles
		/// are not broken by the jump between +180 and -180.
		/// </summary>
		private static IRangeScalar RangeAngleDegPeriod = new RangeScalar(-180,180);
		

		/// <summary>
		/// Hosted registration control that owns the picket fence bitmap, its coordinate system,
		/// the reference selection frame and the paint surface; most state this class reads is
		/// fetched through it rather than stored here.
		/// </summary>
		private BitmapManagedRegistrationToCenterWinCtrl bmrc_Registrant;
		/// <summary>
		/// Two-axis slider for the analysis frame: the X axis sets the left and right limits, and
		/// the Y axis sets the vertical extent over which the paths are spread.
		/// </summary>
		private RectangleSliderWinCtrl rs_PathEnvelope;
		/// <summary>
		/// Read-only displays for the minimum, maximum and average distance between neighbouring
		/// beam lines on the iso center row.
		/// </summary>
		private AxisUnitNumberWinCtrl aun_LineDistanceMin, aun_LineDistanceMax, aun_LineDistanceAve;
		/// <summary>
		/// Read-only displays for the statistics of line angles measured relative to AngleDeg0.
		/// </summary>
		private UnitNumberWinCtrl un_LineAngleMin, un_LineAngleAve, un_LineAngleMax;
		/// <summary>
		/// Read-only boxes showing the leaf index range and the beam line counts; each is wrapped
		/// in a labelled control for layout.
		/// </summary>
		private TextBoxEnterWinCtrl tbe_BeamMinMax, tbe_LeafMinMax;
		private BaseControlLabelled bcl_BeamMinMax, bcl_LeafMinMax;
		/// <summary>
		/// Slider whose value is the path width. PathRangeWidth reads directly from it, so this
		/// slider is the only store of that value.
		/// </summary>
		private DimensionSliderWinCtrl ds_PathRange;
		/// <summary>
		/// Sensitivity slider on 0..1. It maps logarithmically to RegressionPointsRelative through
		/// RegressionPointsRelativeToSliderValue and RegressionPointsRelativeFromSliderValue.
		/// </summary>
		private TrackBarWinCtrl tb_RegressionPointsRelative;
		private ButtonWinCtrl bt_BitmapManagedAnalysisPath, bt_Update, bt_LineRegistration, bt_MlcData;
		/// <summary>
		/// Horizontal button strip shown in the registrant's label row; ShowMoveButtons and the
		/// LabelCounterButton methods change its contents.
		/// </summary>
		private ControlArrayWinCtrl ca_Buttons;
		
		
		/// <summary>
		/// Analysis paths; the setter keeps this an empty array instead of null. Each path is a
		/// horizontal ray along which one intensity profile is sampled.
		/// </summary>
		private BitmapPathSelector[] BitmapManagedAnalysisPath_ = new BitmapPathSelector[0];
		/// <summary>
		/// Starting value only; the constructor's assignment of the default paths replaces it with
		/// the envelope of those paths.
		/// </summary>
		private RectangleF BitmapManagedAnalysisPathFrame_ = new RectangleF(0,1000,0,1000);
		private bool ShowBitmapManagedAnalysisPath_ = true;
		private bool ShowBitmapManagedAnalysisPathControl_ = true;
		private bool ShowBitmapManagedAnalysisPoints_ = true;
		private bool ShowSensitivitySlider_ = false;
		private bool ShowMoveButtons_ = false;
		private bool ShowMlcDesign_ = true;
		private bool ShowBeamNumbers_ = true;
		private bool ShowMlcLeafNumbers_ = true;
		private bool MlcDataKeepForNewBitmaps_ = true;
		
		
		/// <summary>
		/// Last analysis result. Null means there is no result, and UpdatePicketFenceData() then
		/// shows N/A and NaN in the displays.
		/// </summary>
		private PicketFenceData PicketFenceData_ = null;
		/// <summary>
		/// Fraction of a profile's sample count that is handed to ArrayLocalMinMax as both cut
		/// counts. The menu calls it the relative number of regression points: fewer points find
		/// more extrema.
		/// </summary>
		private double RegressionPointsRelative_;
		/// <summary>
		/// Iso center in bitmap pixels. It is the first point-type fiducial of the registrant if
		/// one exists, otherwise the middle of the bitmap, and otherwise the middle of the display
		/// surface when no bitmap is loaded.
		/// </summary>
		private PointF IsoCenter
		{
			get
			{
				BitmapManaged bmg = bmrc_Registrant.BitmapManagedRegistrant;
				BitmapPointSelector[] bpss = bmg != null ? (~bmg.Fiducials).Filter(BitmapPointSelector.PointTypes.Point) : null;
				if(!bpss.IsNullOrEmpty())
				{
					return bpss[0].Point;
				}
				else if(bmg.IsNotNullOrEmpty())  return bmg.Size.ToSizeF().ToRectangleF().MiddleCenter();
				else return bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Size.ToSizeF().ToRectangleF().MiddleCenter();
			}
		}
		/// <summary>
		/// Bounds of the picket fence bitmap starting at the origin, or a 100 × 100 rectangle when
		/// no bitmap is loaded.
		/// </summary>
		private RectangleF BitmapManagedPicketFenceRectangle
		{
			get
			{
				return (BitmapManagedPicketFence.IsNotNullOrEmpty()? BitmapManagedPicketFence.Size.ToSizeF() : new SizeF(100,100)).ToRectangleF();
			}
		}
		
		/// <summary>
		/// Analysis settings. Each has a public property whose setter validates the value and calls
		/// InvalidateData when the change affects the result.
		/// </summary>
		private LineAlignmentModes LineAlignmentMode_ = LineAlignmentModes.Any;
		private bool UseDarkColor_ = true;
		private ColorChannel ColorChannel_ = ColorChannel.I;
		/// <summary>
		/// Channels offered in the analysis menu; the ColorChannel property itself accepts any
		/// defined enum value.
		/// </summary>
		private static ColorChannel[] ColorChannelsPreDef = new ColorChannel[]{ColorChannel.I, ColorChannel.R, ColorChannel.G, ColorChannel.InR, ColorChannel.InG, ColorChannel.InI, ColorChannel.InB};
		private float MarkerWidth = MarkerWidthDefault;
		private ArrayLocalMinMax.ConsolidationModes ConsolidationMode_ = ArrayLocalMinMax.ConsolidationModes.CutoffOnly;
		/// <summary>
		/// Every defined consolidation mode, listed in the detection mode menu in enum order.
		/// </summary>
		private static ArrayLocalMinMax.ConsolidationModes[] ConsolidationModePreDef = (ArrayLocalMinMax.ConsolidationModes[])Enum.GetValues(typeof(ArrayLocalMinMax.ConsolidationModes));
		/// <summary>
		/// Bounds of the logarithmic slider mapping: slider 0 corresponds to the maximum 0.1, and
		/// slider 1 to the minimum 0.001.
		/// </summary>
		private static readonly IRangeScalar RegressionPointsRelativeRange = new RangeScalar(0.001,0.1);
		private static double[] RegressionPointsRelativePreDef = new[] {0.003, 0.005, 0.007, 0.010, 0.015, 0.020, 0.030, 0.040, 0.050, 0.07, 0.1};
		/// <summary>
		/// Relative cutoff passed to ArrayLocalMinMax as its last argument; 0.20 means 20% of the
		/// total variation, as the cutoff menu's tool tip describes.
		/// </summary>
		private double MinMaxCutoffRelative_ = 0.20;
		/// <summary>
		/// Automatic rotation correction applied during every UpdateData; None leaves the
		/// registration angle untouched.
		/// </summary>
		private LineRegistrationModes LineRegistrationMode_ = LineRegistrationModes.None;
		/// <summary>
		/// Only stored and reported through its property and event; the menu actions call
		/// UpdateData with false for the matching parameter.
		/// </summary>
		private bool LineRegistrationDeleteFiducials_ = false;
		private static double[] MinMaxCutoffRelativePreDef = new[] {0, 0.03, 0.05, 0.07, 0.10, 0.15, 0.20, 0.25, 0.30, 0.35, 0.40};
		/// <summary>
		/// Color choices offered in the MLC and beam line color menus of AddMenuItem_Options.
		/// </summary>
		public static ArrayReadOnlyScalar<Color> Mlc_ColorPreDef = (ArrayReadOnlyScalar<Color>)new[] {Color.Blue, Color.Red, Color.Green, Color.Yellow, Color.Gray, Color.Purple};
		public static ArrayReadOnlyScalar<Color> Beam_ColorPreDef = (ArrayReadOnlyScalar<Color>)new[] {Color.LightCyan, Color.LightBlue, Color.White, Color.LightGreen, Color.Yellow, Color.LightGray};
		/// <summary>
		/// The setter returns early on an equal value, otherwise repaints the image area and raises
		/// Beam_LineColorChanged; getter and setter share Beam_LineColor_.
		/// </summary>
		public Color Beam_LineColor
		{
			get
			{
				return Beam_LineColor_;
			}
			set
			{
				if(Beam_LineColor == value) return;
				
				Beam_LineColor_    = value;

				ClientControl_Invalidate();

				if(Beam_LineColorChanged != null)  Beam_LineColorChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler Beam_LineColorChanged;
		private Color Beam_LineColor_ = Color.LightCyan;
		/// <summary>
		/// Pen width used by ClientControl_Paint for the beam lines. It follows the same pattern:
		/// skip on an equal value, repaint, raise the event.
		/// </summary>
		public float Beam_LineWidth
		{
			get
			{
				return Beam_LineWidth_;
			}
			set
			{
				if(Beam_LineWidth_ == value) return;
				
				Beam_LineWidth_    = value;

				ClientControl_Invalidate();

				if(Beam_LineWidthChanged != null)  Beam_LineWidthChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler Beam_LineWidthChanged;
		private float Beam_LineWidth_ = 2;
		/// <summary>
		/// Four MLC drawing colors that are derived together from Mlc_Color. Edge and dotted center
		/// use the color as is, the fill uses alpha 15, and the text uses a lightened copy.
		/// </summary>
		private Color Mlc_ColorEdge = Color.Blue;
		private Color Mlc_ColorFill = Color.FromArgb(15, Color.Blue);
		private Color Mlc_ColorCenter = Color.Blue;
		private Color Mlc_ColorText = Color.Blue;
		/// <summary>
		/// The getter returns the edge color. Setting it rewrites all four derived colors at once
		/// so they stay consistent; blue, for example, gives an alpha-15 blue fill. It then
		/// repaints and raises Mlc_ColorChanged.
		/// </summary>
		public Color Mlc_Color
		{
			get
			{
				return Mlc_ColorEdge;
			}
			set
			{
				if(Mlc_Color == value) return;
				
				Mlc_ColorEdge    = value;
				Mlc_ColorCenter  = value;
				Mlc_ColorFill    = Color.FromArgb(15, value);
				Mlc_ColorText    = value.Lighten(48);
				ClientControl_Invalidate();
				if(Mlc_ColorChanged != null)  Mlc_ColorChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler Mlc_ColorChanged;
		/// <summary>
		/// Pen width used for both the MLC edge pen and the dotted center pen.
		/// </summary>
		private float Mlc_LineWidth_ = 2;
		public float Mlc_LineWidth
		{
			get
			{
				return Mlc_LineWidth_;
			}
			set
			{
				if(Mlc_LineWidth_ == value) return;

				Mlc_LineWidth_    = value;

				ClientControl_Invalidate();

				if(Mlc_LineWidthChanged != null)  Mlc_LineWidthChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler Mlc_LineWidthChanged;



		/// <summary>
		/// Re-entrancy guards. Each setter or method that sets one of these returns at once while
		/// it is true, which stops event chains (such as a frame setter that moves a slider whose
		/// event sets the frame again) from recursing. Each guard is reset in a finally block.
		/// </summary>
		private bool PicketFenceDataActive     = false;
		private bool AxisUnitModeActive   = false;
		private bool ColorChannelActive   = false;
		private bool BitmapManagedAnalysisPathFrameActive = false;
		private bool BitmapManagedPicketFenceActive = false;
		private bool RegressionPointsRelativeActive = false;
		
		/// <summary>
		/// Set by InvalidateBitmapManagedAnalysisPathFrame and cleared by
		/// UpdateBitmapManagedAnalysisPathFrame. UpdateData checks it and re-spreads the paths
		/// across the frame before analysing.
		/// </summary>
		private bool BitmapManagedAnalysisPathFrameInvalidated  = false;
		private bool bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active = false;
		/// <summary>
		/// Last mouse position for which the tool tip text was built, so moves that report the same
		/// location do not rebuild it.
		/// </summary>
		private Point ToolTipMousePosition;
		
		
		/// <summary>
		/// Standard constructor
		/// </summary>
		public BitmapPicketFenceRegistrationWinCtrl() : base()
		{
			// Builds the child controls, wires events, then assigns defaults through the public
			// setters. Defaults are set after all events are wired so their side effects run
			// (slider sync, path frame computation, button images). PathRangeWidth is set before
			// the paths so that each new path copies that width.
			bt_LineRegistration                                    = new ButtonWinCtrl();
			bt_LineRegistration.ImagePadding                       = ButtonImagePadding;
			// The line registration button does not use push mode. Its Click runs a one-time
			// average-angle correction, while its context menu offers the other modes.
			bt_LineRegistration.PushButtonMode                     = false;

			bt_BitmapManagedAnalysisPath                            = new ButtonWinCtrl();
			bt_BitmapManagedAnalysisPath.ImagePadding               = ButtonImagePadding;
			bt_BitmapManagedAnalysisPath.PushButtonMode             = true;

			bt_Update                                   = new ButtonWinCtrl();
			bt_Update.ImagePadding                      = ButtonImagePadding;
			bt_Update.PushButtonMode                    = true;

			bt_MlcData                                  = new ButtonWinCtrl();
			bt_MlcData.ImagePadding                     = ButtonImagePadding;
			bt_MlcData.PushButtonMode                   = true;

			// Initial button order; ShowMoveButtons later inserts the six image move buttons in
			// front of these.
			ca_Buttons                                  = new ControlArrayWinCtrl(Orientation.Horizontal, new Control[] {bt_Update,  bt_LineRegistration, bt_BitmapManagedAnalysisPath, bt_MlcData});
			

			// Configures the hosted registration control. The path selector, most tools and
			// interpolation changes are hidden or locked, the reference frame is shown, and the
			// color matrix works with a mask.
			bmrc_Registrant                        = new BitmapManagedRegistrationToCenterWinCtrl();
			bmrc_Registrant.ShowBitmapPathSelector = false;
			bmrc_Registrant.BitmapManagedRegistrantProjected_UpdateActive = false;
			bmrc_Registrant.ShowTools(false, false, bmrc_Registrant.ShowRefRangeSameRGB, false);
			bmrc_Registrant.ShowToolButtons(false, false, true, true, true);
			bmrc_Registrant.ToolShowRefRangeUserChangeable = false;
			bmrc_Registrant.ShowBitmapManagedReferenceFrame = true;
			bmrc_Registrant.ToolStripItemBitmapInterpolationModeUserChangeable = false;

			bmrc_Registrant.ImageRegistrationWinCtrl.ToolShow(true, true, false);
			bmrc_Registrant.ImageRegistrationWinCtrl.ToolShowStretchFactorImageUserChangeable = false;
			bmrc_Registrant.ImageRegistrationWinCtrl.ToolAlignment = ImageRegistrationWinCtrl.ToolAlignments.OverlayToReference;


			bmrc_Registrant.ImageRegistrationWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ImageOverlayOpacity = 0.01f; // no overlay with the bitmap graphics

			bmrc_Registrant.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant_AutoAssignText = false;            
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ShowVerticalGrid = false;
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ShowHorizontalGrid = false;
			bmrc_Registrant.ColorMatrixMode = BitmapManagedRegistrationWinCtrl.ColorMatrixModes.MatrixWithMask;
			bmrc_Registrant.ValidationPeriod_ms                  = 200;

			BaseControlLabelled ClientControlLabelled                                    = bmrc_Registrant.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant;
			ClientControlLabelled.LabelCounterWinCtrl_dY          = 1;
			ClientControlLabelled.LabelCounterWinCtrl_AssignLabelHeight = false;
			ClientControlLabelled.LabelCounterControl             = ca_Buttons;       

			// Frame slider with a provisional 1000 × 1000 envelope at 50 dpi;
			// bmrc_Registrant_BitmapManagedChanged replaces the envelope and resolution with those
			// of each loaded bitmap.
			rs_PathEnvelope                                   = new RectangleSliderWinCtrl();
			rs_PathEnvelope.AxisUnitMode                       = AxisUnitMode;
			rs_PathEnvelope.SizeAutoAdapt                      = true;
			rs_PathEnvelope.ResolutionDpi                      = new PointF(50,50);
			rs_PathEnvelope.PanelOrientation                   = SplitContainerWinCtrl.PanelOrientation.PxNy;
			rs_PathEnvelope.ValueEnvelope                      = new RectangleF(PointF.Empty, new SizeF(1000, 1000));
			rs_PathEnvelope.Value2x2Alignment                  = false;
			rs_PathEnvelope.IsSplitterFixed                    = true;
			rs_PathEnvelope.TrackBarWinCtrlX.Text              = "left - analysis region - right";
			rs_PathEnvelope.TrackBarWinCtrlY.Text              = "top - path length - bottom";

			// Path width slider with range 0..300, sharing the slider shape of the frame slider.
			ds_PathRange                                      = new DimensionSliderWinCtrl();
			ds_PathRange.AxisUnitMode                          = AxisUnitMode;
			ds_PathRange.SizeAutoAdapt                         = true;
			ds_PathRange.ResolutionDpi                         = 50;
			ds_PathRange.PanelOrientation                      = SplitContainerWinCtrl.PanelOrientation.Px;
			ds_PathRange.ValueEnvelope                         = new RangeScalar(0,300);
			ds_PathRange.TextX                                 = "- path width +";
			ds_PathRange.ShowAxisLabel                         = true;
			ds_PathRange.ShowTickLabel                         = false;
			ds_PathRange.SliderColorAutoAdjust                 = true;
			ds_PathRange.TrackBarWinCtrlX.SliderShape          = rs_PathEnvelope.TrackBarWinCtrlX.SliderShape;
			ds_PathRange.ShowUnitNumberWinCtrlX                = false;
			ds_PathRange.TrackBarWinCtrlX.TickLabelStyle       = TickStyle.BottomRight;
			ds_PathRange.Size                                  = new Size(200,1000);

			// Vertical sensitivity slider on 0..1; its color follows ds_PathRange through
			// ds_PathRange_TrackBarWinCtrlX_SliderColorChanged.
			tb_RegressionPointsRelative       = new  TrackBarWinCtrl();
			tb_RegressionPointsRelative.SizeAutoAdapt = true;
			tb_RegressionPointsRelative.Orientation = Orientation.Vertical;
			tb_RegressionPointsRelative.Range   = RangeScalar.Zero2One;
			tb_RegressionPointsRelative.Text    = "- sense +";
			tb_RegressionPointsRelative.TickLabelStyle                    = TickStyle.None;
			tb_RegressionPointsRelative.AxisTextStyle = TickStyle.BottomRight;
			tb_RegressionPointsRelative.SliderShape             = ds_PathRange.TrackBarWinCtrlX.SliderShape;
			tb_RegressionPointsRelative.SliderColor             = ds_PathRange.TrackBarWinCtrlX.SliderColor;            
			tb_RegressionPointsRelative.Size                    = new Size(200,1000);

			// Result displays are read-only with spin arrows disabled; only
			// UpdatePicketFenceData() writes their values. Angle displays use the angle unit, and
			// distance displays follow the axis unit mode.
			aun_LineDistanceMax = new AxisUnitNumberWinCtrl();
			aun_LineDistanceMax.SpinArrowsCanChange = false;
			aun_LineDistanceMax.SizeAutoAdapt       = true;
			aun_LineDistanceMax.LabelText           = "Δ max";
			aun_LineDistanceMax.UnitLabelLocation  = UnitLabelLocation.Before;
			aun_LineDistanceMax.ReadOnly = true;
			aun_LineDistanceMin = new AxisUnitNumberWinCtrl();
			aun_LineDistanceMin.SpinArrowsCanChange = false;
			aun_LineDistanceMin.SizeAutoAdapt       = true;
			aun_LineDistanceMin.LabelText           = "Δ min";
			aun_LineDistanceMin.UnitLabelLocation  = UnitLabelLocation.Before;
			aun_LineDistanceMin.ReadOnly = true;
			aun_LineDistanceAve = new AxisUnitNumberWinCtrl();
			aun_LineDistanceAve.SpinArrowsCanChange = false;
			aun_LineDistanceAve.SizeAutoAdapt       = true;
			aun_LineDistanceAve.LabelText           = "Δ average";
			aun_LineDistanceAve.UnitLabelLocation  = UnitLabelLocation.Before;
			aun_LineDistanceAve.ReadOnly = true;
			un_LineAngleMin = new UnitNumberWinCtrl();
			un_LineAngleMin.SpinArrowsCanChange = false;
			un_LineAngleMin.SizeAutoAdapt       = true;
			un_LineAngleMin.LabelText           = "α min";
			un_LineAngleMin.UnitLabelLocation  = UnitLabelLocation.Before;
			un_LineAngleMin.ReadOnly = true;
			un_LineAngleMin.UnitId = UnitId.Angle;
			un_LineAngleMax = new UnitNumberWinCtrl();
			un_LineAngleMax.SpinArrowsCanChange = false;
			un_LineAngleMax.SizeAutoAdapt       = true;
			un_LineAngleMax.LabelText           = "α max";
			un_LineAngleMax.UnitLabelLocation  = UnitLabelLocation.Before;
			un_LineAngleMax.ReadOnly = true;
			un_LineAngleMax.UnitId = UnitId.Angle;
			un_LineAngleAve = new UnitNumberWinCtrl();
			un_LineAngleAve.SpinArrowsCanChange = false;
			un_LineAngleAve.SizeAutoAdapt       = true;
			un_LineAngleAve.LabelText           = "α average";
			un_LineAngleAve.UnitLabelLocation  = UnitLabelLocation.Before;
			un_LineAngleAve.ReadOnly = true;
			un_LineAngleAve.UnitId = UnitId.Angle;
			tbe_LeafMinMax = new TextBoxEnterWinCtrl();
			tbe_LeafMinMax.ReadOnly = true;
			bcl_LeafMinMax = new BaseControlLabelled(tbe_LeafMinMax, "leaves");
			bcl_LeafMinMax.SizeAutoAdapt = true;
			tbe_BeamMinMax = new TextBoxEnterWinCtrl();
			tbe_BeamMinMax.ReadOnly = true;
			bcl_BeamMinMax = new BaseControlLabelled(tbe_BeamMinMax, "beams");
			bcl_BeamMinMax.SizeAutoAdapt = true;
			// Every child control is added once here. UpdateControl hides unneeded ones by moving
			// them beyond the right edge rather than removing them.
			Controls_Add(un_LineAngleMin);
			Controls_Add(un_LineAngleMax);
			Controls_Add(un_LineAngleAve);
			Controls_Add(bcl_LeafMinMax);
			Controls_Add(bcl_BeamMinMax);
			Controls_Add(aun_LineDistanceMin);
			Controls_Add(aun_LineDistanceMax);
			Controls_Add(aun_LineDistanceAve);
			Controls_Add(bmrc_Registrant);
			Controls_Add(rs_PathEnvelope);
			Controls_Add(ds_PathRange);
			Controls_Add(tb_RegressionPointsRelative);
			
			// Events
			
			bmrc_Registrant.ImageRegistrationWinCtrl.ContextMenuStrip_Tool_Opening += ImageRegistrationWinCtrl_ContextMenuStrip_Tool_Opening;

			// Buttons
			bt_BitmapManagedAnalysisPath.ContextMenuStrip = ContextMenuStripNew(bt_BitmapManagedAnalysisPath_ContextMenuStrip_Opening);
			bt_MlcData.ContextMenuStrip = ContextMenuStripNew(bt_MlcData_ContextMenuStrip_Opening);
			bt_LineRegistration.ContextMenuStrip = ContextMenuStripNew(bt_LineRegistration_ContextMenuStrip_Opening);
			tb_RegressionPointsRelative.ContextMenuStrip = ContextMenuStripNew(tb_RegressionPointsRelative_ContextMenuStrip_Opening);
			
			
			// SizeChanged reruns the layout; axis unit and watched-unit changes propagate the
			// units and trigger a new layout.
			this.Load += this_Load;
			SizeChanged += UpdateControl;
			AxisUnitModeChanged += this_AxisUnitModeChanged;
			UnitsWatchedChanged += this_UnitsWatchedChanged;
			UnitsWatchedStandardChanged += this_UnitsWatchedChanged;
			PauseChanged += this_PauseChanged;
			BitmapManagedPicketFenceChanged += this_BitmapManagedPicketFenceChanged;

			// Registrant events drive the analysis. Bitmap changes reset frames and paths, frame
			// edits in the image update the analysis frame, and the projected event runs
			// UpdateData after any InvalidateData call.
			bmrc_Registrant.BitmapManagedChanged     += bmrc_Registrant_BitmapManagedChanged;
			bmrc_Registrant.BitmapManagedReferenceSelectionFrameChanged += bmrc_Registrant_BitmapManagedReferenceSelectionFrameChanged;
			bmrc_Registrant.BitmapManagedReferenceSelectionFrameFrameChanged += bmrc_Registrant_BitmapManagedReferenceSelectionFrameFrameChanged;
			bmrc_Registrant.BitmapManagedRegistrantProjectedEventInvoked += bmrc_Registrant_BitmapManagedRegistrantProjectedEventInvoked;
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlayChanged += bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChanged;
			// Results are painted over the registrant's image surface, and the tool tip is built
			// on mouse move, so the surface's own tool tip assignment is turned off.
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Paint  += bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_Paint;
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.MouseMove += bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove;
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.ToolTip_Assign = false;
			bmrc_Registrant.ImageRegistrationWinCtrl.StretchFactorRegistrantChanged  += bmrc_Registrant_ImageRegistrationWinCtrl_StretchFactorRegistrantChanged;
			bmrc_Registrant.ImageRegistrationWinCtrl.CoordinateSystemChanged         += ImageRegistrationWinCtrl_CoordinateSystemDataChanged;
			bmrc_Registrant.ImageRegistrationWinCtrl.CoordinateSystemDataChanged     += ImageRegistrationWinCtrl_CoordinateSystemDataChanged;
			
			// A left click on these buttons opens the same context menu as a right click, at the
			// mouse position plus the standard offset.
			bt_BitmapManagedAnalysisPath.Click += delegate
			{
				bt_BitmapManagedAnalysisPath.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));
			};			
			bt_MlcData.Click += delegate
			{
				bt_MlcData.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));
			};
			bt_LineRegistration.Click += bt_LineRegistration_Click;
			// The update button only invalidates; the analysis runs when the registrant raises its
			// projected event.
			bt_Update.Click += delegate
			{InvalidateData();};
			rs_PathEnvelope.ValueEntered     += rs_PathEnvelope_ValueEntered;
			// Axis unit changes made in the child sliders are copied back to this control and then
			// redistributed to all children by this_AxisUnitModeChanged.
			rs_PathEnvelope.AxisUnitModeChanged += xxx_AxisUnitModeChanged;

			ds_PathRange.ValueEntered += ds_PathRange_ValueEntered;
			ds_PathRange.AxisUnitModeChanged += xxx_AxisUnitModeChanged;
			ds_PathRange.TrackBarWinCtrlX.SliderColorChanged += ds_PathRange_TrackBarWinCtrlX_SliderColorChanged;
			// Both continuous and finalized slider changes set RegressionPointsRelative; the
			// handlers ignore events while the property setter itself is moving the slider.
			tb_RegressionPointsRelative.ValuesChanged += tb_RegressionPointsRelative_ValuesChanged;
			tb_RegressionPointsRelative.SliderValueChangeFinalized += tb_RegressionPointsRelative_SliderValueChangeFinalized;
			tb_RegressionPointsRelative.ToolTipRequested += tb_RegressionPointsRelative_ToolTipRequested;

			
			// Assign
			//
			bt_XXX_Update();
			// Set before the default paths are built so that each path copies the width 50 in the
			// delegate below.
			PathRangeWidth                     = 50;
			// Three default rays at y = -200, 0 and 200, each running from x 0 to 10. Assigning
			// them also sets the analysis frame to their envelope and flags it, so the next
			// UpdateData stretches the paths across the whole frame.
			BitmapManagedAnalysisPath          = new [] {-200, 0, 200}.Convert(delegate(int ix)
			{
				BitmapPathSelector bpsResult = new BitmapPathSelector();
				
				bpsResult.PathType          = BitmapPathSelector.PathTypes.Ray;
				bpsResult.Path              = new PolygonF(new [] 
				                                           {new PointF(0, ix), 
				                                           new PointF(10, ix)}) 
				{Closed = false};
				bpsResult.Shape             = BitmapPathSelector.Shapes.FillOval;
				bpsResult.PathRangeWidth    = this.PathRangeWidth;
				
				return bpsResult;
			});
			
			// Set through the property so the slider position is synced as well; with the mapping
			// in RegressionPointsRelativeToSliderValue, 0.015 lands at about 0.41.
			RegressionPointsRelative = 0.015; // docu: value 0.015 (1,5%) ok, wenn mit 60 Punkten gearbeitet werden kann (2019-12-31)
			
			UpdateToolTip();
			UpdateLabel();
			
			// Turning on the move buttons inserts them into the button strip; the path slider
			// panel starts hidden until it is enabled in the options menu.
			ShowMoveButtons = true;
			ShowBitmapManagedAnalysisPathControl = false;
			
			
			UpdatePicketFenceData(); // no invalidation
			
			// Tool tips are handled by this control and its mouse-move handler rather than by the
			// registrant.
			this.ToolTip_Active = true;
			bmrc_Registrant.ToolTip_Active = false;
		}

		
		/// <summary>
		/// Serializes the control state.
		/// </summary>
		/// <param name="prefix"> </param>
		/// <param name="info"> </param>
		/// <param name="context"> </param>
		public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// Each value is stored under prefix_N. Keys 1–9 belong to child controls, 20–35 to
			// this control's settings, and 0 to the class version. SetObjectData reads the same
			// keys, so no key may be renumbered or reused.
			prefix += "_";
			info.AddValue(prefix + 0, ClassVersion);
	        
	        
			bmrc_Registrant.GetObjectData(prefix + 1, info, context);
			rs_PathEnvelope.GetObjectData (prefix + 2, info, context);
			aun_LineDistanceMin.GetObjectData(prefix + 3, info, context);
			aun_LineDistanceMax.GetObjectData(prefix + 4, info, context);
			aun_LineDistanceAve.GetObjectData(prefix + 5, info, context);
			
			ds_PathRange.  GetObjectData(prefix + 6, info, context);
			
			un_LineAngleMin.GetObjectData(prefix + 7, info, context);
			un_LineAngleMax.GetObjectData(prefix + 8, info, context);
			un_LineAngleAve.GetObjectData(prefix + 9, info, context);
			
			
			// Enums are stored as int; on reading, the property setters validate them and map
			// unknown values to a default.
			info.AddValue(prefix + 20, (int)ColorChannel);
			info.AddValue(prefix + 21, ShowBitmapManagedAnalysisPath_);
			info.AddValue(prefix + 22, ShowBitmapManagedAnalysisPathControl_);
			info.AddValue(prefix + 23, ShowBitmapManagedAnalysisPoints_);
			info.AddValue(prefix + 24, UseDarkColor_);
			info.AddValue(prefix + 25, RegressionPointsRelative_);
			info.AddValue(prefix + 26, (int)ConsolidationMode);
			info.AddValue(prefix + 27, PathRangeWidth);
			// The frame is stored as its own entry in addition to rs_PathEnvelope's data; on
			// reading it is assigned through the frame setter.
			RecurSerializableDrawing.AddRectangleF(info, prefix + 28, BitmapManagedAnalysisPathFrame);
			info.AddValue(prefix + 29, ShowSensitivitySlider_);
			info.AddValue(prefix + 30, MinMaxCutoffRelative_);

			info.AddValue(prefix + 31, (int)LineAlignmentMode_);
			info.AddValue(prefix + 32, ShowMlcDesign_);
			info.AddValue(prefix + 33, ShowMlcLeafNumbers);
			info.AddValue(prefix + 34, ShowBeamNumbers);
			// Written as an object; SetObjectData reads it back only when the stored class version
			// is above 0.
			info.AddValue(prefix + 35, MlcData);

		}
		
		/// <summary>
		/// Deserializes the control state.
		/// </summary>
		/// <param name="prefix"> </param>
		/// <param name="info"> </param>
		/// <param name="context"> </param>
		public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// Restores the children first, then assigns each setting through its public setter.
			// Validation, slider sync, invalidation and events therefore run as they would for a
			// user change. Settings are read in key order, not in order of their dependencies.
			prefix += "_";
			int iClassVersion = info.GetInt32(prefix + 0);
            
			bmrc_Registrant.  SetObjectData(prefix + 1, info, context);
			rs_PathEnvelope.SetObjectData  (prefix + 2, info, context);
			aun_LineDistanceMin.SetObjectData(prefix + 3, info, context);
			aun_LineDistanceMax.SetObjectData(prefix + 4, info, context);
			aun_LineDistanceAve.SetObjectData(prefix + 5, info, context);
			ds_PathRange.    SetObjectData(prefix + 6, info, context);
			un_LineAngleMin.SetObjectData(prefix + 7, info, context);
			un_LineAngleMax.SetObjectData(prefix + 8, info, context);
			un_LineAngleAve.SetObjectData(prefix + 9, info, context);
			
			// An unknown integer becomes ColorChannel.I in the setter.
			ColorChannel = (ColorChannel)info.GetInt32(prefix + 20);
			ShowBitmapManagedAnalysisPath = info.GetBoolean(prefix + 21);
			ShowBitmapManagedAnalysisPathControl = info.GetBoolean(prefix + 22);
			ShowBitmapManagedAnalysisPoints = info.GetBoolean(prefix + 23);
			UseDarkColor = info.GetBoolean(prefix + 24);
			RegressionPointsRelative = info.GetDouble(prefix + 25);
			ConsolidationMode = (ArrayLocalMinMax.ConsolidationModes)info.GetInt32(prefix + 26);
			PathRangeWidth = info.GetSingle(prefix + 27);
			BitmapManagedAnalysisPathFrame = RecurSerializableDrawing.GetRectangleF(info, prefix + 28);
			ShowSensitivitySlider = info.GetBoolean(prefix + 29);
			MinMaxCutoffRelative = info.GetDouble(prefix + 30);
			LineAlignmentMode = (LineAlignmentModes)info.GetInt32(prefix + 31);
			ShowMlcDesign = info.GetBoolean(prefix + 32);
			ShowMlcLeafNumbers = info.GetBoolean(prefix + 33);
			ShowBeamNumbers = info.GetBoolean(prefix + 34);
			// MlcData is assigned through its setter, which keeps the value only when a
			// PicketFenceData result exists at that point.
			if(0<iClassVersion)  MlcData = info.GetValue(prefix + 35, typeof(MlcData)) as MlcData;
		}

		/// <summary>
		/// Are controls paused?
		/// </summary>
		public virtual bool Pause
		{
			// The pause state and its event are held by the registrant; this control only forwards
			// them.
			get
			{
				return bmrc_Registrant.Pause;
			}
			set
			{
				bmrc_Registrant.Pause = value;
			}
		}
		public event EventHandler PauseChanged
		{
			add
			{
				bmrc_Registrant.PauseChanged += value;
			}
			remove
			{
				bmrc_Registrant.PauseChanged -= value;
			}
		}
		
		#endregion

		#region IPicketFenceDataRef Specific
		
		/// <summary>
		/// Assigning a result stores it in the bitmap's Tags under BitmapManagedPicketFence_TagID,
		/// refreshes the number displays, repaints, refreshes the button images and raises
		/// PicketFenceDataChanged. The early return for an equal reference still passes through
		/// finally, so the guard is released. Exceptions go to ExceptionRequest.
		/// </summary>
		public PicketFenceData PicketFenceData
		{
			get
			{
				return PicketFenceData_;
			}
			set
			{
				if(PicketFenceDataActive)  return;
				PicketFenceDataActive		= true;
				
				try
				{
					if (PicketFenceData_ == value)  return;
					PicketFenceData_     = value;
				
					// Tagging the bitmap lets a later reassignment of the same bitmap restore this
					// result without analysing again.
					if(BitmapManagedPicketFence != null) BitmapManagedPicketFence.Tags[BitmapManagedPicketFence_TagID] = value;
					UpdatePicketFenceData();
					InvalidateClientControl();
				
					bt_XXX_Update();
					
					if(PicketFenceDataChanged != null)  PicketFenceDataChanged(this, EventArgs.Empty);
				}
				catch(Exception exc)
				{
					ExceptionRequest(GetType().Name + ".PicketFenceData.set: Exception assigning Picket Fence data.", exc);
				}
				finally
				{
					PicketFenceDataActive = false;
				}
			}
		}
		public event EventHandler PicketFenceDataChanged;
		#endregion

		#region IAxisUnitMode Members
		
		/// <summary>
		/// The mode lives in the registrant's image area. The setter pushes it there, lays that
		/// area out again and updates the watched units. The image area's change event, exposed
		/// below, then runs this_AxisUnitModeChanged to copy the mode into the sliders and distance
		/// displays.
		/// </summary>
		public AxisUnitModes AxisUnitMode
		{
			get
			{
				return bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode;
			}
			set
			{
				// Returning on an equal value or while active breaks the loop created by the child
				// sliders, whose AxisUnitModeChanged calls back into this setter.
				if(AxisUnitModeActive || AxisUnitMode == value)  return;
				AxisUnitModeActive = true;
				try
				{
					bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode = value;
					bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.UpdateControl();
					
					UpdateUnitsWatched();
				}
				finally
				{
					AxisUnitModeActive = false;
				}
			}
		}
		public event EventHandler AxisUnitModeChanged
		{
			add
			{
				bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitModeChanged += value;
			}
			remove
			{
				bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitModeChanged -= value;
			}
		}
		#endregion IAxisUnitMode Members

		#region IGraphicsContentControl Members
		/// <summary>
		/// Draws the image area into a bitmap.
		/// </summary>
		/// <param name="Bitmap"> </param>
		/// <param name="BitmapTargetBound"> </param>
		public void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
		{
			// Invalidates the registrant first, then renders only the image area with its axes,
			// without the sliders or result displays.
			bmrc_Registrant.Invalidate();
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.DrawToBitmap(Bitmap, BitmapTargetBound);
		}
			
		/// <summary>
		/// Content size and its inverse mapping come from the registrant's image area, which is
		/// what DrawContentToBitmap renders.
		/// </summary>
		public Size ContentSize
		{
			get
			{
				return bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ContentSize;
			}
		}
		
		/// <summary>
		/// Control size for a given content size.
		/// </summary>
		/// <param name="ContentSize"> </param>
		public Size SizeFromContentSize(Size ContentSize)
		{
			return bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.SizeFromContentSize(ContentSize);
		}
		#endregion IGraphicsContentControl Members

		#region Custom Properties
		
		public ButtonWinCtrl ButtonAnalysisPath
		{
			get
			{
				return bt_BitmapManagedAnalysisPath;
			}
		}
		public ButtonWinCtrl ButtonMlcData
		{
			get
			{
				return bt_MlcData;
			}
		}
		public ButtonWinCtrl ButtonLineRegistration
		{
			get
			{
				return bt_LineRegistration;
			}
		}
		/// <summary>
		/// Analysis channel. The setter maps undefined values to I, then refreshes tool tips and
		/// button images and invalidates the analysis, because the profiles are sampled from this
		/// channel.
		/// </summary>
		public ColorChannel ColorChannel
		{
			get
			{
				return ColorChannel_;
			}
			set
			{
				if(ColorChannelActive)  return;
				ColorChannelActive = true;

				try
				{
					if (!Enum.IsDefined(typeof(ColorChannel), value))  value = ColorChannel.I;
					if(ColorChannel_ == value) return;
					
					ColorChannel_ = value;


					UpdateToolTip();

					bt_XXX_Update();
					InvalidateData();
					
					if(ColorChannelChanged != null)  ColorChannelChanged (this, EventArgs.Empty);
				}
				catch(Exception exc)
				{
					ExceptionRequest("BitmapPicketFenceRegistrationAndResultTabWinCtrl.ColorChannel.set: Exception updating color channel.", exc);
				}
				finally
				{
					ColorChannelActive = false;
				}
			}
		}
		public event EventHandler ColorChannelChanged;
		/// <summary>
		/// Showing the path attaches the path selectors to the image surface so they are drawn;
		/// hiding it detaches them. Attaching also requires a loaded bitmap, see
		/// UpdateBitmapManagedAnalysisPath_ClientControl().
		/// </summary>
		public bool ShowBitmapManagedAnalysisPath
		{
			get
			{
				return ShowBitmapManagedAnalysisPath_;
			}
			set
			{
				if(ShowBitmapManagedAnalysisPath_ == value) return;
				
				ShowBitmapManagedAnalysisPath_ = value;

				UpdateBitmapManagedAnalysisPath_ClientControl();

				bt_XXX_Update();
				
				if(ShowBitmapManagedAnalysisPathChanged != null)  ShowBitmapManagedAnalysisPathChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ShowBitmapManagedAnalysisPathChanged;
		/// <summary>
		/// Toggles the dots at the detected line points; this only repaints and starts no new
		/// analysis.
		/// </summary>
		public bool ShowBitmapManagedAnalysisPoints
		{
			get
			{
				return ShowBitmapManagedAnalysisPoints_;
			}
			set
			{
				if(ShowBitmapManagedAnalysisPoints_ == value) return;
				
				ShowBitmapManagedAnalysisPoints_ = value;

				bt_XXX_Update();
				
				if(BitmapManagedPicketFence.IsNotNullOrEmpty()) InvalidateClientControl();

				if(ShowBitmapManagedAnalysisPointsChanged != null)  ShowBitmapManagedAnalysisPointsChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ShowBitmapManagedAnalysisPointsChanged;
		/// <summary>
		/// Changes the layout only: UpdateControl places the slider next to the path width slider
		/// or moves it off-screen.
		/// </summary>
		public bool ShowSensitivitySlider
		{
			get
			{
				return ShowSensitivitySlider_;
			}
			set
			{
				if(ShowSensitivitySlider_ == value) return;
				ShowSensitivitySlider_ = value;
				InvokeSmart(new EventHandler(UpdateControl)); // because of the new sensitivity slider appearence

				if(ShowSensitivitySliderChanged != null)  ShowSensitivitySliderChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ShowSensitivitySliderChanged;
		/// <summary>
		/// Selects whether beam lines are searched as minima (darker lines) or maxima (brighter
		/// lines); changing it re-analyses when a bitmap is loaded.
		/// </summary>
		public bool UseDarkColor
		{
			get
			{
				return UseDarkColor_;
			}
			set
			{
				if(UseDarkColor == value) return;
				
				UseDarkColor_ = value;
				if(BitmapManagedPicketFence.IsNotNullOrEmpty())  InvalidateData();
				
				if(UseDarkColorChanged != null)  UseDarkColorChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler UseDarkColorChanged;
		/// <summary>
		/// Toggles the MLC overlay; a repaint is needed only when a bitmap and a real MLC design
		/// are both present.
		/// </summary>
		public bool ShowMlcDesign
		{
			get
			{
				return ShowMlcDesign_;
			}
			set
			{
				if(ShowMlcDesign_ == value) return;
				
				ShowMlcDesign_= value;

				bt_XXX_Update();
				
				if(BitmapManagedPicketFence.IsNotNullOrEmpty() && !(MlcData is MlcData_None)) InvalidateClientControl();

				if(ShowMlcDesignChanged != null)  ShowMlcDesignChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ShowMlcDesignChanged;
		public bool ShowMlcLeafNumbers
		{
			get
			{
				return ShowMlcLeafNumbers_;
			}
			set
			{
				if(ShowMlcLeafNumbers_ == value) return;
				
				ShowMlcLeafNumbers_= value;

				bt_XXX_Update();
				
				if(BitmapManagedPicketFence.IsNotNullOrEmpty() && !(MlcData is MlcData_None)) InvalidateClientControl();

				if(ShowMlcLeafNumbersChanged != null)  ShowMlcLeafNumbersChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ShowMlcLeafNumbersChanged;
		/// <summary>
		/// Toggles the B1, B2, … labels drawn next to each beam line.
		/// </summary>
		public bool ShowBeamNumbers
		{
			get
			{
				return ShowBeamNumbers_;
			}
			set
			{
				if(ShowBeamNumbers_ == value) return;
				
				ShowBeamNumbers_= value;

				bt_XXX_Update();
				
				if(BitmapManagedPicketFence.IsNotNullOrEmpty()) InvalidateClientControl();

				if(ShowBeamNumbersChanged != null)  ShowBeamNumbersChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ShowBeamNumbersChanged;
		/// <summary>
		/// When true, this_BitmapManagedPicketFenceChanged carries the current MLC design over to a
		/// newly assigned bitmap whose stored result has none.
		/// </summary>
		public bool MlcDataKeepForNewBitmaps
		{
			get
			{
				return MlcDataKeepForNewBitmaps_;
			}
			set
			{
				if(MlcDataKeepForNewBitmaps_ == value) return;
				
				MlcDataKeepForNewBitmaps_= value;
				
				if(MlcDataKeepForNewBitmapsChanged != null)  MlcDataKeepForNewBitmapsChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler MlcDataKeepForNewBitmapsChanged;


		/// <summary>
		/// Path setter. Null becomes an empty array, null entries are removed and the array is cut
		/// to BitmapManagedAnalysisPath_LengthMax. The old selectors are detached from the image
		/// surface before the new ones are attached and styled. The frame is then set to the
		/// envelope of all paths, each grown vertically by half the path width, and flagged so
		/// UpdateData re-spreads the paths.
		/// </summary>
		private BitmapPathSelector[] BitmapManagedAnalysisPath
		{
			get
			{
				return BitmapManagedAnalysisPath_;
			}
			set
			{
				if(value == null)  value = new BitmapPathSelector[0];
				value = value.Filter(bpsx => bpsx != null);
				if(value.LengthSafe() > BitmapManagedAnalysisPath_LengthMax)  value = value.Section(0, BitmapManagedAnalysisPath_LengthMax);
				// SameAs compares against the current array; an equal array causes no detach, no
				// frame change and no event.
				if(BitmapManagedAnalysisPath_.SameAs(value))  return;
				
				
				if(!BitmapManagedAnalysisPath_.IsNullOrEmpty())  UpdateBitmapManagedAnalysisPath_ClientControl(false);
				BitmapManagedAnalysisPath_ = value;
				if(!BitmapManagedAnalysisPath_.IsNullOrEmpty())  UpdateBitmapManagedAnalysisPath_ClientControl();
				UpdateBitmapManagedAnalysisPath();
				if(BitmapManagedAnalysisPath_.LengthSafe() > 0)
				{ 
					float PathRangeWidth = this.PathRangeWidth;
					// Accumulate folds the rectangles with ToEnvelope, so the frame covers every
					// path together with its averaging band.
					BitmapManagedAnalysisPathFrame = BitmapManagedAnalysisPath_.Convert(bpsx => bpsx.Path.ToOuterRectangleF().Grow(0, 0.5f * PathRangeWidth)).Accumulate((rx1, rx2) => rx1.ToEnvelope(rx2));
				}
				InvalidateBitmapManagedAnalysisPathFrame();
				
				if(BitmapManagedAnalysisPathChanged != null)  BitmapManagedAnalysisPathChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler BitmapManagedAnalysisPathChanged;
		/// <summary>
		/// Analysis frame in bitmap pixels. An irregular value is replaced by a fallback centered
		/// on IsoCenter. With a loaded bitmap the value is clipped to the frame slider's envelope,
		/// which bmrc_Registrant_BitmapManagedChanged sets to the bitmap bounds. The accepted value
		/// goes to the slider, to the bitmap's Frames list and to the registrant's reference
		/// selection frame.
		/// </summary>
		public RectangleF BitmapManagedAnalysisPathFrame
		{
			get
			{
				return BitmapManagedAnalysisPathFrame_;
			}
			set
			{
				if(BitmapManagedAnalysisPathFrameActive)  return;
				BitmapManagedAnalysisPathFrameActive = true;
				
				try
				{
					// Fallback frame: 500 pixels wide and centered on IsoCenter, with its height
					// taken from BitmapManagedAnalysisPathRangeHeightDefault.
					if(!value.IsRegular()) value = IsoCenter.ToRectangle(new SizeF(500, BitmapManagedAnalysisPathRangeHeightDefault.ToRangeScalar().Center().ToFloat()), ContentAlignment.MiddleCenter);
					if(this.BitmapManagedPicketFence.IsNotNullOrEmpty()) value = value.Restrict(this.rs_PathEnvelope.ValueEnvelope);
					// The comparison happens after clipping, so a value that clips to the current
					// frame does nothing.
					if(BitmapManagedAnalysisPathFrame_ == value) return;
					BitmapManagedAnalysisPathFrame_ = value;
					rs_PathEnvelope.Value           = value;
					
					
					if(this.BitmapManagedPicketFence.IsNotNullOrEmpty())
					{
						// The frame is saved in the bitmap as a Frame-type region selector: the
						// first one found is updated, otherwise a new one is appended.
						// bmrc_Registrant_BitmapManagedChanged reads it back when the bitmap is
						// loaded again.
						BitmapRegionSelector bfmr = this.BitmapManagedPicketFence.Frames.First(brsx =>  (brsx.RegionType == BitmapRegionSelector.RegionTypes.Frame));
						if(bfmr == null)
						{
							bfmr = new BitmapRegionSelector{RegionType = BitmapRegionSelector.RegionTypes.Frame, Frame = value};
							BitmapManagedPicketFence.Frames = (ArrayReadOnlyScalar<BitmapRegionSelector>)(~BitmapManagedPicketFence.Frames).Append(new[] {bfmr});
						}
						else
						{
							bfmr.Frame = value;
						}
					}
					
					
					// Keeps the registrant's visible selection frame equal to the analysis frame;
					// if that raises a frame change event that leads back here, the guard above
					// stops the re-entry.
					if(bmrc_Registrant.BitmapManagedReferenceSelectionFrame != null)
					{
						bmrc_Registrant.BitmapManagedReferenceSelectionFrame.Frame  = value;
					}
					
					
					// Flags the frame so that the next UpdateData lays the paths across the new
					// frame before sampling.
					InvalidateBitmapManagedAnalysisPathFrame();
					
					if(BitmapManagedAnalysisPathFrameChanged != null)  BitmapManagedAnalysisPathFrameChanged(this, EventArgs.Empty);
				}
				catch(Exception exc)
				{
					ExceptionRequest(GetType().Name + ".rs_PathEnvelope_ValueEntered: Exception assigning path selector data.", exc);
				}
				finally
				{
					BitmapManagedAnalysisPathFrameActive = false;
				}
			}
		}
		public event EventHandler BitmapManagedAnalysisPathFrameChanged;
		
		/// <summary>
		/// Changes the number of paths, clamped to 0..BitmapManagedAnalysisPath_LengthMax. Extra
		/// paths are clones of the first, and surplus paths are cut from the end. The current frame
		/// is saved first because the path setter replaces the frame with the paths' envelope.
		/// Restoring it afterwards keeps the user's frame, across which
		/// UpdateBitmapManagedAnalysisPathFrame(bpss) has already spread the paths.
		/// </summary>
		public int BitmapManagedAnalysisPath_Length
		{
			get
			{
				return BitmapManagedAnalysisPath_.Length;
			}
			set
			{
				try
				{
					value = Math.Min(Math.Max(value, 0), BitmapManagedAnalysisPath_LengthMax);
					if(BitmapManagedAnalysisPath_Length == value)  return;
					RectangleF rfBitmapManagedAnalysisRect = BitmapManagedAnalysisPathFrame;//ref
					BitmapPathSelector[] bpss              = BitmapManagedAnalysisPath;
					// Example: raising 3 paths to 5 appends two clones of path 0; lowering to 2
					// keeps paths 0 and 1.
					bpss = bpss.Length>value ? bpss.Section(0,value) : bpss.Append(new BitmapPathSelector[value - bpss.Length].Assign(delegate(int ix){ return bpss[0].CloneSmart();}));
					UpdateBitmapManagedAnalysisPathFrame(bpss);
					BitmapManagedAnalysisPath = bpss;
					BitmapManagedAnalysisPathFrame      = rfBitmapManagedAnalysisRect;
				}
				catch(Exception exc)
				{
					ExceptionRequest(GetType().Name + ".BitmapManagedAnalysisPath_Length.set: Exception assigning number of path lines.", exc);
				}
			}
		}
		
		/// <summary>
		/// Width, in bitmap pixels, of the band across each path over which samples are averaged.
		/// The value is held by ds_PathRange. The setter copies it to every path and flags the
		/// frame, because the frame's margins depend on half this width.
		/// </summary>
		public float PathRangeWidth
		{
			get
			{
				return ds_PathRange.Value.ToFloat();
			}
			set
			{
				if(value == PathRangeWidth) return;
				
				ds_PathRange.Value = value;
				
				BitmapManagedAnalysisPath.Iterate(bpsx => bpsx.PathRangeWidth = value);
				
				InvalidateBitmapManagedAnalysisPathFrame();	// shifts frame as well
			}
		}
		
		/// <summary>
		/// Forwarded to the slider, so it is raised for any change of the slider value, including
		/// changes made by the setter above.
		/// </summary>
		public event EventHandler PathRangeWidthChanged
		{
			add
			{
				ds_PathRange.ValueChanged += value;
			}
			remove
			{
				ds_PathRange.ValueChanged -= value;
			}
		}
		
		/// <summary>
		/// Mode for consolidating neighbouring extrema in ArrayLocalMinMax. Undefined values fall
		/// back to CutoffOnly, and a change re-runs the analysis.
		/// </summary>
		public ArrayLocalMinMax.ConsolidationModes ConsolidationMode
		{
			get
			{
				return ConsolidationMode_;
			}
			set
			{
				if(!Enum.IsDefined(typeof(ArrayLocalMinMax.ConsolidationModes), value))  value = ArrayLocalMinMax.ConsolidationModes.CutoffOnly;
				if(ConsolidationMode_ == value) return;
				ConsolidationMode_ = value;
				InvalidateData();
				
				if(ConsolidationModeChanged != null)  ConsolidationModeChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ConsolidationModeChanged;
		
		/// <summary>
		/// Automatic angle correction run during every analysis; undefined values become None. The
		/// button image shows a marker whenever this is not None.
		/// </summary>
		public LineRegistrationModes LineRegistrationMode
		{
			get
			{
				return LineRegistrationMode_;
			}
			set
			{
				if (!Enum.IsDefined(typeof(LineRegistrationModes), value))  value = LineRegistrationModes.None;
				if(value == LineRegistrationMode_) return;
				
				LineRegistrationMode_ = value;
				
				InvalidateData();
				
				bt_XXX_Update();
				
				if(LineRegistrationModeChanged != null)  LineRegistrationModeChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler LineRegistrationModeChanged;
		
		public bool LineRegistrationDeleteFiducials
		{
			get
			{
				return LineRegistrationDeleteFiducials_;
			}
			set
			{
				if(LineRegistrationDeleteFiducials_ == value) return;
				
				LineRegistrationDeleteFiducials_ = value;
				
				if(LineRegistrationDeleteFiducialsChanged != null)  LineRegistrationDeleteFiducialsChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler LineRegistrationDeleteFiducialsChanged;
		
		/// <summary>
		/// Shows or hides the frame and width sliders under the image; the new layout is applied
		/// through InvokeSmart.
		/// </summary>
		public bool ShowBitmapManagedAnalysisPathControl
		{
			get
			{
				return ShowBitmapManagedAnalysisPathControl_;
			}
			set
			{
				if(value == ShowBitmapManagedAnalysisPathControl_) return;
				ShowBitmapManagedAnalysisPathControl_ = value;
				
				InvokeSmart(new EventHandler(UpdateControl));
				
				if(ShowBitmapManagedAnalysisPathControlChanged != null)  ShowBitmapManagedAnalysisPathControlChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ShowBitmapManagedAnalysisPathControlChanged;
		
		/// <summary>
		/// Inserts the registrant's two rotate buttons and four move buttons at the front of the
		/// button strip, or removes them, then lays the control out again.
		/// </summary>
		public bool ShowMoveButtons
		{
			get
			{
				return ShowMoveButtons_;
			}
			set
			{
				if(ShowMoveButtons_ == value) return;
				
				ShowMoveButtons_ = value;
				
				Control[] moveButtons = new Control[] {bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonRotateLeft, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonRotateRight, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveLeft, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveUp, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveDown, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveRight};
				if(ShowMoveButtons_)  ca_Buttons.ClientControls = ca_Buttons.ClientControls.InsertRange(0, moveButtons);
				else                  ca_Buttons.ClientControls = ca_Buttons.ClientControls.Remove(moveButtons);
				
				InvokeSmart(new EventHandler(UpdateControl));
				
				if(ShowMoveButtonsChanged != null)  ShowMoveButtonsChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler ShowMoveButtonsChanged;

		/// <summary>
		/// MLC design of the current result. The getter returns the result's design, or a fresh
		/// MlcData_None when there is no result. The setter maps null to MlcData_None and writes
		/// only into an existing result; without one the value is not kept, although the displays
		/// and button images are still refreshed.
		/// </summary>
		public MlcData MlcData
		{
			get
			{
				return PicketFenceData != null ? PicketFenceData.MlcData : MlcData_None.New;
			}
			private set
			{
				if(value == null) value = MlcData_None.New;
				if(value == MlcData) return;
				if(PicketFenceData != null)
				{
					PicketFenceData.MlcData = value; // only way to permanently assign the data to the image
					InvalidateClientControl();
				}
				UpdatePicketFenceData();
				bt_XXX_Update();
			}
		}
		
		/// <summary>
		/// Post-processing of the fitted lines in UpdatePicketFenceData(cs): Any keeps each fitted
		/// line, Parallel gives all lines the mean angle, and Equidistant additionally spaces them
		/// evenly between the first and last line.
		/// </summary>
		public LineAlignmentModes LineAlignmentMode
		{
			get
			{
				return LineAlignmentMode_;
			}
			set
			{
				if (!Enum.IsDefined(typeof(LineAlignmentModes), value))  value = LineAlignmentModes.Any;
				if(value == LineAlignmentMode_) return;
				
				LineAlignmentMode_ = value;
				
				InvalidateData();
				
				if(LineAlignmentModeChanged != null)  LineAlignmentModeChanged(this, EventArgs.Empty);
			}
		}
		public event EventHandler LineAlignmentModeChanged;
		
		public BitmapManagedRegistrationToCenterWinCtrl BitmapManagedRegistrationToCenterWinCtrl
		{
			get
			{
				return bmrc_Registrant;
			}
		}
		
		/// <summary>
		/// The picket fence bitmap is the registrant's registrant bitmap. Assigning it hands the
		/// bitmap to the registrant, whose BitmapManagedChanged event (forwarded below) resets
		/// frames, paths and the stored result. On failure the result is cleared and the exception
		/// is reported.
		/// </summary>
		public BitmapManaged BitmapManagedPicketFence
		{
			get
			{
				return bmrc_Registrant.BitmapManagedRegistrant;
			}
			set
			{
				if(BitmapManagedPicketFenceActive)  return;
				BitmapManagedPicketFenceActive = true;
				
				try
				{
					bmrc_Registrant.Assign(value);
				}
				catch(Exception exc)
				{
					PicketFenceData = null;
					ExceptionRequest(GetType().Name + ".UpdateData: Exception bitmap data.", exc);
				}
				finally
				{
					BitmapManagedPicketFenceActive = false;
				}
			}
		}
		public event EventHandler BitmapManagedPicketFenceChanged
		{
			add
			{
				bmrc_Registrant.BitmapManagedChanged += value;
			}
			remove
			{
				bmrc_Registrant.BitmapManagedChanged -= value;
			}
		}
		
		/// <summary>
		/// Returns a new translation object on every read, built from the current ColorChannel;
		/// UpdatePicketFenceData(cs) reads it once per analysis.
		/// </summary>
		public BitmapColorTranslation BitmapColorTranslation
		{
			get
			{
				return new BitmapColorTranslationFromColorChannel(ColorChannel);
			}
		}
		
		/// <summary>
		/// Setting the value re-runs the analysis and moves the sensitivity slider. The guard is
		/// set before the slider is moved because the slider's change handlers call back into this
		/// setter; they check the guard and return.
		/// </summary>
		public double RegressionPointsRelative
		{
			get
			{
				return RegressionPointsRelative_;
			}
			set
			{
				if(RegressionPointsRelativeActive || RegressionPointsRelative_ == value)  return;
				RegressionPointsRelativeActive = true;
				
				try
				{
					RegressionPointsRelative_ = value;
					InvalidateData();
					tb_RegressionPointsRelative.Values = RegressionPointsRelativeToSliderValue(RegressionPointsRelative_);
				}
				finally
				{
					RegressionPointsRelativeActive = false;
				}
			}
		}
		
		/// <summary>
		/// Any change re-runs the analysis; the cutoff menu offers values from 0 to 40%.
		/// </summary>
		public double MinMaxCutoffRelative
		{
			get
			{
				return MinMaxCutoffRelative_;
			}
			set
			{
				if(MinMaxCutoffRelative_ == value) return;
				
				MinMaxCutoffRelative_ = value;
				
				InvalidateData();
			}
		}
		
		#endregion

		#region Methods

		#region Updating
		
		/// <summary>
		/// Does no analysis itself. It invalidates the registrant's projected image, and the
		/// registrant later raises BitmapManagedRegistrantProjectedEventInvoked, whose handler
		/// calls UpdateData. Several settings can therefore be changed in a row before the analysis
		/// runs.
		/// </summary>
		private void InvalidateData()
		{
			bmrc_Registrant.InvalidateBitmapManagedRegistrantProjected();
		}
		
		/// <summary>
		/// Runs the analysis with the configured automatic correction mode.
		/// </summary>
		private void UpdateData()
		{
			UpdateData(LineRegistrationMode, LineRegistrationDeleteFiducials);
		}
		/// <summary>
		/// Full analysis pass. It re-spreads the paths if the frame was flagged and analyses with a
		/// copy of the displayed coordinate system. Optionally it rotates that copy so the chosen
		/// beam lines become vertical, installs it and analyses again. Finally it stores the result
		/// and reports detection problems. Any exception clears the result.
		/// </summary>
		private void UpdateData(LineRegistrationModes LineRegistrationMode, bool LineRegistrationDeleteFiducials)
		{
			try
			{
				if(BitmapManagedAnalysisPathFrameInvalidated)
				{
					UpdateBitmapManagedAnalysisPathFrame();
					// Voids the registrant's pending invalidation, since the current pass already
					// uses the rebuilt paths.
					bmrc_Registrant.VoidInvalidationBitmapManagedRegistrantProjected();
				}
				// Works on a copy, so the rotation below does not touch the registrant's
				// coordinate system until it is assigned back as a whole.
				CoordinateSystemF cs = bmrc_Registrant.CoordinateSystemRegistrationDisplayed.CloneSmart();
				PicketFenceData picf = UpdatePicketFenceData(cs);
				int LinesLength = picf.Lines.LengthSafe();
				if(LineRegistrationMode != LineRegistrationModes.None && LinesLength > 0) // LineRegistration correction modes
				{
					int lineStartIdx = -1;
					int lineStopIdx  = -2; // invalid value, lineStopIdx < lineStartIdx
					switch(LineRegistrationMode)
					{
						// LineAverage averages over all lines; LeftLine and RightLine use only the
						// first or the last line.
						case LineRegistrationModes.LineAverage :
							lineStartIdx       = 0;
							lineStopIdx        = LinesLength-1;
							break;
						case LineRegistrationModes.LeftLine :
							lineStartIdx       = 0;
							lineStopIdx        = 0;
							break;
						case LineRegistrationModes.RightLine :
							lineStartIdx       = LinesLength-1;
							lineStopIdx        = LinesLength-1;
							break;
						// CenterLine uses the middle line for an odd count and the two middle
						// lines for an even count: 5 lines give indices 2..2, and 4 lines give
						// 1..2.
						case LineRegistrationModes.CenterLine:
							lineStopIdx        = LinesLength/2;
							lineStartIdx       = LinesLength % 2 == 0 ? lineStopIdx -1 : lineStopIdx;
							break;
					}
					
					// frame of analyzed data
					RectangleF rf = BitmapManagedAnalysisPathFrame;
					// The row through the frame's center is where each line's X is measured; the
					// mean of these X values becomes the pivot of the rotation.
					PointF ptCenter = rf.MiddleCenter();
					PointF ptIso    = PointF.Empty;
					
					// iteration 
					double rotAngleDeg = 0;
					float vx_IsoSum    = 0;
					for(int ix = lineStartIdx; ix <= lineStopIdx; ix++) 
					{
						// Example: lines at -88°, -90° and -93° give deviations of 2, 0 and -3,
						// with a mean of -1/3°, so the coordinate system is rotated by +1/3° about
						// the pivot.
						rotAngleDeg += RangeAngleDegPeriod.PeriodicValueInRange(picf.Lines[ix].AngleDeg - AngleDeg0); // the average angle of the lines must be a very good reference for the correction angle (if < 90°), because of periodic mean derivation
						vx_IsoSum  += picf.Lines[ix].XfromY(ptCenter.Y);
					}
					// The divisor is the number of lines in the chosen index range.
					rotAngleDeg /= lineStopIdx - lineStartIdx+ 1;
					vx_IsoSum   /= lineStopIdx - lineStartIdx+ 1;
					
					// now rotate the image to its registration
					ptIso = new PointF(vx_IsoSum, ptCenter.Y);
					// Rotating by the negative mean deviation turns the selected lines to vertical
					// around a point that lies on them, so their position on the center row is
					// kept.
					cs.RotateAt(-rotAngleDeg.ToFloat(), ptIso);
					
					
					// Installing the corrected system in the registrant changes the display, and
					// the second call analyses the image in the corrected geometry.
					bmrc_Registrant.ImageRegistrationWinCtrl.CoordinateSystemRegistration = cs;
					picf = UpdatePicketFenceData(cs);
				}
				
				// Assigned through the property, which tags the bitmap, refreshes the displays and
				// raises PicketFenceDataChanged.
				PicketFenceData = picf;
				
				// Extrema counts per profile for the chosen polarity. Equal nonzero counts raise
				// no message. All-zero counts report that detection failed. Unequal counts report
				// the smallest and largest, because lines are built only from the count common to
				// all profiles.
				int[] pxlns = picf.Profiles.Convert(almmx => (UseDarkColor ? almmx.MinData : almmx.MaxData).Length);
				int    pxlnMin = pxlns.Min();
				int    pxlnMax = pxlns.Max();
				
				if(pxlnMin == pxlnMax)
				{
					if(pxlnMin == 0)  ProgressStatusRequest("Beam line detection failed - no points found (" + ColorChannel.DisplayName() + ", " + (UseDarkColor ? "dark on bright" : "bright on dark") + " background).");
				}
				else ProgressStatusRequest("Beam line detection point mismatch, inner count = " + pxlnMin.ToString() + ", outer count = " + pxlnMax.ToString() + ".");
				UpdateLabel();					
			}
			catch(Exception exc)
			{
				PicketFenceData = null;
				ExceptionRequest(GetType().Name + ".UpdateData: Exception determining Picket Fence data.", exc);
			}
		}
		
		private void InvalidateClientControl()
		{
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Invalidate();
		}
		

		/// <summary>
		/// Builds a new result for coordinate system cs without changing this control's state. For
		/// every path it samples the chosen channel, averaged across the path width, at each path
		/// point inside the frame's X range, and finds local extrema. It then joins the n-th
		/// extremum of each path into beam line n, applies the alignment mode and measures the line
		/// spacing on the iso center row.
		/// </summary>
		private PicketFenceData UpdatePicketFenceData(CoordinateSystemF cs)
		{// can not be invalidated
			BitmapColorTranslation bitmapColorTranslation = BitmapColorTranslation;
			BitmapManaged bmg = BitmapManagedPicketFence;
			
			IBitmap64 bitmap64 = bmg.Bitmap64;
			Rectangle bitmap64_Rectangle = bitmap64.Size.ToRectangle();
			
			// region of the bitmap that is analyzed
			RectangleF BitmapManagedAnalysisPathFrame = this.BitmapManagedAnalysisPathFrame;
			
			
			PicketFenceData PicketFenceData                = new PicketFenceData();
			// The result keeps its own copies of bitmap, paths and coordinate system, so later
			// edits to the live objects do not change it.
			PicketFenceData.BitmapManaged         = bmg.CloneSmart();
			PicketFenceData.Color                  = ColorChannel;
			PicketFenceData.UseDarkColor	       = UseDarkColor;
			// The iso center at analysis time is recorded; painting uses its Y for the beam labels
			// when there are fewer than two paths.
			PicketFenceData.IsoCenterMachine       = IsoCenter;
			PicketFenceData.ProfilePath 	       = BitmapManagedAnalysisPath.Convert(bpsx => new BitmapPathSelector(bpsx));
			PicketFenceData.Profiles               = new ArrayLocalMinMax[PicketFenceData.ProfilePath.Length];
			PicketFenceData.CoordinateSystem       = cs.CloneSmart();
			PicketFenceData.BitmapReferenceFrame   = BitmapManagedAnalysisPathFrame;
			PicketFenceData.MlcData                = MlcData;
			
			double regressionPointsRelative = this.RegressionPointsRelative;
			ArrayLocalMinMax.ConsolidationModes alminMode = ConsolidationMode;
			
			// Path points outside the frame's horizontal range are dropped before sampling.
			IRangeScalar BitmapManagedAnalysisPathFrame_RangeX = PicketFenceData.BitmapReferenceFrame.RangeX();
			PointF pt_bmp64_NormalDir = PointF.Empty;
			for(int ix = 0; ix < PicketFenceData.ProfilePath.Length; ix++)
			{
				PointF[]	bmp64_PathE  = PicketFenceData.ProfilePath[ix].PathPointsPixel.Filter(px => BitmapManagedAnalysisPathFrame_RangeX.Includes(px.X));
				float bmp64_PathLength = PicketFenceData.ProfilePath[ix].PathRangeWidth;
				// Offset vector across the first segment of the path, in bitmap coordinates, with
				// its length set by the path width. Both ends are mapped through cs and
				// subtracted, so rotation and scaling of the registration are included.
				// BitmapLineStatistics averages along this vector.
				pt_bmp64_NormalDir            = cs.FromOrg(PicketFenceData.ProfilePath[ix].Path.Lines[0].NormalLeft.NormSqrTo(bmp64_PathLength).Add(PicketFenceData.ProfilePath[ix].Path.Lines[0].p1)).Subtract(cs.FromOrg(PicketFenceData.ProfilePath[ix].Path.Lines[0].p1));
				
				
				// sample values including path width
				double[] bmp64Uncut_PathE    = bmp64_PathE.Convert(px => (double)px.X);
				// Produces one value per remaining path point. The point is mapped into bitmap
				// pixels; if it lies inside the bitmap, the average of the chosen channel along
				// the offset vector is taken, and points outside give NaN. The paired X values
				// come from the path coordinates, not from the bitmap.
				double[] aerr                = bmp64_PathE.Convert(delegate(PointF px, int pxIdx)
				{
					PointF pt_bmp64  = cs.FromOrg(px);
					Point pt_bmp64_ = pt_bmp64.ToPoint();
					return bitmap64_Rectangle.Contains(pt_bmp64_)?  new BitmapLineStatistics(bitmap64, pt_bmp64_, pt_bmp64_NormalDir, false, new [] {bitmapColorTranslation}).ColorStatistics.ToObjectArray()[0].Ave : double.NaN;
				});
				
				// Both cut arguments get the same count: the relative value times the sample
				// count, converted to int. Example: 0.015 × 1000 samples gives 15.
				int cutStart    = (regressionPointsRelative * bmp64Uncut_PathE.Length).ToInt();
				int cutEnd      = (regressionPointsRelative * bmp64Uncut_PathE.Length).ToInt();
				PicketFenceData.Profiles[ix] = new ArrayLocalMinMax(bmp64Uncut_PathE, aerr, cutStart, cutEnd, alminMode, (IRangeScalar)null, MinMaxCutoffRelative);
			}
			// The number of lines is the smallest extrema count over all profiles, taken from
			// minima or maxima according to UseDarkColor_. Example: counts of 7, 8 and 7 give 7
			// lines, and the extra extremum of the second path is ignored.
			int MinData_Length = PicketFenceData.Profiles.Convert(almmx => almmx.MinData.LengthSafe()).Min();
			int MaxData_Length = PicketFenceData.Profiles.Convert(almmx => almmx.MaxData.LengthSafe()).Min();
			
			int LevelsNumber         = UseDarkColor_ ? MinData_Length : MaxData_Length;
			
			
			List<PointF>  lpf = new List<PointF>();
			List<PointF[]> PointsInPix = new List<PointF[]>();
			List<LineF> ls = new List<LineF>();
			// Level levi collects the levi-th extremum of each profile as the point (extremum X,
			// path Y). A level with fewer than two points produces no line.
			for(int levi = 0; levi < LevelsNumber; levi++) // extrema
			{
				lpf.Clear();
				for(int profi = 0; profi < PicketFenceData.Profiles.Length; profi++) // path
				{
					ArrayLocalMinMax almx = PicketFenceData.Profiles[profi];
					ArrayLocalMinMax.MinMaxData[] mmds = UseDarkColor_ ? almx.MinData : almx.MaxData;
					if(mmds.LengthSafe() > 0)
					{
						BitmapPathSelector bpscache  = PicketFenceData.ProfilePath[profi];
						lpf.Add(new PointF(mmds[levi].x.ToFloat(), bpscache.Path.Points[0].Y));
					}
				}
				if(lpf.Count > 1) 
				{
					PointsInPix.Add(lpf.ToArray());
					// The line is fitted through the collected points by the LineF constructor,
					// which also receives the iso center and the bitmap height.
					ls.Add(new LineF(IsoCenter,bitmap64_Rectangle.Height,HorizontalAlignment.Center, PointsInPix[PointsInPix.Count-1]));
				}
			}
			
			
			PicketFenceData.LinePointsDetected     = PointsInPix.ToArray();
			PicketFenceData.Lines				   = ls.ToArray();
			
			switch(LineAlignmentMode)
			{
				case LineAlignmentModes.Parallel:
					ls.Clear();
					// Mean deviation angle of all fitted lines, wrapped as in UpdateData, then
					// shifted back by AngleDeg0 to an absolute angle.
					float alphaFirst = AngleDeg0 + new ArrayStatistics(( PicketFenceData.Lines.Convert(lx => RangeAngleDegPeriod.PeriodicValueInRange(lx.AngleDeg - AngleDeg0)))).Ave.ToFloat();
					// Each line is rebuilt with the common angle through the point where the
					// fitted line crosses IsoCenter.X, and keeps its detected points.
					for(int ix = 0; ix < LevelsNumber; ix++)
					{
						ls.Add(new LineF(new PointF(IsoCenter.X, PicketFenceData.Lines[ix].YfromX(IsoCenter.X)), bitmap64_Rectangle.Height, HorizontalAlignment.Center, alphaFirst, PicketFenceData.LinePointsDetected[ix]));
					}
					PicketFenceData.Lines = ls.ToArray();
					break;
				case LineAlignmentModes.Equidistant:
					ls.Clear();
					float alpha = AngleDeg0 + new ArrayStatistics(( PicketFenceData.Lines.Convert(lx => RangeAngleDegPeriod.PeriodicValueInRange(lx.AngleDeg - AngleDeg0)))).Ave.ToFloat();
					// The first and last lines get the mean angle through their crossings at
					// IsoCenter.X; the lines between them are placed by linear interpolation of
					// both end points.
					LineF lsFirst = new LineF(new PointF(IsoCenter.X, PicketFenceData.Lines[0].YfromX(IsoCenter.X)), bitmap64_Rectangle.Height, HorizontalAlignment.Center, alpha, PicketFenceData.LinePointsDetected[0]);
					LineF lsLast = new LineF(new PointF(IsoCenter.X, PicketFenceData.Lines[LevelsNumber-1].YfromX(IsoCenter.X)), bitmap64_Rectangle.Height, HorizontalAlignment.Center, alpha , PicketFenceData.LinePointsDetected[LevelsNumber-1]);
					ls.Add(lsFirst);
					float fx = 1f/(LevelsNumber-1);
					
					for(int ix = 1; ix < LevelsNumber-1; ix++)
					{
						ls.Add(new LineF(new [] {lsFirst.p1.Combine(lsLast.p1, ix * fx), lsFirst.p2.Combine(lsLast.p2, ix * fx)}));
					}
					ls.Add(lsLast);
					PicketFenceData.Lines = ls.ToArray();
					
					break;
				default: break;
			}
			
			
			// Distances between neighbouring lines along the iso center row, each computed as the
			// next line's X minus the previous one's. Example: lines crossing at x = 100, 150 and
			// 205 give [50, 55]. With one line or none, the distances are null.
			if(PicketFenceData.Lines.LengthSafe() > 1)
			{
				PointF pt_Y    = this.IsoCenter;
				float vx       = ls[0].XfromY(pt_Y.Y);
				float vx_Next;
				PicketFenceData.LineDistanceAtIsoCenter =      new float[PicketFenceData.Lines.Length-1] ;
				for(int i=0; i<PicketFenceData.LineDistanceAtIsoCenter.Length; i++)
				{
					vx_Next   = vx;
					vx        = ls[i + 1].XfromY(pt_Y.Y);
					PicketFenceData.LineDistanceAtIsoCenter[i] = vx - vx_Next;
				}
			}
			else   PicketFenceData.LineDistanceAtIsoCenter = null;
			
			return PicketFenceData;
		}
		
		/// <summary>
		/// Copies the stored result into the read-only displays: the spacing statistics, the
		/// 1-based leaf index range, the beam counts of the first two profiles, and the statistics
		/// of line angles relative to AngleDeg0. Without a result every display shows NaN or N/A.
		/// </summary>
		private void UpdatePicketFenceData()
		{ // after invalidation of BitmapManagedRegistrantProjected
			if(PicketFenceData_ != null)
			{
				ArrayStatistics linesDistancesMmStats = new ArrayStatistics(PicketFenceData_.LineDistanceAtIsoCenter.Convert(fx => (double)fx));
				aun_LineDistanceMin.Value = linesDistancesMmStats.Min;
				aun_LineDistanceMax.Value = linesDistancesMmStats.Max;
				aun_LineDistanceAve.Value = linesDistancesMmStats.Ave;
				
				RangeScalar<int> idxs = PicketFenceData_.LeafIndexRange;
				// Leaf indices are zero-based in LeafIndexRange and shown starting from 1; a range
				// of 0..59 appears as 1-60.
				tbe_LeafMinMax.Text = idxs != null? (idxs.Min+1).ToString() + "-" + (idxs.Max+1).ToString() : "N/A";
				// Shows the extrema count of the first and of the second profile, joined by a
				// dash, for the polarity chosen by UseDarkColor.
				tbe_BeamMinMax.Text =  (UseDarkColor ? PicketFenceData_.Profiles[0].MinData : PicketFenceData_.Profiles[0].MaxData).Length.ToString() + "-" + (UseDarkColor ? PicketFenceData_.Profiles[1].MinData : PicketFenceData_.Profiles[1].MaxData).Length.ToString();
				
				ArrayStatistics linesAnglesDegStats = new ArrayStatistics(PicketFenceData_.Lines.Convert(lx => RangeAngleDegPeriod.PeriodicValueInRange(lx.AngleDeg - AngleDeg0)));
				un_LineAngleMin.Value     = linesAnglesDegStats.Min;
				un_LineAngleMax.Value     = linesAnglesDegStats.Max;
				un_LineAngleAve.Value     = linesAnglesDegStats.Ave;
			}
			else
			{
				aun_LineDistanceMin.Value = double.NaN;
				aun_LineDistanceMax.Value = double.NaN;
				aun_LineDistanceAve.Value = double.NaN;
				un_LineAngleMin.Value     = double.NaN; 
				un_LineAngleMax.Value     = double.NaN; 
				un_LineAngleAve.Value     = double.NaN;
				tbe_LeafMinMax.Text       = "N/A";
				tbe_BeamMinMax.Text       = "N/A";
			}
		}
		
		#endregion Updating

		#region Analysis path
		
		/// <summary>
		/// Selectors appear on the image surface only when path display is on and a bitmap is
		/// loaded.
		/// </summary>
		private void UpdateBitmapManagedAnalysisPath_ClientControl()
		{
			UpdateBitmapManagedAnalysisPath_ClientControl(ShowBitmapManagedAnalysisPath && BitmapManagedPicketFence.IsNotNullOrEmpty());
		}
		/// <summary>
		/// Attaches every selector to the image surface, or detaches all of them when Assign is
		/// false, then repaints the surface. Does nothing when there are no paths.
		/// </summary>
		private void UpdateBitmapManagedAnalysisPath_ClientControl(bool Assign)
		{
			if(!BitmapManagedAnalysisPath_.IsNullOrEmpty())
			{	
				Control ClientControl = bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl;
				Control ClientControlAssign = Assign? ClientControl : null;
				BitmapManagedAnalysisPath_.Iterate(bpsx => bpsx.ClientControl = ClientControlAssign);
				ClientControl.Invalidate();
			}
		}
		/// <summary>
		/// Styles every path: dragging is disabled, since UpdateBitmapManagedAnalysisPathFrame
		/// places the paths. Each path also gets oval markers, the image area's current stretch
		/// factor and the current path width.
		/// </summary>
		private void UpdateBitmapManagedAnalysisPath()
		{
			if(!BitmapManagedAnalysisPath_.IsNullOrEmpty())
			{
				float path_CachePathLength = PathRangeWidth; // average for a couple of millimetres
				for(int ix = 0; ix < BitmapManagedAnalysisPath_.Length; ix++)
				{
					BitmapManagedAnalysisPath_[ix].PathDraggingAllowed = false;
					BitmapManagedAnalysisPath_[ix].Shape                        = BitmapPathSelector.Shapes.FillOval;
					BitmapManagedAnalysisPath_[ix].StretchFactor                = bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
					BitmapManagedAnalysisPath_[ix].PathRangeWidth               = path_CachePathLength;
				}
			}
		}
		/// <summary>
		/// Only marks the frame for rebuilding and schedules an analysis; the rebuild itself
		/// happens in UpdateData.
		/// </summary>
		private void InvalidateBitmapManagedAnalysisPathFrame()
		{ // things with the offset of BitmapManagedAnalysisPath
			BitmapManagedAnalysisPathFrameInvalidated = true;
			InvalidateData();
		}
		/// <summary>
		/// Applies the frame layout to the live paths.
		/// </summary>
		private void UpdateBitmapManagedAnalysisPathFrame()
		{
			UpdateBitmapManagedAnalysisPathFrame(BitmapManagedAnalysisPath);
		}
		/// <summary>
		/// Spreads the given paths over the frame. The frame's vertical range is narrowed by half
		/// the path width at each end so the averaging bands stay inside, then divided into one
		/// node per path. Each path becomes an open two-point line from the frame's left edge to
		/// its right edge at its node's Y. The flag is cleared even for null input.
		/// </summary>
		private void UpdateBitmapManagedAnalysisPathFrame(BitmapPathSelector[] BitmapManagedAnalysisPath)
		{
			BitmapManagedAnalysisPathFrameInvalidated = false;
			if(BitmapManagedAnalysisPath != null)
			{
				double   offsetPathExt =  0.5 * PathRangeWidth;

				RectangleF rf         = this.BitmapManagedAnalysisPathFrame;
				
				float[] horLines       = rf.RangeY().Extend(-offsetPathExt, -offsetPathExt).ToNodes(BitmapManagedAnalysisPath.Length).Convert(dx => dx.ToFloat());
				for(int ix = 0; ix < BitmapManagedAnalysisPath.Length; ix++)
				{
					BitmapManagedAnalysisPath[ix].Path                          = new PolygonF(new [] {new PointF(rf.Left,  horLines[ix]), 
					                                                                           new PointF(rf.Right, horLines[ix])}) 
					{Closed = false};
				}
			}
		}
		#endregion
		
		
		/// <summary>
		/// The watched units are the length unit of the current axis mode and the angle unit used
		/// by the angle displays.
		/// </summary>
		private void UpdateUnitsWatched()
		{
			UnitsWatched = new IUnitId[] {AxisUnitMode.ToUnitId(), UnitId.Angle};
		}
		
		/// <summary>
		/// Sets the fixed tool tips of the result displays and sliders; the angle tips end with the
		/// line alignment mode current at the time of the call.
		/// </summary>
		private void UpdateToolTip()
		{
			bcl_LeafMinMax   .ToolTip_Caption =   "Index range of leaves inside analysis region.";
			bcl_BeamMinMax   .ToolTip_Caption = "Minimum and maximum number of detected beam lines.";
			aun_LineDistanceMin.BaseControlLabelled.ToolTip_Caption = "Minimum distance between detected lines at isocenter location.\nThe isocenter is defined either by the fiducials or image center.";
			aun_LineDistanceMax.BaseControlLabelled.ToolTip_Caption = "Maximum distance between detected lines at isocenter location.\nThe isocenter is defined either by the fiducials or image center.";
			aun_LineDistanceAve.BaseControlLabelled.ToolTip_Caption = "Average distance between detected lines at isocenter location.\nThe isocenter is defined either by the fiducials or image center.";
			
			rs_PathEnvelope.ToolTip_Caption      = "Range of the horizontal and vertical positions of the analysis lines.";
			ds_PathRange.   ToolTip_Caption      = "Vertical averaging range of the analysis lines.";
			string tipDet = "\n\nBeam line alignment: " + LineAlignmentMode.DisplayName().CapitalizeFirst();
			un_LineAngleMin.BaseControlLabelled.ToolTip_Caption       = "Minimum angle of the detected beam lines." + tipDet;
			un_LineAngleMax.BaseControlLabelled.ToolTip_Caption       = "Maximum angle of the detected beam lines." + tipDet;
			un_LineAngleAve.BaseControlLabelled.ToolTip_Caption       = "Average angle of the detected beam lines." + tipDet;
		}
		/// <summary>
		/// Writes the label above the image. Its text shows the overlay stretch factor times the
		/// registrant stretch factor. Its tool tip shows the registration offset in pixels and,
		/// when a reference bitmap is loaded, in length units via that bitmap's resolution, plus
		/// the registration angle. Errors are reported, not thrown.
		/// </summary>
		private void UpdateLabel()
		{
			try
			{
				CoordinateSystemF cs   = bmrc_Registrant.ImageRegistrationWinCtrl.CoordinateSystemRegistration;
				
				IUnitCast ucPix = UnitSystem[UnitId.PixelSiOnly].Standard;
				IUnitCast ucLen = UnitSystem[UnitId.Length].Standard;
				BitmapManaged bmg = bmrc_Registrant.BitmapManagedReference;
				PointF bmrResolutiononDpi = bmg.IsNotNullOrEmpty()? bmg.Resolution : PointF.Empty; // needed for ToLength

				bmrc_Registrant.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant.Text    = txt_RegistrantLabel + " - " + ImageToolBase.ToStringConverter_StretchFactor(bmrc_Registrant.ImageRegistrationWinCtrl.StretchFactorOverlay.Multiply(bmrc_Registrant.ImageRegistrationWinCtrl.StretchFactorRegistrant));
				bmrc_Registrant.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant.ToolTip_Caption =
				"Picket fence image registration and analysis\n" +
				"Offset = " + ImageToolBase.ToStringConverter_Point(cs.Vector0, ucPix) + " = " +  (bmg.IsNotNullOrEmpty()   ? ImageToolBase.ToStringConverter_Point(cs.Vector0.ToLength(bmrResolutiononDpi), ucLen) : string.Empty) + "\nAngle = " + Unit.UnitStringFromSI(cs.AngleDegX, UnitSystem[UnitId.Angle].Standard);
			}
			catch(Exception exc)
			{
				ExceptionRequest(GetType().Name + ".UpdateLabel: Exception updating chart label and tool tip.", exc);
			}
		}
		
		#endregion Methods

		#region GUI
		
		private bool UpdateControlActive  = false;
		/// <summary>
		/// Lays the control out from the bottom up: the row of result displays at the bottom, the
		/// path sliders above it when shown, and the registrant filling the remaining top area.
		/// Hidden controls are moved to pageNextPos, beyond the right edge, rather than made
		/// invisible. A guard prevents recursion when resizing children raises size events.
		/// </summary>
		private void UpdateControl()
		{
			if(UpdateControlActive)  return;
			UpdateControlActive		= true;
			
			try
			{
				// Off-screen position 500 pixels to the right of this control, used to hide
				// controls.
				Point pageNextPos = new Point(Right + 500, 0);
				
				Size ctrlBtSize = DrawingFormsExtensions.Inflate(BaseControl.ComboBoxItemIconSize.ToSize(), BaseControl.ButtonImagePadding);
				ca_Buttons.Size = new Size(ctrlBtSize.Width * ca_Buttons.ClientControls.Length, ctrlBtSize.Height);
				
				int height_BP = ClientRectangle.Bottom;
				// Width for the leaf and beam boxes: the widest of a sample range text and the two
				// labels, plus 20%.
				Size pnl_ressousumction = new Size((CreateGraphics().MeasureStringMax(new [] {"123-345", bcl_LeafMinMax.Text, bcl_BeamMinMax.Text}, tbe_LeafMinMax.Font).Width * 1.2f).ToIntMax(), ClientRectangle.Height);
				bcl_LeafMinMax .Size = pnl_ressousumction;
				bcl_BeamMinMax .Size = pnl_ressousumction;
				// The six number displays share the remaining width: client width minus the two
				// boxes and seven gaps, divided by six.
				Size nun_Size  = new Size(((ClientRectangle.Width - (2*pnl_ressousumction.Width + 7*dX))/6f).ToInt(), ClientRectangle.Height);
				aun_LineDistanceMin.Size  = nun_Size;
				aun_LineDistanceMax.Size  = nun_Size;
				aun_LineDistanceAve.Size  = nun_Size;
				un_LineAngleMin.Size      = nun_Size;
				un_LineAngleMax.Size      = nun_Size;
				un_LineAngleAve.Size      = nun_Size;
				// Top of the bottom row: the client bottom minus the tallest of the boxes and
				// distance displays.
				int height_High = ClientRectangle.Bottom - bcl_LeafMinMax.Height.Max(bcl_BeamMinMax.Height, aun_LineDistanceMin.Height, aun_LineDistanceMax.Height);
				bcl_LeafMinMax .Location = new Point(ClientRectangle.Left, height_High);
				bcl_BeamMinMax .Location = new Point(bcl_LeafMinMax.Right + dX, height_High);
				aun_LineDistanceMin.Location  = new Point(bcl_BeamMinMax.Right  + dX, height_High);
				aun_LineDistanceMax.Location  = new Point(aun_LineDistanceMin.Right  + dX, height_High);
				aun_LineDistanceAve.Location  = new Point(aun_LineDistanceMax.Right  + dX, height_High);
				un_LineAngleMin.Location   = new Point(aun_LineDistanceAve.Right + dX, height_High);
				un_LineAngleMax.Location   = new Point(un_LineAngleMin.Right + dX, height_High);
				un_LineAngleAve.Location   = new Point(un_LineAngleMax.Right + dX, height_High);
				height_BP = height_High - dY;
				
				if(ShowBitmapManagedAnalysisPathControl && ClientRectangle.Width > ClientRectangle_WidthMin)
				{
					ds_PathRange.Width = ClientRectangle.Width;
					tb_RegressionPointsRelative.Width = ClientRectangle.Width;
					if(ClientRectangle.Width >= ds_PathRange.Width)
					{
						// Width for the frame slider: what is left after the path width slider, a
						// gap and, when shown, the sensitivity slider plus another gap.
						int width_BP = ClientRectangle.Width - (ds_PathRange.Width + dX + (ShowSensitivitySlider ? tb_RegressionPointsRelative.Width + dX : 0));
						// Split ratio that lines up the slider's splitter with the right edge of
						// the leaf and beam boxes in the row below.
						float ratio_high = ((float)(bcl_LeafMinMax.Width + dX + bcl_BeamMinMax.Width))/width_BP;
						rs_PathEnvelope.Size  = new Size(width_BP, ClientRectangle.Height);
						rs_PathEnvelope.Location = new Point(ClientRectangle.Left, height_BP - rs_PathEnvelope.SizeUsed.Height);
						// If the ratio equals the current one, it is nudged by 0.0001 so that the
						// assignment differs from the current value.
						if( rs_PathEnvelope.SplitRatioHorizontal == ratio_high)  ratio_high += 0.0001f;
						rs_PathEnvelope.SplitRatioHorizontal = ratio_high;
						ds_PathRange.Height           = rs_PathEnvelope.SizeUsed.Height;
						ds_PathRange.Location         = new Point(rs_PathEnvelope.Right + dX, height_BP - ds_PathRange.Height);
						tb_RegressionPointsRelative.Height  = rs_PathEnvelope.SizeUsed.Height;
						tb_RegressionPointsRelative.Location   = ShowSensitivitySlider ?  new Point(ds_PathRange.Right + dX, height_BP - tb_RegressionPointsRelative.Height ) : pageNextPos;
						height_BP = rs_PathEnvelope.Top - dY;
					}
					else
					{
						rs_PathEnvelope.Location      = pageNextPos;
						ds_PathRange.Location         = pageNextPos;
						tb_RegressionPointsRelative.Location  = pageNextPos;
					}
				}
				else
				{
					rs_PathEnvelope.Location      = pageNextPos;
					ds_PathRange.Location         = pageNextPos;
				}
				
				// The registrant gets the full width and everything above the highest control
				// placed so far.
				bmrc_Registrant.Size = new Size(ClientRectangle.Width, height_BP - ClientRectangle.Top);
			}
			catch(Exception exc)
			{
				ExceptionRequest(GetType().Name + ".UpdateControl: Exception updating controls size and locations.", exc);
			}
			finally
			{
				UpdateControlActive		= false;
			}
		}
		private void UpdateControl(object sender, EventArgs args)
		{
			UpdateControl();
		}
		/// <summary>
		/// Builds the images and tool tips of the four strip buttons from the current settings,
		/// then assigns them on the UI thread through InvokeSmart, so setters can call it from any
		/// thread.
		/// </summary>
		private void bt_XXX_Update()
		{
			// The line registration icon gets a red-hued marker in its middle while an automatic
			// mode is active, and an empty overlay otherwise.
			Image img_LineRegistration    = Resources.Icons.PreDef.PicketFenceLineRegistration.ToBitmap(ComboBoxItemIconSize).Overlay(LineRegistrationMode == LineRegistrationModes.None? Resources.Icons.PreDef.Empty.ToBitmap(ComboBoxItemIconSize) : Resources.Icons.PreDef.New1Blue.ToBitmap(ComboBoxItemIconSize).TransformHue(Color.Blue, Color.Red), 0.6f, ContentAlignment.MiddleCenter);
			string        txt_LineRegistration    = "Correct image registration angle\nClick to correct average angle rotation.\nRight click to select other angle corrections or setup automated correction\n\nSelected: " + LineRegistrationMode.DisplayName().CapitalizeFirst();
			
			// Analysis options icon: the points variant when points are shown, a connecting-line
			// overlay when the path is shown, and the color channel icon in the lower left corner.
			Image img_BitmapManagedAnalysisPath        = ((ShowBitmapManagedAnalysisPoints)?    Resources.Icons.PreDef.PicketFenceGrayWithPoints : Resources.Icons.PreDef.PicketFenceGray).ToBitmap(ComboBoxItemIconSize);
			if(ShowBitmapManagedAnalysisPath)  img_BitmapManagedAnalysisPath = img_BitmapManagedAnalysisPath.Overlay(Resources.Icons.PreDef.PicketFencePointConnectingLine.ToBitmap(ComboBoxItemIconSize));
			img_BitmapManagedAnalysisPath               = img_BitmapManagedAnalysisPath.Overlay(ColorChannel.ToIcon().ToBitmap(ComboBoxItemIconSize), ComboBoxItemIconSize.ToSize().Stretch(0.5f), ContentAlignment.BottomLeft);
			string        txt_BitmapManagedAnalysisPath        = "Analysis options\nClick to change options.\n\nStatus: " + (ShowBitmapManagedAnalysisPath ? "Shown" : "Hidden");
			
			Image img_Update = Resources.Icons.PreDef.New1Blue.ToBitmap(ComboBoxItemIconSize);
			string txt_Update = "Update analysis data now";

			// MLC design status
			Image img_MlcData       = (MlcData is MlcData_None)? MlcData.Icon.ToBitmap(ComboBoxItemIconSize) : Resources.Icons.PreDef.MLC. ToBitmap(ComboBoxItemIconSize).MakeTransparent(0.5f).TransformHue(90f).TransformSaturation(ShowMlcDesign ? 1 : 0).Overlay(MlcData.Icon.ToBitmap(ComboBoxItemIconSize), ComboBoxItemIconSize.ToSize(), ContentAlignment.MiddleCenter);
			// The tool tip names the design and its leaf pair count, or N/A for MlcData_None.
			string   txt_MlcData    = "MLC template settings\n\nSelected: " + (MlcData is MlcData_None ? "N/A" : MlcData.Name + " (" + MlcData.LeafWidth_Length.ToString() + " pairs)");
			
			InvokeSmart(new EventHandler(delegate(object ss, EventArgs ee)
			       {
			       	bt_BitmapManagedAnalysisPath      .Image = img_BitmapManagedAnalysisPath;
			       	bt_BitmapManagedAnalysisPath      .ToolTip_Caption = txt_BitmapManagedAnalysisPath;
			       	
			       	bt_Update         .Image = img_Update;
			       	bt_Update         .ToolTip_Caption = txt_Update;
			       	
			       	bt_MlcData   .Image = img_MlcData;
			       	bt_MlcData   .ToolTip_Caption = txt_MlcData;
			       	
			       	bt_LineRegistration   .Image = img_LineRegistration;
			       	bt_LineRegistration   .ToolTip_Caption = txt_LineRegistration;
			       }));
		}
		private void bt_XXX_Update(object sender, EventArgs args)
		{
			bt_XXX_Update();
		}
		/// <summary>
		/// Repaints the image area control, unlike InvalidateClientControl, which repaints the
		/// registrant's client control; the color and width setters use this one.
		/// </summary>
		private void ClientControl_Invalidate()
		{
			bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ImageAreaControl.Invalidate();
		}
		
		/// <summary>
		/// Paints the result over the image. It draws every beam line across the displayed bitmap
		/// area, optionally the B-numbers and detected points, and, with a selected design and a
		/// reference bitmap, the MLC template. Coordinates are bitmap pixels scaled by the overlay
		/// stretch factor. Pens and brushes are created per paint and disposed.
		/// </summary>
		private void ClientControl_Paint(Graphics gr)
		{
			try
			{
				PicketFenceData        bIPfdr = this.PicketFenceData;
				
				MlcData mlcDataProject = this.MlcData;
				
				
				// Picket Fence data
				if(bIPfdr != null && ClientRectangle.Width > ClientRectangle_WidthMin)
				{
					{
						// path
						Color valueColor         = BasicsWinCtrl.ClassExtensions.ToColor(ColorChannel); 
						Brush  drawBrush = new SolidBrush(valueColor);
						Pen    drawLine  = new Pen(Beam_LineColor, Beam_LineWidth);
						PointF StretchFactor = this.bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
						{// beam lines
							// Displayed area in bitmap coordinates: the bitmap's corners mapped by
							// ToOrg and enclosed in an envelope, so the lines reach across a
							// rotated image.
							RectangleF RectangleDisplay = bmrc_Registrant.CoordinateSystemRegistrationDisplayed.ToOrg(BitmapManagedPicketFence.Size.ToSizeF().ToRectangleF().Points()).ToRectangleEnvelope();
							// Beam labels sit midway between the centers of the first two paths,
							// or on the iso center row when there are fewer than two paths.
							float     yVal = bIPfdr.ProfilePath.LengthSafe() > 1 ? 0.5f * (bIPfdr.ProfilePath[0].PathEnvelope.MiddleCenter().Y + bIPfdr.ProfilePath[1].PathEnvelope.MiddleCenter().Y) : bIPfdr.IsoCenterMachine.Y;
							bIPfdr.Lines.Iterate((lx,ix) => {gr.DrawLine(drawLine, lx.LineAcross(RectangleDisplay).Multiply(StretchFactor)); if(ShowBeamNumbers) gr.DrawString("B" + (ix+1).ToString(), FontLabel, drawBrush, new PointF(lx.XfromY(yVal), yVal).Multiply(StretchFactor).Add(2,0), 0, ContentAlignment.MiddleLeft);});
						}
						if(ShowBitmapManagedAnalysisPoints && bIPfdr.LinePointsDetected != null) {for(int inx = 0; inx < bIPfdr.LinePointsDetected.Length; inx++) bIPfdr.LinePointsDetected[inx].Iterate(px => gr.FillEllipse(drawBrush, px.Multiply(StretchFactor).ToRectangle(new SizeF(MarkerWidth, MarkerWidth), ContentAlignment.MiddleCenter)));}
						
						drawBrush.Dispose();
						drawLine.Dispose();
						
						if(ShowMlcDesign && mlcDataProject != null && !(mlcDataProject is MlcData_None) && bmrc_Registrant.BitmapManagedReference.IsNotNullOrEmpty())
						{// shown when an MLC design is selected
						    Pen drawEdge = new Pen(Mlc_ColorEdge, Mlc_LineWidth);
						    Pen drawMid = new Pen(Mlc_ColorCenter, Mlc_LineWidth){DashStyle = System.Drawing.Drawing2D.DashStyle.Dot};
						    Brush drawFill = new SolidBrush(Mlc_ColorFill);
							Brush drawTxt = ShowMlcLeafNumbers ?  new SolidBrush(Mlc_ColorText) : null;
						    RectangleF rb = bmrc_Registrant.BitmapManagedReferenceSelectionFrame.Frame;
							PointF rBmp64Res = bmrc_Registrant.BitmapManagedReference.Resolution;
							
							// MLC template geometry. ca, 0.3 × the frame width, is passed to
							// DrawMLC. The template is 1.1 × the reference frame width wide and as
							// tall as the total leaf width converted to pixels with the reference
							// bitmap's vertical resolution. It is centered on the reference iso
							// center and scaled to the display.
							float ca = rb.Width*0.3f;
							SizeF cs = new SizeF(rb.Width*1.1f, AxisUnitModes.Physical.FromAxisUnitValue(mlcDataProject.LeafWidthTotal_m, rBmp64Res.Y, RangeScalar.Null).ToFloat());
							RectangleF le = bmrc_Registrant.IsoCenterReference.ToRectangle(cs, ContentAlignment.MiddleCenter).Map(PointF.Empty, StretchFactor);
							FilmQaWinCtrl.MlcData.DrawMLC(gr, mlcDataProject.LeafWidth_m , ca, le, FontLabel, drawEdge, drawTxt, drawFill, drawMid, null);
							drawFill.Dispose();
							if(drawTxt != null) drawTxt.Dispose();
							drawEdge.Dispose();
							drawMid.Dispose();
						}
					}
				}
			}            
			catch(Exception exc)
			{
				ExceptionRequest(GetType().Name + ".ImageAreaWithAxisWinCtrl_Registrant_ClientControl_Paint: Exception drawing Picket Fence data.", exc);
			}
		}

		#endregion GUI

		#region Handling Properties Menu
		
		/// <summary>
		/// Appends the options submenu to tsic and returns how much tsic.Count grew. The submenu
		/// holds path and point display, control visibility, and the MLC and beam line colors and
		/// widths. Items are built from current values each time, with check marks reflecting the
		/// state.
		/// </summary>
		public int AddMenuItem_Options(ToolStripItemCollection tsic)
		{
			int tscnt = tsic.Count;

			ToolStripMenuItem tsmi_Options = BaseControl.ToolStripMenuItemNew(ToolStripMenuItemText_Options_Icon.ToBitmap(ToolStripMenuItemIconSize), ToolStripMenuItemText_Options);
			tsic.Add(tsmi_Options);
			
			#region ShowBitmapManagedAnalysisPath ShowBitmapManagedAnalysisPoints

			tsmi_Options.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.PicketFenceGray.ToBitmap(ToolStripMenuItemIconSize).Overlay(((ShowBitmapManagedAnalysisPath) ? Resources.Icons.PreDef.PicketFencePointConnectingLine : Resources.Icons.PreDef.Empty).ToBitmap(ToolStripMenuItemIconSize)), "Show analysis path", delegate(object ss, EventArgs ee) {ShowBitmapManagedAnalysisPath = !ShowBitmapManagedAnalysisPath;}, ShowBitmapManagedAnalysisPath));

			tsmi_Options.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(((ShowBitmapManagedAnalysisPoints) ?    Resources.Icons.PreDef.PicketFenceGrayWithPoints : Resources.Icons.PreDef.PicketFenceGray).ToBitmap(ToolStripMenuItemIconSize),    "Show analysis points", delegate(object ss, EventArgs ee) {ShowBitmapManagedAnalysisPoints = !ShowBitmapManagedAnalysisPoints;}, ShowBitmapManagedAnalysisPoints));
			#endregion
			#region ShowBitmapManagedAnalysisPathControl ShowSensitivitySlider

			ToolStripMenuItem tsmi_ShowOn = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.TrackBarHorizontal.ToBitmap(ToolStripMenuItemIconSize), "Show control");
			tsic.Add(tsmi_ShowOn);

			tsmi_ShowOn.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.TrackBarHorizontal.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(ShowBitmapManagedAnalysisPathControl ? 1 : 0f), "Show Analysis path control", delegate(object ss, EventArgs ee) {ShowBitmapManagedAnalysisPathControl = !ShowBitmapManagedAnalysisPathControl;}, ShowBitmapManagedAnalysisPathControl));
			// The sensitivity slider option is offered only while the path slider panel is shown,
			// because UpdateControl places that slider only then.
			if(ShowBitmapManagedAnalysisPathControl) // only if path control is shown
			tsmi_ShowOn.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.TrackBarHorizontal.ToBitmap(ToolStripMenuItemIconSize, RotateFlipType.Rotate90FlipNone).TransformSaturation(ShowSensitivitySlider ? 1 : 0f), "Show sensitivity slider", delegate(object ss, EventArgs ee) {ShowSensitivitySlider = !ShowSensitivitySlider;}, ShowSensitivitySlider));

			tsmi_ShowOn.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.MoveHorizontalVertical.ToBitmap(ToolStripMenuItemIconSize), "Show image move buttons", delegate(object ss, EventArgs ee) {ShowMoveButtons = !ShowMoveButtons;}, ShowMoveButtons));
			
			tsmi_Options.DropDownItems.Add(tsmi_ShowOn);
			#endregion
			
			tsmi_Options.DropDownItems.SeparatorAdd();
			#region MLC color
			
			// Color menu with the predefined colors and a dialog entry; its icon is the red box
			// hue-shifted to the current color.
			ToolStripMenuItem tsmi_Color = BaseControl.ToolStripMenuItemNew_ColorSelector(Resources.Icons.PreDef.BackBoxRedPlain.ToBitmap(ToolStripMenuItemIconSize).TransformHue(Color.Red, Mlc_Color), "MLC color", ~Mlc_ColorPreDef, Mlc_Color, delegate(object ss, EventArgs ee) {Mlc_Color = (ss as ColorToolStripMenuItem).Color;});
			tsmi_Color.DropDownItems.SeparatorAdd();
			tsmi_Color.DropDownItems.Add(BaseControl.ToolStripMenuItemNew_ColorDialog("Pick new color", ~Mlc_ColorPreDef, Mlc_Color, delegate(object ss, ColorEventArgs ee) {Mlc_Color = ee.Color;}));

			tsmi_Options.DropDownItems.Add(tsmi_Color);

			// MLC line width
			tsmi_Options.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(UnitNumberChartWinCtrl.LineWidth_PreDefImage(UnitNumberChartWinCtrl.LineWidth_PreDefIndex(Mlc_LineWidth, true), ToolStripMenuItemIconSize), "MLC line width", UnitNumberChartWinCtrl.LineWidth_PreDef.Convert((fx, ix) => BaseControl.ToolStripMenuItemNew(UnitNumberChartWinCtrl.LineWidth_PreDefImage(ix, ToolStripMenuItemIconSize), fx.ToString(), delegate(object ss, EventArgs ee) { Mlc_LineWidth = fx; }, Mlc_LineWidth == fx)) ) );

			#endregion MLC

			#region Beam line color
			
			ToolStripMenuItem tsmi_Color2 = BaseControl.ToolStripMenuItemNew_ColorSelector(Resources.Icons.PreDef.BackBoxRedPlain.ToBitmap(ToolStripMenuItemIconSize).TransformHue(Color.Red, Beam_LineColor), "Beam line color", ~Beam_ColorPreDef, Beam_LineColor, delegate(object ss, EventArgs ee) {Beam_LineColor = (ss as ColorToolStripMenuItem).Color;});
			tsmi_Color2.DropDownItems.SeparatorAdd();
			tsmi_Color2.DropDownItems.Add(BaseControl.ToolStripMenuItemNew_ColorDialog("Pick new color", ~Beam_ColorPreDef, Beam_LineColor, delegate(object ss, ColorEventArgs ee) {Beam_LineColor = ee.Color;}));

			tsmi_Options.DropDownItems.Add(tsmi_Color2);

			tsmi_Options.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(UnitNumberChartWinCtrl.LineWidth_PreDefImage(UnitNumberChartWinCtrl.LineWidth_PreDefIndex(Beam_LineWidth, true), ToolStripMenuItemIconSize), "Beam line width", UnitNumberChartWinCtrl.LineWidth_PreDef.Convert((fx, ix) => BaseControl.ToolStripMenuItemNew(UnitNumberChartWinCtrl.LineWidth_PreDefImage(ix, ToolStripMenuItemIconSize), fx.ToString(), delegate(object ss, EventArgs ee) { Beam_LineWidth = fx; }, Beam_LineWidth == fx)) ) );

			#endregion Color
			
			return tsic.Count - tscnt;
		}

		/// <summary>
		/// Adds a menu of predefined relative regression point values, each checked when it equals
		/// the current value. The title shows the current value as a percentage, for example 0.015
		/// as 1.5%.
		/// </summary>
		public int AddMenuItem_RegressionPointsRelative(ToolStripItemCollection tsic)
		{
			int tscnt    = tsic.Count;

			ToolStripMenuItem tsmi_relRegressionPoints = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Empty.ToBitmap(ToolStripMenuItemIconSize), "Relative number of regression points, " + RegressionPointsRelative.ToString("0.0%"));
			tsmi_relRegressionPoints.ToolTipText = "Number of points to analyse path for minima and maxima.\nFew points mean high sensitivity (more extrema will be found).\nMore points result into less sensitivity.\nDefault range: 1 - 5 %\n\nSelected: " + RegressionPointsRelative.ToString("0.0%");
			
			tsic.Add(tsmi_relRegressionPoints);
			RegressionPointsRelativePreDef.Convert(dx =>	BaseControl.ToolStripMenuItemNew(dx.ToString("0.0%"),
			                                                                                              delegate(object ss, EventArgs ee) {RegressionPointsRelative = dx;}, RegressionPointsRelative == dx)).AddTo(tsmi_relRegressionPoints);
			
			return tsic.Count - tscnt;
		}

		/// <summary>
		/// Adds the detection mode menu, listing every consolidation mode with its display name and
		/// description.
		/// </summary>
		public int AddMenuItem_ConsolidationMode(ToolStripItemCollection tsic)
		{
			int tscnt    = tsic.Count;

			tsic.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Empty.ToBitmap(ToolStripMenuItemIconSize), "Detection mode", ConsolidationModePreDef.Convert(cmx => BaseControl.ToolStripMenuItemNew(cmx.DisplayName(), delegate(object ss, EventArgs ee) {ConsolidationMode = cmx;}, ConsolidationMode == cmx, true, cmx.Description()))));

			return tsic.Count - tscnt;
		}

		#endregion


		#region Context Menu Methods

		/// <summary>
		/// Forwards subscriptions to the registrant's own context menu opening event.
		/// </summary>
		public event CancelEventHandler ContextMenuStrip_Registrant_Opening
		{
			add
			{
				bmrc_Registrant.ContextMenuStrip_Registrant_Opening += value;
			}
			remove
			{
				bmrc_Registrant.ContextMenuStrip_Registrant_Opening -= value;
			}
		}
		/// <summary>
		/// Raised at the end of building the analysis menu so a host can append its own items.
		/// </summary>
		public event CancelEventHandler ButtonAnalysisPath_ContextMenuStrip_Opening;
		
		private void ImageRegistrationWinCtrl_ContextMenuStrip_Tool_Opening(object sender, CancelEventArgs e)
		{
			ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
			ToolStripMenuItem tsmi_ShowOn = tsic[BaseControl.ToolStripItemIdxFromText("Tools shown", tsic)] as ToolStripMenuItem;
		}

		/// <summary>
		/// Rebuilds the analysis menu at each opening from current values: sensitivity, channel,
		/// polarity, alignment, detection mode, beam numbers, path count, path width and the
		/// options.
		/// </summary>
		private void bt_BitmapManagedAnalysisPath_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;

			tsic.Clear();

			AddMenuItem_RegressionPointsRelative(tsic);

			#region ColorChannel

			ToolStripMenuItem tsmi_ColorChannel = BaseControl.ToolStripMenuItemNew(ColorChannel.ToIcon().ToBitmap(ToolStripMenuItemIconSize), "Analysis color channel");
			tsmi_ColorChannel.ToolTipText = "Color used to analyse image data.\n\nSelected: " + ColorChannel.DisplayName() + " channel";
			
			tsic.Add(tsmi_ColorChannel);

			ColorChannelsPreDef.Convert(ccx => BaseControl.ToolStripMenuItemNew(ccx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), ccx.DisplayName().CapitalizeFirst(), delegate(object ss, EventArgs ee) { ColorChannel = ccx; }, ColorChannel == ccx)).AddTo(tsmi_ColorChannel);
			#endregion

			#region UseDarkColor
			tsic.Add(BaseControl.ToolStripMenuItemNew((UseDarkColor ? Resources.Icons.PreDef.PicketFenceGrayOnWhite : Resources.Icons.PreDef.PicketFenceGrayOnBlack).ToBitmap(ToolStripMenuItemIconSize), "Beam lines are " + (UseDarkColor ? "darker" : "brighter") + " than background", delegate(object ss, EventArgs ee) { UseDarkColor = !UseDarkColor; }));
			
			#endregion

			#region Alignment
			tsic.Add(BaseControl.ToolStripMenuItemNew(LineAlignmentMode.ToImage(ToolStripMenuItemIconSize), "Beam line alignment", (Enum.GetValues(typeof(LineAlignmentModes)) as LineAlignmentModes[]).Convert(lamx => BaseControl.ToolStripMenuItemNew(lamx.ToImage(ToolStripMenuItemIconSize), lamx.DisplayName().CapitalizeFirst(), delegate(object ss, EventArgs ee) { LineAlignmentMode = lamx; }, LineAlignmentMode == lamx))));
			
			#endregion
			
			AddMenuItem_ConsolidationMode(tsic);
			
			tsic.Add(BaseControl.ToolStripMenuItemNew("Show beam numbers", delegate(object ss, EventArgs ee) { ShowBeamNumbers = !ShowBeamNumbers; }, ShowBeamNumbers));
			
			tsic.SeparatorAdd() ;
			#region Number of analysis lines

			// Path counts 2, 3, 4 and 5 (ix + 2 for ix from 0 to 3).
			int[] bitmapManagedAnalysisPathLength_Range = new int[4].Assign(delegate(int ix){ return ix + 2;});
			tsic.Add(BaseControl.ToolStripMenuItemNew("Number of analysis lines", bitmapManagedAnalysisPathLength_Range.Convert(ix => BaseControl.ToolStripMenuItemNew(ix.ToString(), delegate(object ss, EventArgs ee) { BitmapManagedAnalysisPath_Length = ix; }, BitmapManagedAnalysisPath_Length == ix)) )) ;
			#endregion

			#region Analysis path width

			// Predefined path widths in bitmap pixels.
			float[] bitmapManagedAnalysisPathWidth_RangeWidth = new float[]{0, 1, 2, 3, 5, 10, 15, 25, 50, 75, 100, 150, 200};
			tsic.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.PathRangeWidth.ToBitmap(ToolStripBarIconSize), "Analysis path width", bitmapManagedAnalysisPathWidth_RangeWidth.Convert(fx => BaseControl.ToolStripMenuItemNew(fx.ToString(), delegate(object ss, EventArgs ee) { PathRangeWidth = fx; }, PathRangeWidth == fx)) ));
			#endregion

			tsic.SeparatorAdd();
			
			// The movement speed toggle is offered only when the move buttons are in the strip.
			if(ShowMoveButtons)
			{
				tsic.Add(BaseControl.ToolStripMenuItemNew((bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate ? Resources.Icons.PreDef.MoveSlow : Resources.Icons.PreDef.MoveFast).ToBitmap(ToolStripMenuItemIconSize), "Decelerate image movement", delegate(object ss, EventArgs ee) { bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate = !bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate; }, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate));
			}
			
			tsic.SeparatorAdd() ;

			AddMenuItem_Options(tsic);

			if(ButtonAnalysisPath_ContextMenuStrip_Opening != null)  ButtonAnalysisPath_ContextMenuStrip_Opening(sender, e);
		}
		
		#region Label counter buttons

		/// <summary>
		/// Inserts buttons into the strip at pos and lays the control out again; pos must lie
		/// within 0..current count, as List.InsertRange requires.
		/// </summary>
		public void LabelCounterButton_Insert(int pos, params ButtonWinCtrl[] Button)
		{
			List<Control> cs = new List<Control>(ca_Buttons.ClientControls);
			cs.InsertRange(pos, Button);
			ca_Buttons.ClientControls = cs.ToArray();
			
			InvokeSmart(new EventHandler(UpdateControl));
		}
		
		public void LabelCounterButton_Append(params ButtonWinCtrl[] Button)
		{
			LabelCounterButton_Insert(ca_Buttons.ClientControls.Length, Button);
		}
		/// <summary>
		/// Removes a button if it is present; buttons not in the strip are ignored.
		/// </summary>
		public void LabelCounterButton_Remove(ButtonWinCtrl Button)
		{
			List<Control> cs = new List<Control>(ca_Buttons.ClientControls);
			
			if(!cs.Contains(Button))  return;
			cs.Remove(Button);
			ca_Buttons.ClientControls = cs.ToArray();
			InvokeSmart(new EventHandler(UpdateControl));
		}
		public int LabelCounterButton_Length
		{
			get
			{
				return ca_Buttons.ClientControls.Length;
			}
		}
		
		#endregion


		/// <summary>
		/// Rebuilds the MLC menu at each opening: the design choice from the known list plus None,
		/// display toggles, manual editing, list management, and file load and save. Most editing
		/// entries are enabled only while an analysis result exists, because the MlcData setter can
		/// store a design only in a result.
		/// </summary>
		private void bt_MlcData_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			ToolStripItemCollection tsics = (sender as ContextMenuStrip).Items;

			tsics.Clear();

			bool pfdrNotNull = PicketFenceData != null;
			ToolStripMenuItem tsmi_MlcDesigns = BaseControl.ToolStripMenuItemNew(MlcData.Icon.ToBitmap(ToolStripMenuItemIconSize), "MLC design");
			tsics.Add(tsmi_MlcDesigns);
			
			if(tsmi_MlcDesigns.Enabled)
			{
				// A design is checked when both its leaf widths and its name match the current
				// one. The separator index equals the known count, so it falls between the known
				// designs and the trailing None entry.
				FilmQaWinCtrl.MlcData.Known.ToArray().Append(new []{MlcData_None.New}).Convert(mdx => BaseControl.ToolStripMenuItemNew(mdx.Icon.ToBitmap(ToolStripMenuItemIconSize), mdx.Name, delegate(object ss, EventArgs ee) { MlcData           = mdx; }, MlcData.LeafWidth_m.SameAs(mdx.LeafWidth_m) && MlcData.Name == mdx.Name, true, mdx.ToolTipText)).AddTo(tsmi_MlcDesigns.DropDownItems);
				tsmi_MlcDesigns.DropDownItems.SeparatorAdd(FilmQaWinCtrl.MlcData.Known.Count);
				tsmi_MlcDesigns.DropDownItems.SeparatorAdd();
				tsmi_MlcDesigns.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft), "Remove doublet MLC design with same leaf pattern", delegate(object ss, EventArgs ee)
				{
					// Keeps the first of each group of designs with equal leaf widths and reports
					// how many were removed.
					List<MlcData> l = FilmQaWinCtrl.MlcData.Known;
					MlcData[] ls = l.ToArray().RemoveDoublets((mx1, mx2) => mx1.LeafWidth_m.SameAs(mx2.LeafWidth_m));
					int removeId = l.Count - ls.LengthSafe();
					l.Clear();
					l.AddRange(ls);
					
					ProgressStatusRequest(removeId.ToLongString().CapitalizeFirst() + " MLC data set" + removeId.IsPlural("s") + " removed.");
				}));
			}

			#region Show MLC data
			tsics.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.MLC.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(ShowMlcDesign ? 1 : 0).Overlay((ShowMlcDesign ? Resources.Icons.PreDef.OKBlue : Resources.Icons.PreDef.DeleteRed).ToBitmap(ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft), "Show MLC design as overlay", delegate(object ss, EventArgs ee) { ShowMlcDesign = !ShowMlcDesign; }, ShowMlcDesign));
			tsics.Add(BaseControl.ToolStripMenuItemNew((ShowMlcLeafNumbers ? Resources.Icons.PreDef.MLCNumbered : Resources.Icons.PreDef.MLCNotNumbered).ToBitmap(ToolStripMenuItemIconSize), "Show leaf numbers", delegate(object ss, EventArgs ee) { ShowMlcLeafNumbers = !ShowMlcLeafNumbers; }, ShowMlcLeafNumbers));
			tsics.Add(BaseControl.ToolStripMenuItemNew((MlcDataKeepForNewBitmaps ? Resources.Icons.PreDef.PushPinBlue : Resources.Icons.PreDef.Empty).ToBitmap(ToolStripMenuItemIconSize), "Keep MLC design for new images", delegate(object ss, EventArgs ee) { MlcDataKeepForNewBitmaps = !MlcDataKeepForNewBitmaps; }, MlcDataKeepForNewBitmaps));
			#endregion

			#region MlcData manual - file
			tsics.SeparatorAdd();
			tsics.Add(BaseControl.ToolStripMenuItemNew(((MlcData != null && !(MlcData is MlcData_None)) ? "Edit or create" : "Create") + " MLC template manually", delegate(object ss, EventArgs ee) 
			{
				// Edits a clone of the current design (or a new one for None) in the shared
				// dialog, with another clone as the reset value. On OK the result becomes the
				// current design and is put at the head of the known list.
				MlcDataDialog mdg = MlcDataDialog; // ref
				mdg.CopyFrom(this);
				MlcData mdx = MlcData.CloneSmart();
				if(mdx == null || mdx is MlcData_None)  mdx = new MlcData();
				
				mdg.MlcData = mdx;
				                                                                           
				mdg.MlcDataWinCtrl.MlcData_Reset = MlcData.CloneSmart();
				
				if(mdg.ShowDialog() == DialogResult.OK) 
				{ 
					MlcData = mdg.MlcData.CloneSmart();
					FilmQaWinCtrl.MlcData.Known.Insert(0, MlcData);
				}
			}, false, pfdrNotNull));

			tsics.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Settings2.ToBitmap(ToolStripMenuItemIconSize), "Edit MLC data list", delegate(object ss, EventArgs ee) 
			{
				// On OK the known list is replaced only when the checked count differs from the
				// current count; the current design is then looked up by name and cleared if it is
				// no longer present.
				MlcDataSelectionDialog mdsd = new MlcDataSelectionDialog(FilmQaWinCtrl.MlcData.Known.ToArray());
				mdsd.CopyFrom(this);
				if(mdsd.ShowDialog() == DialogResult.OK)
				{
					MlcData[] mdxsNew = mdsd.MlcDataChecked;
					if(FilmQaWinCtrl.MlcData.Known.Count != mdxsNew.Length)
					{
						FilmQaWinCtrl.MlcData.Known.Clear();
						FilmQaWinCtrl.MlcData.Known.AddRange(mdxsNew);
						ProgressStatusRequest("MLC design list with " + mdxsNew.Length.ToLongString() + " assigned.");
						int mdxIdx = (MlcData != null ) ? mdxsNew.IndexOfFirst(mlcdx => mlcdx.Name == MlcData.Name) : -1;
						MlcData = mdxIdx >= 0 ? mdxsNew[mdxIdx] : null;
					}
				}
			}, false, pfdrNotNull && FilmQaWinCtrl.MlcData.Known.Count >= 0));
			tsics.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Undo.ToBitmap(ToolStripMenuItemIconSize), "Reset MLC data list to default", delegate(object ss, EventArgs ee) 
			                                           {
			                                           	// After the known list is reset, the current design
			                                           	// is reselected by name, or cleared when no design
			                                           	// has that name.
			                                           	FilmQaWinCtrl.MlcData.KnownReset();
			                                           	int mdxIdx = (MlcData != null) ? FilmQaWinCtrl.MlcData.Known.ToArray().IndexOfFirst(mlcdx => mlcdx.Name == MlcData.Name) : -1;
			                                           	MlcData = mdxIdx >= 0 ? FilmQaWinCtrl.MlcData.Known[mdxIdx] : null;
			                                           }, false, pfdrNotNull));

			tsics.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize), "Clear MLC data list", delegate(object ss, EventArgs ee) {FilmQaWinCtrl.MlcData.Known.Clear(); }, false, FilmQaWinCtrl.MlcData.Known.Count > 0));
			
			tsics.SeparatorAdd();
			tsics.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpen.ToBitmap(ToolStripBarIconSize), "Load from file", delegate(object sss, EventArgs eee)
			                                           {
			                                           	OpenFileDialog ofd = FileDialogsFilmQa.MlcDataFileSelectionDialog;
			                                           	if(ofd.ShowDialog() == DialogResult.OK)
			                                           	{
			                                           		// Expects an array of designs; anything else is
			                                           		// reported as not MLC data. All loaded designs are
			                                           		// appended to the known list, and a single loaded
			                                           		// design also becomes the current one.
			                                           		MlcData[] mdxs = RecurSerializable.DeserializeFromFile(ofd.FileName) as MlcData[];
			                                           		if(mdxs.LengthSafe() > 0)
			                                           		{
			                                           			FilmQaWinCtrl.MlcData.Known.AddRange(mdxs);
			                                           			if(mdxs.Length == 1) MlcData = mdxs[0]; 
			                                           			ProgressStatusRequest("MLC data " + (mdxs.Length > 1 ? mdxs.Length.ToLongString() + " data set" : "'" + mdxs[0].Name + "'") + " loaded from '" + ofd.FileName + "'.");
			                                           		}
			                                           		else ProgressStatusRequest("Data loaded from '" + ofd.FileName + "' are not MLC data.");
			                                           	}
			                                           }));

			if(MlcData != null && !(MlcData is MlcData_None))
			{
				// Saves the current design wrapped in a one-element array, the same shape that
				// Load from file expects.
				tsics.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), "Save '" + MlcData.Name + "'", delegate(object ss, EventArgs ee)
				                                           {
				                                           	try
				                                           	{
				                                           		ProgressStatusRequest("Save MLC data file dialog started.");
				                                           		SaveFileDialog sfd = FileDialogsFilmQa.MlcDataFileSaveDialog;
				                                           		if(MlcData.Name != string.Empty)    sfd.Title = "Save '" + MlcData.Name + "' data file";
				                                           		else                                sfd.Title = "Save MLC data file";
				                                           		if(sfd.ShowDialog() == DialogResult.OK)
				                                           		{
				                                           			this.Update();
				                                           			RecurSerializable.SerializeToFile(sfd.FileName,  new [] {MlcData});
				                                           			ProgressStatusRequest("MLC data saved to file '" + sfd.FileName + "'.");
				                                           		}
				                                           	}
				                                           	catch(Exception exc)
				                                           	{
				                                           		ExceptionRequest(GetType().Name + ".bt_MlcData_ContextMenuStrip_Opening: Exception saving image file.", exc);
				                                           	}
				                                           }, false, pfdrNotNull));
			}
			if(FilmQaWinCtrl.MlcData.Known.Count>0)
			{
				// Saves the whole known list into one file.
				tsics.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize).MakeTransparent(0.5f).Overlay(Resources.Icons.PreDef.All.ToBitmap(ToolStripMenuItemIconSize), 0.65f, ContentAlignment.BottomLeft), "Save all known MLC data", delegate(object ss, EventArgs ee)
				                                           {
				                                           	try
				                                           	{
				                                           		ProgressStatusRequest("Save MLC data file dialog started.");
				                                           		SaveFileDialog sfd = FileDialogsFilmQa.MlcDataFileSaveDialog;
				                                           		sfd.Title = "Save MLC data file";
				                                           		if(sfd.ShowDialog() == DialogResult.OK)
				                                           		{
				                                           			this.Update();
				                                           			RecurSerializable.SerializeToFile(sfd.FileName,  FilmQaWinCtrl.MlcData.Known.ToArray() );
				                                           			ProgressStatusRequest(FilmQaWinCtrl.MlcData.Known.Count.ToLongString() + "MLC data set" + FilmQaWinCtrl.MlcData.Known.Count.IsPlural("s") + " saved to file '" + sfd.FileName + "'.");
				                                           		}
				                                           	}
				                                           	catch(Exception exc)
				                                           	{
				                                           		ExceptionRequest(GetType().Name + ".bt_MlcData_ContextMenuStrip_Opening: Exception saving image file.", exc);
				                                           	}
				                                           }, false, pfdrNotNull));
			}
			
			tsics.SeparatorAdd();
			
			#endregion
		}


		/// <summary>
		/// Builds two groups. The first holds immediate corrections for every mode except None;
		/// each runs one UpdateData with that mode without changing LineRegistrationMode. The
		/// second is a submenu that sets the automatic mode, None included.
		/// </summary>
		private void bt_LineRegistration_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
			tsic.Clear();
			LineRegistrationModes[] lrmxs = Enum.GetValues(typeof(LineRegistrationModes)) as LineRegistrationModes[];
			// None is -1, so the filter on values ≥ 0 removes exactly that mode from the immediate
			// list.
			lrmxs.Filter(lrmx => (int)lrmx >= 0).Convert(lrmx => BaseControl.ToolStripMenuItemNew(lrmx.ToImage(ToolStripMenuItemIconSize), lrmx.DisplayName().CapitalizeFirst() + " now", delegate
			{
				UpdateData(lrmx, false);
				
				ProgressStatusRequest(lrmx.DisplayName().Replace("correct ", string.Empty).CapitalizeFirst() + " corrected.");
			}, false, BitmapManagedPicketFence.IsNotNullOrEmpty(), lrmx.Description())).AddTo(tsic);
			tsic.SeparatorAdd();
			tsic.Add(BaseControl.ToolStripMenuItemNew(LineRegistrationMode.ToImage(ToolStripBarIconSize), "Auto correct registration angle",
				lrmxs.Convert(lrmx => BaseControl.ToolStripMenuItemNew(lrmx.ToImage(ToolStripMenuItemIconSize), lrmx.DisplayName().CapitalizeFirst(), delegate
			{
				LineRegistrationMode = lrmx;
				ProgressStatusRequest("Auto mode: " + lrmx.DisplayName().CapitalizeFirst());
			}, LineRegistrationMode == lrmx, true, lrmx.Description()))));
		}
		/// <summary>
		/// Menu of the sensitivity slider: regression point values, the extrema cutoff (0–40%) and
		/// the detection mode.
		/// </summary>
		private void tb_RegressionPointsRelative_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;

			tsic.Clear();

			AddMenuItem_RegressionPointsRelative(tsic);

			#region MinMaxCutoffRelative

			string tsmi_MinMaxCutoffRelativeText = "Extrema cutoff limit, " + MinMaxCutoffRelative.ToString("0 %");
			ToolStripMenuItem tsmi_MinMaxCutoffRelative = BaseControl.ToolStripMenuItemNew(tsmi_MinMaxCutoffRelativeText, MinMaxCutoffRelativePreDef.Convert(dx =>
			             BaseControl.ToolStripMenuItemNew(dx.ToString("0 %"), delegate(object ss, EventArgs ee)
			                                              {MinMaxCutoffRelative = dx;}, MinMaxCutoffRelative == dx)));
			tsmi_MinMaxCutoffRelative.ToolTipText = "Difference between local minimum and maximum must above this percentage \nof total variation to be taken into consideration as local extrema.";

			tsic.Add(tsmi_MinMaxCutoffRelative);

			#endregion
			
			tsic.SeparatorAdd();

			AddMenuItem_ConsolidationMode(tsic);
		}

		#endregion Context Menu Methods
		
		#region Event Handling
		
		/// <summary>
		/// First layout and label once the control is loaded and sized.
		/// </summary>
		private void this_Load(object sender, EventArgs e)
		{
			UpdateControl();
			UpdateLabel();
		}
		/// <summary>
		/// Copies the current axis unit mode into both sliders and the three distance displays,
		/// then updates the watched units.
		/// </summary>
		private void this_AxisUnitModeChanged(object sender, EventArgs e)
		{
			AxisUnitModes aum = AxisUnitMode;
			rs_PathEnvelope.AxisUnitMode = aum;
			aun_LineDistanceMax.AxisUnitMode = aum;
			aun_LineDistanceMin.AxisUnitMode = aum;
			aun_LineDistanceAve.AxisUnitMode = aum;
			ds_PathRange.AxisUnitMode = aum;
			
			UpdateUnitsWatched();
		}
		private void this_UnitsWatchedChanged(object sender, EventArgs e)
		{
			UpdateControl();
		}
		
		private void this_PauseChanged(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// Runs when the registrant's bitmap changes. The current design is read before the result
		/// is replaced, since afterwards MlcData would return the new result's design. The result
		/// stored in the new bitmap's Tags, if any, becomes current. With MlcDataKeepForNewBitmaps,
		/// the cached design is written into that result when it has none.
		/// </summary>
		private void this_BitmapManagedPicketFenceChanged(object sender, EventArgs e)
		{
			MlcData mlcDataCache = MlcData;
			PicketFenceData = BitmapManagedPicketFence != null && BitmapManagedPicketFence.Tags[BitmapManagedPicketFence_TagID] != null ?
				BitmapManagedPicketFence.Tags[BitmapManagedPicketFence_TagID] as PicketFenceData : null;
			if(MlcDataKeepForNewBitmaps)
			{
				MlcData mdx = PicketFenceData != null ? PicketFenceData.MlcData : null;
				if(mdx == null || mdx is MlcData_None) MlcData = mlcDataCache; // inherits former design data
			}
		}
		/// <summary>
		/// Adapts the sliders and distance displays to the new bitmap's resolution and size, and
		/// restores the frame saved in the bitmap's Frames. It then restyles and reattaches the
		/// paths and flags the frame so the next analysis re-spreads them.
		/// </summary>
		private void bmrc_Registrant_BitmapManagedChanged(object sender, EventArgs e)
		{
			try
			{
				BitmapManaged bmgRegistrant       = bmrc_Registrant.BitmapManagedRegistrant;
				if(bmgRegistrant != null)
				{
					PointF bmrResolutiononDpi              = bmgRegistrant.Resolution;
					Rectangle bmRegistrantSize              = bmgRegistrant.Size.ToRectangle();
					rs_PathEnvelope.ResolutionDpi                 = bmrResolutiononDpi;
					rs_PathEnvelope.ValueEnvelope                  =   bmRegistrantSize;
					ds_PathRange.ResolutionDpi                    = bmrResolutiononDpi.Y;
					aun_LineDistanceMax.ResolutionDpi             = bmrResolutiononDpi.X; // has to be correct, because of ToRange(); 
					aun_LineDistanceMax.ValueReferenceRange       = new RangeScalar(0,bmgRegistrant.Width);
					aun_LineDistanceMin.ResolutionDpi             = bmrResolutiononDpi.X; // has to be correct, because of ToRange(); 
					aun_LineDistanceMin.ValueReferenceRange       = aun_LineDistanceMax.ValueReferenceRange;
					aun_LineDistanceAve.ResolutionDpi             = bmrResolutiononDpi.X; // has to be correct, because of ToRange(); 
					aun_LineDistanceAve.ValueReferenceRange       = aun_LineDistanceMax.ValueReferenceRange;
					BitmapRegionSelector brsFrame = BitmapManagedPicketFence.Frames.First(brsx => brsx.RegionType == BitmapRegionSelector.RegionTypes.Frame);
					if(brsFrame != null)  BitmapManagedAnalysisPathFrame = brsFrame.Frame;
				}
				
				UpdateBitmapManagedAnalysisPath();
				UpdateBitmapManagedAnalysisPath_ClientControl();
				InvalidateBitmapManagedAnalysisPathFrame();
			}
			catch(Exception exc)
			{
				ExceptionRequest(GetType().Name + ".bmrc_Registrant_BitmapManagedChanged: Exception updating bitmap data.", exc);
			}
		}
		
		/// <summary>
		/// Keeps each path's stretch factor equal to the image area's, so the selectors are drawn
		/// at the right scale after zooming.
		/// </summary>
		private void bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChanged(object sender, EventArgs e)
		{
			if(BitmapManagedAnalysisPath_ != null) 
			{
				for(int ix = 0; ix < BitmapManagedAnalysisPath_.Length; ix++)  BitmapManagedAnalysisPath_[ix].StretchFactor = bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
			}
		}
		/// <summary>
		/// End point of every InvalidateData call: the registrant has updated its projected image,
		/// and the analysis runs.
		/// </summary>
		private void bmrc_Registrant_BitmapManagedRegistrantProjectedEventInvoked(object sender, EventArgs e)
		{
			UpdateData();
		}
		/// <summary>
		/// The frame was edited inside the image: invalidate, then take the new frame through the
		/// setter, which clips it and flags the paths.
		/// </summary>
		private void bmrc_Registrant_BitmapManagedReferenceSelectionFrameFrameChanged(object sender, EventArgs e)
		{
			InvalidateData();
			BitmapManagedAnalysisPathFrame = bmrc_Registrant.BitmapManagedReferenceSelectionFrameFrame;
		}
		/// <summary>
		/// A new selection frame object in the registrant receives the current analysis frame.
		/// </summary>
		private void bmrc_Registrant_BitmapManagedReferenceSelectionFrameChanged(object sender, EventArgs e)
		{
			if(bmrc_Registrant.BitmapManagedReferenceSelectionFrame != null)  bmrc_Registrant.BitmapManagedReferenceSelectionFrame.Frame = BitmapManagedAnalysisPathFrame;
		}
		private void bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_Paint(object sender, PaintEventArgs e)
		{
			ClientControl_Paint(e.Graphics);
		}
		
		/// <summary>
		/// Builds the image tool tip. It shows the cursor position relative to the reference iso
		/// center and in image coordinates, in pixels and in length units, and the channel value
		/// under the cursor. Near a beam line or over an MLC leaf it adds that beam's or leaf's
		/// position. It runs only when no button is pressed, the surface's tool tip is active and
		/// the cursor has moved.
		/// </summary>
		private void bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove(object sender, MouseEventArgs e)
		{
			if(bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active)  return;
			bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active		= true;
			
			try
			{
				ImageAreaControl iactrl = bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl;
				
				if(e.Button == MouseButtons.None && iactrl.ToolTip_Active && ToolTipMousePosition != e.Location)
				{
					ToolTipMousePosition = e.Location;
					
					PointF pt_BitmapManagedRectangle = e.Location;
					
					BitmapManaged bmrBgr_BmpMgd           = bmrc_Registrant.BitmapManagedRegistrant;
					
					string txt = string.Empty;
					if(bmrBgr_BmpMgd.IsNotNullOrEmpty()) 
					{
						PointF stfBgr = bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
						
						// Display pixels become reference coordinates by undoing the overlay
						// stretch, and then image pixels through the registration coordinate
						// system.
						PointF LocationBmpRef  = pt_BitmapManagedRectangle.MapInv(PointF.Empty, stfBgr);
						CoordinateSystemF cs  = bmrc_Registrant.ImageRegistrationWinCtrl.CoordinateSystemRegistration;
						PointF pt_ImageLocation = cs.FromOrg(LocationBmpRef);
						
						Point       pt_BitmapManagedLocation     = pt_ImageLocation.ToPoint();
						
						IUnitCast    ucPix         = UnitSystem[UnitId.PixelSiOnly].Standard;
						IUnitCast    ucLen         = UnitSystem[UnitId.Length].Standard;
						IUnitCast    ucCh          = UnitSystem[UnitId.ColorChannel].Standard;
						
						RectangleF     rb            = this.bmrc_Registrant.BitmapManagedReferenceSelectionFrame.Frame; // In Bitmap64 coordinates
						PointF     rBmp64Res       = this.bmrc_Registrant.BitmapManagedReference.Resolution;
						PointF     roIsocenter     = this.bmrc_Registrant.IsoCenterReference;
						txt += "Position" +
						"\n  isocross [x,y] = " + ImageToolBase.ToStringConverter_Point(LocationBmpRef.Subtract(roIsocenter), ucPix) + " = " + ImageToolBase.ToStringConverter_Point(LocationBmpRef.Subtract(roIsocenter).ToLength(rBmp64Res), ucLen) +
						"\n  image    [x,y] = " + ImageToolBase.ToStringConverter_Point(pt_ImageLocation, ucPix) + " = " + ImageToolBase.ToStringConverter_Point(pt_ImageLocation.ToLength(rBmp64Res), ucLen);
						
						if(bmrBgr_BmpMgd.Size.ToRectangle().Contains(pt_BitmapManagedLocation))
						{
							// Reads a 1 × 1 region under the cursor and turns it into one value
							// with the channel filter.
							IBitmap64    bmap64  = bmrBgr_BmpMgd.Bitmap64Get(pt_BitmapManagedLocation.ToRectangle(new Size(1,1)));
							double       cVal     = ColorChannel.ToColorFFilter().Invoke(ColorF.FromColor64(bmap64[0,0]));
							txt            += "\nImage value\n  " + ColorChannel.DisplayName() + " = " + Unit.UnitStringFromSI(cVal, ucCh);
						}
						
						PicketFenceData bIPfdr        = this.PicketFenceData;
						if(bIPfdr != null)
						{
							// Hit tolerance in pixels: 0.005 converted by
							// Unit.Length["in"].FromSI, times the horizontal dpi, and at least 5
							// pixels. The first line whose X on the cursor row lies within it is
							// reported.
							float Tolerance = Math.Max((Unit.Length["in"].FromSI(0.005) * rBmp64Res.X).ToFloat(), 5);
							int levelIdx = bIPfdr.Lines.IndexOfFirst(lx => Math.Abs(lx.XfromY(LocationBmpRef.Y) - LocationBmpRef.X) < Tolerance);
							if(levelIdx >= 0) // near a beam line
							{
								double b_levi_y   = bIPfdr.Lines[levelIdx].XfromY(LocationBmpRef.Y);
								PointF pt_cache1  = cs.FromOrg(new PointF(b_levi_y.ToFloat(), LocationBmpRef.Y));
								txt            += "\nBeam " + (levelIdx+1).ToString() +
								"\n  isocross x = " + Unit.UnitStringFromSI(b_levi_y - roIsocenter.X, ucPix) + " = " + Unit.UnitStringFromSI(AxisUnitModes.Physical.ToAxisUnitValue(b_levi_y - roIsocenter.X, rBmp64Res.Y, (IRangeScalar)null), ucLen) +
								"\n  image    x = " + Unit.UnitStringFromSI(pt_cache1.X, ucPix) + " = " + Unit.UnitStringFromSI(AxisUnitModes.Physical.ToAxisUnitValue(pt_cache1.X, rBmp64Res.Y, (IRangeScalar)null), ucLen);
							}
							MlcData mlcDataProject = MlcData;
							if(mlcDataProject != null  && !(mlcDataProject is MlcData_None))
							{
								// Uses the same template geometry as ClientControl_Paint, so the
								// leaf hit test matches what is drawn; the hit test runs on the
								// display Y.
								SizeF cs1 = new SizeF(rb.Width*1.1f, AxisUnitModes.Physical.FromAxisUnitValue(mlcDataProject.LeafWidthTotal_m, rBmp64Res.Y, RangeScalar.Null).ToFloat());
								IRangeScalar ra = bmrc_Registrant.IsoCenterReference.ToRectangle(cs1, ContentAlignment.MiddleCenter).Map(PointF.Empty, stfBgr).RangeY();
								int levelIdxTemp = mlcDataProject.HitTestLeaf(ra, e.Y);
								if(levelIdxTemp >= 0) // inside a leaf
								{
									// The leaf range is scaled back to reference pixels, then both
									// of its ends are mapped through the registration to give the
									// image Y range.
									IRangeScalar ra1 = mlcDataProject.LeafRangeScaled(ra.Scale(1d/stfBgr.Y))[levelIdxTemp];
									IRangeScalar ra2 = new RangeScalar(cs.FromOrg(new PointF(LocationBmpRef.X, ra1.Min.ToFloat())).Y , cs.FromOrg(new PointF(LocationBmpRef.X, ra1.Max.ToFloat())).Y);
									txt += "\nLeaf " + (levelIdxTemp + 1).ToString() +
									"\n  isocross y range = " + RangeScalar.ToStringConverter(ra1.Shift(-roIsocenter.Y) , ucPix) + " = " + RangeScalar.ToStringConverter(AxisUnitModes.Physical.ToAxisUnitValue(ra1.Shift(-roIsocenter.Y), rBmp64Res.Y, (IRangeScalar)null) , ucLen) + 
									"\n  image    y range = " + RangeScalar.ToStringConverter(ra2 , ucPix) + " = " + RangeScalar.ToStringConverter(AxisUnitModes.Physical.ToAxisUnitValue(ra2, rBmp64Res.Y, (IRangeScalar)null) , ucLen);
								}
							}
						}
					}
					
					iactrl.ToolTip_Caption   = txt;
				}
			}
			catch(Exception exc)
			{
				ExceptionRequest(GetType().Name + ".bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove: Exception assigning tool tip.", exc);
			}
			finally
			{
				bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active		= false;
			}
		}
		
		// image shift
		private void bmrc_Registrant_ImageRegistrationWinCtrl_StretchFactorRegistrantChanged(object sender, EventArgs e)
		{
			// Keeps the label's stretch factor text current.
			UpdateLabel();
		}

		private void ImageRegistrationWinCtrl_CoordinateSystemDataChanged(object sender, EventArgs e)
		{
			// Keeps the label's offset and angle tool tip current after the registration changes.
			UpdateLabel();
		}

		
		/// <summary>
		/// A slider commit goes through the frame setter, so the value is clipped, saved in the
		/// bitmap and flags the paths.
		/// </summary>
		private void rs_PathEnvelope_ValueEntered(object sender, EventArgs e)
		{
			this.BitmapManagedAnalysisPathFrame               = rs_PathEnvelope.Value;
		}
		/// <summary>
		/// A child slider's axis unit mode becomes this control's mode, which is then copied to the
		/// other children.
		/// </summary>
		private void xxx_AxisUnitModeChanged(object sender, EventArgs e)
		{
			if(sender is IAxisUnitMode) AxisUnitMode = (sender as IAxisUnitMode).AxisUnitMode;
		}
		
		/// <summary>
		/// The width entered on the slider is copied to every path and the analysis is invalidated.
		/// Unlike the PathRangeWidth setter, this does not flag the frame, so the path positions
		/// are kept.
		/// </summary>
		private void ds_PathRange_ValueEntered(object sender, EventArgs e)
		{
			float per = ds_PathRange.Value.ToFloat();
			BitmapManagedAnalysisPath.Iterate(bpsx => bpsx.PathRangeWidth = per) ;
			InvalidateData();
		}
		/// <summary>
		/// Keeps both sliders in the same color.
		/// </summary>
		private void ds_PathRange_TrackBarWinCtrlX_SliderColorChanged(object sender, EventArgs e)
		{
			tb_RegressionPointsRelative.SliderColor = ds_PathRange.TrackBarWinCtrlX.SliderColor;
		}
		/// <summary>
		/// A click runs one average-angle correction, independent of the automatic mode.
		/// </summary>
		private void bt_LineRegistration_Click(object sender, EventArgs e)
		{
			UpdateData(LineRegistrationModes.LineAverage, false);
		}
		/// <summary>
		/// The tip shows the slider value as a sensitivity percentage, labelled high above 0.6 and
		/// low below 0.2, plus the derived relative regression points.
		/// </summary>
		private void tb_RegressionPointsRelative_ToolTipRequested(object sender, ToolTipEventArgs args)
		{
			double[] dxs = tb_RegressionPointsRelative.Values;
			if(!dxs.IsNullOrEmpty())
			{
				args.ToolTipText = dxs[0].ToString("0 % sensitivity") + (dxs[0] > 0.6 ? " (high number of detected points)" : dxs[0] < 0.2 ? " (low number of detected points)" : string.Empty ) + "\nRelative number of regression points " + RegressionPointsRelativeFromSliderValue(dxs).ToString("0.0 % ");
			}
		}

		/// <summary>
		/// Logarithmic map from relative points r to the slider value: slider = (log10 r − log10
		/// 0.1) / (log10 0.001 − log10 0.1). Example: r = 0.015 gives (−1.824 + 1) / (−2) ≈ 0.41;
		/// 0.1 gives 0, and 0.001 gives 1. Values outside 0.001..0.1 map outside 0..1.
		/// </summary>
		private double[] RegressionPointsRelativeToSliderValue(double RegressionPointsRelative)
		{
			double dYX = Math.Log10(RegressionPointsRelativeRange.Min);
			double dYN = Math.Log10(RegressionPointsRelativeRange.Max);
			return new[] {(Math.Log10(RegressionPointsRelative) - dYN) / (dYX - dYN)};
		}
		/// <summary>
		/// Inverse map: r = 10^(log10 0.1 + s·(log10 0.001 − log10 0.1)). A slider value of 0.5
		/// gives 10^-2 = 0.01; moving the slider up lowers r and raises sensitivity. Only the first
		/// slider value is used.
		/// </summary>
		private double RegressionPointsRelativeFromSliderValue(double[] SliderValue)
		{
			double dYX = Math.Log10(RegressionPointsRelativeRange.Min);
			double dYN = Math.Log10(RegressionPointsRelativeRange.Max);
			return Math.Pow(10, dYN + SliderValue[0] * (dYX - dYN));
		}

		/// <summary>
		/// Both handlers skip while the property setter is moving the slider, so a slider change
		/// driven by the setter does not feed a recomputed value back into the setter.
		/// </summary>
		private void tb_RegressionPointsRelative_SliderValueChangeFinalized(object sender, EventArgsWithIndex args)
		{
			if(RegressionPointsRelativeActive)		return;
			RegressionPointsRelative = RegressionPointsRelativeFromSliderValue(tb_RegressionPointsRelative.Values);
		}
		private void tb_RegressionPointsRelative_ValuesChanged(object sender, System.EventArgs e)
		{
			if(RegressionPointsRelativeActive)		return;
			RegressionPointsRelative = RegressionPointsRelativeFromSliderValue(tb_RegressionPointsRelative.Values);
		}

		#endregion
		
		#region Enums
		
		/// <summary>
		/// How the fitted beam lines are post-processed in UpdatePicketFenceData(cs).
		/// </summary>
		public enum LineAlignmentModes : int
		{
			Any         = 0,
			Parallel    = 1,
			Equidistant = 2,
		}
		
		/// <summary>
		/// Lines used for the angle correction in UpdateData. None (-1) turns the automatic
		/// correction off and is left out of the immediate-correction menu.
		/// </summary>
		public enum LineRegistrationModes : int
		{
			None        = -1,
			LineAverage = 0,
			LeftLine    = 1,
			CenterLine  = 2,
			RightLine   = 3,
		}
		
		#endregion
	}
}
