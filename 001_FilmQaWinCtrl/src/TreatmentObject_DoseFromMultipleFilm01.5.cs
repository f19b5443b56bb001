using Basics;
using BasicsWinCtrl;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FilmQaWinCtrl {
    public partial class TreatmentObject_DoseFromMultipleFilm01 : TreatmentObject, ITreatmentObject_DoseDistribution, IRegistrationTemplateRef {
        /// <summary>
        /// Maps a bitmap type to the per-film array holding that kind of image. Returns null for
        /// any type not listed, so callers must check before indexing.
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
        /// current calibration and optional background. Only the checks and the per-film maps run
        /// on the calling thread; colour maps, checksums, status and saving run later in the worker
        /// job assigned to WorkerId. Any job already queued is cancelled first, so only one job is
        /// ever pending per object.
        /// </summary>
        private void UpdateData() {
            // Returns early while object data is being set or the constructor is running. Each of
            // those steps changes several properties, and rebuilding halfway through would compute
            // maps from partial state.
            if (SetObjectDataActive || ctor_Active) return;
            try {
                // Cancels the previous worker before anything is rebuilt, so an older job cannot
                // overwrite results from the current settings.
                CancelWorker();
                CalibrationEquationScaledCompositeModeParameterText = null;
                // With no non-empty film bitmap there is nothing to convert and the existing maps
                // are left unchanged.
                if (Film_.CountNoneEmptyBitmaps() > 0) {
                    UpdateFilmFramesRegionTypesAvailable();
                    if (Dependence_AllValid) {
                        var td_Calibration = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false);
                        // Exactly one calibration dependence is required. Zero or several
                        // calibrations stop the update, and for several an error is reported.
                        if (td_Calibration.Length == 1 && td_Calibration[0].Obj != null) {
                            // The background is looked up among the calibration's own
                            // dependencies, not this object's, because the background belongs to
                            // the calibration.
                            var td_Background = Dependence_Find(typeof(ITreatmentObject_FilmBackground), true, td_Calibration[0].Obj.Dependence);
                            if (td_Background.Length <= 1) {
                                // Reset before the optional background is applied, so a removed
                                // background does not leave a stale offset. Dose_BitmapOffset
                                // converts between film and dose coordinates in AssignFiducials.
                                Dose_BitmapOffset = Point.Empty;
                                ITreatmentObject_FilmBackground Background = null;
                                if (td_Background.Length == 1) {
                                    Background = td_Background[0].Obj as ITreatmentObject_FilmBackground;
                                    // The dose origin is the top-left of the background's
                                    // normalized compensatable region. For example, a region
                                    // starting at (12, 30) puts dose pixel (0, 0) at film pixel
                                    // (12, 30).
                                    Dose_BitmapOffset = Background.BitmapRegionCompensatable.Normalize().TopLeft();
                                }
                                // Each film gets its own entry, but every entry is filled from the
                                // same CalibrationFunction value.
                                CalibrationFunction[] cf = new CalibrationFunction[Film_.Length].Assign((ix) => CalibrationFunction);
                                // Only enabled frames of calibration-region type are kept. They
                                // are used for the unit check below.
                                var Film_Frames_CalibrationRegion = Film_.Convert((bmx) => bmx.Frames.Filter((brsx) => brsx.RegionType == BitmapRegionSelector.RegionTypes.CalibrationRegion && brsx.Enabled).CloneArray());
                                for (int i = 0; i < Film_Frames_CalibrationRegion.Length; i++) {
                                    // The unit check runs only in a composite mode and only for
                                    // films that have such frames.
                                    if (CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None && Film_Frames_CalibrationRegion[i].Length > 0) {
                                        // Finds a calibration reference patch whose unit differs
                                        // from the calibration function's unit.
                                        int iCalib = Film_Frames_CalibrationRegion[i].IndexOfFirst((brs) => brs.FrameId == FilmFrameIdCalibrationRegion && brs.UnitId != cf[i].UnitId);
                                        if (iCalib >= 0) {
                                            // Any one mismatch stops the whole update before the
                                            // worker is assigned, so no map is rebuilt.
                                            ExceptionRequest(GetType().Name + ".UpdateData:" + " Unit error, calibration reference patch carries '" + Film_Frames_CalibrationRegion[i][iCalib].UnitId.Name + "' value = " + Unit.UnitStringFromSI(Film_Frames_CalibrationRegion[i][iCalib].UnitValue, Film_Frames_CalibrationRegion[i][iCalib].UnitId.SI) + ", expected is a '" + cf[i].UnitId.Name + "' (" + cf[i].UnitId.SI.ShortName + ") value.");
                                            return;
                                        }
                                    }
                                }
                                // Everything set - start the worker to fill Dose and maybe the other arrays
                                bool AssignConsistencyBitmap_l = AssignConsistencyBitmap, AssignRelThicknessBitmap_l = AssignRelThicknessBitmap;
                                // One colour-map instance per film. The cast yields null if
                                // BitmapColorMapType does not create a
                                // BitmapColorMapFromCalibrationFunction.
                                var bcmp = new BitmapColorMapFromCalibrationFunction[Film_.Length].Assign((ix) => (BitmapColorMapType.New()) as BitmapColorMapFromCalibrationFunction);
                                // Builds each film's maps in turn. Every Dose_ entry is made
                                // writable for the build and read-only again afterwards.
                                var Dose = Film_.Convert((bmx, ix) => {
                                    // Dose map area (color map)
                                    BitmapManaged dose = Dose_[ix];
                                    if (dose != null) {
                                        // Dose bitmaps are read-only outside this update and must
                                        // be unlocked before they are assigned.
                                        dose.ReadOnly = false;
                                    }
                                    try {
                                        //
                                        // Register the bitmap
                                        //
                                        BitmapManaged bmReg = null;
                                        BitmapManaged BitmapChannelQuality = null;
                                        // -1 means no template applies to this film, so the
                                        // unregistered film is converted below.
                                        int iRegTemplate = (BitmapRegistrationTemplate != null) ?  Film_[ix].RegistrationTemplateIndexFromBitmapRegistrationTemplate(BitmapRegistrationTemplate, ProgressStatusRequest) : -1;
                                        if (iRegTemplate >= 0) bmReg = Film_[ix].FrameRegionRegisteredCompensatedAtCenter(BitmapRegistrationTemplate.Templates, BitmapRegistrationTemplate.ColorCompensation, null, null, out Point PointAtCenter_Shift, null);
                                        //
                                        // Calibrated color map
                                        //
                                        if (bmReg !=null)  using (bmReg) { 
                                            var ct18 = bmx.RangeColor;
                                            dose.Assigned = bcmp[ix].FilmCalibrationSetFunction(bmReg, cf[ix].RgbToConceptFromColor(m: ct18.Min?.RgbToConceptRouting, D: ct18.Dif?.RgbToConceptRouting), out BitmapChannelQuality);
                                        } else {
                                            dose.Assigned = bcmp[ix].FilmCalibrationSetFunction(Film_[ix], cf[ix].RgbToConceptFromColor(), out BitmapChannelQuality);
                                        }
                                        dose.BitmapResolution = Film_[ix].BitmapResolution;
                                        // If the calibration defines a "Noise" unit, a dose map
                                        // whose range has significant width and lies entirely
                                        // inside the noise range is cleared as empty.
                                        if (cf[ix].RgbToConceptFromColor().UnitOperations.FirstOrDefault((uo) => "Noise".Equals(uo.UnitId.Name)) is RgbToConceptUnitRelation ri) {
                                            double min = ri.UnitId.Min, max = ri.UnitId.Max;
                                            if (dose.Pixel.Range.Dif >= Arithmetics.SignificanceLevel && dose.Pixel.Range.Min >= min && dose.Pixel.Range.Max <= max) {
                                                dose.Clear();
                                            }
                                        }
                                        //
                                        // Relative thickness map area (color map or full range grayscale):
                                        //
                                        if (AssignRelThicknessBitmap_l) {
                                            // Unlocked for writing. Unlike the dose map, it is not
                                            // locked again in the finally block below.
                                            BitmapManaged nv = RelThickness_[ix];
                                            if (nv != null) {
                                                nv.ReadOnly = false;
                                            }
                                            //
                                            // Calibrated color map
                                            //
                                            if (BitmapRegistrationTemplate != null)  using (BitmapManaged bmRegRel = Film_[ix].FrameRegionRegisteredCompensatedAtCenter(BitmapRegistrationTemplate.Templates, BitmapRegistrationTemplate.ColorCompensation, null, null, out _, null)) {
                                                var ct18 = bmx.RangeColor;
                                                nv.Assigned = bcmp[ix].FilmCalibrationSetFunction(bmRegRel, cf[ix].RgbToConceptFromColor(m: ct18.Min?.RgbToConceptRouting, D: ct18.Dif?.RgbToConceptRouting), out _);
                                            } else {
                                                nv.Assigned = bcmp[ix].FilmCalibrationSetFunction(Film_[ix], cf[ix].RgbToConceptFromColor(), out _);
                                            }
                                            // Any colour map is removed from the
                                            // relative-thickness result.
                                            if (nv.Assigned && nv.IsColorMap) {
                                                nv.BitmapColorMap = null;
                                            }
                                            //
                                            // Check if empty
                                            //
                                            if (cf[ix].RgbToConceptFromColor().UnitOperations.FirstOrDefault((uo) => "Noise".Equals(uo.UnitId.Name)) is RgbToConceptUnitRelation nri) {
                                                double min = nri.UnitId.Min, max = nri.UnitId.Max;
                                                ArrayOfAnyType<ColorChannel, IRangeScalar> rc = BitmapColorMapType_RelativeThickness.New<BitmapColorMap>().ColorMapRange;
                                                if (rc == null || !rc.IsEmptyScalar() && (nv.Pixel.Range.Dif < Arithmetics.SignificanceLevel || nv.Pixel.Range.Min < min || nv.Pixel.Range.Max > max) && rc.CompareNotEqual(RangeRelThickness_UserDef) && rc.MaximumSetDestination()[ColorChannel.Empty].Lt(Arithmetics.SignificanceLevel)) {
                                                    nv.Clear();
                                                }
                                            }
                                        }
                                        //
                                        // Consistency map area (full range grayscale or color encoded):
                                        //
                                        if (AssignConsistencyBitmap_l) {
                                            BitmapManaged nv = Consistency_[ix];
                                            if (nv != null) {
                                                nv.ReadOnly = false;
                                            }
                                            //
                                            // Generate Difference quality assurance map (color map or full range grayscale):
                                            //
                                            if (BitmapRegistrationTemplate != null)  using (BitmapManaged bmRemRoi = Film_[ix].FrameRegionRegisteredCompensatedAtCenter(BitmapRegistrationTemplate.Templates, BitmapRegistrationTemplate.ColorCompensation, null, null, out _, null)) {
                                                // The consistency map is derived from the
                                                // exposed-film difference quality. The film is
                                                // registered first when a template is set.
                                                nv.Assigned = cf[ix].ExposedFilmDifferenceQualityRegister(bmRemRoi, bmx.RangeColor, Invoker, out _, out BitmapManaged BitmapQA, out _, out _);
                                            } else {
                                                nv.Assigned = cf[ix].ExposedFilmDifferenceQualityRegister(null, bmx.RangeColor, Invoker, out _, out BitmapManaged BitmapQA, out _, out _);
                                            }
                                            if (nv.Assigned && nv.IsColorMap) {
                                                nv.BitmapColorMap = null;
                                            }
                                            //
                                            // Check if empty
                                            //
                                            if (cf[ix].RgbToConceptFromColor().UnitOperations.FirstOrDefault((uo) => "Noise".Equals(uo.UnitId.Name)) is RgbToConceptUnitRelation nri) {
                                                double min = nri.UnitId.Min, max = nri.UnitId.Max;
                                                ArrayOfAnyType<ColorChannel, IRangeScalar> rc = BitmapColorMapType_Consistency.New<BitmapColorMap>().ColorMapRange;
                                                // The same empty test as for relative thickness,
                                                // except that the colour-map range is compared with
                                                // the bitmap's own pixel range.
                                                if (rc == null || !rc.IsEmptyScalar() && (nv.Pixel.Range.Dif < Arithmetics.SignificanceLevel || nv.Pixel.Range.Min < min || nv.Pixel.Range.Max > max) && rc.CompareNotEqual(nv.Pixel.Range) && rc.MaximumSetDestination()[ColorChannel.Empty].Lt(Arithmetics.SignificanceLevel)) {
                                                    nv.Clear();
                                                }
                                            }
                                        }
                                        // The channel-quality bitmap from the dose conversion is
                                        // not used further and is released here.
                                        BitmapChannelQuality?.Dispose();
                                    } catch (Exception ex) {
                                        // A failure on one film is reported and the loop goes on
                                        // with the next film.
                                        ExceptionRequest(GetType().Name + ".UpdateData:" + " Exception auto completing dose arrays.", ex);
                                    } finally {
                                        // The dose bitmap is locked again even after an exception.
                                        // An exception here could be raised if Dose_[ix] is null.
                                        dose.ReadOnly = true;
                                    }
                                    return dose;
                                });
                                // Values the job needs are copied into locals now, while the
                                // current settings are still in place.
                                ArrayOfAnyType<ColorChannel, IRangeScalar>[] Film_RangeColor = Film_.Convert((bmx) => bmx.RangeColor);
                                var RangeRelThickness_UserDef_l = RangeRelThickness_UserDef;
                                var BitmapColorMapType_RelativeThickness_l = BitmapColorMapType_RelativeThickness;
                                var BitmapColorMapType_Consistency_l = BitmapColorMapType_Consistency;
                                // The delegate assigned here is the background job. Its argument
                                // must be the read-only publish wrapper around this object type.
                                // Any other argument is reported and the job returns.
                                WorkerId = TreatmentObject.BitmapManagedCommandInvoker.Assign((l_TObj, ProgressArg) => {
                                    TreatmentObject_DoseFromMultipleFilm01 TObj;
                                    BasicsWinCtrl.ProgressEventArgs e;
                                    if (l_TObj is ProcessManagedWaitPublish.OfInputReadOnlyOuputNone rth && rth.Obj is TreatmentObject_DoseFromMultipleFilm01 aqw) {
                                        TObj = aqw;
                                        e = rth.Progress;
                                        // The caller's progress object is swapped in while the job
                                        // runs and restored in the finally block.
                                        if (ProgressArg != null) rth.Progress = ProgressArg;
                                    } else { ExceptionRequest(GetType().Name + ".UpdateData: 'BatchInvoker.Assign'" + " argument mismatch, expected " + typeof(ProcessManagedWaitPublish.OfInputReadOnlyOuputNone).Name + "<" + typeof(TreatmentObject_DoseFromMultipleFilm01).Name + ">."); return; }
                                    try {
                                        ProgressStatusRequest(TObj.Name + ".UpdateData: (background thread)");
                                        if (TObj is IHelpObject HObj) {
                                            bool HObj_InterfaceMode_Bitmaps_l = HObj.InterfaceMode_Bitmaps;
                                            bool HObj_InterfaceMode_Appearance_l = HObj.InterfaceMode_Appearance;
                                            // Bitmap and appearance interface modes are turned off
                                            // while the maps change and restored afterwards, even
                                            // if a step throws.
                                            HObj.InterfaceMode_Bitmaps = HObj.InterfaceMode_Appearance = false;
                                            try {
                                            try {
                                                HObj.ComputationMethods_Clear();
                                                AssignDoseColorMap(Dose_);
                                                // Checksums are assigned to the derived maps first.
                                                // The film checksums are set in the finally block so
                                                // they are always refreshed.
                                                TreatmentObject_DoseFromMultipleFilm01.BitmapManaged_ChecksumsAssign(Dose_, true);
                                                TreatmentObject_DoseFromMultipleFilm01.BitmapManaged_ChecksumsAssign(RelThickness_, true);
                                                TreatmentObject_DoseFromMultipleFilm01.BitmapManaged_ChecksumsAssign(Consistency_, true);
                                            } finally {
                                                TreatmentObject_DoseFromMultipleFilm01.BitmapManaged_ChecksumsAssign(Film_);
                                                ProgressStatusRequest(TObj.Name + ".UpdateData: Generation of " + Dose_.Where((b) => b != null && b.Assigned).Count().ToString() + "/" + Dose_.Length.ToString() + " dose bitmaps completed");
                                                ProgressStatusRequest(TObj.Name + ".UpdateData: Generation of " + RelThickness_.Where((b) => b != null && b.Assigned).Count().ToString() + "/" + RelThickness_.Length.ToString() + " relative thickness bitmaps completed");
                                                ProgressStatusRequest(TObj.Name + ".UpdateData: Generation of " + Consistency_.Where((b) => b != null && b.Assigned).Count().ToString() + "/" + Consistency_.Length.ToString() + " consistency quality bitmaps completed");
                                                HObj.AlgorithmVersion = AlgorithmVersion;
                                                HObj.ObjectStatus = base.Status;
                                                try {
                                                    HObj.DataAuxiliary =
                                                        (
                                                            (RangeRelThickness_UserDef_l == null || RangeRelThickness_UserDef_l.IsEmptyScalarOrZeroWidth()) ? 
                                                            (null) : 
                                                            (new BitmapColorMapTreatmentObjectState() { BitmapColorMap = BitmapColorMapTreatmentObjectState.BitmapColorMapTypeIx(RangeRelThickness_UserDef_l?.GetType()??BitmapColorMapType) - 1, Min = RangeRelThickness_UserDef_l.Min, Max = RangeRelThickness_UserDef_l.Max })
                                                        ).CloneObject<IWriteableToString>();
                                                } catch (Exception) {
                                                    TObj.ExceptionRequest(TObj.GetType().Name + ".UpdateData: Failed assigning 'HObj.DataAuxiliary' as current color map state.");
                                                }
                                                // Cleared before saving, so a completed job is no
                                                // longer treated as cancellable.
                                                WorkerId = Guid.Empty;
                                                HObj.DataValid = TObj.Status >= ConceptValueState.Irrelevant;
                                                if (HObj.Status == ConceptValueState.Valid) {
                                                    bool bLocked = UpdateLockSetOrDelegateForwardDone;
                                                    if (bLocked) ProgressStatusRequest(TObj.Name + ".UpdateData: Locked--skipping Checksum-save");
                                                    else BackupSave(ProgressStatusRequestSilentOk); // IMPORTANT: Do NOT use ProgressStatusReport dueo to possible dead lock with modal forms!
                                                    ProgressStatusRequest(TObj.Name + ".UpdateData: " + (bLocked ? "Computation completed but result not saved.": "Computation completed."));
                                                } else {
                                                    ProgressStatusRequest(TObj.Name + ".UpdateData: No result generated, object state is '" + HObj.Status + "'.");
                                                }
                                                HObj.LinkableMaterialIds = Writeable.MaterialIdWaterOnly;
                                                // The published view is refreshed only when the
                                                // invoker is a bitmap publisher.
                                                if ((object)((TreatmentObject)TObj).Invoker is PublisherBitmapManaged pbm) TO_ViewPublisher_BitmapManaged_Invoke(pbm);
                                                if (TObj.DataChanged == false) HObj.MigrationStepsFinalize();
                                                HObj.IconQuerySubstitute = null;
                                            }
                                            } finally {
                                                HObj.InterfaceMode_Bitmaps = HObj_InterfaceMode_Bitmaps_l;
                                                HObj.InterfaceMode_Appearance = HObj_InterfaceMode_Appearance_l;
                                            }
                                            return;
                                        }
                                        // Reached only when the object does not implement
                                        // IHelpObject, because that branch returns earlier.
                                        ExceptionRequest(GetType().Name + ".UpdateData: 'BatchInvoker.Assign'" + " HelpObject interface required.");
                                    } catch (Exception ex) {
                                        ExceptionRequest(GetType().Name + ".UpdateData: 'BatchInvoker.Assign'" + " Exception", ex);
                                    } finally {
                                        ProgressStatusRequest(TObj.Name + ".UpdateData: (return to parent thread)");
                                        rth.Progress = e;
                                    }
                                });
                                // All dose bitmaps share one colour map, built from the first
                                // non-null bitmap's range, so colours match across films.
                                void AssignDoseColorMap(BitmapManaged[] dose) {
                                    BitmapColorMap bcm = null;
                                    foreach (var dose_element in dose) {
                                        if (dose_element != null) {
                                            if (bcm == null) bcm = BitmapColorMap.ColorMapSet(dose_element.ColorMapRange, false);
                                            dose_element.BitmapColorMap = bcm;
                                        }
                                    }
                                }
                            } else {
                                ExceptionRequest(GetType().Name + ".UpdateData: Calibration has more than one background dependence assigned.");
                            }
                        } else {
                            ExceptionRequest(GetType().Name + ".UpdateData: More than one calibration dependence assigned.");
                        }
                    } else {
                        // Invalid dependencies clear every map, so no stale dose stays visible.
                        // Each bitmap is unlocked, cleared and locked again.
                        Dose_.Iterate((bmx) => { bmx.ReadOnly = false; bmx.BitmapClear(); bmx.ReadOnly = true; });
                        RelThickness_.Iterate((bmx) => { bmx.ReadOnly = false; bmx.BitmapClear(); bmx.ReadOnly = true; });
                        Consistency_.Iterate((bmx) => { bmx.ReadOnly = false; bmx.BitmapClear(); bmx.ReadOnly = true; });
                        ExceptionRequest("Dose maps cannot be generated since " + (Dependence.Length == 1 ? "dependence is" : "dependencies are") + " not valid.");
                        ContentChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".UpdateData:" + " Exception auto completing data.", ex);
            }
        }
        private void UpdateData(object sender, EventArgs e) {
            UpdateData();
        }
        /// <summary>
        /// Cancels the pending background job, if any, and clears its id so cancellation is not
        /// repeated.
        /// </summary>
        private void CancelWorker() {
            if (WorkerId != Guid.Empty) {
                TreatmentObject.BitmapManagedCommandInvoker.Cancel(WorkerId);
                WorkerId = Guid.Empty;
            }
        }
        #region Context Menu
        /// <summary>
        /// Detects fiducials on each image of the template's bitmap type and keeps the best
        /// detection set per image. The Active flag stops reentrant calls, such as repeated menu
        /// clicks.
        /// </summary>
        private void DetectFiducials() {
            if (DetectFiducialsActive) return;
            DetectFiducialsActive = true;
            try {
                if (BitmapRegistrationTemplate == null) {
                    ExceptionRequest(@"Registration template not assigned, unable to detect fiducials.");
                    return;
                }
                // Old fiducials in every image are removed first, so results do not mix with
                // earlier detections.
                DeleteFiducials(false, null);
                BitmapManaged[] bm = BitmapTypeToBitmapManaged(BitmapRegistrationTemplate.RegionTemplateBitmapType);
                var cTemplates = BitmapRegistrationTemplate.Templates.Filter((bpsx) => bpsx.PointType == BitmapPointSelector.PointTypes.template_center);
                ProgressStatusRequest(Name + ": Fiducials detection on " + BitmapRegistrationTemplate.RegionTemplateBitmapType.DisplayName() + " started using " + cTemplates.Length.ToLongString() + " template region" + cTemplates.Length.IsPlural("s") + ".");
                if (!bm.IsNullOrEmpty()) {
                    DateTime dtStart = DateTime.Now;
                    RegistrationDetectionSet[] rds = null, rdsOut = new RegistrationDetectionSet[bm.Length];
                    for (int i = 0; i < bm.Length; i++) {
                        rds = BitmapRegistrationTemplate.Detect(bm[i].Bitmap64);
                        // The best set is chosen per image. rds holds only the last image's cases,
                        // so the case count reported below refers to that image.
                        rdsOut[i] = (BitmapRegistrationTemplate.DetectionSetBest(rds));
                    }
                    TimeSpan ts = DateTime.Now.Subtract(dtStart);
                    if (!rdsOut.IsNullOrEmpty()) {
                        // Null entries in each detected set are dropped before assignment.
                        BitmapPointSelector[][] v = rdsOut.Convert((rdsx) => rdsx.FiducialsAndMarkers.Filter((bpsx) => bpsx != null));
                        AssignFiducials(v, BitmapRegistrationTemplate.RegionTemplateBitmapType);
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
        /// Copies one image's fiducials into all four maps at that index. Points are shifted by
        /// Dose_BitmapOffset to match each map's coordinates.
        /// </summary>
        private void AssignFiducials(int IdxBitmap, BitmapPointSelector[] Fiducials, BitmapTypes BitmapTypeFrom) {
            if (AssignFiducialsActive) return;
            AssignFiducialsActive = true;
            try {
                // Only this index is cleared, so fiducials in the other images stay in place.
                DeleteFiducials(false, (ix) => ix == IdxBitmap);
                // Dose-space points are moved into film space by adding the offset, and film
                // points into dose space by subtracting it. For example, with offset (12, 30),
                // film point (100, 100) becomes dose point (88, 70).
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
                // The dose map takes over the template and detection set of the source map, so
                // later registration uses the same reference.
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
                DataChanged = true;
            } catch (Exception ex) {
                ExceptionRequest(GetType().Name + ".AssignFiducials: Exception assigning fiducials for IdxBitmap = " + IdxBitmap.ToString() + ".", ex);
            } finally {
                AssignFiducialsActive = false;
            }
        }
        /// <summary>
        /// Works like the single-image overload but for all films. Fiducials must have at least as
        /// many entries as Film_.
        /// </summary>
        private void AssignFiducials(BitmapPointSelector[][] Fiducials, BitmapTypes BitmapTypeFrom) {
            if (AssignFiducialsActive) return;
            AssignFiducialsActive = true;
            try {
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
            // Removes only fiducial and template points, so other point types stay on the bitmaps.
            // The predicate limits which indices are cleared, and null means all.
            if (DeleteFiducialsActive) return;
            DeleteFiducialsActive = true;
            try {
                // The filter runs on a copy of the array made with the ~ operator, and the result
                // is assigned back.
                Film_.Iterate((bmx, ix) => { if (bmx != null && bmx.Fiducials.IsNotNullOrEmpty() && (FilmIndexIncluded == null || FilmIndexIncluded(ix))) bmx.Fiducials = (~bmx.Fiducials).Filter((bpsx) => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)); });
                Dose_.Iterate((bmx, ix) => { if (bmx != null && bmx.Fiducials.IsNotNullOrEmpty() && (FilmIndexIncluded == null || FilmIndexIncluded(ix))) bmx.Fiducials = (~bmx.Fiducials).Filter((bpsx) => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)); });
                RelThickness_.Iterate((bmx, ix) => { if (bmx != null && bmx.Fiducials.IsNotNullOrEmpty() && (FilmIndexIncluded == null || FilmIndexIncluded(ix))) bmx.Fiducials = (~bmx.Fiducials).Filter((bpsx) => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)); });
                Consistency_.Iterate((bmx, ix) => { if (bmx != null && bmx.Fiducials.IsNotNullOrEmpty() && (FilmIndexIncluded == null || FilmIndexIncluded(ix))) bmx.Fiducials = (~bmx.Fiducials).Filter((bpsx) => !BitmapManagedTool_Registration.PointTypesFiducials.Contains(bpsx.PointType) && !BitmapManagedTool_Registration.PointTypesTemplates.Contains(bpsx.PointType)); });
                if (Message) {
                    // Lists the affected indices for the message. They are shown 1-based.
                    var ixAffected = new int[Film_.LengthSafe()].Assign((ix) => ix).Filter((ix) => FilmIndexIncluded == null || FilmIndexIncluded(ix));
                    if (ixAffected.Length > 0) {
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
        public override object Clone() {
            return new TreatmentObject_DoseFromMultipleFilm01(this);
        }
    }
}
