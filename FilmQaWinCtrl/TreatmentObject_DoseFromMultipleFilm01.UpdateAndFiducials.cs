/*
 * Produces dose, relative-thickness and consistency maps from a set of scanned films, and keeps
 * registration fiducials consistent across the four per-film bitmap arrays. UpdateData checks the
 * calibration and background dependencies and the units of the calibration patches. It then queues
 * a job with copies of the scans and stores the job's id in WorkerId, which CancelWorker uses to
 * drop a pending job before a new one is queued. DetectFiducials runs the registration template on
 * the bitmaps of the template's type, and AssignFiducials writes the results into every array,
 * shifting points by Dose_BitmapOffset, which UpdateData derives from the background region.
 * DetectFiducials, AssignFiducials and DeleteFiducials each set an Active flag on entry and clear
 * it in finally, so a re-entrant call returns without doing anything.
 */
using Basics;
using BasicsWinCtrl;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FilmQaWinCtrl {
    public partial class TreatmentObject_DoseFromMultipleFilm01 : TreatmentObject, ITreatmentObject_DoseDistribution, IRegistrationTemplateRef {
        /// <summary>
        /// Selects the per-film array that holds the given bitmap type; for any other enum value it
        /// returns null, which DetectFiducials checks with IsNullOrEmpty before use.
        /// </summary>
        private BitmapManaged[] BitmapTypeToBitmapManaged(BitmapTypes BitmapType) {
            switch (BitmapType) {
                case BitmapTypes.Dose:
                    return Dose_;
                case BitmapTypes.RelativeThickness:
                    return RelThickness_;
                case BitmapTypes.Consistency:
                    return Consistency_;
                case BitmapTypes.Film:
                    return Film_;
            }
            return null;
        }
        /// <summary>
        /// Rebuilds the dose, relative-thickness and consistency maps for every film from the
        /// current calibration and optional background. Only the checks run on the calling thread;
        /// the maps are built later by the worker job assigned to WorkerId. Any job already queued
        /// is cancelled first, so only one job is ever pending per object.
        /// </summary>
        private void UpdateData() {
            // Skipped while object data is being set or the constructor runs, so property changes
            // made during those phases do not queue rebuilds.
            if (SetObjectDataActive || ctor_Active) return;
            try {
                // Cancels before any check, so a job built from the previous inputs is dropped
                // even when the checks below fail and nothing new is queued.
                CancelWorker();
                CalibrationEquationScaledCompositeModeParameterText = null;
                // With no non-empty film scan nothing further happens: the maps keep their current
                // content and no job is queued.
                if (Film_.CountNoneEmptyBitmaps() > 0) {
                    UpdateFilmFramesRegionTypesAvailable();
                    if (Dependence_AllValid) {
                        // Exactly one calibration with a non-null object is required; zero or
                        // several calibrations both lead to the message in the else branch.
                        var td_Calibration = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false);
                        if (td_Calibration.Length == 1 && td_Calibration[0].Obj != null) {
                            // The background is searched among the calibration's own dependencies,
                            // not this object's, and at most one may be present.
                            var td_Background = Dependence_Find(typeof(ITreatmentObject_FilmBackground), true, td_Calibration[0].Obj.Dependence);
                            if (td_Background.Length <= 1) {
                                // Reset first, so that without a background the maps share film
                                // coordinates; with one, the offset becomes the top-left corner of
                                // the normalized compensatable region, and AssignFiducials later
                                // shifts points by it.
                                Dose_BitmapOffset = Point.Empty;
                                ITreatmentObject_FilmBackground Background = null;
                                if (td_Background.Length == 1) {
                                    Background = td_Background[0].Obj as ITreatmentObject_FilmBackground;
                                    Dose_BitmapOffset = Background.BitmapRegionCompensatable.Normalize().TopLeft();
                                }
                                // Every film gets the same CalibrationFunction reference; the
                                // per-film array lets the unit check and the job index it by film.
                                CalibrationFunction[] cf = new CalibrationFunction[Film_.Length].Assign((ix) => CalibrationFunction);
                                // For each film, the enabled calibration-region frames, passed
                                // through CloneArray before being handed to the job.
                                var Film_Frames_CalibrationRegion = Film_.Convert((bmx) => bmx.Frames.Filter((brsx) => brsx.RegionType == BitmapRegionSelector.RegionTypes.CalibrationRegion && brsx.Enabled).CloneArray());
                                for (int i = 0; i < Film_Frames_CalibrationRegion.Length; i++) {
                                    // The unit check applies only when the composite mode is not
                                    // None, and only to films that have calibration patches.
                                    // Example: if one patch of a film carries a unit id different
                                    // from the function's, that first patch is named in the
                                    // message and UpdateData returns without queuing a job.
                                    if (CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None && Film_Frames_CalibrationRegion[i].Length > 0) {
                                        int iCalib = Film_Frames_CalibrationRegion[i].IndexOfFirst((brs) => brs.RegionType == BitmapRegionSelector.RegionTypes.CalibrationRegion && brs.UnitId != cf[i].UnitId);
                                        if (iCalib >= 0) {
                                            ExceptionRequest(GetType().Name + ".UpdateData:" + " Unit error, calibration reference patch carries '" + Film_Frames_CalibrationRegion[i][iCalib].UnitId.Name + "' value = " + Unit.UnitStringFromSI(Film_Frames_CalibrationRegion[i][iCalib].UnitValue, Film_Frames_CalibrationRegion[i][iCalib].UnitId.SI) + ", expected is a '" + cf[i].UnitId.Name + "' (" + cf[i].UnitId.SI.ShortName + ") value.");
                                            return;
                                        }
                                    }
                                }
                                // Everything set - start the worker to fill Dose and maybe the other arrays
                                // One colour-map instance per film. The cast yields null if
                                // BitmapColorMapType does not create a
                                // BitmapColorMapFromCalibrationFunction.
                                var bcmp = new BitmapColorMapFromCalibrationFunction[Film_.Length].Assign((ix) => (BitmapColorMapType.New()) as BitmapColorMapFromCalibrationFunction);
                                // The worker maps copies of the scans, so the films shown are never
                                // changed; each copy keeps the name of the dose map it replaces.
                                var Dose = Film_.Convert((bmx, ix) => { var dose = bmx.CloneSmart(); dose.Name = Dose_[ix].Name; dose.Uri = null; return dose; });
                                // Queues the six-argument UpdateData overload with the arrays
                                // built above, and keeps the returned id so a later CancelWorker
                                // can drop this job.
                                WorkerId = TreatmentObject.BitmapManagedCommandInvoker.Assign(args => UpdateData(args, cf, Film_Frames_CalibrationRegion, bcmp, Dose, Background));
                            } else {
                                ExceptionRequest(GetType().Name + ".UpdateData: Calibration has more than one background dependence assigned.");
                            }
                        } else {
                            ExceptionRequest(GetType().Name + ".UpdateData: More than one calibration dependence assigned.");
                        }
                    } else {
                        // With invalid dependencies the stale maps are emptied; ReadOnly is lifted
                        // only around BitmapClear and set back afterwards.
                        Dose_.Iterate((bmx) => { bmx.ReadOnly = false; bmx.BitmapClear(); bmx.ReadOnly = true; });
                        RelThickness_.Iterate((bmx) => { bmx.ReadOnly = false; bmx.BitmapClear(); bmx.ReadOnly = true; });
                        Consistency_.Iterate((bmx) => { bmx.ReadOnly = false; bmx.BitmapClear(); bmx.ReadOnly = true; });
                        // The wording follows the dependence count: exactly one gives 'dependence
                        // is', any other count gives 'dependencies are'.
                        ExceptionRequest("Dose maps cannot be generated since " + (Dependence.Length == 1 ? "dependence is" : "dependencies are") + " not valid.");
                        // ContentChanged is raised on this path because the maps were cleared
                        // right here; the job path raises no event in this method.
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            } catch (Exception ex) {
                // Exceptions from the checks or from queuing are reported through
                // ExceptionRequest, not rethrown, so an event handler calling UpdateData does not
                // throw.
                ExceptionRequest(GetType().Name + ".UpdateData:" + " Exception auto completing data.", ex);
            }
        }
        /// <summary>
        /// Event-handler adapter; sender and arguments are ignored.
        /// </summary>
        private void UpdateData(object sender, EventArgs e) {
            UpdateData();
        }
        /// <summary>
        /// Idempotent: after cancelling, WorkerId goes back to Guid.Empty, so a second call does
        /// nothing.
        /// </summary>
        private void CancelWorker() {
            if (WorkerId != Guid.Empty) {
                TreatmentObject.BitmapManagedCommandInvoker.Cancel(WorkerId);
                WorkerId = Guid.Empty;
            }
        }
        #region Context Menu
        /// <summary>
        /// Runs the registration template against each bitmap of the template's bitmap type and
        /// assigns the best detection of each bitmap as fiducials to all four arrays.
        /// </summary>
        private void DetectFiducials() {
            if (DetectFiducialsActive) return;
            DetectFiducialsActive = true;
            try {
                if (BitmapRegistrationTemplate == null) {
                    ExceptionRequest(@"Registration template not assigned, unable to detect fiducials.");
                    return;
                }
                // All fiducial and template points are removed from every film first, without a
                // message, so bitmaps where detection finds nothing do not keep old points.
                DeleteFiducials(false, null);
                BitmapManaged[] bm = BitmapTypeToBitmapManaged(BitmapRegistrationTemplate.RegionTemplateBitmapType);
                // Only template-center points are counted, and the count is used only in the
                // progress message.
                var cTemplates = BitmapRegistrationTemplate.Templates.Filter((bpsx) => bpsx.PointType == BitmapPointSelector.PointTypes.template_center);
                ProgressStatusRequest(Name + ": Fiducials detection on " + BitmapRegistrationTemplate.RegionTemplateBitmapType.DisplayName() + " started using " + cTemplates.Length.ToLongString() + " template region" + cTemplates.Length.IsPlural("s") + ".");
                if (!bm.IsNullOrEmpty()) {
                    DateTime dtStart = DateTime.Now;
                    // rds ends up holding the detection sets of the bitmap processed last; rdsOut
                    // holds one best set per bitmap, index-aligned with the arrays.
                    RegistrationDetectionSet[] rds = null, rdsOut = new RegistrationDetectionSet[bm.Length];
                    for (int i = 0; i < bm.Length; i++) {
                        // Detection works on each bitmap's Bitmap64, with null as the second
                        // argument.
                        rds = BitmapRegistrationTemplate.Detect(bm[i].Bitmap64, null);
                        rdsOut[i] = (BitmapRegistrationTemplate.DetectionSetBest(rds));
                    }
                    TimeSpan ts = DateTime.Now.Subtract(dtStart);
                    if (!rdsOut.IsNullOrEmpty()) {
                        // Null entries are dropped from each best set's fiducials and markers; a
                        // null best set throws here, and the catch below reports it.
                        BitmapPointSelector[][] v = rdsOut.Convert((rdsx) => rdsx.FiducialsAndMarkers.Filter((bpsx) => bpsx != null));
                        // Passing the template's bitmap type lets AssignFiducials choose the
                        // direction of the offset between film and map coordinates.
                        AssignFiducials(v, BitmapRegistrationTemplate.RegionTemplateBitmapType);
                        // The case count comes from rds, which holds only the last bitmap's
                        // detection sets, and is shown only when it exceeds one. The time uses the
                        // format 0.##, so 1.234 s shows as 1.23 and 2.5 s as 2.5.
                        ProgressStatusRequest((v.Length == 0 ? "No" : v.Length.ToLongString().CapitalizeFirst()) + " fiducial set" + v.Length.IsPlural("s") + " detected in " + ts.TotalSeconds.ToString("0.##") + " s" + (rds.Length > 1 ? " (" + rds.Length.ToString() + " cases)" : string.Empty) + ".");
                    } else {
                        int rdsOutLength = rds.LengthSafe();
                        ExceptionRequest(GetType().Name + ".DetectFiducials: Unable to select best set of " + rdsOutLength.ToString() + " detected set" + (rdsOutLength == 1 ? "" : "s") + ", RegistrationDetectionSetComparerType " + (BitmapRegistrationTemplate.RegistrationDetectionSetComparerType != null ? ("= '" + BitmapRegistrationTemplate.RegistrationDetectionSetComparerType?.ToString() + "'") : " not assigned") + ".");
                    }
                } else ExceptionRequest(GetType().Name + ".DetectFiducials: No image data available to detect fiducials.");
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".DetectFiducials: Exception detecting fiducials.", ex);
            } finally {
                DetectFiducialsActive = false;
            }
        }
        /// <summary>
        /// Replaces the fiducials of the film at IdxBitmap only, in all four arrays; the other
        /// films are untouched.
        /// </summary>
        private void AssignFiducials(int IdxBitmap, BitmapPointSelector[] Fiducials, BitmapTypes BitmapTypeFrom) {
            if (AssignFiducialsActive) return;
            AssignFiducialsActive = true;
            try {
                // Only this index's fiducial and template points are cleared, with no message.
                DeleteFiducials(false, (ix) => ix == IdxBitmap);
                // Film and map coordinates differ by Dose_BitmapOffset: points taken from the film
                // are shifted by its negative for the maps, and points taken from a map are
                // shifted by it for the film. Example: offset (10, 20) turns film point (110, 220)
                // into map point (100, 200), and map point (100, 200) into film point (110, 220).
                PointF Film_Offset = BitmapTypeFrom == BitmapTypes.Film ? PointF.Empty : Dose_BitmapOffset;
                PointF Dose_Offset = BitmapTypeFrom == BitmapTypes.Film ? Dose_BitmapOffset.Negative() : PointF.Empty;
                int nLn = Film_.LengthSafe();
                //
                // Update bitmap Film_[IdxBitmap] with fiducials
                //
                if (Film_[IdxBitmap] != null) Film_[IdxBitmap].Fiducials = Fiducials.Convert<BitmapPointSelector, BitmapPointSelector>((bpsx) => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Film_Offset) });
                if (Dose_[IdxBitmap] != null) Dose_[IdxBitmap].Fiducials = Fiducials.Convert<BitmapPointSelector, BitmapPointSelector>((bpsx) => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Dose_Offset) });
                if (RelThickness_[IdxBitmap] != null) RelThickness_[IdxBitmap].Fiducials = Fiducials.Convert<BitmapPointSelector, BitmapPointSelector>((bpsx) => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Dose_Offset) });
                if (Consistency_[IdxBitmap] != null) Consistency_[IdxBitmap].Fiducials = Fiducials.Convert<BitmapPointSelector, BitmapPointSelector>((bpsx) => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Dose_Offset) });
                // The dose map takes the registration template and detection set from the bitmap
                // of the source type; when the source is Dose, nothing is copied.
                if (Dose_[IdxBitmap] != null) {
                    switch (BitmapTypeFrom) {
                        case BitmapTypes.Film:
                            Dose_[IdxBitmap].RegistrationTemplate = Film_[IdxBitmap].RegistrationTemplate;
                            Dose_[IdxBitmap].RegistrationDetectionSet = Film_[IdxBitmap].RegistrationDetectionSet;
                            break;
                        case BitmapTypes.Consistency:
                            Dose_[IdxBitmap].RegistrationTemplate = Consistency_[IdxBitmap].RegistrationTemplate;
                            Dose_[IdxBitmap].RegistrationDetectionSet = Consistency_[IdxBitmap].RegistrationDetectionSet;
                            break;
                        case BitmapTypes.RelativeThickness:
                            Dose_[IdxBitmap].RegistrationTemplate = RelThickness_[IdxBitmap].RegistrationTemplate;
                            Dose_[IdxBitmap].RegistrationDetectionSet = RelThickness_[IdxBitmap].RegistrationDetectionSet;
                            break;
                    }
                }
                // Set once all arrays have been updated, to mark the object as modified.
                DataChanged = true;
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".AssignFiducials: Exception assigning fiducials for IdxBitmap = " + IdxBitmap.ToString() + ".", ex);
            } finally {
                AssignFiducialsActive = false;
            }
        }
        /// <summary>
        /// Same work as the single-index overload, but for all films. Fiducials is indexed by film,
        /// so it needs an entry for every index of Film_; a shorter array throws, and the catch
        /// reports it.
        /// </summary>
        private void AssignFiducials(BitmapPointSelector[][] Fiducials, BitmapTypes BitmapTypeFrom) {
            if (AssignFiducialsActive) return;
            AssignFiducialsActive = true;
            try {
                // Clears all films up front, instead of one index at a time.
                DeleteFiducials(false, null);
                PointF Film_Offset = BitmapTypeFrom == BitmapTypes.Film ? PointF.Empty : Dose_BitmapOffset;
                PointF Dose_Offset = BitmapTypeFrom == BitmapTypes.Film ? Dose_BitmapOffset.Negative() : PointF.Empty;
                int nLn = Film_.LengthSafe();
                for (int i = 0; i < nLn; i++) {
                    //
                    // Update bitmap Film_[i] with fiducials
                    //
                    if (Film_[i] != null) Film_[i].Fiducials = Fiducials[i].Convert<BitmapPointSelector, BitmapPointSelector>((bpsx) => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Film_Offset) });
                    if (Dose_[i] != null) Dose_[i].Fiducials = Fiducials[i].Convert<BitmapPointSelector, BitmapPointSelector>((bpsx) => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Dose_Offset) });
                    if (RelThickness_[i] != null) RelThickness_[i].Fiducials = Fiducials[i].Convert<BitmapPointSelector, BitmapPointSelector>((bpsx) => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Dose_Offset) });
                    if (Consistency_[i] != null) Consistency_[i].Fiducials = Fiducials[i].Convert<BitmapPointSelector, BitmapPointSelector>((bpsx) => new BitmapPointSelector(bpsx) { Point = bpsx.Point.Add(Dose_Offset) });
                    if (Dose_[i] != null) {
                        switch (BitmapTypeFrom) {
                            case BitmapTypes.Film:
                                Dose_[i].RegistrationTemplate = Film_[i].RegistrationTemplate;
                                Dose_[i].RegistrationDetectionSet = Film_[i].RegistrationDetectionSet;
                                break;
                            case BitmapTypes.Consistency:
                                Dose_[i].RegistrationTemplate = Consistency_[i].RegistrationTemplate;
                                Dose_[i].RegistrationDetectionSet = Consistency_[i].RegistrationDetectionSet;
                                break;
                            case BitmapTypes.RelativeThickness:
                                Dose_[i].RegistrationTemplate = RelThickness_[i].RegistrationTemplate;
                                Dose_[i].RegistrationDetectionSet = RelThickness_[i].RegistrationDetectionSet;
                                break;
                        }
                    }
                }
                DataChanged = true;
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".AssignFiducials: Exception assigning fiducials.", ex);
            } finally {
                AssignFiducialsActive = false;
            }
        }
        /// <summary>
        /// Undoes the effect of DetectFiducials and AssignFiducials
        /// </summary>
        private void DeleteFiducials(bool Message, Func<int, bool> FilmIndexIncluded) {
            // Removes fiducial and template point types from the bitmaps of each array and keeps
            // every other point. FilmIndexIncluded limits which films are affected, and null means
            // every film; Message decides whether a progress status is posted.
            if (DeleteFiducialsActive) return;
            DeleteFiducialsActive = true;
            try {
                // Bitmaps that are null or have no fiducials are skipped; the same filter is then
                // applied to the dose, relative-thickness and consistency arrays in turn.
                Film_.Iterate((bmx, ix) => { if (bmx != null && bmx.Fiducials.IsNotNullOrEmpty() && (FilmIndexIncluded == null || FilmIndexIncluded(ix))) bmx.Fiducials = (~bmx.Fiducials).Filter((bpsx) => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)); });
                Dose_.Iterate((bmx, ix) => { if (bmx != null && bmx.Fiducials.IsNotNullOrEmpty() && (FilmIndexIncluded == null || FilmIndexIncluded(ix))) bmx.Fiducials = (~bmx.Fiducials).Filter((bpsx) => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)); });
                RelThickness_.Iterate((bmx, ix) => { if (bmx != null && bmx.Fiducials.IsNotNullOrEmpty() && (FilmIndexIncluded == null || FilmIndexIncluded(ix))) bmx.Fiducials = (~bmx.Fiducials).Filter((bpsx) => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)); });
                Consistency_.Iterate((bmx, ix) => { if (bmx != null && bmx.Fiducials.IsNotNullOrEmpty() && (FilmIndexIncluded == null || FilmIndexIncluded(ix))) bmx.Fiducials = (~bmx.Fiducials).Filter((bpsx) => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)); });
                if (Message) {
                    // Affected indices are those the predicate selects, whether or not they held
                    // fiducials.
                    var ixAffected = new int[Film_.LengthSafe()].Assign((ix) => ix).Filter((ix) => FilmIndexIncluded == null || FilmIndexIncluded(ix));
                    if (ixAffected.Length > 0) {
                        // Indices are shown one-based and joined by '/'. Example: with four films
                        // and a predicate selecting indices 1 and 3, the text ends in '2 of 4
                        // images deleted - indeces 2/4.'
                        var ProBStr = ((ixAffected.Length == Film_.Length) ? (Name + ": Fiducials in all images deleted.") : (Name + ": Fiducials in " + ixAffected.Length.ToString() + " of " + Film_.Length.ToString() + " images deleted - indeces " + ixAffected.Convert((ix) => (ix + 1).ToString()).Concat("/") + "."));
                        ProgressStatusRequest(ProBStr);
                    }
                }
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".AssignFiducials: Exception deleting fiducials.", ex);
            } finally {
                DeleteFiducialsActive = false;
            }
        }
        #endregion
        /// <summary>
        /// Returns a new instance built by the copy constructor from this one.
        /// </summary>
        public override object Clone() {
            return new TreatmentObject_DoseFromMultipleFilm01(this);
        }
    }
}
