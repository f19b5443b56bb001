/*
 * Restores and rebuilds the film, dose, relative-thickness and consistency bitmaps of a
 * dose-from-film treatment object. SetObjectData reads numbered entries under a prefix. It learns
 * the stored layout from entry 32 and fills defaults for fields that older layouts lack. The two
 * CopyFrom conversions take over state from the older DoseFromFilm classes. The Film setter is the
 * hub: it swaps event handlers, builds new derived bitmaps of the film's type, refreshes frames
 * and units, and rebuilds the bitmap array. Restore and conversion share the SetObjectDataActive
 * flag, and UpdateFrames guards itself with UpdateFramesActive.
 */
using Basics;
using BasicsWinCtrl;

using Numerics;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
    public partial class TreatmentObject_DoseFromFilm02 
        : TreatmentObject
        , ITreatmentObject_DoseDistribution
        , IBitmapManagedArrayRef
        , IRegistrationTemplateRef
        , ITypeConversion<TreatmentObject_DoseFromFilm>
        , ITypeConversion<TreatmentObject_DoseFromFilm01>
    {
        #region ISerializable Data Members
        /// <summary>
        /// Restores state from entries keyed prefix + "_" + number: with prefix "T", the base class
        /// reads under "T_1" and the user dose range under "T_2". The stored class version is only
        /// known once entry 32 is read, so every entry before it is read unconditionally.
        /// </summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Held true for the whole restore, and cleared in finally even on exceptions; both
            // CopyFrom conversions return at once while it is set.
            SetObjectDataActive = true;
            try
            {
                prefix += "_";
                base.SetObjectData(prefix + 1.ToString(), info, context);

                RangeDose_UserDef_.SetObjectData(prefix + 2.ToString(), info, context);
                AssignRelThicknessBitmap = info.GetBoolean(prefix + 11.ToString());
                AssignConsistencyBitmap = info.GetBoolean(prefix + 12.ToString());
                RangeRelThickness_UserDef_ = info.GetValue(prefix + 13.ToString(), typeof(IRangeScalar)) as IRangeScalar;
                RangeConsistency_UserDef_ = info.GetValue(prefix + 14.ToString(), typeof(IRangeScalar)) as IRangeScalar;
                RangeConsistencyRelative_UserDef_ = info.GetValue(prefix + 15.ToString(), typeof(IRangeScalar)) as IRangeScalar;

                AutoRangeDose_ = info.GetBoolean(prefix + ClassVersion.ToString());
                AutoRangeRelThickness_ = info.GetBoolean(prefix + 17.ToString());
                AutoRangeConsistency_ = info.GetBoolean(prefix + 18.ToString());

                Film_.AssignFrom(info.GetValue(prefix + 19.ToString(), typeof(BitmapManaged)) as BitmapManaged); 
                // The derived bitmaps are kept read-only; the flag is lifted only around
                // AssignFrom so the restored content can be written, then set again.
                Dose_.ReadOnly = false;
                Dose_.AssignFrom(info.GetValue(prefix + 20.ToString(), typeof(BitmapManaged)) as BitmapManaged);
                Dose_.ReadOnly = true;
                // Rebuilt here so the array reflects the restored film and dose and the two
                // assignment flags read above.
                UpdateBitmapManagedArray();

                ColorChannel_CalibrationReference_ = (ColorChannel)info.GetInt32(prefix + 21.ToString());                
                string BitmapColorMapType_FullName = info.GetString(prefix + 22.ToString());
                // Linq First throws when no listed color-map type has the stored full name, so a
                // stream naming a type absent from BitmapColorMapTypes aborts the restore.
                BitmapColorMapType = BitmapColorMapTypes.First(tx=>tx.FullName == BitmapColorMapType_FullName);
                BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency = info.GetBoolean(prefix + 23.ToString());

                // Entries 30 and 31 are read only when the relative-thickness bitmap was assigned;
                // otherwise RelThickness_ keeps its current content.
                if (AssignRelThicknessBitmap)
                {
                    string BitmapColorMapType_RelativeThickness_FullName = info.GetString(prefix + 30.ToString());
                    BitmapColorMapType_RelativeThickness = BitmapColorMapTypes_RelativeThickness.First(tx => tx.FullName == BitmapColorMapType_RelativeThickness_FullName);
                    RelThickness_.ReadOnly = false;
                    RelThickness_.AssignFrom(info.GetValue(prefix + 31.ToString(), typeof(BitmapManaged)) as BitmapManaged);
                    RelThickness_.ReadOnly = true;
                }

                // Entry 32 tells the layout. An int array means a versioned stream: its first
                // element is the class version and the pre-map convolution is under "320". A
                // BitmapFilter or null means an older stream: classVersion stays 0 and the filter
                // is wrapped in BitmapFConvolution_BitmapFilter. Any other type throws.
                object BitmapFilterPreMap_Previous_ = info.GetValue(prefix + 32.ToString(), typeof(object));
                int classVersion = 0;
                if (BitmapFilterPreMap_Previous_ is int[])
                {
                    classVersion = (BitmapFilterPreMap_Previous_ as int[])[0];
                    BitmapFConvolutionPreMap = info.GetValue<IBitmapFConvolution>(prefix + "320");
                }
                else if(       (BitmapFilterPreMap_Previous_ is BitmapFilter) 
                    ||  BitmapFilterPreMap_Previous_ == null)
                {
                    BitmapFConvolutionPreMap = new BitmapFConvolution_BitmapFilter(BitmapFilterPreMap_Previous_ as BitmapFilter);
                }
                else
                {
                    throw new Exception(GetType().Name + ".SetObjectData: Unexpected type '" + BitmapFilterPreMap_Previous_ + "' of deserialized object.");
                }

                // Example: entry 32 holding {13} gives classVersion 13, so entries 33 and 34 are
                // read as convolutions. A version of 12, or an older stream, reads them as
                // BitmapFilter and wraps them.
                if (classVersion >= 13)
                {
                    BitmapFConvolutionPostMap = info.GetValue<IBitmapFConvolution>(prefix + "33");
                    BitmapFConvolutionRelThickness = info.GetValue<IBitmapFConvolution>(prefix + "34");
                }
                else { 
                    BitmapFConvolutionPostMap     = new BitmapFConvolution_BitmapFilter(info.GetValue<BitmapFilter>(prefix + "33"));
                    BitmapFConvolutionRelThickness= new BitmapFConvolution_BitmapFilter(info.GetValue<BitmapFilter>(prefix + "34"));
                };

                // Entries 40 and 41 are read only when the consistency bitmap was assigned.
                if (AssignConsistencyBitmap)
                {
                    string BitmapColorMapType_Consistency_FullName = info.GetString(prefix + 40.ToString());
                    Type BitmapColorMapType_Consistency = BitmapColorMapTypes_Consistency.First(tx => tx.FullName == BitmapColorMapType_Consistency_FullName);
                    if (BitmapColorMapType_Consistency is not null)
                        this.BitmapColorMapType_Consistency = BitmapColorMapType_Consistency;
                    Consistency_.ReadOnly = false;
                    Consistency_.AssignFrom(info.GetValue(prefix + 41.ToString(), typeof(BitmapManaged)) as BitmapManaged);
                    Consistency_.ReadOnly = true;
                }
                // Which removed-region entries are read depends on the version: 50 below 9, 51 and
                // 52 below 8, and 53 below 12. Each is read only in the version range in which it
                // was written.
                if (classVersion >= 2)
                {
                    //------- Region.ColorChannel removed ---------
                    if (classVersion < 9)
                        info.GetInt32(prefix + (50).ToString());
                    if (classVersion < 8)
                    {
                        int[] Region_ColorChannelArray = info.GetValue(prefix + (51).ToString(), typeof(int[])) as int[];
                        RegistrationTemplate[] RegistrationTemplateArray = info.GetValue(prefix + "52", typeof(RegistrationTemplate[])) as RegistrationTemplate[];
                    }
                    if (classVersion < 12)
                        info.GetBoolean(prefix + 53.ToString());
                    //------- Region.ColorChannel removed -------- end
                }
                // Entries 54 to 58 appear from versions 3 to 7. Below its version a field keeps
                // its current value, except EnforceSameDoseRangeRGB and the composite mode, which
                // get explicit defaults of false and None.
                if (classVersion >= 3)
                    Dose_BitmapOffset = info.GetPoint(prefix + 54.ToString());

                if (classVersion >= 4)
                    Film_Frames_CalibrationRegion = info.GetValue(prefix + 55.ToString(), typeof(BitmapRegionSelector[])) as BitmapRegionSelector[];

                if (classVersion >= 5)
                    CalibrationEquationScaledCompositeModeParameterText = info.GetString(prefix + 56.ToString());

                if (classVersion >= 6)
                    EnforceSameDoseRangeRGB = info.GetBoolean(prefix + 57.ToString());
                else
                    EnforceSameDoseRangeRGB = false;
                if (classVersion >= 7)
                    CalibrationEquationScaledCompositeMode = (CalibrationEquationScaledCompositeModes)info.GetInt32(prefix + 58.ToString());
                else
                    CalibrationEquationScaledCompositeMode = CalibrationEquationScaledCompositeModes.None;

                if (classVersion >= 11 && classVersion < 12)
                    info.GetBoolean(prefix + 59.ToString());

                // Streams older than version 15 default to using the same pre-map convolution as
                // the calibration.
                BitmapFConvolutionPreMapSameAsCalibration = classVersion >= 15 ? info.GetBoolean(prefix + 60.ToString()) : true;
                

                // The bitmap types are forced after restore, so each bitmap carries the type of
                // its role whatever the stream held.
                if (Film_ is not null)
                    Film_.BitmapType = BitmapTypes.Color;

                if (Dose_ is not null)
                    Dose_.BitmapType = BitmapTypes.Gray;

                if (Consistency_ is not null)
                    Consistency_.BitmapType = BitmapTypes.Consistency;

                if (RelThickness_ is not null)
                    RelThickness_.BitmapType = BitmapTypes.RelativeThickness;


                // Called again because UpdateBitmapManagedArray ran before
                // CalibrationEquationScaledCompositeMode was restored, and the calibration region
                // type is offered only when that mode is not None.
                UpdateFilmFramesRegionTypesAvailable();

                // The original image is read only for streams written at the current class version
                // or later; a failing read leaves originalImage_ null instead of aborting the
                // restore.
                if (classVersion >= ClassVersion)
                {
                    try
                    {
                        originalImage_ = BitmapManaged.New();
                        originalImage_.CopyFrom(info.GetValue(prefix + "61", typeof(BitmapManaged)) as BitmapManaged);
                    }
                    catch { originalImage_ = null; }
                }
            }
            finally
            {
                SetObjectDataActive = false;
            }
        }
        #region ITypeConversion2
        /// <summary>
        /// Takes over state from a TreatmentObject_DoseFromFilm. The Film setter runs first and
        /// creates new derived bitmaps, so Dose_ and RelThickness_ are assigned afterwards to
        /// replace them with the source's first bitmaps.
        /// </summary>
        void ITypeConversion<TreatmentObject_DoseFromFilm>.CopyFrom(TreatmentObject_DoseFromFilm From)
        {
            // Returns without copying while a restore or another conversion is in progress.
            if (SetObjectDataActive)
                return;
            SetObjectDataActive = true;
            try
            {
                AssignFrom(From);

                Film = From.Film;
                Dose_ = From.Dose[0];
                RelThickness_ = From.RelThickness[0];
                ColorChannel_CalibrationReference_ = From.ColorChannel_CalibrationReference;

                AutoRangeDose_ = From.AutoRangeDose;
                AutoRangeRelThickness_ = From.AutoRangeRelThickness;
                AssignRelThicknessBitmap_ = From.AssignRelThicknessBitmap;
                RangeDose_UserDef_ = From.RangeDose_UserDef;
                BitmapColorMapType_ = From.BitmapColorMapType;
                BitmapColorMapType_RelativeThickness_ = From.BitmapColorMapType_RelativeThickness;

                // Rebuilt after the flags and bitmaps are copied, so UpdateData then works from
                // the new array.
                UpdateBitmapManagedArray();

                UpdateData();
            }
            finally
            {
                SetObjectDataActive = false;
            }
        }
        /// <summary>
        /// Same sequence as the conversion above, except that the source's three filters are
        /// wrapped as convolutions; a null filter stays null.
        /// </summary>
        void ITypeConversion<TreatmentObject_DoseFromFilm01>.CopyFrom(TreatmentObject_DoseFromFilm01 From)
        {
            if (SetObjectDataActive)
                return;
            SetObjectDataActive = true;
            try
            {
                AssignFrom(From);

                Film = From.Film;
                Dose_ = From.Dose[0];
                RelThickness_ = From.RelThickness[0];
                ColorChannel_CalibrationReference_ = From.ColorChannel_CalibrationReference;
                BitmapFConvolutionPreMap         = From.BitmapFilterPreMap       ==null ? null : new BitmapFConvolution_BitmapFilter(From.BitmapFilterPreMap);
                BitmapFConvolutionRelThickness   = From.BitmapFilterRelThickness ==null ? null : new BitmapFConvolution_BitmapFilter(From.BitmapFilterRelThickness);
                BitmapFConvolutionPostMap        = From.BitmapFilterPostMap      ==null ? null : new BitmapFConvolution_BitmapFilter(From.BitmapFilterPostMap);

                AutoRangeDose_ = From.AutoRangeDose;
                AutoRangeRelThickness_ = From.AutoRangeRelThickness;
                AssignRelThicknessBitmap_ = From.AssignRelThicknessBitmap;
                RangeDose_UserDef_ = From.RangeDose_UserDef;
                BitmapColorMapType_ = From.BitmapColorMapType;
                BitmapColorMapType_RelativeThickness_ = From.BitmapColorMapType_RelativeThickness;

                UpdateBitmapManagedArray();

                UpdateData();
            }
            finally
            {
                SetObjectDataActive = false;
            }
        }
        #endregion
        #endregion ISerializable Data Members
        #region bitmap control
        #region Bitmaps BitmapManaged
        /// <summary>
        /// The order is fixed: index 0 is the film and 1 the dose, followed by relative thickness
        /// and consistency only when their flags are set. Example: with only
        /// AssignConsistencyBitmap true, the array has three entries and consistency sits at index
        /// 2.
        /// </summary>
        protected virtual void UpdateBitmapManagedArray()
        {
            var list = new List<BitmapManaged>();
            list.Add(Film_);
            list.Add(Dose_);
            if (AssignRelThicknessBitmap)
                list.Add(RelThickness_);
            if (AssignConsistencyBitmap)
                list.Add(Consistency_);
            // Refreshes the film's offered region types each time the array is rebuilt.
            UpdateFilmFramesRegionTypesAvailable();
            BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(list.ToArray());
        }
        /// <summary>
        /// UpdateFramesActive stops a frame change raised during the run from re-entering. The flag
        /// is cleared in finally, and exceptions go to ExceptionRequest.
        /// </summary>
        void UpdateFrames()
        {
            if (UpdateFramesActive)
                return;
            UpdateFramesActive = true;
            try
            {
                if (Film_ is not null)
                {
                    // updates frames changed
                    var frames = ~Film_.Frames;
                    // Frames is written back only when the length of the array from ~ differs, so
                    // an unchanged count causes no assignment.
                    if (frames.Length != Film_.Frames.Length)
                        Film_.Frames = frames;

                    (~Film_.Frames).Iterate(brsx =>
                    {
                        // Labels calibration, consistency and dose frames by region type; frames
                        // of other types keep their text.
                        switch (brsx.RegionType)
                        {
                        case BitmapRegionSelector.RegionTypes.RectangleCalibration: brsx.Text = txt_CalibrationFrame; break;
                        case BitmapRegionSelector.RegionTypes.RectangleDoseMetricConsistency: brsx.Text = txt_ConsistencyFrame; break;
                        case BitmapRegionSelector.RegionTypes.RectangleDoseMetric: brsx.Text = txt_DoseFrame; break;
                        }
                    });
                    UpdateFrameUnitId();
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest(GetType().Name + ".UpdateFrames: Exception updating frames.", ex);
            }
            finally
            {
                UpdateFramesActive = false;
            }
        }
        /// <summary>
        /// Takes the unit of the first film-calibration dependence's calibration function, or null
        /// when there is none, as the default for calibration and dose-metric frames. When the unit
        /// is not null, frames of those types with a different unit are switched to it. Their
        /// values reset to NaN for calibration frames and to 0 for dose frames.
        /// </summary>
        private void UpdateFrameUnitId()
        {
            try
            {
                var calibrationDependence = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false).Convert(tdx => tdx.Obj as ITreatmentObject_FilmCalibration);
                IUnitId unitId = calibrationDependence.LengthSafe() > 0 && calibrationDependence[0]?.CalibrationFunction is not null ? calibrationDependence[0].CalibrationFunction.UnitId : null;
                Film_.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.RectangleCalibration] = unitId;
                Film_.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.RectangleDoseMetric] = unitId;
                if (unitId is not null)
                {
                    (~Film_.Frames).Iterate(brsx =>
                    {
                        if (brsx.RegionType == BitmapRegionSelector.RegionTypes.RectangleCalibration && !unitId.SameAs(brsx.UnitId))
                        {
                            brsx.UnitId = unitId;
                            brsx.UnitValue = double.NaN;
                        }
                        if (brsx.RegionType == BitmapRegionSelector.RegionTypes.RectangleDoseMetric && !unitId.SameAs(brsx.UnitId))
                        {
                            brsx.UnitId = unitId;
                            brsx.UnitValue = 0;
                        }
                    });
                }
                // The update decision uses the count and emptiness stored by the previous call.
                // Example: the previous count was 3, now it is 2, and the earlier first frame was
                // under 0.1 by 0.1, so update is false; had that frame had size, UpdateData would
                // run.
                int frameCount = Film_.Frames.Length;
                bool update = frameCount >= _previousFrameCount || !_isLastEmpty;

                if (frameCount > 0)
                {
                    var frame = Film_.Frames[0].Frame;
                    // With no frames, _isLastEmpty keeps its previous value.
                    _isLastEmpty = Math.Abs(frame.Width) < 0.1 && Math.Abs(frame.Height) < 0.1;
                }
                _previousFrameCount = frameCount;
                // Skipped while any mouse button is held, so dragging a frame does not trigger a
                // recomputation on every change.
                if (Control.MouseButtons is MouseButtons.None && update)
                     UpdateData();
            }
            catch (Exception ex)
            {
                ExceptionRequest(GetType().Name + ".UpdateFrameUnitId: Exception updating dependencies", ex);
            }
        }
        /// <summary>
        /// The getter refreshes the film's region types and returns a new one-element array on each
        /// call.
        /// </summary>
        public BitmapManaged[] Film
        {
            get
            {
                UpdateFilmFramesRegionTypesAvailable();
                return new[] { Film_ };
            }
            set
            {
                // A null value becomes a single new bitmap named txt_Film_Name. Any length other
                // than 1 is reported and leaves the object unchanged.
                if (value is null)
                    value = new[] { BitmapManaged.New(txt_Film_Name) };
                if (value.Length != 1)
                    ExceptionRequest(GetType().Name + ".Film_set: Array size mismatch, value.Length = " + value.Length + ", expected length is 1.");
                else
                {
                    if (Film_ is not null)
                    {
                        // Handlers are detached from the old film so it no longer drives this
                        // object once replaced.
                        Film_.BitmapChanged -= Film_BitmapChanged;
                        Film_.FiducialsChanged -= Film_FiducialsChanged;
                        Film_.FramesChanged -= Film_FramesChanged;
                        Film_.RegistrationTemplateChanged -= Film_RegistrationTemplateChanged;
                    }

                    // A copy of the incoming bitmap is kept as the original image in two cases:
                    // there was no film or an empty one before, or both are non-empty and the new
                    // one has no lateral correction.
                    bool assignOriginalBitmap = (Film_ is null || Film_.IsNullOrEmpty()) && (value[0].IsNotNullOrEmpty());
                    bool resetLateralResolution_ = ((Film_.IsNotNullOrEmpty()) 
                        && (value[0].IsNotNullOrEmpty()) && (value[0].LateralCorrection is null));
                    if (assignOriginalBitmap || resetLateralResolution_)
                    {
                        originalImage_ = BitmapManaged.New();
                        originalImage_.CopyFrom(value[0]);
                        if (UseCalibrationCorrection)
                        {
                          LateralCorrection = CorrectionFromCalibration;
                        }
                    }

                    Film_ = value[0];
                    // The calibration regions belong to the previous film, so they are cleared.
                    Film_Frames_CalibrationRegion_Clear();
                    UpdateFilmFramesRegionTypesAvailable();                    
                    var calibrationDependence = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false).Convert(tdx => tdx.Obj as ITreatmentObject_FilmCalibration);
                    // Both frame types share the default unit from the first calibration
                    // dependence, or null if there is none.
                    Film_.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.RectangleCalibration]
                        = calibrationDependence.LengthSafe() > 0 && calibrationDependence[0] is not null && calibrationDependence[0].CalibrationFunction is not null
                        ?  calibrationDependence[0].CalibrationFunction.UnitId
                        :  null;
                    Film_.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.RectangleDoseMetric]
                        = Film_.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.RectangleCalibration];

                    if (Film_ is not null)
                    {
                        Film_.BitmapChanged += Film_BitmapChanged;
                        Film_.FiducialsChanged += Film_FiducialsChanged;
                        Film_.FramesChanged += Film_FramesChanged;
                        Film_.RegistrationTemplateChanged += Film_RegistrationTemplateChanged;

                        Film_.BitmapType = BitmapTypes.Color;
                        // The dose, relative-thickness and consistency bitmaps are recreated as
                        // new instances of the film's runtime type and set read-only. Each takes
                        // the film's registration template only when the template's bitmap type
                        // equals its own. The derived bitmaps held before are replaced.
                        Dose_ = Film_.GetType().New() as BitmapManaged;
                        Dose_.Name = txt_Dose_Name;
                        Dose_.BitmapType = BitmapTypes.Gray;
                        Dose_.RegistrationTemplate = Film_.RegistrationTemplate is not null && Film_.RegistrationTemplate.RegionTemplateBitmapType == Dose_.BitmapType
                                                  ?  Film_.RegistrationTemplate
                                                  :  null;
                        Dose_.ReadOnly = true;

                        RelThickness_ = Film_.GetType().New() as BitmapManaged;
                        RelThickness_.Name = txt_RelThickness_Name;
                        RelThickness_.BitmapType = BitmapTypes.RelativeThickness;
                        RelThickness_.RegistrationTemplate = Film_.RegistrationTemplate is not null && Film_.RegistrationTemplate.RegionTemplateBitmapType == RelThickness_.BitmapType
                                                  ?  Film_.RegistrationTemplate
                                                  :  null;

                        RelThickness_.ReadOnly = true;

                        Consistency_ = Film_.GetType().New() as BitmapManaged;
                        Consistency_.Name = txt_Consistency;
                        Consistency_.BitmapType = BitmapTypes.Consistency;
                        Consistency_.RegistrationTemplate = Film_.RegistrationTemplate is not null && Film_.RegistrationTemplate.RegionTemplateBitmapType == Consistency_.BitmapType
                                                  ? Film_.RegistrationTemplate
                                                  : null;
                        Consistency_.ReadOnly = true;

                        UpdateFrames();
                    }
                    // Recomputes only when the film, the dose and the flagged optional bitmaps are
                    // all non-empty. The array is then rebuilt, the template handler runs and
                    // FilmChanged is raised.
                    if (IsValid)
                         UpdateData();
            
                    UpdateBitmapManagedArray();
                    Film_RegistrationTemplateChanged(this, EventArgs.Empty);

                    if(FilmChanged is not null)
                        FilmChanged(this, EventArgs.Empty);
                }
            } // set
        } // Film
        public event EventHandler FilmChanged;

        /// <summary>
        /// Each of these getters wraps the current field in a new one-element array.
        /// </summary>
        public BitmapManaged[] Dose 
        { 
            get { return new[] { Dose_ }; }             
        }

        public BitmapManaged[] RelThickness
        {
            get { return new[] { RelThickness_ }; }
        }
        public BitmapManaged[] Consistency
        { 
            get { return new[] { Consistency_ }; }
        }

        /// <summary>
        /// Delegates to the film's registration template; without a film the getter returns null
        /// and the setter does nothing.
        /// </summary>
        public RegistrationTemplate RegistrationTemplate
        {
            get { return Film_ is not null ? Film_.RegistrationTemplate : null; }
            set
            {
                if (Film_ is not null)
                    Film_.RegistrationTemplate = value;
            }
        }
        public event EventHandler RegistrationTemplateChanged;
        #endregion Bitmaps BitmapManaged

        #region Frames

        #region Film Frames Calibration Region
        void Film_Frames_CalibrationRegion_Clear()
        {
            Film_Frames_CalibrationRegion = new BitmapRegionSelector[0];
        }
        /// <summary>
        /// Region types the film offers: dose, consistency, content, mask and lateral reference
        /// frames, and the calibration reference frames only while a recalibration mode is set.
        /// </summary>
        private void UpdateFilmFramesRegionTypesAvailable()
        {
            if (Film_ is null) return;
            var regionTypes = new List<BitmapRegionSelector.RegionTypes> { BitmapRegionSelector.RegionTypes.RectangleDoseMetric, BitmapRegionSelector.RegionTypes.RectangleDoseMetricConsistency,
                BitmapRegionSelector.RegionTypes.ContentRegion, BitmapRegionSelector.RegionTypes.MaskIn, BitmapRegionSelector.RegionTypes.LateralReference };
            if (CalibrationEquationScaledCompositeMode != CalibrationEquationScaledCompositeModes.None) regionTypes.Add(BitmapRegionSelector.RegionTypes.RectangleCalibration);
            Film_.FramesRegionTypesAvailable = regionTypes.ToArray();
        }
        #endregion
        /// <summary>
        /// Returns one per-channel statistics entry per frame, in frame order. Rectangular frames
        /// use their whole rectangle, and other shapes add an InSelector test per pixel. A null
        /// bitmap gives null, and any exception is reported and gives null.
        /// </summary>
        ArrayOfAnyType<ColorChannel, Numerics.ArrayStatistics>[] Bitmap64_StatisticsFrame(IBitmap64 Bitmap64,
                BitmapRegionSelector[] Frames)
        {
            try
            {
                if(Bitmap64 is not null)
                {
                    var retVal = new ArrayOfAnyType<ColorChannel, Numerics.ArrayStatistics>[Frames.Length];

                    for (int i = 0; i < Frames.Length; i++)
                    {
                        // The frame is read once per iteration and handed to InSelector for the
                        // non-rectangular test.
                        var Frames_i_Frame = Frames[i].Frame;
                        if (Frames[i].Shape.IsRectangular())
                            retVal[i] = Bitmap64.Statistics(Frames[i].Frame.ToRectangle());
                        else
                            retVal[i] = Bitmap64.Statistics(Frames[i].Frame.ToRectangle(), (x, y) => Frames[i].InSelector(x, y, Frames_i_Frame));
                    }
                    return retVal;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                ExceptionRequest(GetType().Name + ".FrameStatistics: Exception generating frame statistics.", ex);
                return null;
            }
        }
        #endregion Frames

        /// <summary>
        /// The film and the dose must be non-empty; relative thickness and consistency count only
        /// when their assignment flags are set. Example: with AssignConsistencyBitmap_ false, an
        /// empty Consistency_ still leaves the object valid.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                return Dose_.IsNotNullOrEmpty() && Film_.IsNotNullOrEmpty()
                    && (!AssignRelThicknessBitmap_ || RelThickness_.IsNotNullOrEmpty())
                    && (!AssignConsistencyBitmap_ || Consistency_.IsNotNullOrEmpty());
            }
        }
        public override event EventHandler ContentChanged;
        #endregion bitmaps
    }
}
