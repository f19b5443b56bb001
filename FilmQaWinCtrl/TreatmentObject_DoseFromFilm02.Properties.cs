namespace FilmQaWinCtrl
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;

    using Basics;

    using BasicsWinCtrl;

    /// <summary>
    /// Dose map derived from exposed film using calibration.
    /// </summary>
    /// <remarks>
    /// Required dependence: calibration.
    /// 
    /// The dose value of a pixel is computed from the calibration equation, applied to the red, green, and/or blue 
    /// channels of the that pixel, with separate choice of color type and channel for the reference color, and separate 
    /// min and max range setting for every color channel.
    /// 
    /// See description of <see cref="BitmapColorMapFromCalibrationFunction"/>.
    /// </remarks>
    public partial class TreatmentObject_DoseFromFilm02 : TreatmentObject, ITreatmentObject_DoseDistribution, IBitmapManagedArrayRef, ITreatmentObjectRebuildable
    {
        /// <summary>
        /// Gets the description of this object instance.
        /// </summary>
        public override string Description
        {
            get
            {
                string nl_ind = "\n  ";
                BitmapRegionSelector[] brs_RegMask = Film_.Frames.Filter(brsx => brsx.RegionType == BitmapRegionSelector.RegionTypes.MaskIn).CloneArray();
                BitmapRegionSelector[] brs_LatlRef = Film_.Frames.Filter(brsx => brsx.RegionType == BitmapRegionSelector.RegionTypes.LateralReference).CloneArray();
                BitmapRegionSelector[] brs_CalRef = Film_.Frames.Filter(brsx => brsx.RegionType == BitmapRegionSelector.RegionTypes.RectangleCalibration && brsx.Enabled).CloneArray();
                // The reference values and their unit are taken from the enabled calibration reference
                // frames, the ones the recalibration uses; brs_RegMask and brs_LatlRef are not used below.
                double[] dbl_LatlRef = brs_CalRef.Convert(brsx => brsx.UnitValue);
                IUnitId unit_LatlRef = brs_CalRef.Length > 0 ? brs_CalRef[0].UnitId : null;
                // Frame values are stored in SI units and converted to the standard unit of the
                // first calibration reference frame for display, so all references are shown in that one unit.
                IUnitCast FrameTargetUnit = unit_LatlRef != null ? UnitSystem.Default[unit_LatlRef].Standard : null;
                // Recalibration is only reported as active when a mode is set and at least one
                // calibration reference frame supplies a unit and a value; otherwise the mode is shown as the
                // undefined value -1.
                bool DoComposite = CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None && FrameTargetUnit != null && dbl_LatlRef.Length > 0;
                CalibrationEquationScaledCompositeModes compMode = (CalibrationEquationScaledCompositeModes)(DoComposite ? (int)CalibrationEquationScaledCompositeMode : -1);

                IBitmapFConvolution bfpreMap = BitmapFConvolutionPreMap;
                // When the prefilter is shared with the calibration, the filter shown is the one
                // of the first calibration dependence, not the locally stored prefilter.
                if (BitmapFConvolutionPreMapSameAsCalibration)
                {
                    bfpreMap = null;
                    TreatmentDependence[] dpnc = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), true);
                    if (dpnc.LengthSafe() > 0)
                        if (dpnc[0].Obj is IBitmapFConvolutionRef)
                            bfpreMap = (dpnc[0].Obj as IBitmapFConvolutionRef).BitmapFConvolution;
                }

                // The reference channel is only appended when the dose map type implements
                // IBitmapColorDoseMapExtension, since only those types use it.
                string txt = GetType().DisplayName()
                    + "\n\nDose map: " + BitmapColorMapType_.DisplayName()
                    + (typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType_) ? " (reference: " + ColorChannel_CalibrationReference_.DisplayName() + ")" : string.Empty)
                    + "\nRecalibration: " + compMode.DisplayName().CapitalizeFirst()
                    + (DoComposite ? "\nReferences " + dbl_LatlRef.Convert(dx => FrameTargetUnit.FromSI(dx).ToString(FrameTargetUnit.Format)).Concat(" / ") + " " + FrameTargetUnit.ShortName
                        + (CalibrationEquationScaledCompositeModeParameterText != null ? "\nRecalibration parameter:" + nl_ind + CalibrationEquationScaledCompositeModeParameterText.Replace("; ", nl_ind) : string.Empty)
                        : string.Empty)
                    + (bfpreMap != null ? "\nPrefilter = '" + bfpreMap.Name + "'" + (BitmapFConvolutionPreMapSameAsCalibration ? " (calibration)" : string.Empty) : string.Empty)
                    + (BitmapFConvolutionPostMap != null ? "\nPostfilter = '" + BitmapFConvolutionPostMap.Name + "'" : string.Empty)
                    + (BitmapNoisePreMap != null ? "\nNoise = '" + BitmapNoisePreMap.Name + "'" : string.Empty)
                    + (AssignRelThicknessBitmap_ ? "\nUniformity map: " + BitmapColorMapType_RelativeThickness_.DisplayName() + (BitmapFConvolutionRelThickness != null ? nl_ind + "Filter = '" + BitmapFConvolutionRelThickness.Name + "'" : string.Empty) : string.Empty)
                    + (AssignConsistencyBitmap_ ? "\nConsistency map: " + BitmapColorMapType_Consistency_.DisplayName() : string.Empty)
                    + "\nState: " + (IsValid ? "valid" : "invalid");

                // Range lines are only added when a dose map exists; the thickness and consistency
                // ranges are nested inside, so they are never listed without a dose map.
                if (Dose_.IsNotNullOrEmpty())
                {
                    IUnitSystem us = UnitSystem.Default;
                    // Each channel range is formatted in the standard unit of that channel's own
                    // unit id, so channels with different units are shown correctly side by side.
                    txt += "\nDose ranges"
                        + (Dose_.IsMappedImage() ?
                            " (auto)".If(AutoRangeDose_)
                            + Dose_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + ToStringConverter_Range(Dose_.ImageContext.ImageInfo.Range[ccx], us[Dose_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat()
                            : ": N/A");

                    if (RelThickness_.IsNotNullOrEmpty())
                    {
                        txt += "\nThickness ranges"
                            + (RelThickness_.IsMappedImage() ?
                                " (auto)".If(AutoRangeRelThickness_)
                                + RelThickness_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + ToStringConverter_Range(RelThickness_.ImageContext.ImageInfo.Range[ccx], us[RelThickness_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat()
                                : ": N/A");
                    }

                    if (Consistency_.IsNotNullOrEmpty())
                    {
                        txt += "\nConsistency ranges"
                            + (Consistency_.IsMappedImage() ?
                                " (auto)".If(AutoRangeConsistency_)
                                + Consistency_.ImageContext.ImageInfo.Range.ToIndexArray().Convert(ccx => nl_ind + ccx.DisplayName() + ": " + ToStringConverter_Range(Consistency_.ImageContext.ImageInfo.Range[ccx], us[Consistency_.ImageContext.ImageInfo.UnitId[ccx]].Standard)).Concat()
                                : ": N/A");
                    }
                }
                return txt;
            }
        }
        /// <summary>
        /// Inherited from ITreatmentObject
        /// </summary>
        public override TreatmentCase ParentCase
        {
            set
            {
                // Unsubscribe from the old case before switching, otherwise the handler would stay
                // attached to a case this object no longer belongs to.
                if (ParentCase_ != null)
                    ParentCase_.SelectedIndexChange -= ParentCase_SelectedIndexChange;
                ParentCase_ = value;
                if (ParentCase_ != null)
                    ParentCase_.SelectedIndexChange += ParentCase_SelectedIndexChange;
                // The base setter runs after the event wiring, and the handler is then called once
                // so the selection state matches the new case at once.
                base.ParentCase = value;
                ParentCase_SelectedIndexChange(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Inherited from ITreatmentObject
        /// </summary>
        public override bool Dependence_AllValid
        {
            get
            {
                CalibrationFunction cfx = this.CalibrationFunction;
                // Valid only when exactly one dependence supplies a valid calibration; see
                // CalibrationFunction.
                return cfx != null && cfx.IsNotNullAndValid();
            }
        }
        /// <summary>
        /// Inherited from ITreatmentObjectRebuildable
        /// </summary>
        /// <param name="SynchronousOnly">Wait for processing to finish.</param>
        public void RebuiltContent(Boolean SynchronousOnly)
        {
            UpdateData();
        }
        /// <summary>
        /// Gets the calibration from one of the dependences, if available.
        /// </summary>
        CalibrationFunction CalibrationFunction
        {
            get
            {
                // Any number of dependences other than one yields no calibration, so a missing or
                // ambiguous dependence counts as invalid.
                if (Dependence.Length != 1)
                    return null;
                ITreatmentObject_FilmCalibration obj = Dependence[0].Obj as ITreatmentObject_FilmCalibration;
                return obj == null ? null : obj.CalibrationFunction;
            }
        }
        /// <summary>
        /// Gets or sets the registration template.
        /// </summary>
        /// <remarks>
        /// This property forwards to the properties of the same name in <see cref="Film_"/>.
        /// It is mainly intended for central handling of registration templates.
        /// </remarks>
        public RegistrationTemplate BitmapRegistrationTemplate
        {
            get
            {
                return Film_ != null ? Film_.RegistrationTemplate : null;
            }
            set
            {
                // Reentrancy guard: the change event handlers may assign the template back, which
                // would otherwise recurse.
                if (BitmapRegistrationTemplateActive)
                    return;
                BitmapRegistrationTemplateActive = true;
                try
                {
                    // The comparison uses the getter, so with no film the value compares against
                    // null and a null assignment does nothing.
                    if (BitmapRegistrationTemplate == value)
                        return;
                    if (Film_ != null)
                        Film_.RegistrationTemplate = value;
                    if (BitmapRegistrationTemplateChanged != null)
                        BitmapRegistrationTemplateChanged(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    // Failures are reported instead of thrown, so a faulty handler cannot break
                    // the caller; the guard is still reset in finally.
                    ExceptionRequest(GetType().Name + ".BitmapRegistrationTemplate.set: Exception assigning registration template.", ex);
                }
                finally
                {
                    BitmapRegistrationTemplateActive = false;
                }
            }
        }
        /// <summary>
        /// Raised when <see cref="BitmapRegistrationTemplate"/> changed.
        /// </summary>
        /// <remarks>
        /// This event is mainly intended for central handling of registration templates.
        /// </remarks>
        public event EventHandler BitmapRegistrationTemplateChanged;
        /// <summary>
        /// Gets or sets the type of the dose map.
        /// </summary>
        public Type BitmapColorMapType
        {
            get
            {
                return BitmapColorMapType_;
            }
            set
            {
                // Null or an unrelated type falls back to BitmapColorMapFromCalibrationFunction,
                // so the dose map type is never null.
                if (value == null || !typeof(BitmapColorMapFromCalibrationFunction).IsAssignableFrom(value))
                    value = typeof(BitmapColorMapFromCalibrationFunction);
                if (BitmapColorMapType_ == value)
                    return;
                BitmapColorMapType_ = value;
                UpdateData();
                if (BitmapColorMapTypeChanged != null)
                    BitmapColorMapTypeChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="BitmapColorMapType"/> chjanged.
        /// </summary>
        public event EventHandler BitmapColorMapTypeChanged;
        /// <summary>
        /// Gets or sets the type of the uniformity map, if <see cref="AssignRelThicknessBitmap"/> is true.
        /// </summary>
        public Type BitmapColorMapType_RelativeThickness
        {
            get
            {
                return BitmapColorMapType_RelativeThickness_;
            }
            set
            {
                // Null or an unrelated type falls back to the default uniformity map type; a
                // rebuild only happens when the uniformity map is generated.
                if (value == null || !typeof(BitmapColorMapTripleFromDosePixelToRelThickness).IsAssignableFrom(value))
                    value = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);
                if (BitmapColorMapType_RelativeThickness_ == value)
                    return;
                BitmapColorMapType_RelativeThickness_ = value;
                if (AssignRelThicknessBitmap)
                    UpdateData();
                if (BitmapColorMapType_RelativeThickness_Changed != null)
                    BitmapColorMapType_RelativeThickness_Changed(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="BitmapColorMapType_RelativeThickness"/> changed.
        /// </summary>
        public event EventHandler BitmapColorMapType_RelativeThickness_Changed;
        /// <summary>
        /// Gets or sets the type of the consistency map, if <see cref="AssignConsistencyBitmap"/> is true.
        /// </summary>
        public Type BitmapColorMapType_Consistency
        {
            get
            {
                return BitmapColorMapType_Consistency_;
            }
            set
            {
                // Null or an unrelated type falls back to the default consistency map type; a
                // rebuild only happens when the consistency map is generated.
                if (value == null || !typeof(BitmapColorMapFromDoseMapToConsistencyNorm).IsAssignableFrom(value))
                    value = typeof(BitmapColorMapFromDoseMapToConsistencyNorm);
                if (BitmapColorMapType_Consistency_ == value)
                    return;
                BitmapColorMapType_Consistency_ = value;
                if (AssignConsistencyBitmap)
                    UpdateData();
                if (BitmapColorMapType_Consistency_Changed != null)
                    BitmapColorMapType_Consistency_Changed(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="BitmapColorMapType_Consistency"/> changed.
        /// </summary>
        public event EventHandler BitmapColorMapType_Consistency_Changed;
        /// <summary>
        /// Gets or sets the color channel to be used as reference in dose map derivation.
        /// </summary>
        /// <remarks>
        /// This parameter is only applicable if <see cref="BitmapColorMapType"/> implements interface
        /// <see cref="IBitmapColorDoseMapExtension"/>.
        /// </remarks>
        public ColorChannel ColorChannel_CalibrationReference
        {
            get
            {
                return ColorChannel_CalibrationReference_;
            }
            set
            {
                // Undefined enum values, such as a cast integer, fall back to Red.
                if (!Enum.IsDefined(typeof(ColorChannel), value))
                    value = ColorChannel.Red;
                if (ColorChannel_CalibrationReference_ == value)
                    return;
                ColorChannel_CalibrationReference_ = value;
                // The reference channel only affects map types implementing
                // IBitmapColorDoseMapExtension, so other types skip the rebuild.
                if (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType))
                    UpdateData();
                if (ColorChannel_CalibrationReferenceChanged != null)
                    ColorChannel_CalibrationReferenceChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="ColorChannel_CalibrationReference"/> changed.
        /// </summary>
        public event EventHandler ColorChannel_CalibrationReferenceChanged;
        /// <summary>
        /// Gets or sets a <see cref="BitmapColorMapGaussianNoise"/> instance for dose map pre-filtering.
        /// </summary>
        /// <remarks>
        /// This parameter may be null, which deselects the filtering.
        /// </remarks>
        public BitmapColorMapGaussianNoise BitmapNoisePreMap
        {
            get
            {
                return BitmapNoisePreMap_;
            }
            set
            {
                if (BitmapNoisePreMap_ == value)
                    return;
                BitmapNoisePreMap_ = value;
                UpdateData();
                if (BitmapNoisePreMapChanged != null)
                    BitmapNoisePreMapChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="BitmapNoisePreMap"/> changed.
        /// </summary>
        public event EventHandler BitmapNoisePreMapChanged;
        /// <summary>
        /// Gets or sets the flag for whether the <see cref="BitmapFConvolutionPreMap"/> is shared with the dependent calibration.
        /// </summary>
        public Boolean BitmapFConvolutionPreMapSameAsCalibration
        {
            get
            {
                return BitmapFConvolutionPreMapSameAsCalibration_;
            }
            set
            {
                if (BitmapFConvolutionPreMapSameAsCalibration_ == value)
                    return;
                BitmapFConvolutionPreMapSameAsCalibration_ = value;
                UpdateData();
                if (BitmapFConvolutionPreMapSameAsCalibrationChanged != null)
                    BitmapFConvolutionPreMapSameAsCalibrationChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="BitmapFConvolutionPreMapSameAsCalibration"/> changed.
        /// </summary>
        public event EventHandler BitmapFConvolutionPreMapSameAsCalibrationChanged;
        /// <summary>
        /// Gets or sets the <see cref="IBitmapFConvolution"/> instance for dose map pre-filtering.
        /// </summary>
        public IBitmapFConvolution BitmapFConvolutionPreMap
        {
            get { return BitmapFConvolutionPreMap_; }
            set
            {
                // A filter wrapper with no filter behaves as no filtering, so it is stored as
                // null; this keeps the equality check and the description consistent.
                if (value is BitmapFConvolution_BitmapFilter && (value as BitmapFConvolution_BitmapFilter).BitmapFilter == null)
                    value = null;
                if (BitmapFConvolutionPreMap_ == value)
                    return;
                BitmapFConvolutionPreMap_ = value;
                // The default is kept in step so the choice survives as the preset for later
                // instances.
                BitmapFConvolutionPreMapDefault = value;
                // While the prefilter is shared with the calibration the local value is not used,
                // so no rebuild is needed.
                if (!BitmapFConvolutionPreMapSameAsCalibration)
                    UpdateData();
                if (BitmapFConvolutionPreMapChanged != null)
                    BitmapFConvolutionPreMapChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="BitmapFConvolutionPreMap"/> changed.
        /// </summary>
        public event EventHandler BitmapFConvolutionPreMapChanged;
        /// <summary>
        /// Gets or sets the <see cref="IBitmapFConvolution"/> instance for uniformity map filtering.
        /// </summary>
        /// <remarks>
        /// This parameter may be null, which deselects the filtering.
        /// </remarks>
        public IBitmapFConvolution BitmapFConvolutionRelThickness
        {
            get
            {
                return BitmapFConvolutionRelThickness_;
            }
            set
            {
                if (value is BitmapFConvolution_BitmapFilter && (value as BitmapFConvolution_BitmapFilter).BitmapFilter == null)
                    value = null;
                if (BitmapFConvolutionRelThickness_ == value)
                    return;
                BitmapFConvolutionRelThickness_ = value;
                BitmapFConvolutionRelThicknessDefault = value;
                UpdateData();
                if (BitmapFConvolutionRelThicknessChanged != null)
                    BitmapFConvolutionRelThicknessChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="BitmapFConvolutionRelThickness"/> changed.
        /// </summary>
        public event EventHandler BitmapFConvolutionRelThicknessChanged;
        /// <summary>
        /// Gets or sets the <see cref="IBitmapFConvolution"/> instance for dose map post-filtering.
        /// </summary>
        /// <remarks>
        /// This parameter may be null, which deselects the filtering.
        /// </remarks>
        public IBitmapFConvolution BitmapFConvolutionPostMap
        {
            get
            {
                return BitmapFConvolutionPostMap_;
            }
            set
            {
                if (value is BitmapFConvolution_BitmapFilter && (value as BitmapFConvolution_BitmapFilter).BitmapFilter == null)
                    value = null;
                if (BitmapFConvolutionPostMap_ == value)
                    return;
                BitmapFConvolutionPostMap_ = value;
                BitmapFConvolutionPostMapDefault = value;
                UpdateData();
                if (BitmapFConvolutionPostMapChanged != null)
                    BitmapFConvolutionPostMapChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="BitmapFConvolutionPostMap"/> changed.
        /// </summary>
        public event EventHandler BitmapFConvolutionPostMapChanged;

        /// <summary>
        /// Get the correction factor from the calibration.
        /// Null if not found/applicable.
        /// </summary>
        private String CorrectionFromCalibration
        {
            get
            {
                // The cached value is reset on every read, so a stale correction never survives a
                // dependence change.
                CorrectionFromCalibration_ = null;
                TreatmentDependence[] dpnc = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false);
                // Only a single calibration dependence is looked up; zero or several give null.
                if (dpnc.Length == 1 && dpnc[0].Obj != null)
                {
                    try
                    {
                        dependenceCalibrationName = dpnc[0].Obj.Name;
                        // A calibration name that has no entry throws and is turned into null by
                        // the catch below.
                        CorrectionFromCalibration_ = BaseControl.CorrectionFactorsOnCalibrationFilms[dependenceCalibrationName];
                    }
                    catch
                    {
                        CorrectionFromCalibration_ = null;
                    }
                }
                return CorrectionFromCalibration_;
            }
        }

        /// <summary>
        /// Get the available lateral corrections.
        /// </summary>
        public string[] LateralCorrectionsAvailable
        {
            get
            {
                // The list is rebuilt on every read from the text files of the correction folder;
                // names are file names with ".txt" removed.
                LateralCorrectionsAvailable_ = new List<string>();
                String folderPath = LateralCorrectionToolForm.pathName;
                DirectoryInfo di = new DirectoryInfo(folderPath);
                FileInfo[] fi = di.GetFiles("*.txt");

                for (int i = 0; i < fi.Length; i++)
                {
                    LateralCorrectionsAvailable_.Add(fi[i].ToString().Replace(".txt", ""));
                }

                return LateralCorrectionsAvailable_.ToArray();
            }
        }

        /// <summary>
        /// Get or set the lateral correction for the film.
        /// </summary>
        public String LateralCorrection
        {
            get
            {
                if (Film[0].IsNotNullOrEmpty())
                {
                    return Film[0].LateralCorrection;
                }
                else
                    return null;
            }
            set
            {
                try
                {
                    // Only a no-op when both the stored value and the film already carry this
                    // correction.
                    if (LateralCorrection_ == value && Film[0].LateralCorrection == value)
                    {
                        return;
                    }
                    //Keep a copy of the original film before we correct this.
                    if (Film[0].IsNotNullOrEmpty() && Film[0].LateralCorrection == null)
                    {
                        originalImage_ = BitmapManaged.New();
                        originalImage_.CopyFrom(Film[0]);
                    }

                    LateralCorrection_ = value;

                    //Keep the regions, fiducials, template and other settings.
                    ArrayReadOnlyScalar<BitmapRegionSelector> regions = (ArrayReadOnlyScalar<BitmapRegionSelector>)(~Film[0].Frames).CloneArray();
                    ArrayReadOnlyScalar<BitmapPointSelector> fiducials = (ArrayReadOnlyScalar<BitmapPointSelector>)(~Film[0].Fiducials).CloneArray();
                    RegistrationTemplate template = Film[0].RegistrationTemplate.CloneSmart();
                    RegistrationDetectionSet RDS = Film[0].RegistrationDetectionSet.CloneSmart();
                    Uri uri = Film[0].Uri;
                    string origin = Film[0].Origin;
                    BitmapTypes BT = Film[0].BitmapType;
                    ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes> avlblRegions = Film[0].FramesRegionTypesAvailable.CloneSmart();
                    BitmapRegionSelector.RegionTypes[] idxRegionType = Film[0].FramesUnitIdDefault.ToIndexArray();
                    IUnitId[] regionUnits = Film[0].FramesUnitIdDefault.ToObjectArray();
                    ArrayOfAnyType<string, IRecurSerializable> tags = Film[0].TagsCloned();

                    //User selected no correction, load in the old image.
                    if (LateralCorrection_ == null)
                    {
                        UseCalibrationCorrection = false;
                        ProgressStatusRequest("Removing Correction to QA Image");
                        Film[0] = originalImage_;
                        Film[0].CopyFrom(originalImage_);
                        Film[0].Name = "QA Film";
                        Film[0].LateralCorrection = null;
                        ProgressStatusRequest("QA Image correction reverted.");
                    }
                    else //User said new correct
                    {
                        // With no film loaded nothing can be corrected, so the selection is
                        // cleared instead.
                        if (Film[0].IsNullOrEmpty())
                        {
                            UseCalibrationCorrection = false;
                            LateralCorrection_ = null;
                            return;
                        }

                        // Marks whether the chosen correction is the one registered for the
                        // calibration film.
                        if (value == CorrectionFromCalibration)
                            UseCalibrationCorrection = true;
                        else
                            UseCalibrationCorrection = false;

                        ProgressStatusRequest("Correcting QA Image with '" + value + "'");
                        // The correction is always applied to the saved uncorrected image, and the
                        // original image context is copied over so the new image keeps its scaling
                        // and units.
                        BitmapManaged newImage = LateralCorrectionToolForm.correctImageWithLateralCorretionFactor(originalImage_, value);
                        Film[0] = newImage;
                        Film[0].CopyFrom(newImage);
                        Film[0].ImageContext.CopyFrom(originalImage_.ImageContext);
                        Film[0].Name = "QA Film";
                        Film[0].LateralCorrection = value;
                        ProgressStatusRequest("Corrected QA Image with '" + LateralCorrection + "'");
                        // Reassigning the film runs its setter so dependents see the replaced
                        // image.
                        Film = Film;
                    }

                    //"Hotwire" them back in
                    Film[0].Frames = regions;
                    Film[0].Fiducials = fiducials;
                    Film[0].RegistrationTemplate = template;
                    Film[0].RegistrationDetectionSet = RDS;
                    Film[0].Uri = uri;
                    Film[0].Origin = origin;
                    Film[0].BitmapType = BT;
                    Film[0].FramesRegionTypesAvailable = avlblRegions;
                    Film[0].FramesUnitIdDefault.Assign(idxRegionType, regionUnits);
                    Film[0].Tags.Assign(tags);

                    // Rebuild the managed array and data after the image swap, then notify
                    // listeners; errors are reported instead of thrown.
                    UpdateBitmapManagedArray();
                    UpdateData();
                    FilmChanged(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    ExceptionRequest(ex);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether to perform auto ranging of dose map.
        /// </summary>
        public Boolean AutoRangeDose
        {
            get
            {
                return AutoRangeDose_;
            }
            set
            {
                if (AutoRangeDose_ == value)
                    return;
                AutoRangeDose_ = value;
                // The default is kept in step so the choice is remembered as a preset.
                AutoRangeDose_Default = AutoRangeDose_;
                UpdateData();
                if (AutoRangeDoseChanged != null)
                    AutoRangeDoseChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="AutoRangeDose"/> changed.
        /// </summary>
        public event EventHandler AutoRangeDoseChanged;
        /// <summary>
        /// Gets or sets whether to perform auto ranging of relative thickness map.
        /// </summary>
        public Boolean AutoRangeRelThickness
        {
            get
            {
                return AutoRangeRelThickness_;
            }
            set
            {
                if (AutoRangeRelThickness_ == value)
                    return;
                AutoRangeRelThickness_ = value;
                AutoRangeRelThickness_Default = AutoRangeRelThickness_;
                // The relative thickness rebuild is only triggered for map types implementing
                // IBitmapColorDoseMapExtension.
                if (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType))
                    UpdateData();
                if (AutoRangeRelThicknessChanged != null)
                    AutoRangeRelThicknessChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="AutoRangeRelThickness"/> changed.
        /// </summary>
        public event EventHandler AutoRangeRelThicknessChanged;
        /// <summary>
        /// Gets or sets whether to perform auto ranging of consistency map.
        /// </summary>
        public Boolean AutoRangeConsistency
        {
            get
            {
                return AutoRangeConsistency_;
            }
            set
            {
                if (AutoRangeConsistency_ == value)
                    return;
                AutoRangeConsistency_ = value;
                AutoRangeConsistency_Default = AutoRangeConsistency_;
                if (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType))
                    UpdateData();
                if (AutoRangeConsistencyChanged != null)
                    AutoRangeConsistencyChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="AutoRangeConsistency"/> changed.
        /// </summary>
        public event EventHandler AutoRangeConsistencyChanged;
        /// <summary>
        /// Gets or sets whether the same user-defined dose range should bue used for all channels.
        /// </summary>
        /// <remarks>
        /// It applies to automatic and user-defined dose ranges alike, and is only applicable if <see cref="BitmapColorMapType"/> implements
        /// <see cref="IBitmapColorDoseMapExtension"/>.
        /// </remarks>
        public Boolean EnforceSameDoseRangeRGB
        {
            get
            {
                return EnforceSameDoseRangeRGB_;
            }
            set
            {
                if (EnforceSameDoseRangeRGB_ == value)
                    return;
                EnforceSameDoseRangeRGB_ = value;
                EnforceSameDoseRangeRGB_Default = EnforceSameDoseRangeRGB_;
                // Only rebuilds when the object is valid; the enclosure applies to auto and user ranges alike.
                if (IsValid)
                    UpdateData();
                if (EnforceSameDoseRangeRGBChanged != null)
                    EnforceSameDoseRangeRGBChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="EnforceSameDoseRangeRGB"/> changed.
        /// </summary>
        public event EventHandler EnforceSameDoseRangeRGBChanged;
        /// <summary>
        /// Gets or sets user defined range parameters for dose values.
        /// </summary>
        /// <remarks>
        /// The array index names are channel indexes, which may contain one or two names:
        /// "" applies to all calibration equation results, only applicable if <see cref="EnforceSameDoseRangeRGB"/> is true,
        /// "R", "G", "B", these names apply to one of the three calibration equation results,
        /// "_R", "_G", "_B", these names apply to the reference channel.
        /// </remarks>
        public ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef
        {
            get
            {
                return RangeDose_UserDef_;
            }
            set
            {
                // Null restores the stored defaults.
                if (value == null)
                    value = new ArrayOfAnyType<string, IRangeScalar>(RangeDose_UserDef_Default.ToIndexArray(), RangeDose_UserDef_Default.ToObjectArray());
                if (RangeDose_UserDef_ == value)
                    return;
                // Start from the defaults so indexes missing in the value keep their default
                // range; only indexes known to the defaults are taken over.
                RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>();
                foreach (string idx in RangeDose_UserDef_Default_Index)
                    if (RangeDose_UserDef_Default[idx] != null)
                        RangeDose_UserDef_[idx] = RangeDose_UserDef_Default[idx];
                foreach (string idx in RangeDose_UserDef_Default_Index)
                    if (value[idx] != null)
                    {
                        RangeDose_UserDef_[idx] = value[idx];
                        // Clones are stored as defaults, so later changes to the caller's range
                        // objects do not alter them.
                        RangeDose_UserDef_Default[idx] = value[idx].CloneSmart<IRangeScalar>();
                    }
                // Setting a user range turns auto ranging off; that setter rebuilds the data, so
                // UpdateData is not called twice.
                if (!AutoRangeDose)
                    UpdateData();
                else
                    AutoRangeDose = false;
                if (RangeDose_UserDef_Changed != null)
                    RangeDose_UserDef_Changed(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="RangeDose_UserDef"/>changed.
        /// </summary>
        public event EventHandler RangeDose_UserDef_Changed;
        /// <summary>
        /// Gets or sets user defined range parameter for the relative thickness.
        /// </summary>
        public IRangeScalar RangeRelThickness_UserDef
        {
            get
            {
                return RangeRelThickness_UserDef_;
            }
            set
            {
                // Null restores a clone of the stored default.
                if (value == null)
                    value = RangeRelThickness_UserDef_Default.Clone() as IRangeScalar;
                if (RangeRelThickness_UserDef_ == value)
                    return;
                RangeRelThickness_UserDef_ = value;
                RangeRelThickness_UserDef_Default = RangeRelThickness_UserDef_.Clone() as IRangeScalar;
                // A user range turns auto ranging off, which triggers the rebuild through that
                // setter.
                if (!AutoRangeRelThickness)
                {
                    if (BitmapColorMapType != null)
                        UpdateData();
                }
                else
                    AutoRangeRelThickness = false;
                if (RangeRelThickness_UserDef_Changed != null)
                    RangeRelThickness_UserDef_Changed(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="RangeRelThickness_UserDef"/>changed.
        /// </summary>
        public event EventHandler RangeRelThickness_UserDef_Changed;
        /// <summary>
        /// Gets or sets consistency range parameter for the consistency, used for absolute consistency.
        /// </summary>
        public IRangeScalar RangeConsistency_UserDef
        {
            get
            {
                return RangeConsistency_UserDef_;
            }
            set
            {
                if (value == null)
                    value = RangeConsistency_UserDef_Default.Clone() as IRangeScalar;
                if (RangeConsistency_UserDef_ == value)
                    return;
                RangeConsistency_UserDef_ = value;
                RangeConsistency_UserDef_Default = RangeConsistency_UserDef_.Clone() as IRangeScalar;
                if (!AutoRangeConsistency)
                {
                    // The absolute range only matters while relative consistency is off, so only
                    // then is a rebuild needed.
                    if (!BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency && BitmapColorMapType_Consistency != null)
                        UpdateData();
                }
                else
                    AutoRangeConsistency = false;
                if (RangeConsistency_UserDef_Changed != null)
                    RangeConsistency_UserDef_Changed(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Gets or sets user defined range parameter for the relative consistency.
        /// </summary>
        public IRangeScalar RangeConsistencyRelative_UserDef
        {
            get
            {
                return RangeConsistencyRelative_UserDef_;
            }
            set
            {
                if (value == null)
                    value = RangeConsistencyRelative_UserDef_Default.Clone() as IRangeScalar;
                if (RangeConsistencyRelative_UserDef_ == value)
                    return;
                RangeConsistencyRelative_UserDef_ = value;
                RangeConsistencyRelative_UserDef_Default = RangeConsistencyRelative_UserDef_.Clone() as IRangeScalar;
                if (!AutoRangeConsistency)
                {
                    // The relative range only matters while relative consistency is on; the same
                    // change event is raised as for the absolute range.
                    if (BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency && BitmapColorMapType_Consistency != null)
                        UpdateData();
                }
                else
                    AutoRangeConsistency = false;
                if (RangeConsistency_UserDef_Changed != null)
                    RangeConsistency_UserDef_Changed(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="RangeConsistency_UserDef"/> or <see cref="RangeConsistencyRelative_UserDef"/> changed.
        /// </summary>
        public event EventHandler RangeConsistency_UserDef_Changed;
        /// <summary>
        /// Gets or sets whether to generate a relative thickness map.
        /// </summary>
        public Boolean AssignRelThicknessBitmap
        {
            get
            {
                return AssignRelThicknessBitmap_;
            }
            set
            {
                if (AssignRelThicknessBitmap_ == value)
                    return;
                AssignRelThicknessBitmap_ = value;
                // The managed array is updated first so the map slot is added or removed before
                // data is rebuilt; turning the map off needs no rebuild.
                UpdateBitmapManagedArray();
                if (AssignRelThicknessBitmap_ && BitmapColorMapType_RelativeThickness != null)
                    UpdateData();
                if (AssignRelThicknessBitmapChanged != null)
                    AssignRelThicknessBitmapChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="AssignRelThicknessBitmap"/> changed.
        /// </summary>
        public event EventHandler AssignRelThicknessBitmapChanged;
        /// <summary>
        /// Gets or sets whether to generate a consistency map.
        /// </summary>
        public Boolean AssignConsistencyBitmap
        {
            get
            {
                return AssignConsistencyBitmap_;
            }
            set
            {
                if (AssignConsistencyBitmap_ == value)
                    return;
                AssignConsistencyBitmap_ = value;
                // The managed array is updated first so the consistency slot exists before the
                // rebuild; turning the map off needs no rebuild.
                UpdateBitmapManagedArray();
                if (AssignConsistencyBitmap_ && BitmapColorMapType_Consistency != null)
                    UpdateData();
                if (AssignConsistencyBitmapChanged != null)
                    AssignConsistencyBitmapChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised if <see cref="AssignConsistencyBitmap"/> changed.
        /// </summary>
        public event EventHandler AssignConsistencyBitmapChanged;
    }
}
