/*
 * Event handlers that keep the two image views, bmrc_Registrant and bmrc_Registrant_90deg, in step
 * and feed user edits into the analysis. Axis unit mode, overlay stretch and the decelerate
 * setting are copied from one view to the other. Changes to registration stretch or coordinate
 * data refresh the label, and selection-frame edits invalidate the analysis path and data. Several
 * handlers set a private *_Active flag before working and clear it in finally, so that an
 * assignment that raises the same event again returns at once instead of recursing. The three
 * combo boxes write the System.Type stored in the chosen item's Tag as the protocol type.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;


namespace FilmQaWinCtrl
{
    public partial class BitmapFlatnessSymmetryRegistrationWinCtrl : BaseControl, IFlatnessSymmetryDataRef
    {
        /// <summary>
        /// Builds the tooltip for the 90-degree registrant view. It maps the mouse location back to
        /// original-image pixels and then into registered bitmap coordinates. The position is shown
        /// relative to the reference iso-center and in image coordinates, each in pixels and in
        /// length units. The selected colour channel's value is added when the point lies inside
        /// the bitmap.
        /// </summary>
        private void bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove(object sender, MouseEventArgs e)
        {
            // Reentrancy guard: a nested call during tooltip assignment returns at once, and
            // finally clears the flag even after an exception.
            if (bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active) return;
            bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active = true;
            try
            {
                try
                {
                    ImageAreaControl iac = bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ClientControl;
                    // Work happens only while no button is held, the tooltip is enabled and the
                    // pointer has moved since the last caption.
                    if (e.Button == MouseButtons.None && iac.ToolTip_Active && ToolTipMousePosition_90deg != e.Location)
                    {
                        // The position is cached before building, so later moves to the same
                        // location are skipped.
                        ToolTipMousePosition_90deg = e.Location;
                        PointF pt_client_px = e.Location;
                        BitmapManaged bm = bmrc_Registrant_90deg.BitmapManagedRegistrant;
                        // Stays empty when there is no bitmap, so the caption is cleared rather
                        // than left stale.
                        string tt = string.Empty;
                        if (bm.IsNotNullOrEmpty())
                        {
                            PointF so = bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay;
                            // Removes the overlay stretch of the view, giving a position in
                            // original-image pixels.
                            PointF pt_Org_px = pt_client_px.MapInv(PointF.Empty, so);
                            CoordinateSystemF cs = bmrc_Registrant_90deg.ImageRegistrationWinCtrl.CoordinateSystemRegistration;
                            // The registration coordinate system turns the original-image position
                            // into bitmap coordinates, which are rounded to an integer pixel for
                            // the value lookup.
                            PointF pt_bmp = cs.FromOrg(pt_Org_px);
                            Point pt_bmp_ = pt_bmp.ToPoint();
                            IUnitCast ucPx = UnitSystem[UnitId.PixelSiOnly].Standard;
                            IUnitCast ucLn = UnitSystem[UnitId.Length].Standard;
                            IUnitCast ucCc = UnitSystem[UnitId.ColorChannel].Standard;
                            RectangleF bmp_rf = bmrc_Registrant_90deg.BitmapManagedReferenceSelectionFrame.Frame;
                            // Length conversion for both tooltip lines uses the reference bitmap's
                            // resolution, and the isocross line uses the reference iso-center.
                            PointF bmp_res = bmrc_Registrant_90deg.BitmapManagedReference.Resolution;
                            PointF bmrc_Center = bmrc_Registrant_90deg.IsoCenterReference;

                            // Example: an original position of (120,80) with the iso-center at
                            // (100,100) gives isocross [x,y] = (20,-20) pixels, then converted to
                            // length.
                            tt = "Position"
                                    + "\n  isocross [x,y] = " + ImageToolBase.ToStringConverter_Point(pt_Org_px.Subtract(bmrc_Center), ucPx) + " = " + ImageToolBase.ToStringConverter_Point(pt_Org_px.Subtract(bmrc_Center).ToLength(bmp_res), ucLn)
                                    + "\n  image    [x,y] = " + ImageToolBase.ToStringConverter_Point(pt_bmp, ucPx) + " = " + ImageToolBase.ToStringConverter_Point(pt_bmp.ToLength(bmp_res), ucLn);
                            // Bounds check before reading a pixel; outside the bitmap only the
                            // position lines are shown.
                            if (bm.Size.ToRectangle().Contains(pt_bmp_))
                            {
                                // Reads a 1x1 region at the pixel, so index [0,0] is that pixel.
                                IBitmap64 b64 = bm.Bitmap64Get(pt_bmp_.ToRectangle(new Size(1, 1)));
                                // Converts the 64-bit colour to ColorF, then applies the filter of
                                // the selected channel to get one scalar value.
                                double val_cc = ColorChannel.ToColorFFilter()(ColorF.FromColor64(b64[0, 0]));
                                tt += "\nImage value\n  " + ColorChannel.DisplayName() + " = " + Unit.UnitStringFromSI(val_cc, ucCc);
                            }
                        }
                        iac.ToolTip_Caption = tt;
                    }
                }
                catch (Exception exc)
                {
                    // Errors are reported, not rethrown, so mouse handling continues.
                    ExceptionRequest(GetType().Name + ".bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove: Exception assigning tool tip.", exc);
                }
            }
            finally { bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_ClientControl_MouseMove_Active = false; }
        }

        /// <summary>
        /// Registration stretch and coordinate-system changes on either view only refresh the
        /// label.
        /// </summary>
        private void bmrc_Registrant_ImageRegistrationWinCtrl_StretchFactorRegistrantChanged(object sender, EventArgs e)
        {
            UpdateLabel();
        }

        private void bmrc_Registrant_ImageRegistrationWinCtrl_90deg_StretchFactorRegistrantChanged(object sender, EventArgs e)
        {
            UpdateLabel();
        }

        private void bmrc_Registrant_ImageRegistrationWinCtrl_CoordinateSystemDataChanged(object sender, EventArgs e)
        {
            UpdateLabel();
        }

        private void bmrc_Registrant_ImageRegistrationWinCtrl_90deg_CoordinateSystemDataChanged(object sender, EventArgs e)
        {
            UpdateLabel();
        }

        /// <summary>
        /// Order matters: the analysis path is invalidated, then the frames are synchronized, and
        /// only then is the data invalidated.
        /// </summary>
        private void bmrc_Registrant_BitmapManagedReferenceSelectionFrame_ShapeChanged(object sender, EventArgs e)
        {
            InvalidateBitmapManagedAnalysisPath();
            SynchronizeBitmapManagedReferenceSelectionFrame();
            InvalidateData();
        }

        /// <summary>
        /// The 90-degree frame only drives updates in DoubleScan90Deg mode, and it synchronizes
        /// with argument false where the 0-degree handler uses the default.
        /// </summary>
        private void bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_ShapeChanged(object sender, EventArgs e)
        {
            if (SourceMode == FlatnessSymmetryData.SourceModes.DoubleScan90Deg)
            {
                InvalidateBitmapManagedAnalysisPath();
                SynchronizeBitmapManagedReferenceSelectionFrame(false);
                InvalidateData();
            }
        }

        /// <summary>
        /// Copies the frame size into ps_PathEnvelope unless the change came from
        /// ps_PathEnvelope_ValueEntered, whose flag is then set, which avoids writing back the
        /// value being entered.
        /// </summary>
        private void bmrc_Registrant_BitmapManagedReferenceSelectionFrameFrameChanged(object sender, EventArgs e)
        {
            if (!ps_PathEnvelope_ValueEntered_Active && bmrc_Registrant_BitmapManagedReferenceSelectionFrame != null)
                ps_PathEnvelope.Value = bmrc_Registrant_BitmapManagedReferenceSelectionFrame.Frame.Size.ToPointF();
            SynchronizeBitmapManagedReferenceSelectionFrame();
            InvalidateBitmapManagedAnalysisPath();
        }

        /// <summary>
        /// In DoubleScan90Deg mode, synchronizes with argument true, then invalidates the analysis
        /// path.
        /// </summary>
        private void bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrameFrameChanged(object sender, EventArgs e)
        {
            if (SourceMode == FlatnessSymmetryData.SourceModes.DoubleScan90Deg)
            {
                SynchronizeBitmapManagedReferenceSelectionFrame(true);
                InvalidateBitmapManagedAnalysisPath();
            }
        }

        /// <summary>
        /// New selection frames default to the OrthogonalCross shape.
        /// </summary>
        private void bmrc_Registrant_FrameDefaultRequested(object sender, EventArgsWithObj<BitmapRegionSelector> args)
        {
            args.Data.Shape = BitmapRegionSelector.Shapes.OrthogonalCross;
        }

        /// <summary>
        /// Shared by both views. Senders without IAxisUnitMode are ignored. Both views, including
        /// the sender, receive the mode, and the flag stops the events those assignments raise.
        /// </summary>
        private void bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_AxisUnitModeChanged(object sender, EventArgs e)
        {
            if (!(sender is IAxisUnitMode iau)) return;
            if (bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_AxisUnitModeChanged_Active) return;
            bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_AxisUnitModeChanged_Active = true;
            try
            {
                AxisUnitModes aum = iau.AxisUnitMode;
                bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode = aum;
                bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode = aum;
            }
            finally { bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_AxisUnitModeChanged_Active = false; }
        }

        /// <summary>
        /// Copies the overlay stretch from the view that raised the event to the other view. It
        /// stretches the result of CloneSmart on the other view's coordinate system and assigns
        /// that back through the setter. For any other sender nothing is changed, and the flag
        /// blocks the echo from the peer.
        /// </summary>
        private void bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChangedChanged(object sender, EventArgs e)
        {
            if (bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChangedChanged_Active) return;
            bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChangedChanged_Active = true;
            try
            {
                PointF sf = PointF.Empty;

                if (sender == bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ImageAreaControl)
                {
                    sf = bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ImageAreaControl.StretchFactorOverlay;
                    CoordinateSystemF cs = bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystem.CloneSmart<CoordinateSystemF>();
                    bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay = sf;
                    cs.StretchSystemTo(sf);
                    bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystem = cs;
                }
                else if (sender == bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ImageAreaControl)
                {
                    sf = bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ImageAreaControl.StretchFactorOverlay;
                    CoordinateSystemF cs = bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystem.CloneSmart<CoordinateSystemF>();
                    bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay = sf;
                    cs.StretchSystemTo(sf);
                    bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystem = cs;
                }
            }
            finally { bmrc_RegistrantXXX_ImageAreaWithAxisWinCtrl_Registrant_StretchFactorOverlayChangedChanged_Active = false; }
        }

        /// <summary>
        /// The decelerate setting is mirrored from the 0-degree view to the 90-degree view; the
        /// next handler does the reverse.
        /// </summary>
        private void bmrc_Registrant_ImageAreaWithAxisWinCtrl_Registrant_CoordinateSystemToolDecelerateChanged(object sender, EventArgs e)
        {
            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate = bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate;
        }

        private void bmrc_Registrant_90deg_ImageAreaWithAxisWinCtrl_Registrant_CoordinateSystemToolDecelerateChanged(object sender, EventArgs e)
        {
            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate = bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.CoordinateSystemToolDecelerate;
        }

        /// <summary>
        /// Takes the axis unit mode from the sender into this control's own AxisUnitMode.
        /// </summary>
        private void xxx_AxisUnitModeChanged(object sender, EventArgs e)
        {
            if (sender is IAxisUnitMode iau) AxisUnitMode = iau.AxisUnitMode;
        }

        private void ds_PathRange_ValueEntered(object sender, EventArgs e)
        {
            // The entered value is stored as a float path-range width.
            PathRangeWidth = ds_PathRange.Value.ToFloat();
        }

        /// <summary>
        /// Applies an entered envelope size to the reference selection frame, centred on the
        /// reference iso-center. The flag keeps the frame-changed handler from writing the size
        /// back into ps_PathEnvelope.
        /// </summary>
        private void ps_PathEnvelope_ValueEntered(object sender, EventArgsWithObj<CoordinateTypes> e)
        {
            if (ps_PathEnvelope_ValueEntered_Active) return;
            ps_PathEnvelope_ValueEntered_Active = true;
            try
            {
                if (bmrc_Registrant_BitmapManagedReferenceSelectionFrame != null)
                {
                    PointF pt = ps_PathEnvelope.Value;
                    // For square shapes both sides follow the coordinate just edited. Example:
                    // (30,20) entered on ContentX becomes (30,30); on ContentY it becomes (20,20).
                    if (bmrc_Registrant_BitmapManagedReferenceSelectionFrame.Shape.IsSquare())
                    {
                        switch (e.Data)
                        {
                            case CoordinateTypes.ContentX:
                                ps_PathEnvelope.Value = new PointF(pt.X, pt.X);
                                break;
                            case CoordinateTypes.ContentY:
                                ps_PathEnvelope.Value = new PointF(pt.Y, pt.Y);
                                break;
                        }
                        // Re-read so the frame uses the value the editor now holds.
                        pt = ps_PathEnvelope.Value;
                    }
                    bmrc_Registrant_BitmapManagedReferenceSelectionFrame.Frame = bmrc_Registrant.IsoCenterReference.ToRectangle(pt.ToSize(), ContentAlignment.MiddleCenter);
                }
            }
            finally { ps_PathEnvelope_ValueEntered_Active = false; }
        }

        private void bt_OptimizeSymmetry_Click(object sender, EventArgs e)
        {
            OptimizeSymmetry();
        }

        /// <summary>
        /// Selections are ignored while the selectors are being filled, while the protocol property
        /// is being set, or with no selection (index -1). A failed cast in the next lines ends in
        /// the catch and is reported.
        /// </summary>
        private void cbi_FlatnessType_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                int ind = cbi_FlatnessType.SelectedIndex;
                if (UpdateProtocolTypeSelectorActive || ProtocolTypeFlatnessActive || ind < 0) return;
                ProtocolTypeFlatness = (cbi_FlatnessType.Items[ind] as BasicsWinCtrl.ComboBoxImageItem).Tag as System.Type;
                UpdateToolTip();
                InvalidateData();
            }
            catch (Exception exc)
            {
                ExceptionRequest(GetType().Name + ".cbi_FlatnessType_SelectedIndexChanged: Exception selecting flatness protocol type.", exc);
            }
        }

        private void cbi_PenumbraType_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                int ind = cbi_PenumbraType.SelectedIndex;
                if (UpdateProtocolTypeSelectorActive || ProtocolTypePenumbraActive || ind < 0) return;
                // Penumbra is written straight to FlatnessSymmetryData rather than through a
                // property of this control, so a null object is reported and the selection is
                // dropped.
                if (FlatnessSymmetryData == null)
                {
                    ExceptionRequest(GetType().Name + ".cbi_PenumbraType_SelectedIndexChanged: FlatnessSymmetryData object is null, unable to update data.");
                    return;
                }
                FlatnessSymmetryData.ProtocolTypePenumbra = (cbi_PenumbraType.Items[ind] as BasicsWinCtrl.ComboBoxImageItem).Tag as System.Type;
                UpdateToolTip();
                InvalidateData();
            }
            catch (Exception exc)
            {
                ExceptionRequest(GetType().Name + ".cbi_PenumbraType_SelectedIndexChanged: Exception selecting penumbra protocol type.", exc);
            }
        }

        /// <summary>
        /// Same pattern as flatness: store the type, refresh the tooltip, then invalidate the data
        /// so it is recomputed with the new protocol.
        /// </summary>
        private void cbi_SymmetryType_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                int ind = cbi_SymmetryType.SelectedIndex;
                if (UpdateProtocolTypeSelectorActive || ProtocolTypeSymmetryActive || ind < 0) return;
                ProtocolTypeSymmetry = (cbi_SymmetryType.Items[ind] as BasicsWinCtrl.ComboBoxImageItem).Tag as System.Type;
                UpdateToolTip();
                InvalidateData();
            }
            catch (Exception exc)
            {
                ExceptionRequest(GetType().Name + ".cbi_SymmetryType_SelectedIndexChanged: Exception selecting symmetry protocol type.", exc);
            }
        }
    }
}
