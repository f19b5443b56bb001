/*
 * Builds and wires the flatness, symmetry and penumbra analysis control in its constructor. Two
 * registration panels are set up almost identically and placed in a split container: the first is
 * always shown, and the second appears only in the 90-degree double-scan source mode. Around them
 * sit a point slider for the analysis path envelope, a slider for path width, six read-only result
 * readouts and three protocol combo boxes, all added as children. Events from the panels, sliders,
 * buttons and combo boxes are subscribed before the final initialisation calls run. Defaults for
 * source mode, colour channel, rotation, marker width and symmetry optimisation iterations are
 * held in fields.
 */
using Basics;
using Resources;
using BasicsWinCtrl;
using Numerics;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
    //  BitmapFlatnessSymmetryRegistrationWinCtrl
    #region BitmapFlatnessSymmetryRegistrationWinCtrl
    /// <summary>
    /// flatness vs symmetry analysis for scale difference picture, cross-sectional analysis, created 27.6.2015
    /// </summary>
    /// <remarks>
    /// FlatnessSymmetryData not exchanged against TextRecordFilmQaSymmetryFlatness, maybe update Version 1.2.60329.1
    /// </remarks>
    public partial class BitmapFlatnessSymmetryRegistrationWinCtrl : BaseControl, IFlatnessSymmetryDataRef, IRecurSerializable, IPausable, IAxisUnitMode, IGraphicsContentControl, IGraphicsContent
    {
        #region Tags

        /// <summary>
        /// for property bag
        /// </summary>
        public readonly string BitmapManagedFlatnessSymmetry_TagID = typeof(BitmapFlatnessSymmetryRegistrationWinCtrl).Name;
        #endregion

        #region fields

        /// <summary>
        /// Starts in single-scan mode, which is why the constructor hides the split container's
        /// second panel unless the mode is DoubleScan90Deg.
        /// </summary>
        private FlatnessSymmetryData.SourceModes SourceModes_ = FlatnessSymmetryData.SourceModes.SingleScan;
        /// <summary>
        /// Starts as an empty array rather than null, so code that loops over it sees zero analysis
        /// paths before any are assigned.
        /// </summary>
        private BitmapPathSelector[] BitmapManagedAnalysisPath_ = new BitmapPathSelector[0];
        /// <summary>
        /// Public and starts empty; the constructor later assigns two path types through the
        /// AnalysisPathTypeArray property, not through this field.
        /// </summary>
        public EnumSet<FlatnessSymmetryAnalysisPathTypes> AnalysisPathTypeArray_ = new EnumSet<FlatnessSymmetryAnalysisPathTypes>();
        private bool ShowBitmapManagedAnalysisPathControl_ = true;
        private bool ShowMoveButtons_ = false;
        /// <summary>
        /// This and the next flag both start true.
        /// </summary>
        private bool UseDarkColorLastKnown = true;
        private bool UseDarkColorAutodetectLastKnown = true;
        /// <summary>
        /// Defaults to a 90-degree rotation with no flip.
        /// </summary>
        private RotateFlipType BitmapManagedDoubleScan_RotateFlipType_ = RotateFlipType.Rotate90FlipNone;
        private ColorChannel ColorChannel_ = ColorChannel.Red;
        /// <summary>
        /// Starts at the MarkerWidthDefault constant.
        /// </summary>
        private float MarkerWidth = MarkerWidthDefault;
        private bool LineRegistrationDeleteFiducials_ = false;
        /// <summary>
        /// Starts at 10 and is kept as a plain field, not a property.
        /// </summary>
        private int OptimizeSymmetryIterationMax = 10;
        private bool AxisUnitModeActive = false;
        private bool ColorChannelActive = false;
        private bool ProtocolTypeFlatnessActive = false;
        private bool ProtocolTypeSymmetryActive = false;
        private bool ProtocolTypePenumbraActive = false;
        /// <summary>
        /// These flags and the ones below all start false.
        /// </summary>
        private bool BitmapManagedFlatnessSymmetryActive = false;
        private bool UpdateFlatnessSymmetryDataActive = false;
        private bool SynchronizeBitmapManagedReferenceSelectionFrameActive = false;
        private bool UpdateProtocolTypeSelectorActive = false;
        private bool BitmapManagedAnalysisPathInvalidated = false;
        private bool UpdateControlActive = false;
        private bool bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChanged_Active = false;
        private bool bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active = false;
        private bool bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active = false;
        private bool bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_AxisUnitModeChanged_Active = false;
        private bool bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChangedChanged_Active = false;
        private bool ps_PathEnvelope_ValueEntered_Active = false;
        #endregion

        #region cosntruction and destruction

        /// <summary>
        /// construction
        /// </summary>
        public BitmapFlatnessSymmetryRegistrationWinCtrl()
        {
            // The buttons must exist before the two ControlArrayWinCtrl instances below, because
            // those arrays take them as children at construction. All four share
            // ButtonImagePadding and push-button mode.
            bt_BitmapManagedAnalysisPath = new ButtonWinCtrl() { ImagePadding = ButtonImagePadding, PushButtonMode = true };
            bt_Update = new ButtonWinCtrl() { ImagePadding = ButtonImagePadding, PushButtonMode = true };
            bt_OptimizeSymmetry = new ButtonWinCtrl() { ImagePadding = ButtonImagePadding, PushButtonMode = true };
            bt_Synchronize = new ButtonWinCtrl() { ImagePadding = ButtonImagePadding, PushButtonMode = true };

            ca_ButtonsRegistrant = new ControlArrayWinCtrl(Orientation.Horizontal, new Control[] { bt_Update, bt_BitmapManagedAnalysisPath });
            // The second panel's button strip holds only the Synchronize button.
            ca_ButtonsRegistrant_90deg = new ControlArrayWinCtrl(Orientation.Horizontal, new Control[] { bt_Synchronize });

            bmrc_Registrant = new BitmapManagedRegistrationToCenterWinCtrl()
            {
                ShowBitmapPathSelector = false,
            };
            // Projected-registrant updating is switched off on this panel at construction.
            bmrc_Registrant.BitmapManagedRegistrantProjected_UpdateActive = false;
            bmrc_Registrant.ShowTools(false, false, bmrc_Registrant.ShowRefRangeSameRGB, false);
            bmrc_Registrant.ShowToolButtons(false, false, true, true, true);
            bmrc_Registrant.ToolShowRefRangeUserChangeable = false;
            bmrc_Registrant.ShowBitmapManagedReferenceFrame = true;
            bmrc_Registrant.ToolStripItemBitmapInterpolationModeUserChangeable = false;
            // Only the first two tool groups of the image registration control are shown, and the
            // stretch-factor option below is locked against user changes.
            bmrc_Registrant.ImageRegistrationWinCtrl.ToolShow(true, true, false);
            bmrc_Registrant.ImageRegistrationWinCtrl.ToolShowStretchFactorImageUserChangeable = false;
            bmrc_Registrant.ImageRegistrationWinCtrl.ToolAlignment = ImageRegistrationWinCtrl.ToolAlignments.MouseButtons;
            // Overlay opacity is set to the small value 0.01 for the registrant image area.
            bmrc_Registrant.ImageRegistrationWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ImageOverlayOpacity = 0.01f;
            bmrc_Registrant.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant_AutoAssignText = false;
            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ShowVerticalGrid = false;
            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ShowHorizontalGrid = false;
            // The frame is pinned to the reference centre cross of the image.
            bmrc_Registrant.ImageRegistrationWinCtrl.FramePinnedToImageReferenceCenterCrossLocation = true;
            // '2d rotation must considered
            bmrc_Registrant.ColorMatrixMode = BitmapManagedRegistrationWinCtrl.ColorMatrixModes.Complex2x2Rot;
            // Validation is done with a 200 ms period.
            bmrc_Registrant.ValidationPeriod_ms = 200;
            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.ToolTip_Assign = false;

            // The labelled wrapper around the registrant gets the button array as its counter
            // control. Its vertical offset is 1, and it keeps its own label height.
            BaseControlLabelled blRegistrant = bmrc_Registrant.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant;
            blRegistrant.LabelCounterWinCtrl_dY = 1;
            blRegistrant.LabelCounterWinCtrl_AssignLabelHeight = false;
            blRegistrant.LabelCounterControl = ca_ButtonsRegistrant;

            // Gets the same configuration as the first panel, line by line, so both panels look
            // and behave alike.
            bmrc_Registrant_90deg = new BitmapManagedRegistrationToCenterWinCtrl()
            {
                ShowBitmapPathSelector = false,
            };
            bmrc_Registrant_90deg.BitmapManagedRegistrantProjected_UpdateActive = false;
            // The third argument is read from the first panel, bmrc_Registrant, so this panel
            // takes the same ShowRefRangeSameRGB value.
            bmrc_Registrant_90deg.ShowTools(false, false, bmrc_Registrant.ShowRefRangeSameRGB, false);
            bmrc_Registrant_90deg.ShowToolButtons(false, false, true, true, true);
            bmrc_Registrant_90deg.ToolShowRefRangeUserChangeable = false;
            bmrc_Registrant_90deg.ShowBitmapManagedReferenceFrame = true;
            bmrc_Registrant_90deg.ToolStripItemBitmapInterpolationModeUserChangeable = false;
            bmrc_Registrant_90deg.ImageRegistrationWinCtrl.ToolShow(true, true, false);
            bmrc_Registrant_90deg.ImageRegistrationWinCtrl.ToolShowStretchFactorImageUserChangeable = false;
            bmrc_Registrant_90deg.ImageRegistrationWinCtrl.ToolAlignment = ImageRegistrationWinCtrl.ToolAlignments.MouseButtons;
            bmrc_Registrant_90deg.ImageRegistrationWinCtrl.ImageAreaWithAxisWinCtrl_Registrant.ImageOverlayOpacity = 0.01f;
            bmrc_Registrant_90deg.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant_AutoAssignText = false;
            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ShowVerticalGrid = false;
            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ShowHorizontalGrid = false;
            bmrc_Registrant_90deg.ImageRegistrationWinCtrl.FramePinnedToImageReferenceCenterCrossLocation = true;
            // '2d rotation must considered
            bmrc_Registrant_90deg.ColorMatrixMode = BitmapManagedRegistrationWinCtrl.ColorMatrixModes.Complex2x2Rot;
            bmrc_Registrant_90deg.ValidationPeriod_ms = 200;
            // The second panel's reference selection frame is cached straight after its
            // configuration, before the sliders are built.
            bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame = bmrc_Registrant_90deg.BitmapManagedReferenceSelectionFrame;
            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.ToolTip_Assign = false;

            BaseControlLabelled blRegistrant_90deg = bmrc_Registrant_90deg.ImageRegistrationWinCtrl.BaseControlLabelled_Registrant;
            blRegistrant_90deg.LabelCounterWinCtrl_dY = 1;
            blRegistrant_90deg.LabelCounterWinCtrl_AssignLabelHeight = false;
            // The second panel's label carries only the Synchronize strip.
            blRegistrant_90deg.LabelCounterControl = ca_ButtonsRegistrant_90deg;

            sc_Registrants = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Horizontal, bmrc_Registrant, bmrc_Registrant_90deg);
            sc_Registrants.SplitRatio = 0.5f;
            // Evaluated once here from SourceMode. With the SingleScan default this is true, so
            // only the first panel is visible at start.
            sc_Registrants.HidePanel2 = SourceMode != FlatnessSymmetryData.SourceModes.DoubleScan90Deg;

            ps_PathEnvelope = new PointSliderWinCtrl();
            // The slider copies the control's current AxisUnitMode once; later unit changes reach
            // it through the handlers wired below.
            ps_PathEnvelope.AxisUnitMode = AxisUnitMode;
            ps_PathEnvelope.SizeAutoAdapt = true;
            // The point slider works at 50 dpi on both axes, and its value range starts as
            // BitmapManagedAnalysisPathFrameDefault.
            ps_PathEnvelope.ResolutionDpi = new PointF(50, 50);
            ps_PathEnvelope.PanelOrientation = SplitContainerWinCtrl.PanelOrientation.Corners;
            ps_PathEnvelope.ValueEnvelope = BitmapManagedAnalysisPathFrameDefault;
            ps_PathEnvelope.TrackBarWinCtrlX.Text = "horizontal analysis range";
            ps_PathEnvelope.TrackBarWinCtrlY.Text = "vertical analysis range";
            ps_PathEnvelope.Enabled = true;
            // Gives the first pane a 0.1 share of the split and lets the split container adapt its
            // width.
            ps_PathEnvelope.SplitRatioHorizontal = 0.1f;
            ps_PathEnvelope.SplitContainerWinCtrl.WidthAutoAdapt = true;
            // The frame object is cached here, once ps_PathEnvelope (which its handlers set) exists,
            // so later handlers compare against or reuse the same
            // instance the registrant exposes.
            bmrc_Registrant_BitmapManagedReferenceSelectionFrame = bmrc_Registrant.BitmapManagedReferenceSelectionFrame;

            ds_PathRange = new DimensionSliderWinCtrl();
            ds_PathRange.AxisUnitMode = AxisUnitMode;
            ds_PathRange.SizeAutoAdapt = true;
            ds_PathRange.ResolutionDpi = 50;
            ds_PathRange.PanelOrientation = SplitContainerWinCtrl.PanelOrientation.Horizontal;
            ds_PathRange.ValueEnvelope = new RangeScalar(0, 300);
            ds_PathRange.TextX = "- path width +";
            ds_PathRange.ShowAxisLabel = true;
            ds_PathRange.ShowTickLabel = false;
            ds_PathRange.SliderColorAutoAdjust = true;
            // Borrows the slider shape from the envelope slider's X track bar, so ps_PathEnvelope
            // must already exist at this point.
            ds_PathRange.TrackBarWinCtrlX.SliderShape = ps_PathEnvelope.TrackBarWinCtrlX.SliderShape;
            // The number box is hidden, so the width is set only by dragging.
            ds_PathRange.ShowUnitNumberWinCtrlX = false;
            ds_PathRange.TrackBarWinCtrlX.TickLabelStyle = TickStyle.BottomRight;
            ds_PathRange.Size = new Size(200, 1000); // docked Control without Parent allows almost any size

            // Six result readouts follow, configured identically: read-only, spin arrows unable to
            // change the value, and RelativeValue as the unit. They only display flatness and
            // symmetry results.
            un_FlatnessMax = new UnitNumberWinCtrl();
            un_FlatnessMax.SpinArrowsCanChange = false;
            un_FlatnessMax.SizeAutoAdapt = true;
            un_FlatnessMax.LabelText = "max flat";
            un_FlatnessMax.UnitLabelLocation = UnitLabelLocation.Left;
            un_FlatnessMax.ReadOnly = true;
            un_FlatnessMax.UnitId = UnitId.RelativeValue;
            un_FlatnessMin = new UnitNumberWinCtrl();
            un_FlatnessMin.SpinArrowsCanChange = false;
            un_FlatnessMin.SizeAutoAdapt = true;
            un_FlatnessMin.LabelText = "min flat";
            un_FlatnessMin.UnitLabelLocation = UnitLabelLocation.Left;
            un_FlatnessMin.ReadOnly = true;
            un_FlatnessMin.UnitId = UnitId.RelativeValue;
            un_FlatnessAve = new UnitNumberWinCtrl();
            un_FlatnessAve.SpinArrowsCanChange = false;
            un_FlatnessAve.SizeAutoAdapt = true;
            un_FlatnessAve.LabelText = "ave flat";
            un_FlatnessAve.UnitLabelLocation = UnitLabelLocation.Left;
            un_FlatnessAve.ReadOnly = true;
            un_FlatnessAve.UnitId = UnitId.RelativeValue;
            un_SymmetryMin = new UnitNumberWinCtrl();
            un_SymmetryMin.SpinArrowsCanChange = false;
            un_SymmetryMin.SizeAutoAdapt = true;
            un_SymmetryMin.LabelText = "min symm";
            un_SymmetryMin.UnitLabelLocation = UnitLabelLocation.Left;
            un_SymmetryMin.ReadOnly = true;
            un_SymmetryMin.UnitId = UnitId.RelativeValue;
            un_SymmetryMax = new UnitNumberWinCtrl();
            un_SymmetryMax.SpinArrowsCanChange = false;
            un_SymmetryMax.SizeAutoAdapt = true;
            un_SymmetryMax.LabelText = "max symm";
            un_SymmetryMax.UnitLabelLocation = UnitLabelLocation.Left;
            un_SymmetryMax.ReadOnly = true;
            un_SymmetryMax.UnitId = UnitId.RelativeValue;
            un_SymmetryAve = new UnitNumberWinCtrl();
            un_SymmetryAve.SpinArrowsCanChange = false;
            un_SymmetryAve.SizeAutoAdapt = true;
            un_SymmetryAve.LabelText = "ave symm";
            un_SymmetryAve.UnitLabelLocation = UnitLabelLocation.Left;
            un_SymmetryAve.ReadOnly = true;
            un_SymmetryAve.UnitId = UnitId.RelativeValue;
            // The three protocol combo boxes use DropDownList, so only listed items can be
            // selected. They are not sorted, and each one is wrapped in a labelled control that is
            // added as a child.
            cbi_FlatnessType = new ComboBoxImageWinCtrl();
            cbi_FlatnessType.DropDownStyle = ComboBoxStyle.DropDownList;
            cbi_FlatnessType.ImagePadding = ComboBoxImagePadding;
            cbi_FlatnessType.Sorted = false;
            bcl_FlatnessType = new BaseControlLabelled(cbi_FlatnessType, "flatness protocol");
            bcl_FlatnessType.SizeAutoAdapt = true;
            cbi_SymmetryType = new ComboBoxImageWinCtrl();
            cbi_SymmetryType.DropDownStyle = ComboBoxStyle.DropDownList;
            cbi_SymmetryType.ImagePadding = ComboBoxImagePadding;
            cbi_SymmetryType.Sorted = false;
            bcl_SymmetryType = new BaseControlLabelled(cbi_SymmetryType, "symmetry protocol");
            bcl_SymmetryType.SizeAutoAdapt = true;
            cbi_PenumbraType = new ComboBoxImageWinCtrl();
            cbi_PenumbraType.DropDownStyle = ComboBoxStyle.DropDownList;
            cbi_PenumbraType.ImagePadding = ComboBoxImagePadding;
            cbi_PenumbraType.Sorted = false;
            bcl_PenumbraType = new BaseControlLabelled(cbi_PenumbraType, "penumbra protocol");
            bcl_PenumbraType.SizeAutoAdapt = true;

            // Only the labelled wrappers, readouts, split container and two sliders are added
            // directly. The registration panels and button arrays reach the control tree through
            // sc_Registrants and the panel labels.
            Controls_Add(bcl_FlatnessType);
            Controls_Add(bcl_SymmetryType);
            Controls_Add(bcl_PenumbraType);
            Controls_Add(un_SymmetryMin);
            Controls_Add(un_SymmetryMax);
            Controls_Add(un_SymmetryAve);
            Controls_Add(un_FlatnessMin);
            Controls_Add(un_FlatnessMax);
            Controls_Add(un_FlatnessAve);
            Controls_Add(sc_Registrants);
            Controls_Add(ps_PathEnvelope);
            Controls_Add(ds_PathRange);

            // One tool-menu handler serves both panels, and one registrant-menu handler is also
            // shared between them.
            bmrc_Registrant.ImageRegistrationWinCtrl.ContextMenuStrip_Tool_Opening += bmrc_Registrant_ImageRegistrationWinCtrl_ContextMenuStrip_Tool_Opening;
            bmrc_Registrant_90deg.ImageRegistrationWinCtrl.ContextMenuStrip_Tool_Opening += bmrc_Registrant_ImageRegistrationWinCtrl_ContextMenuStrip_Tool_Opening;

            bmrc_Registrant.ContextMenuStrip_Registrant_Opening += bmrc_Registrant_ContextMenuStrip_Registrant_Opening;
            bmrc_Registrant_90deg.ContextMenuStrip_Registrant_Opening += bmrc_Registrant_ContextMenuStrip_Registrant_Opening;
            bt_BitmapManagedAnalysisPath.ContextMenuStrip = ContextMenuStripNew(bt_BitmapManagedAnalysisPath_ContextMenuStrip_Opening);
            bt_Synchronize.ContextMenuStrip = ContextMenuStripNew(bt_Synchronize_ContextMenuStrip_Opening);
            bt_OptimizeSymmetry.ContextMenuStrip = ContextMenuStripNew(bt_OptimizeSymmetry_ContextMenuStrip_Opening);
            sc_Registrants.ContextMenuStrip_Splitter_Opening += sc_Registrants_ContextMenuStrip_Splitter_Opening;

            Load += this_Load;
            // Any resize runs UpdateControl directly.
            SizeChanged += UpdateControl;
            AxisUnitModeChanged += this_AxisUnitModeChanged;
            UnitsWatchedChanged += this_UnitsWatchedChanged;
            // Changes to the watched units and to the standard watched units both go to
            // this_UnitsWatchedChanged.
            UnitsWatchedStandardChanged += this_UnitsWatchedChanged;
            PauseChanged += this_PauseChanged;
            BitmapManagedFlatnessSymmetryChanged += this_BitmapManagedFlatnessSymmetryChanged;
            AnalysisPathTypeArrayChanged += this_AnalysisPathTypeArrayChanged;
            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlayChanged += bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChanged;
            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlayChanged += bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChanged;
            bmrc_Registrant.ImageRegistrationWinCtrl.StretchFactorRegistrantChanged += bmrc_Registrant_ImageRegistrationWinCtrl_StretchFactorRegistrantChanged;
            bmrc_Registrant_90deg.ImageRegistrationWinCtrl.StretchFactorRegistrantChanged += bmrc_Registrant_ImageRegistrationWinCtrl_90deg_StretchFactorRegistrantChanged;
            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.MouseMove += bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove;
            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.MouseMove += bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove;
            // Projected-registrant events and frame-default requests from both panels go to one
            // handler each. The reference-frame change events get a separate handler per panel.
            bmrc_Registrant.BitmapManagedRegistrantProjectedEventInvoked += bmrc_Registrant_BitmapManagedRegistrantProjectedEventInvoked;
            bmrc_Registrant_90deg.BitmapManagedRegistrantProjectedEventInvoked += bmrc_Registrant_BitmapManagedRegistrantProjectedEventInvoked;
            bmrc_Registrant.FrameDefaultRequested += bmrc_Registrant_FrameDefaultRequested;
            bmrc_Registrant_90deg.FrameDefaultRequested += bmrc_Registrant_FrameDefaultRequested;
            bmrc_Registrant.BitmapManagedReferenceSelectionFrameChanged += bmrc_Registrant_BitmapManagedReferenceSelectionFrameChanged;
            bmrc_Registrant_90deg.BitmapManagedReferenceSelectionFrameChanged += bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrameChanged;
            bmrc_Registrant.BitmapManagedReferenceSelectionFrameFrameChanged += bmrc_Registrant_BitmapManagedReferenceSelectionFrameFrameChanged;
            bmrc_Registrant_90deg.BitmapManagedReferenceSelectionFrameFrameChanged += bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrameFrameChanged;

            // Axis unit mode changes from either panel's image area go to one shared handler.
            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitModeChanged += bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_AxisUnitModeChanged;
            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitModeChanged += bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_AxisUnitModeChanged;
            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlayChanged += bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChangedChanged;
            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlayChanged += bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChangedChanged;
            bmrc_Registrant.ImageRegistrationWinCtrl.CoordinateSystemChanged += bmrc_Registrant_ImageRegistrationWinCtrl_CoordinateSystemDataChanged;
            bmrc_Registrant_90deg.ImageRegistrationWinCtrl.CoordinateSystemChanged += bmrc_Registrant_ImageRegistrationWinCtrl_90deg_CoordinateSystemDataChanged;

            bmrc_Registrant.ImageRegistrationWinCtrl.CoordinateSystemDataChanged += bmrc_Registrant_ImageRegistrationWinCtrl_CoordinateSystemDataChanged;
            bmrc_Registrant_90deg.ImageRegistrationWinCtrl.CoordinateSystemDataChanged += bmrc_Registrant_ImageRegistrationWinCtrl_90deg_CoordinateSystemDataChanged;
            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerateChanged += bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_CoordinateSystemToolDecelerateChanged;
            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerateChanged += bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_CoordinateSystemToolDecelerateChanged;

            bt_BitmapManagedAnalysisPath.Click += (sender, e) => bt_BitmapManagedAnalysisPath.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));
            bt_OptimizeSymmetry.Click += bt_OptimizeSymmetry_Click;
            // The Update button does no work itself; it only calls InvalidateData.
            bt_Update.Click += (sender, e) => InvalidateData();
            bt_Synchronize.Click += (sender, e) => bt_Synchronize.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));
            ps_PathEnvelope.ValueEntered += ps_PathEnvelope_ValueEntered;
            // Both sliders report unit-mode changes to the same handler.
            ps_PathEnvelope.AxisUnitModeChanged += xxx_AxisUnitModeChanged;
            ds_PathRange.ValueEntered += ds_PathRange_ValueEntered;
            ds_PathRange.AxisUnitModeChanged += xxx_AxisUnitModeChanged;
            // Each protocol combo has its own selection handler. Because these are attached before
            // UpdateProtocolTypeSelector runs, any selection changes made while the lists are
            // filled reach them.
            cbi_FlatnessType.SelectedIndexChanged += cbi_FlatnessType_SelectedIndexChanged;
            cbi_PenumbraType.SelectedIndexChanged += cbi_PenumbraType_SelectedIndexChanged;
            cbi_SymmetryType.SelectedIndexChanged += cbi_SymmetryType_SelectedIndexChanged;

            // The initialisation calls from here on run after every subscription above, so any
            // change events they raise already reach those handlers.
            ProfileNormalizationModeDefault = FlatnessSymmetryProfileNormalizationModes.EqualizeBaseLine;
            UpdateProtocolTypeSelector();
            bt_XXX_Update();
            // Starts with two analysis paths, middle-left to middle-right and top-centre to
            // bottom-centre.
            AnalysisPathTypeArray = new[] { FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight, FlatnessSymmetryAnalysisPathTypes.TopCenter2BottomCenter };
            PathRangeWidth = 25;
            UpdateLabel();
            UpdatePathEnvelope();
            // The field initialisers hold the opposite values, false and true. These assignments
            // go through the properties instead of writing the fields.
            ShowMoveButtons = true;
            ShowBitmapManagedAnalysisPathControl = false;
            // Refreshes the flatness and symmetry data once all paths, widths and the envelope
            // have their starting values.
            UpdateFlatnessSymmetryData();
            ToolTip_Active = true;
            // Tooltips are turned on for this control but off for the split container that holds
            // the panels.
            sc_Registrants.ToolTip_Active = false;
        }
        #endregion
    }
    #endregion
}
