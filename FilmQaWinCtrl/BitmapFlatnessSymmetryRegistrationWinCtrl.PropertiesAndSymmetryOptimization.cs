/*
 * Holds the public settings of the flatness and symmetry registration control and an iterative
 * routine that shifts the registered image until its profiles become symmetric. The display
 * setters store a backing field, request a layout refresh through InvokeSmart(UpdateControl) and
 * then raise a matching change event. Assigning BitmapManagedFlatnessSymmetry takes
 * FlatnessSymmetryData from the first bitmap's tag. It then copies that data's stored reference
 * frames into one or both registrant views, depending on SourceMode. OptimizeSymmetry reads the
 * current profiles and finds each one's center of area with CenterSymmetryIndex. It averages the
 * offsets from the profile midpoints into one step, moves the image, and repeats after UpdateData
 * until the step is small or an iteration cap is reached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    public partial class BitmapFlatnessSymmetryRegistrationWinCtrl : BaseControl, IFlatnessSymmetryDataRef
    {
        /// <summary>
        /// Each of these three methods edits AnalysisPathTypeArray_ in place and then raises
        /// AnalysisPathTypeArrayChanged, even when the call changed nothing, so listeners should
        /// tolerate redundant notifications.
        /// </summary>
        public void AnalysisPathTypeArray_Invert(params FlatnessSymmetryAnalysisPathTypes[] Types)
        { AnalysisPathTypeArray_.Invert(Types); OnEvent(AnalysisPathTypeArrayChanged); }
        public void AnalysisPathTypeArray_Add(params FlatnessSymmetryAnalysisPathTypes[] Types)
        { AnalysisPathTypeArray_.AddRange(Types); OnEvent(AnalysisPathTypeArrayChanged); }  // allow duplications.
        /// <summary>
        /// Each listed type is passed to Remove in turn, and the event fires once after all
        /// removals rather than once per type.
        /// </summary>
        public void AnalysisPathTypeArray_Remove(params FlatnessSymmetryAnalysisPathTypes[] Types)
        { Types.Iterate(aptx => AnalysisPathTypeArray_.Remove(aptx)); OnEvent(AnalysisPathTypeArrayChanged); }
        public event EventHandler AnalysisPathTypeArrayChanged;
        public bool ShowBitmapManagedAnalysisPathControl
        {
            get { return ShowBitmapManagedAnalysisPathControl_; }
            set
            {
                // Returning on an unchanged value keeps repeated assignments from re-laying out
                // the control and re-raising the event.
                if (value == ShowBitmapManagedAnalysisPathControl_)
                    return;
                ShowBitmapManagedAnalysisPathControl_ = value;
                // The layout refresh is requested before the change event is raised.
                InvokeSmart(UpdateControl);
                OnEvent(ShowBitmapManagedAnalysisPathControlChanged);
            }
        }
        public event EventHandler ShowBitmapManagedAnalysisPathControlChanged;
        /// <summary>
        /// Moves the six rotate and move buttons of each registrant's image area into or out of the
        /// front of that registrant's button strip: bmrc_Registrant's go to ca_ButtonsRegistrant,
        /// and the 90-degree registrant's go to ca_ButtonsRegistrant_90deg.
        /// </summary>
        public bool ShowMoveButtons
        {
            get { return ShowMoveButtons_; }
            set
            {
                // The equality guard matters here, because without it setting true twice would
                // insert the same six buttons a second time.
                if (ShowMoveButtons_ == value)
                    return;
                ShowMoveButtons_ = value;
                if (ShowMoveButtons_)
                {
                    // Inserting at index 0 puts the move buttons ahead of any buttons added
                    // through LabelCounterButton_Insert, which shifts the positions those callers
                    // see by six.
                    ca_ButtonsRegistrant.ClientControls = ca_ButtonsRegistrant.ClientControls.InsertRange(0, new Control[] {
                            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant. ButtonRotateLeft, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonRotateRight, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveLeft,bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant. ButtonMoveUp, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveDown, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveRight});
                    ca_ButtonsRegistrant_90deg.ClientControls = ca_ButtonsRegistrant_90deg.ClientControls.InsertRange(0, new Control[] {
                            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant. ButtonRotateLeft, bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ButtonRotateRight, bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveLeft,bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant. ButtonMoveUp, bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveDown, bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveRight});
                }
                else
                {
                    // Removal names the same six control references that the true branch inserted.
                    ca_ButtonsRegistrant.ClientControls = ca_ButtonsRegistrant.ClientControls.Remove(new Control[] {
                            bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant. ButtonRotateLeft, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonRotateRight, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveLeft,bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant. ButtonMoveUp, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveDown, bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveRight});
                    ca_ButtonsRegistrant_90deg.ClientControls = ca_ButtonsRegistrant_90deg.ClientControls.Remove(new Control[] {
                            bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant. ButtonRotateLeft, bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ButtonRotateRight, bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveLeft,bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant. ButtonMoveUp, bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveDown, bmrc_Registrant_90deg.ImageAreaWithAxisWinCtrl_Registrant.ButtonMoveRight});
                }
                InvokeSmart(UpdateControl);
                OnEvent(ShowMoveButtonsChanged);
            }
        }
        public event EventHandler ShowMoveButtonsChanged;
        /// <summary>
        /// Gives callers the main registrant control only, not the 90-degree one.
        /// </summary>
        public BitmapManagedRegistrationToCenterWinCtrl BitmapManagedRegistrationToCenterWinCtrl { get { return bmrc_Registrant; } }
        /// <summary>
        /// pos is an index into the current ca_ButtonsRegistrant strip, which includes the six move
        /// buttons while ShowMoveButtons is true; List.InsertRange throws
        /// ArgumentOutOfRangeException when pos is below 0 or above the count. Example: with the
        /// move buttons shown and no others, pos 6 places the new buttons after them.
        /// </summary>
        public void LabelCounterButton_Insert(int pos, params ButtonWinCtrl[] Button)
        {
            List<Control> controls = new List<Control>(ca_ButtonsRegistrant.ClientControls); controls.InsertRange(pos, Button); ca_ButtonsRegistrant.ClientControls = controls.ToArray();
            InvokeSmart(UpdateControl);
        }
        /// <summary>
        /// Appending passes the current length as the position, which is the one index past the end
        /// that InsertRange accepts.
        /// </summary>
        public void LabelCounterButton_Append(params ButtonWinCtrl[] Button) { LabelCounterButton_Insert(ca_ButtonsRegistrant.ClientControls.Length, Button); }
        /// <summary>
        /// Only the first matching occurrence is removed, and nothing is refreshed when the button
        /// is absent.
        /// </summary>
        public void LabelCounterButton_Remove(ButtonWinCtrl Button)
        {
            List<Control> controls = new List<Control>(ca_ButtonsRegistrant.ClientControls);
            if (!controls.Contains(Button))
                return;
            controls.Remove(Button); ca_ButtonsRegistrant.ClientControls = controls.ToArray();
            InvokeSmart(UpdateControl);
        }
        /// <summary>
        /// Counts every control in the strip, including the move buttons when they are shown, not
        /// only the buttons added through these methods.
        /// </summary>
        public int LabelCounterButton_Length { get { return ca_ButtonsRegistrant.ClientControls.Length; } }
        /// <summary>
        /// Setting this array re-targets the analysis: it resizes the path range, stores and
        /// refreshes the bitmaps, adopts the FlatnessSymmetryData attached to the first bitmap, and
        /// restores that data's saved reference frames into the registrant views.
        /// </summary>
        public BitmapManaged[] BitmapManagedFlatnessSymmetry
        {
            get { return BitmapManagedFlatnessSymmetry_; }
            set
            {
                // An assignment made while this setter is still running is dropped, not queued.
                if (BitmapManagedFlatnessSymmetryActive)
                    return;
                BitmapManagedFlatnessSymmetryActive = true;  // avoid recursive calls when reference selection frame is changed.
                try
                {
                    // The upper bound comes from PathRangeWidthMax of the first bitmap, or of null
                    // when LengthSafe reports zero.
                    ds_PathRange.ValueEnvelope = new RangeScalar(0, PathRangeWidthMax(value.LengthSafe() == 0 ? null : value[0])); // can only access single directional components. Assuming the same for all.
                    BitmapManagedFlatnessSymmetry_ = value;

                    UpdateBitmapManagedFlatnessSymmetry();
                    // FlatnessSymmetryData is replaced only when the first bitmap's tag holds that
                    // type; otherwise the previously set data stays in place and is used below.
                    if (value.LengthSafe() > 0 && value[0].Tags[BitmapManagedFlatnessSymmetry_TagID] is FlatnessSymmetryData)
                    {
                        FlatnessSymmetryData        = value[0].Tags[BitmapManagedFlatnessSymmetry_TagID] as FlatnessSymmetryData;
                    }
                    
                    if (FlatnessSymmetryData != null )
                    {
                            FlatnessSymmetryData_.ProfilesChanged += FlatnessSymmetryData_ProfilesChanged;
                            // SourceMode decides how many stored frames are restored.
                            // DoubleScan90Deg needs exactly two profile paths, both with regular
                            // and non-empty frames; any other mode uses only the first path, for
                            // bmrc_Registrant.
                            switch (SourceMode)
                            {
                                case FlatnessSymmetryData.SourceModes.DoubleScan90Deg:
                                    if (FlatnessSymmetryData_.ProfilePath.LengthSafe() == 2 && FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame.IsRegular() && !FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame.IsEmpty && FlatnessSymmetryData_.ProfilePath[1].BitmapReferenceFrame.IsRegular() && !FlatnessSymmetryData_.ProfilePath[1].BitmapReferenceFrame.IsEmpty)
                                    {
                                        // If either frame fails the checks, neither view is
                                        // changed and no synchronization is called.
                                        bmrc_Registrant.    BitmapManagedReferenceSelectionFrame.Frame = FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame;
                                        bmrc_Registrant_90deg.BitmapManagedReferenceSelectionFrame.Frame = FlatnessSymmetryData_.ProfilePath[1].BitmapReferenceFrame;
                                        SynchronizeBitmapManagedReferenceSelectionFrame();
                                    }
                                    break;
                                default:
                                    if (FlatnessSymmetryData_.ProfilePath.LengthSafe() > 0 && FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame.IsRegular() && !FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame.IsEmpty)
                                    {
                                        bmrc_Registrant.BitmapManagedReferenceSelectionFrame.Frame = FlatnessSymmetryData_.ProfilePath[0].BitmapReferenceFrame;
                                        SynchronizeBitmapManagedReferenceSelectionFrame();
                                    }
                                    break;
                            }
                    }
                }
                catch (Exception exc) { FlatnessSymmetryData = null; ExceptionRequest(GetType().Name + ".UpdateData: Exception bitmap data.", exc); } 
                finally { BitmapManagedFlatnessSymmetryActive = false; }
            }
        }
        /// <summary>
        /// Subscriptions are forwarded to bmrc_Registrant.BitmapManagedChanged, so that control
        /// raises the event, not the setter above, and handlers receive its sender.
        /// </summary>
        public event EventHandler BitmapManagedFlatnessSymmetryChanged {
            add { bmrc_Registrant.BitmapManagedChanged += value; }
            remove { bmrc_Registrant.BitmapManagedChanged -= value; }
        }
        /// <summary>
        /// Each read builds a new translation object from ColorChannel as it is at that moment.
        /// </summary>
        public BitmapColorTranslation BitmapColorTranslation
        {
            get { return new BitmapColorTranslationFromColorChannel(ColorChannel); }
        }
        /// <summary>
        /// Picks the isocenter in falling priority: the first fiducial whose point type lacks the
        /// mid-point bit, else the center of the registrant bitmap, else the center of the image
        /// control's client size.
        /// </summary>
        PointF IsoCenter
        {
            get
            {
                var bmm = bmrc_Registrant.BitmapManagedRegistrant;
                BitmapPointSelector[] iso_fid = bmm?.Fiducials.Filter(~BitmapPointSelector.PointTypes.MidPointBit); // Not Mid-points. ~avoid 12::00,3:00,6:00,9:00. ie Isocenter at 00:00, 45:00, n*90:00
                if (!iso_fid.IsNullOrEmpty())
                    return iso_fid[0].Point;
                else if (bmm.IsNotNullOrEmpty())
                    return bmm.Size.ToSizeF().ToRectangleF().MiddleCenter();
                else
                    return bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Size.ToSizeF().ToRectangleF().MiddleCenter(); // center of image Control;
            }
        }
        /// <summary>
        /// Uses the first bitmap of BitmapManagedFlatnessSymmetry, or null when there is none.
        /// </summary>
        RectangleF BitmapManagedFlatnessSymmetryRectangle()
        {
            return BitmapManagedFlatnessSymmetryRectangle(BitmapManagedFlatnessSymmetry.IsNotNullOrEmpty() ? BitmapManagedFlatnessSymmetry[0] : null);
        }
        /// <summary>
        /// Builds a rectangle from the bitmap size, falling back to 100 by 100 when the bitmap is
        /// null or empty.
        /// </summary>
        RectangleF BitmapManagedFlatnessSymmetryRectangle(BitmapManaged BitmapManagedFlatnessSymmetry)
        {
            return (BitmapManagedFlatnessSymmetry.IsNotNullOrEmpty() ? BitmapManagedFlatnessSymmetry.Size.ToSizeF() : new SizeF(100, 100)).ToRectangleF();
        }
        /// <summary>
        /// Swapping the frame moves the ShapeChanged subscription from the old selector to the new
        /// one, so only the current selector drives this handler.
        /// </summary>
        BitmapRegionSelector bmrc_Registrant_BitmapManagedReferenceSelectionFrame
        {
            get { return bmrc_Registrant_BitmapManagedReferenceSelectionFrame_; }
            set
            {
                if (bmrc_Registrant_BitmapManagedReferenceSelectionFrame_ != null)
                    bmrc_Registrant_BitmapManagedReferenceSelectionFrame_.ShapeChanged -= bmrc_Registrant_BitmapManagedReferenceSelectionFrame_ShapeChanged;
                bmrc_Registrant_BitmapManagedReferenceSelectionFrame_ = value;
                // The path envelope is recomputed even when the new frame is null.
                UpdatePathEnvelope();
                if (bmrc_Registrant_BitmapManagedReferenceSelectionFrame_ != null)
                {
                    bmrc_Registrant_BitmapManagedReferenceSelectionFrame_.ShapeChanged += bmrc_Registrant_BitmapManagedReferenceSelectionFrame_ShapeChanged;
                    // Calling both handlers directly brings dependent state in line with the new
                    // frame at once, instead of waiting for its first shape change.
                    bmrc_Registrant_BitmapManagedReferenceSelectionFrame_ShapeChanged(bmrc_Registrant, EventArgs.Empty);
                    bmrc_Registrant_BitmapManagedReferenceSelectionFrameFrameChanged(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Same hand-over as the main frame, but without the path envelope update.
        /// </summary>
        BitmapRegionSelector bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame
        {
            get { return bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_; }
            set
            {
                if (bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_ != null)
                    bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_.ShapeChanged -= bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_ShapeChanged;
                bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_ = value;
                if (bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_ != null)
                {
                    bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_.ShapeChanged += bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_ShapeChanged;
                    bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_ShapeChanged(bmrc_Registrant, EventArgs.Empty);
                    bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrameFrameChanged(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Runs the optimization over every analysis direction; for three path types the index
        /// array is {0,1,2}.
        /// </summary>
        private void OptimizeSymmetry()
        {
            FlatnessSymmetryData fsd = FlatnessSymmetryData; // no operation if FlatnessSymmetryData is not set. Uses all directions.
            OptimizeSymmetry(new int[fsd?.AnalysisPathTypeArray.LengthSafe() ?? 0].Assign(ix => ix));
        }
        /// <summary>
        /// Shifts the image in repeated passes so that each selected profile's center of area moves
        /// to the middle of its samples. Each pass re-reads FlatnessSymmetryData, drops indexes
        /// outside AnalysisPathTypeArray, derives one shift per profile, averages them, applies the
        /// result and calls UpdateData. The loop ends when the step's largest component is at most
        /// 1, when OptimizeSymmetryIterationMax passes have run, or when the step is not regular.
        /// The early returns skip the final status message.
        /// </summary>
        private void OptimizeSymmetry(params int[] ProfileIndex)
        {
            int iterations = 0;
            PointF net_shift = PointF.Empty;
            for (; ; )
            {
                iterations++;
                if (BitmapManagedFlatnessSymmetry.IsNullOrEmpty())
                {
                    ProgressStatusRequest("No image available to optimize position.");
                    return;
                }
                FlatnessSymmetryData fsd = FlatnessSymmetryData;
                if (fsd == null || fsd.AnalysisPathTypeArray.LengthSafe() == 0)
                {
                    ProgressStatusRequest("Insufficient data to optimized image position.");
                    return;
                }
                // The filtered array replaces the parameter, so the final message counts only
                // valid directions.
                ProfileIndex = ProfileIndex.Filter(ix => !fsd.AnalysisPathTypeArray.IndexNotValid(ix)); // process uiser choice, but avoid invalid index.
                if (ProfileIndex.LengthSafe() == 0)
                {
                    ProgressStatusRequest("No valid directions selected to optimize image position.");
                    return;
                }
                int ProfileIndexCount = ProfileIndex.Length;
                FlatnessSymmetryAnalysisPathTypes[] Aptx = fsd.AnalysisPathTypeArray.Filter(ProfileIndex);
                PointF[] ptf = new PointF[ProfileIndexCount];
                PointF[] shift = new PointF[ProfileIndexCount];
                float[] amp = new float[ProfileIndexCount];
                for (int ix = 0; ix < ProfileIndexCount; ix++)
                {
                    int pindex = ProfileIndex[ix];
                    FlatnessSymmetryProfile fsp = fsd.Profiles[pindex];
                    BitmapPathSelector bpp = fsd.ProfilePath[pindex].Path;
                    PointF[] ppt = bpp.Path.Points;
                    // The first two path points give the profile direction; only their difference
                    // is used.
                    ptf[ix] = ppt[1].Subtract(ppt[0]);
                    amp[ix] = CenterSymmetryIndex(fsp.y);
                    // The shift runs along the path direction by the gap between the sample
                    // midpoint and the profile's center of area. Example: 200 samples with the
                    // center at 96.5 give 100 - 96.5 = 3.5 along the direction, while a NaN center
                    // gives no shift for that profile.
                    shift[ix] = amp[ix].IsNaN() ? PointF.Empty : ptf[ix].NormSqrTo(1).Multiply((0.5f * fsp.y.LengthSafe()) - amp[ix]);// graph resolution area -1. profile[0]/[1] are left right. Asymmetry and clipping in dose may lead to inconsistent results.
                }

                float sumx = 0;
                float sumy = 0;
                int nx = 0;
                int ny = 0;
                // X and Y are averaged separately, each over only the profiles that contribute a
                // non-zero component, so a horizontal profile does not pull the Y average toward
                // zero. Example: shifts (2,0), (0,-4) and (4,0) give X = 6/2 = 3 and Y = -4/1 =
                // -4.
                for (int ix = 0; ix < ProfileIndexCount; ix++)
                {
                    if (!shift[ix].X.IsNearZero())
                    {
                        sumx += shift[ix].X;
                        ++nx;
                    }
                    if (!shift[ix].Y.IsNearZero())
                    {
                        sumy += shift[ix].Y;
                        ++ny;
                    }
                }
                // An axis with no contributing profile gets 0.
                PointF optimize_shift = new PointF(nx > 0 ? sumx / nx : 0, ny > 0 ? sumy / ny : 0);

                if (optimize_shift.IsRegular())
                {
                    net_shift = net_shift.Add(optimize_shift);
                    // The step is scaled by the overlay stretch factor before it moves the image
                    // area.
                    bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.ImageAreaControl.RelativeShift(optimize_shift.Multiply(bmrc_Registrant.ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay));
                    UpdateData();
                    // The check follows the move, so even the last small step is applied; an
                    // all-zero step, for example from NaN centers everywhere, also stops here.
                    if (optimize_shift.NormMax() <= 1 || iterations >= OptimizeSymmetryIterationMax)
                    {
                        break;
                    }
                }
                else
                {
                    // A non-regular step is reported together with the shift accumulated so far
                    // and ends the loop; the summary below is still issued.
                    ExceptionRequest(GetType()?.ToString() + ".OptimizeSymmetry: Non-regular optimization shift " + net_shift.ToStringConverter_Point(UnitSystem[UnitId.PixelSiOnly].Standard) + " after " + iterations.ToString() + " steps.");
                    break;
                }
            }
            ProgressStatusRequest("Optimized shift " + net_shift.ToStringConverter_Point(UnitSystem[UnitId.PixelSiOnly].Standard) + " after " + iterations.ToString() + " steps evaluating " + ProfileIndex.Length.ToLongString() + " direction" + (ProfileIndex.Length).IsPlural("s") + ".");
        }
        /// <summary>
        /// Returns the fractional sample index at which the running sum of Y first passes half of
        /// its total, so a symmetric profile gives its middle. For Y = {1,1,1,1} the sums are
        /// {1,2,3,4}, the target is 2, the crossing is found at ix = 2 with fraction (2-2)/(3-2) =
        /// 0, and the result is 2. Empty input returns NaN.
        /// </summary>
        float CenterSymmetryIndex(double[] Y)
        {
            if (Y.LengthSafe() == 0)
                return float.NaN;
            else
            {
                int n = Y.Length;
                double[] integral = new double[n];
                integral[0] = Y[0];
                for (int ix = 1; ix < Y.Length; ix++)
                    integral[ix] = integral[ix - 1] + Y[ix];
                // The target is half of the last non-NaN running sum. Because a NaN sample makes
                // every later sum NaN too, this is the sum up to the first NaN, or 0 when all sums
                // are NaN.
                double target = 0.5 * integral.LastOrDefault(dx => !(double.IsNaN(dx)));
                // The search covers indexes 1 to n-2 only, so inputs of one or two samples, or a
                // target not below any sum in that range, return NaN.
                for (int ix = 1; ix < n - 1; ix++)
                {
                    if (target < integral[ix])
                    {
                        // Interpolates between the two sums around the target. Example: sums
                        // {1,3,6,10} with target 5 give ix = 2 and (5-3)/(6-3) = 0.667, so the
                        // result is 2.667.
                        double extrapolation = (target - integral[ix - 1]) / (integral[ix] - integral[ix - 1]); // linear extrapolation
                        return (ix + extrapolation).ToFloat();// <-- numerical integral2 summation of increments over dA.
                    }
                }
                return float.NaN;
            }

        }
    }
}
