/*
 * Turns scanned film bitmaps into dose maps and can also produce consistency and
 * relative-thickness maps from them. When a composite recalibration mode is set, each film that
 * has calibration regions gets a calibration equation. The equation is fitted from the regions'
 * target values and mean red, green and blue scan values, and its function replaces that film's
 * calibration function for every later step. The work then runs in stages: configure the per-film
 * color maps, background correction, prefilter, dose mapping, derived maps, postfilter, and
 * finally copying into the Dose_, Consistency_ and RelThickness_ bitmaps. Between stages a
 * cancellation check can end the run early. Errors are reported through ExceptionRequest, and the
 * worker id is released in the finally block.
 */
using System;
using System.ComponentModel;
using System.Drawing;

using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Bitmap-/members
    /// </summary>
    partial class TreatmentObject_DoseFromMultipleFilm01
    {
        #region Virtuals

        /// <summary>
        /// For <see cref="BasicsWinCtrl.BitmapManagedCommand"/>: Updated <see cref="BasicsWinCtrl.BitmapManagedCommandInvoker"/>.
        /// </summary>
        /// <param name="args"></param>
        private void UpdateData(BitmapManagedCommandArgs args, CalibrationFunction[] cf, BitmapRegionSelector[][] Film_Frames_CalibrationRegion, BitmapColorMapFromCalibrationFunction[] BitmapColorMap, BitmapManaged[] Dose, ITreatmentObject_FilmBackground Background)
        {
            // Every early return below still passes through the finally block, and any exception
            // is reported as a failure of the dose map calculation rather than rethrown.
            try
            {
                //Recalibration to composite of PDD and profile
                if (CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None && Film_Frames_CalibrationRegion.IndexOfFirst(brs => brs.Length > 0) >= 0)
                {
                    // One target value per calibration region of each film.
                    double[][] frameTargetValues = Film_Frames_CalibrationRegion.Convert(brs => brs.Convert(brsx => brsx.UnitValue));
                    // All films are checked before any equation is built, so a single bad target
                    // value aborts the whole update. Because the test is !(trg > 0), the values 0,
                    // -2.5 and NaN are all rejected.
                    for (int i = 0; i < frameTargetValues.Length; i++)
                    {
                        //Frame index with non-positive target value
                        int iNonPositive = frameTargetValues[i].IndexOfFirst(trg => !(trg > 0));
                        // IndexOfFirst returns a negative index when every target value of film i
                        // is positive.
                        if (iNonPositive >= 0)
                        {
                            // Reports the first offending value and the index of its film.
                            this.ExceptionRequest(GetType().Name + ".UpdateData: Invalid calibration reference value '" + frameTargetValues[i][iNonPositive] + "' at image " + i + ".");
                            // Returning here leaves the color maps and all output bitmaps
                            // untouched.
                            return;
                        }
                    }

                    //Establish calibration equation
                    Type calibrationEquationScaledCompositeType = CalibrationEquationScaledCompositeMode.ToCalibrationEquationType();
                    // One equation instance per film with calibration regions, created from the type
                    // that the composite mode maps to around that film's calibration function.
                    CalibrationEquation[] cequDos = null;
                    // A null type means the chosen composite mode has no equation class; that case
                    // is reported and the update stops.
                    if (calibrationEquationScaledCompositeType != null)
                    {
                        // A film without calibration regions gets no equation and keeps its
                        // calibration function.
                        cequDos = new CalibrationEquation[Film_.Length].Assign(i => Film_Frames_CalibrationRegion[i].Length > 0 ? calibrationEquationScaledCompositeType.New(cf[i]) as CalibrationEquation : null);
                    }
                    else
                    {
                        // The message names the mode by its display name.
                        this.ExceptionRequest(GetType().Name + ".UpdateData: Calibration equation not implemented for CalibrationEquationScaledCompositeMode = '" + CalibrationEquationScaledCompositeMode.DisplayName() + "'.");
                        // Nothing has been changed yet, so returning here leaves every bitmap as
                        // it was.
                        return;
                    }
                    // If this check fails, the else branch reports the error and returns without
                    // building any maps.
                    if (cequDos.IsNotNullOrEmpty())
                    {
                        //Calculate means: one statistics entry per calibration region of each film
                        ArrayOfAnyType<ColorChannel, ArrayStatistics>[][] frameStatisticsDos = Film_.Convert((bmx, ix) => Bitmap64_StatisticsFrame(bmx.Bitmap64, Film_Frames_CalibrationRegion[ix]));

                        //Calibration equation: Reference values and statistics
                        cequDos.Iterate((cequ, i) =>
                        {
                            // A null entry belongs to a film without calibration regions. Any film
                            // that does have an equation has at least one region, so index [0]
                            // below always exists.
                            if (cequ == null) return;

                            //Set unit
                            cequ.UnitIdTarget = Film_Frames_CalibrationRegion[i][0].UnitId;

                            //Reference values and scan values (mean of each region): R, G, B
                            cequ.Correlate(new ArrayOfAnyType<CalibrationPointIndices, double[]>(new[] { CalibrationPointIndices.Target, CalibrationPointIndices.Red, CalibrationPointIndices.Green, CalibrationPointIndices.Blue },
                                new[] { frameTargetValues[i], frameStatisticsDos[i].Convert(sarr => sarr[ColorChannel.Red].Ave), frameStatisticsDos[i].Convert(sarr => sarr[ColorChannel.Green].Ave), frameStatisticsDos[i].Convert(sarr => sarr[ColorChannel.Blue].Ave) }));
                        });
                        // Replaces the local cf array, so color maps, consistency units and
                        // thickness maps below all use the recalibrated functions. Example: with
                        // three films where only film 1 lacks regions, cf becomes
                        // [equation0.CalibrationFunction, cf[1], equation2.CalibrationFunction].
                        cf = cequDos.Convert((cequ, i) => cequ == null ? cf[i] : cequ.CalibrationFunction);

                        //Update parameter text
                        CalibrationEquationScaledCompositeModeParameterText =
                            // Text for Red channel
                            "Red   = " + cf[0].ToRed.ToDoubleUnitString().Concat(", ") +
                            // Text for Green channel
                            "; Green = " + cf[0].ToGreen.ToDoubleUnitString().Concat(", ") +
                            // Text for Blue channel
                            "; Blue  = " + cf[0].ToBlue.ToDoubleUnitString().Concat(", ");
                        // The parameter text is built from film 0's calibration function only.
                        ProgressStatusRequest("Recalibration '" + CalibrationEquationScaledCompositeMode.DisplayName() + "': " + CalibrationEquationScaledCompositeModeParameterText + ".");
                    }
                    else
                    {
                        // Reached when the equation array fails the IsNotNullOrEmpty check.
                        ExceptionRequest(GetType().Name + ".UpdateData: Calibration equation not assigned for CalibrationEquationScaledCompositeMode = '" + CalibrationEquationScaledCompositeMode.DisplayName() + "'.");
                        // Stops before the color maps are configured.
                        return;
                    }
                }

                //Initialize bitmap color maps
                BitmapColorMap.Iterate((bcmcf, i) => bcmcf.CalibrationFunction = cf[i]);

                //Get color maps from dose to bitmap
                for (int iFilm = 0; iFilm < Film_.Length; ++iFilm)
                {
                    //Input range
                    if (AutoRangeDose)
                    {
                        // A null range lets the map choose its range automatically. The background
                        // colour computed later falls back to ValueDoseOutOfRegion for a channel
                        // whose range is still null.
                        new ColorChannel[] { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue }.Iterate(ccx => BitmapColorMap[iFilm].Range[ccx] = null);
                    }
                    else
                    {
                        // Each channel takes the user range stored under the name of its unit.
                        new ColorChannel[] { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue }.Iterate(ccx => BitmapColorMap[iFilm].Range[ccx] = RangeDose_UserDef[BitmapColorMap[iFilm].UnitId[ccx].Name]);
                    }
                    // Replaces the three channel ranges with the enclosure of the red, green and
                    // blue ranges, so all channels are shown on one shared dose scale.
                    if (EnforceSameDoseRangeRGB)
                    {
                        //RGB
                        IRangeScalar sclRGB = BitmapColorMap[iFilm].Range[ColorChannel.Red].Enclosure(BitmapColorMap[iFilm].Range[ColorChannel.Green]).Enclosure(BitmapColorMap[iFilm].Range[ColorChannel.Blue]);
                        // The same range object is assigned to all three channels.
                        BitmapColorMap[iFilm].Range[ColorChannel.Red] = sclRGB;
                        BitmapColorMap[iFilm].Range[ColorChannel.Green] = sclRGB;
                        BitmapColorMap[iFilm].Range[ColorChannel.Blue] = sclRGB;
                    }

                    //Apply reference color
                    if (BitmapColorMap[iFilm] is IBitmapColorDoseMapExtension)
                    {
                        (BitmapColorMap[iFilm] as IBitmapColorDoseMapExtension).ColorChannel_CalibrationReference = ColorChannel_CalibrationReference;
                        // For dose-map extensions, a manual relative-thickness range overrides the
                        // dose range chosen above on all three channels.
                        if (!AutoRangeRelThickness)
                        {
                            new ColorChannel[] { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue }.Iterate(ccx => BitmapColorMap[iFilm].Range[ccx] = RangeRelThickness_UserDef);
                        }
                    }
                }

                //Get color maps from dose to consistency
                BitmapColorMapFromDoseMapToConsistencyNorm[] bitmapColorMap_ToConsistency = new BitmapColorMapFromDoseMapToConsistencyNorm[Film_.Length];
                // The array is filled only when AssignConsistencyBitmap is set. It is read only
                // inside the later block that checks the same flag, so its null entries are never
                // used.
                for (int iFilm = 0; iFilm < Film_.Length; ++iFilm)
                {
                    // Each film gets its own map instance, created from the configured map type.
                    if (AssignConsistencyBitmap)
                    {

                        //Create bitmap color map
                        bitmapColorMap_ToConsistency[iFilm] = BitmapColorMapType_Consistency.New() as BitmapColorMapFromDoseMapToConsistencyNorm;

                        //Assign unit
                        bitmapColorMap_ToConsistency[iFilm].UnitIdSet(cf[iFilm].UnitId);

                        //User-defined consistency range
                        IRangeScalar rangeConsistency_UserDef = BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency ? RangeConsistencyRelative_UserDef : RangeConsistency_UserDef;

                        //Avoid automatic recognition when defining ranges for all channels
                        if (AutoRangeConsistency || rangeConsistency_UserDef == null)
                        {
                            // Automatic ranging is also used when the selected user range is null.
                            new ColorChannel[] { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue }.Iterate(ccx => bitmapColorMap_ToConsistency[iFilm].Range[ccx] = null);
                        }
                        else
                        {
                            // The same user range object is shared by all three channels.
                            new ColorChannel[] { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue }.Iterate(ccx => bitmapColorMap_ToConsistency[iFilm].Range[ccx] = rangeConsistency_UserDef);
                        }
                    }
                }

                //Get color maps from dose to uniformity
                BitmapColorMapTripleFromDosePixelToRelThickness[] bitmapColorMap_ToRelativeThickness = new BitmapColorMapTripleFromDosePixelToRelThickness[Film_.Length];
                // As with consistency, this array is read only under AssignRelThicknessBitmap.
                for (int iFilm = 0; iFilm < Film_.Length; ++iFilm)
                {
                    // Each film's map is created from the configured relative-thickness map type.
                    if (AssignRelThicknessBitmap)
                    {
                        //Create bitmap color map
                        bitmapColorMap_ToRelativeThickness[iFilm] = BitmapColorMapType_RelativeThickness.New() as BitmapColorMapTripleFromDosePixelToRelThickness;
                        // Uses the possibly recalibrated function of the same film.
                        bitmapColorMap_ToRelativeThickness[iFilm].CalibrationFunction = cf[iFilm];

                        //Avoid nested loops for automatic recognition of ranges for all channels
                        if (!AutoRangeRelThickness)
                        {
                            // A null user range leaves the map's own range in place instead of
                            // clearing it.
                            new ColorChannel[] { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue }.Iterate(ccx => { if (RangeRelThickness_UserDef != null) bitmapColorMap_ToRelativeThickness[iFilm].Range[ccx] = RangeRelThickness_UserDef; }
);
                        }
                    }
                }

                // The method name and the optional reference channel are taken from the first
                // film's color map. Plural wording is used only when there is more than one dose
                // bitmap.
                this.ProgressStatusRequest("Generating " + (Dose.Length > 1 ? Dose.Length.ToLongString() : string.Empty) + "dose map" + (Dose.Length > 1 ? "s" : string.Empty) + " '" + Name + "' using '" + BitmapColorMap[0].GetType().DisplayName() + "'" + (BitmapColorMap[0] is IBitmapColorDoseMapExtension ? " (reference '" + ColorChannel_CalibrationReference.DisplayName() + "') " : string.Empty) + (BitmapFilterPreMap != null ? ", prefilter = '" + BitmapFilterPreMap.Name + "'" : string.Empty) + (BitmapFilterPostMap != null ? ", postfilter = '" + BitmapFilterPostMap.Name + "'" : string.Empty) + ", object '" + Name + "'.");

                // Checked between stages and passed into the Map calls. A true result makes the
                // caller return at once.
                Func<bool> cancelWorker = () =>
                {
                    //Request to stop at BitmapManagedCommandArgs
                    if (TreatmentObject.BitmapManagedCommandInvoker.IsCancelling())
                    {
                        //Copy from input data
                        Dose_.Iterate((Dose_x, ix) =>
                        {
                            // Skips Dose_ entries that have no matching entry in Dose.
                            if (Dose.IndexValid(ix))
                            {
                                // ReadOnly is lifted only for the copy and restored right after.
                                Dose_x.ReadOnly = false;
                                // Copies the current working Dose contents, whatever stage they
                                // have reached.
                                Dose_x.AssignFrom(Dose[ix]);
                                Dose_x.ReadOnly = true;
                            }
                        }
);
                        // The message uses the plural when there is more than one dose bitmap.
                        this.ProgressStatusRequest("Generation of dose map" + (Dose.Length > 1 ? "s" : string.Empty) + " cancelled.");
                        // True tells the caller to return.
                        return true;
                    }
                    else return false;
                };

                //Background correction
                if (Background != null)
                {
                    // Corrects each dose bitmap in place, before the uniformity copy is taken, so
                    // the copy carries the correction too.
                    Dose.Iterate(Dosex => Background.CorrectBackground(Dosex));
                    if (cancelWorker()) return;
                }

                //Uniformity map
                BitmapManaged[] uniformity = null;
                // Cloned after background correction but before prefiltering and mapping. The
                // clone is passed to the relative-thickness maps as a separate input next to the
                // mapped dose.
                if (AssignRelThicknessBitmap) uniformity = Dose.CloneArray();

                //Prefilter
                if (this.BitmapFilterPreMap != null)
                {
                    // Holds each film's bitmap in turn while it is filtered.
                    IBitmap64 bmp64;
                    // The loop runs over Dose and checks for cancellation after each film.
                    for (int iFilm = 0; iFilm < Dose.Length; iFilm++)
                    {
                        // Takes the bitmap out of the managed wrapper so it can be filtered.
                        bmp64 = Dose[iFilm].Bitmap64;
                        // Filters the bitmap taken from Dose[iFilm] with the prefilter.
                        BitmapFiltering.Filter(bmp64, this.BitmapFilterPreMap);
                        // Assigning the bitmap back stores the filtered result in the managed
                        // bitmap.
                        Dose[iFilm].Bitmap64 = bmp64;
                        // Cancelling here leaves the remaining films unfiltered.
                        if (cancelWorker()) return;
                    }
                }

                //Result background color (an automatic range, still null here, keeps the value)
                ColorF[] resultBackgroundF = new ColorF[Film_.Length].Assign(ix => ColorF.FromArgb(
                        // Red
                        (BitmapColorMap[ix].Range[ColorChannel.Red]?.ScaleTo01Truncated(TreatmentObject_DoseFromMultipleFilm01.ValueDoseOutOfRegion) ?? TreatmentObject_DoseFromMultipleFilm01.ValueDoseOutOfRegion).ToFloat(),
                        // Green
                        (BitmapColorMap[ix].Range[ColorChannel.Green]?.ScaleTo01Truncated(TreatmentObject_DoseFromMultipleFilm01.ValueDoseOutOfRegion) ?? TreatmentObject_DoseFromMultipleFilm01.ValueDoseOutOfRegion).ToFloat(),
                        // Blue
                        (BitmapColorMap[ix].Range[ColorChannel.Blue]?.ScaleTo01Truncated(TreatmentObject_DoseFromMultipleFilm01.ValueDoseOutOfRegion) ?? TreatmentObject_DoseFromMultipleFilm01.ValueDoseOutOfRegion).ToFloat()));

                //Dose maps: BitmapColorMapFromCalibrationTo64
                Dose.Iterate(Dosex => { if (Dosex.IsNotNullOrEmpty()) Dosex.ExcludeValues(); });
                // Shared by the dose loop and the consistency loop below.
                bool errorDose = false;
                // Maps each film's dose bitmap in turn.
                for (int iFilm = 0; iFilm < Film_.Length; iFilm++)
                {
                    // Empty entries are skipped and keep their previous bitmap type.
                    if (Dose[iFilm].IsNotNullOrEmpty())
                    {
                        // Reports which dose map is being generated.
                        this.ProgressStatusRequest("Generating dose map '" + Dose[iFilm].Name + "', object '" + Name + "'.");
                        // Each film is mapped with its own color map and background colour. The
                        // cancellation callback lets a long map stop part-way.
                        errorDose = BitmapColorMap[iFilm].Map(Dose[iFilm], BasicsWinCtrl.BitmapRegionSelector.RegionTypes.Rectangle, resultBackgroundF[iFilm], true, cancelWorker);

                        //Set type
                        Dose[iFilm].BitmapType = BitmapTypes.Dose;
                        // The type is already set before this return, and films after this one
                        // stay unmapped.
                        if (errorDose) return;
                    }
                }

                //Consistency maps: BitmapColorMapFromDoseTo64NormalizeBasics
                if (AssignConsistencyBitmap)
                {
                    // Cloned after dose mapping, so consistency is derived from dose values and
                    // not from raw scan values.
                    BitmapManaged[] Consistency = Dose.CloneArray();
                    for (int iFilm = 0; iFilm < Film_.Length; iFilm++)
                    {
                        // The name combines the consistency label with the name of the film's
                        // consistency map.
                        Consistency[iFilm].Name = txt_Consistency_Name + " (" + bitmapColorMap_ToConsistency[iFilm].Name + ")";
                        // Cleared so the clone carries no source location.
                        Consistency[iFilm].Uri = null;
                        // All three channels carry the unit of the film's calibration function.
                        Consistency[iFilm].ImageContext.ImageInfo.UnitId[ColorChannel.Red] = cf[iFilm].UnitId;
                        Consistency[iFilm].ImageContext.ImageInfo.UnitId[ColorChannel.Green] = cf[iFilm].UnitId;
                        Consistency[iFilm].ImageContext.ImageInfo.UnitId[ColorChannel.Blue] = cf[iFilm].UnitId;

                        //Add backup consistency regions
                        if ((Consistency[iFilm].Frames == null || Consistency[iFilm].Frames.Length == 0) && Consistency_[iFilm] != null && Consistency_[iFilm].Frames.Length > 0)
                        {
                            // A rectangle at the origin with the bitmap's size; saved regions must
                            // lie fully inside it.
                            RectangleF consistencRectangleF = Consistency[iFilm].Size.ToSizeF().ToRectangleF();
                            // Reuses the regions already held by Consistency_. Entries that are
                            // not region selectors, and regions outside the bitmap, are dropped.
                            Consistency[iFilm].Frames = (~Consistency_[iFilm].Frames).Convert(brsNormalized => brsNormalized as BitmapRegionSelector).Filter(brs => brs != null && consistencRectangleF.Contains(brs.Frame));
                        }

                        // Automatic ranging follows AutoRangeConsistency. The map also receives
                        // the cancellation callback.
                        errorDose = bitmapColorMap_ToConsistency[iFilm].Map(Consistency[iFilm], AutoRangeConsistency, true, cancelWorker);

                        // Stops before this film's consistency result is published, so
                        // Consistency_ keeps its old content from this film onward.
                        if (errorDose) return;

                        // ReadOnly is lifted only for the copy.
                        Consistency_[iFilm].ReadOnly = false;
                        // Publishes this film's consistency result.
                        Consistency_[iFilm].AssignFrom(Consistency[iFilm]);
                        // Restores ReadOnly after the copy.
                        Consistency_[iFilm].ReadOnly = true;
                    }

                    // Reports how many consistency maps were finished.
                    this.ProgressStatusRequest(this.Name.CapitalizeFirst() + ": " + Dose.Length.ToLongString().CapitalizeFirst() + " consistency map" + (Dose.Length > 1 ? "s" : string.Empty) + " finished.");
                }

                //Uniformity maps: BitmapColorMapTripleFromDoseTo64
                if (AssignRelThicknessBitmap)
                {
                    // Cloned from the mapped, background-corrected dose before the postfilter is
                    // applied.
                    BitmapManaged[] RelThickness = Dose.CloneArray();
                    for (int iFilm = 0; iFilm < Dose.Length; iFilm++)
                    {
                        // The name combines the thickness label with the name of the film's dose
                        // color map.
                        RelThickness[iFilm].Name = txt_RelThickness_Name + " (" + BitmapColorMap[iFilm].Name + ")";
                        // Cleared so the clone carries no source location.
                        RelThickness[iFilm].Uri = null;
                        // Relative thickness is a relative length on all three channels.
                        RelThickness[iFilm].ImageContext.ImageInfo.UnitId[ColorChannel.Red] = Basics.UnitId.RelativeLength;
                        RelThickness[iFilm].ImageContext.ImageInfo.UnitId[ColorChannel.Green] = Basics.UnitId.RelativeLength;
                        RelThickness[iFilm].ImageContext.ImageInfo.UnitId[ColorChannel.Blue] = Basics.UnitId.RelativeLength;

                        //Add backup relative thickness regions
                        if ((RelThickness[iFilm].Frames == null || RelThickness[iFilm].Frames.Length == 0) && RelThickness_[iFilm] != null && RelThickness_[iFilm].Frames.Length > 0)
                        {
                            // A rectangle at the origin with the bitmap's size; saved regions must
                            // lie fully inside it.
                            RectangleF relThicknessRectangleF = RelThickness[iFilm].Size.ToSizeF().ToRectangleF();
                            // Same recovery of saved regions as for consistency, taken from
                            // RelThickness_.
                            RelThickness[iFilm].Frames = (~RelThickness_[iFilm].Frames).Convert(brsNormalized => brsNormalized as BitmapRegionSelector).Filter(brs => brs != null && relThicknessRectangleF.Contains(brs.Frame));
                        }

                        // Writes into the clone using both the mapped dose and the earlier
                        // uniformity copy. That copy is non-null because both blocks depend on the
                        // same flag.
                        bitmapColorMap_ToRelativeThickness[iFilm].Map(RelThickness[iFilm], Dose[iFilm], uniformity[iFilm]);
                        // Calls ExcludeValues on the thickness result, as done for the dose
                        // bitmaps before mapping.
                        RelThickness[iFilm].ExcludeValues();

                        // Applies the optional thickness filter to the result only.
                        if (this.BitmapFilterRelThickness != null)
                        {
                            // Takes the thickness bitmap out so it can be filtered.
                            IBitmap64 bmp64 = RelThickness[iFilm].Bitmap64;
                            BitmapFiltering.Filter(bmp64, this.BitmapFilterRelThickness);
                            // Assigning the bitmap back stores the filtered result.
                            RelThickness[iFilm].Bitmap64 = bmp64;
                        }

                        // The check runs after filtering and before publishing, so a cancelled
                        // film leaves its RelThickness_ unchanged.
                        if (cancelWorker()) return;

                        // ReadOnly is lifted only for the copy.
                        RelThickness_[iFilm].ReadOnly = false;
                        // Publishes this film's relative-thickness result.
                        RelThickness_[iFilm].AssignFrom(RelThickness[iFilm]);
                        // Restores ReadOnly after the copy.
                        RelThickness_[iFilm].ReadOnly = true;
                    }

                    // Reports how many uniformity maps were finished.
                    this.ProgressStatusRequest(this.Name.CapitalizeFirst() + ": " + Dose.Length.ToLongString().CapitalizeFirst() + " uniformity map" + (Dose.Length > 1 ? "s" : string.Empty) + " finished.");
                }

                //Postfilter
                if (this.BitmapFilterPostMap != null)
                {
                    // Holds each film's bitmap in turn while it is postfiltered.
                    IBitmap64 bmp64;
                    // This loop has no cancellation check inside it.
                    for (int iFilm = 0; iFilm < Dose.Length; iFilm++)
                    {
                        // Takes the mapped dose bitmap out for postfiltering.
                        bmp64 = Dose[iFilm].Bitmap64;
                        // Runs after the consistency and thickness clones were made, so those maps
                        // never see the postfilter.
                        BitmapFiltering.Filter(bmp64, this.BitmapFilterPostMap);
                        // Assigning the bitmap back stores the postfiltered dose.
                        Dose[iFilm].Bitmap64 = bmp64;
                    }
                }

                // On cancellation, cancelWorker itself copies the current Dose contents into Dose_
                // before returning.
                if (cancelWorker()) return;

                //Copy result to userinterface
                for (int iFilm = 0; iFilm < Dose.Length; iFilm++)
                {
                    // ReadOnly is lifted only while copying.
                    Dose_[iFilm].ReadOnly = false;
                    // Publishes the finished dose map for this film.
                    Dose_[iFilm].AssignFrom(Dose[iFilm]);
                    // Restores ReadOnly after the copy.
                    Dose_[iFilm].ReadOnly = true;
                }
                // Reports how many dose maps were finished.
                this.ProgressStatusRequest(this.Name.CapitalizeFirst() + ": " + Dose.Length.ToLongString().CapitalizeFirst() + " dose map" + (Dose.Length > 1 ? "s" : string.Empty) + " finished.");

                //Assign backup regions
                BitmapPointSelector[][] fiducials = Film_.Convert(bmx => bmx.Fiducials != null ? bmx.Fiducials.Convert(brs => brs as BitmapPointSelector).Filter(bps => bps != null) : new BitmapPointSelector[] { });
                // The film fiducials are carried over to all maps; films without fiducials give
                // an empty array.
                this.AssignFiducials(fiducials, BitmapTypes.Film);

                //Post made data change
                this.DataChanged = true;
                // Raised only after every result has been copied and DataChanged has been set, and
                // only when there are subscribers.
                if (this.ContentChanged != null) this.ContentChanged(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Passes the exception on together with a context message instead of rethrowing
                // it.
                this.ExceptionRequest(GetType().Name + ".UpdateData.Worker: Exception calculating dose map.", ex);
            }
            finally
            {
                // Clears the worker id on every exit, including cancellation and errors, unless a
                // newer worker has been queued since.
                if (this.WorkerId == args.TaskGuid) this.WorkerId = Guid.Empty;
            }
        }

        #endregion
    }
}
