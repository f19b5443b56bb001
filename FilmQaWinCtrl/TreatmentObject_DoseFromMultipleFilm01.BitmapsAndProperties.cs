/*
 * Manages a set of scanned film bitmaps and, for each film at the same index, a derived dose map,
 * relative-thickness map and consistency map, along with the settings that control how those maps
 * are computed. Assigning Film rewires change handlers, reallocates the three derived arrays and
 * copies the calibration's unit onto the films' frame defaults. It then refreshes frames and data
 * and raises FilmChanged last. Most setters follow one pattern: coerce the value, return early if
 * it is unchanged, store it (often into a matching _Default field too), call UpdateData when the
 * change affects the maps, then raise the matching event. The Film_, Dose_, RelThickness_ and
 * Consistency_ arrays are shared state that IsValid and UpdateData read together.
 */
using System;
using System.Linq;
using System.Data.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using Basics;
using BasicsWinCtrl;
using Numerics;
using System.ComponentModel;


namespace FilmQaWinCtrl
{
	public partial class TreatmentObject_DoseFromMultipleFilm01 : TreatmentObject, ITreatmentObject_DoseDistribution

	{
        #region Film Members

        /// <summary>
        /// Reads the unit of the first film-calibration dependency and makes it the default unit
        /// for Analysis and DoseReferenceCalibration regions on every film. Existing frames whose
        /// unit differs are retyped to it. Any exception is passed to ExceptionRequest instead of
        /// propagating.
        /// </summary>
        private void UpdateFrameUnitId()
        {
            try
            {
                ITreatmentObject_FilmCalibration[] FilmCalibration = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false).Convert(tdx => tdx.Obj as ITreatmentObject_FilmCalibration);

                // Only the first dependency counts. The unit is null when none is found, when the
                // entry is not a calibration object, or when it has no calibration function.
                IUnitId UnitId = FilmCalibration.LengthSafe() > 0 && FilmCalibration[0] != null && FilmCalibration[0].CalibrationFunction != null ? FilmCalibration[0].CalibrationFunction.UnitId : null;

                if (Film_.IsNotNullOrEmpty())
                {
                    for (int ix = 0; ix < Film_.Length; ix++)
                    {
                        Film_[ix].FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.Analysis] = UnitId;
                        Film_[ix].FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.DoseReferenceCalibration] = UnitId;
                        // With a null unit, the two defaults above are set to null but the frames
                        // keep their current units and values.
                        if (UnitId != null) (~Film_[ix].Frames).Iterate(brsx =>
                            {
                                // Only frames whose unit differs from the new one are touched, so
                                // a second call with the same unit keeps values already entered.
                                // Analysis frames restart at NaN and calibration frames at 0.
                                if (brsx.RegionType == BitmapRegionSelector.RegionTypes.Analysis && !UnitId.SameAs(brsx.UnitId)) { brsx.UnitId = UnitId; brsx.UnitValue = double.NaN; }
                                if (brsx.RegionType == BitmapRegionSelector.RegionTypes.DoseReferenceCalibration && !UnitId.SameAs(brsx.UnitId)) { brsx.UnitId = UnitId; brsx.UnitValue = 0; }
                            });
                    }
                }

                // Control.MouseButtons reports the live mouse state, so the recomputation is
                // skipped while any button is held down, for example during a drag.
                if (Control.MouseButtons == MouseButtons.None) UpdateData();

            }
            catch (Exception ex) { ExceptionRequest(GetType().Name + ".UpdateFrameUnitId: Exception updating frame units" , ex); }
        }



        /// <summary>
        /// Uses an empty array rather than null.
        /// </summary>
        private void Film_Frames_CalibrationRegion_Clear()
        {
            Film_Frames_CalibrationRegion = new BitmapRegionSelector[0];
        }


        /// <summary>
        /// Returns per-channel statistics for each frame, with Out[ix] belonging to Frames[ix].
        /// Returns null when the bitmap is null or when anything throws, including a null Frames
        /// array.
        /// </summary>
        private ArrayOfAnyType<ColorChannel, ArrayStatistics>[] Bitmap64_StatisticsFrame(IBitmap64 Bitmap64, BitmapRegionSelector[] Frames)
        {
            try
            {
                if (Bitmap64 != null)
                {
                    ArrayOfAnyType<ColorChannel, ArrayStatistics>[] Out = new ArrayOfAnyType<ColorChannel, ArrayStatistics>[Frames.Length];
                    RectangleF Frames_i_Frame;

                    for (int ix = 0; ix < Frames.Length; ix++)
                    {
                        Frames_i_Frame = Frames[ix].Frame; // Compiler bug workaround

                        // Rectangular shapes are measured over the bounding rectangle directly.
                        // Other shapes pass a per-pixel test, so only pixels inside the selector
                        // contribute.
                        if (BitmapRegionSelectorExtensions.IsRectangular(Frames[ix].Shape)) Out[ix] = Bitmap64.Statistics(Frames[ix].Frame.ToRectangle());
                        else Out[ix] = Bitmap64.Statistics(Frames[ix].Frame.ToRectangle(), (x, y) => Frames[ix].InSelector(x, y, Frames_i_Frame)); // Compiler bug workaround : Replace Frames_i_Frame by Frames[ix].Frame
                    }

                    return Out;
                }
                else return null;
            }
            catch (Exception ex)
            {
                ExceptionRequest(GetType().Name + ".FrameStatistics: Exception generating frame statistics.", ex);
                return null;
            }
        }

        /// <summary>
        /// Replacing the film set is the main entry point. Everything that depends on the films is
        /// rebuilt from here, and the derived arrays are recreated even when the same films are
        /// assigned again.
        /// </summary>
        public virtual BitmapManaged[] Film
        {
            get { return Film_; }
            // A null or empty value is replaced by one new film named txt_Film_Name, so after this
            // setter Film_ holds at least one element.
            set
            {
                // Fixup        
                if (value.IsNullOrEmpty()) value = new BitmapManaged[] { BitmapManaged.New(txt_Film_Name) };


                // Remove handler
                Film_.Iterate(bmx =>
                {
                    // Handlers are removed from the old films first. A bitmap present in both the
                    // old and the new array is then subscribed again below, so it does not end up
                    // with each handler attached twice.
                    if (bmx != null)
                    {
                        bmx.BitmapChanged -= new EventHandler(Film_BitmapChanged);
                        bmx.FiducialsChanged -= new EventHandler(Film_FiducialsChanged);
                        bmx.FramesChanged -= new EventHandler(Film_FramesChanged);
                        bmx.RegistrationTemplateChanged -= new EventHandler(Film_RegistrationTemplateChanged);
                    }
                });


                // Assign member
                Film_ = value;
                // The derived arrays are reallocated at the film count, so index ix in each of
                // them matches Film_[ix]. Previous derived bitmaps are discarded, and slots for
                // null films stay null.
                Dose_ = new BitmapManaged[Film_.LengthSafe()];
                RelThickness_ = new BitmapManaged[Film_.LengthSafe()];
                Consistency_ = new BitmapManaged[Film_.LengthSafe()];

                Film_Frames_CalibrationRegion_Clear();
                UpdateFilmFramesRegionTypesAvailable();


                //
                ITreatmentObject_FilmCalibration[] FilmCalibration = Dependence_Find(typeof(ITreatmentObject_FilmCalibration), false).Convert(tdx => tdx.Obj as ITreatmentObject_FilmCalibration);
                

                //
                if (Film_.IsNotNullOrEmpty())
                {
                    // The defaults are taken from the first non-null film, updated in place and
                    // then copied to every film. As a result, all films share the same unit
                    // defaults.
                    ArrayOfAnyType<BitmapRegionSelector.RegionTypes, IUnitId> Film_FramesUnitIdDefault = Film_.FirstNoneNull().FramesUnitIdDefault;

                    // Uses the same lookup as UpdateFrameUnitId. Dose-reference calibration
                    // regions reuse the Analysis unit.
                    Film_FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.Analysis] = FilmCalibration.LengthSafe() > 0 && FilmCalibration[0] != null && FilmCalibration[0].CalibrationFunction != null ? FilmCalibration[0].CalibrationFunction.UnitId : null;
                    Film_FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.DoseReferenceCalibration] = Film_FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.Analysis];

                    Film_.Iterate((bmx, ix) => 
                    { 
                        if (bmx != null) 
                        { 
                            bmx.FramesUnitIdDefault.CopyFrom(Film_FramesUnitIdDefault); 
                            Film_[ix].BitmapChanged += new EventHandler(Film_BitmapChanged);
                            Film_[ix].FiducialsChanged += new EventHandler(Film_FiducialsChanged);
                            Film_[ix].FramesChanged += new EventHandler(Film_FramesChanged);
                            Film_[ix].RegistrationTemplateChanged += new EventHandler(Film_RegistrationTemplateChanged); 
                            
                            Film_[ix].BitmapType = BasicsWinCtrl.BitmapTypes.Film;

                            // Derived bitmaps are created from the film's runtime type so they are
                            // the same subclass. They are numbered from 1, so the third film
                            // yields txt_Dose_Name + " #3". They are marked read-only.
                            Dose_[ix] = bmx.GetType().New() as BitmapManaged;
                            Dose_[ix].Name = txt_Dose_Name + " #" + (ix + 1).ToString();
                            Dose_[ix].BitmapType = BasicsWinCtrl.BitmapTypes.DoseMap;
                            // The film's registration template is shared only when its template
                            // bitmap type is DoseMap; otherwise the dose map gets none. The
                            // thickness and consistency maps below follow the same rule.
                            Dose_[ix].RegistrationTemplate = bmx.RegistrationTemplate != null && bmx.RegistrationTemplate.RegionTemplateBitmapType == Dose_[ix].BitmapType ? bmx.RegistrationTemplate : null;
                            Dose_[ix].ReadOnly = true;

                            RelThickness_[ix] = bmx.GetType().New() as BitmapManaged;
                            RelThickness_[ix].Name = txt_RelThickness_Name + " #" + (ix + 1).ToString();
                            RelThickness_[ix].BitmapType = BasicsWinCtrl.BitmapTypes.RelativeThicknessMap;
                            RelThickness_[ix].RegistrationTemplate = bmx.RegistrationTemplate != null && bmx.RegistrationTemplate.RegionTemplateBitmapType == RelThickness_[ix].BitmapType ? bmx.RegistrationTemplate : null;
                            RelThickness_[ix].ReadOnly = true;

                            Consistency_[ix] = bmx.GetType().New() as BitmapManaged;
                            Consistency_[ix].Name = txt_Consistency_Name + " #" + (ix + 1).ToString();
                            Consistency_[ix].BitmapType = BasicsWinCtrl.BitmapTypes.ConsistencyMap;
                            Consistency_[ix].RegistrationTemplate = bmx.RegistrationTemplate != null && bmx.RegistrationTemplate.RegionTemplateBitmapType == Consistency_[ix].BitmapType ? bmx.RegistrationTemplate : null;
                            Consistency_[ix].ReadOnly = true;
                        }
                    }); 
                }





                // The order matters. Frames are refreshed first, data is recomputed only when
                // IsValid holds, then the bitmap listing is updated and the template notification
                // sent. FilmChanged fires last, so listeners see the fully rebuilt state.
                UpdateFrames();

                if (IsValid) UpdateData();

                UpdateBitmapManagedArray();

                Film_RegistrationTemplateChanged(this, EventArgs.Empty); // Needed to call BitmapRegistrationTemplateChanged

                if (FilmChanged != null) FilmChanged(this, EventArgs.Empty);

            }

        }
        public event EventHandler FilmChanged;



        /// <summary>
        /// Returns the internal array itself, parallel to Film. The same holds for RelThickness and
        /// Consistency.
        /// </summary>
        public BitmapManaged[] Dose
        {
            get { return Dose_; }
        }


        public BitmapManaged[] RelThickness
        {
            get { return RelThickness_; }
        }


        public BitmapManaged[] Consistency
        {
            get { return Consistency_; }
        }


        /// <summary>
        /// The value is clamped to the range 0 to Film_Length_Max. Shrinking keeps the first
        /// entries and growing appends new empty bitmaps, and both paths go through the Film
        /// setter. For example, going from 2 to 5 (with the maximum at least 5) appends three
        /// films. Setting 0 produces an empty array that the Film setter replaces with one named
        /// film, so the length becomes 1.
        /// </summary>
        public int Film_Length
        {
            get { return Film_.LengthSafe(); }
            set
            {
                value = value.Max(0).Min(Film_Length_Max);
                if (value < 0 || value == Film_Length) return;
                if (value < Film_Length) Film = Film_.Section(0, value);
                else if (value > Film_Length) Film = Film_.Append(new BitmapManaged[value - Film_Length].Assign(ix => BitmapManaged.New()));
            }
        }


        /// <summary>
        /// The getter reads the first film's template, while the setter assigns the template to
        /// every film.
        /// </summary>
        public RegistrationTemplate RegistrationTemplate
        {
            get { return Film_.IsNullOrEmpty() ? null : Film_[0].RegistrationTemplate; }
            set
            {
                Film_.Iterate(bmx => bmx.RegistrationTemplate = value); // This will eventually update all and call BitmapRegistrationTemplate_Changed()
            }
        }
        public event EventHandler RegistrationTemplateChanged;

        #endregion

        #region TreatmentObject_DoseFromFilm Members
        /// <summary>
        /// Considers only the indices of non-null, non-empty films, and is false when there are
        /// none. For films [A, empty, B], indices 0 and 2 need non-empty dose maps, plus thickness
        /// and consistency maps when those are enabled. An empty placeholder film therefore does
        /// not make the object invalid.
        /// </summary>
        public override bool IsValid
        {
            get { int[] SelectLocal = Film_.FilterToIndices(bmx => bmx.IsNotNullOrEmpty()); return
                SelectLocal.IsNullOrEmpty() ? false : 
                Dose.Filter(SelectLocal).AreNoneNullAndNoneEmpty() && Film_.Filter(SelectLocal).AreNoneNullAndNoneEmpty() && // Filter out null and empty bitmaps
                (!AssignRelThicknessBitmap || RelThickness_.Filter(SelectLocal).AreNoneNullAndNoneEmpty()) &&
                (!AssignConsistencyBitmap || Consistency_.Filter(SelectLocal).AreNoneNullAndNoneEmpty());
            }
        }


        public override event EventHandler ContentChanged;


        public override string Description
        {
            get { return String.Empty; }
        }


        /// <summary>
        /// Moves the SelectedIndexChange subscription from the old case to the new one. After
        /// updating the base, it invokes the handler once so the new case is applied immediately.
        /// </summary>
        public override TreatmentCase ParentCase
        {
            set
            {
                if (ParentCase_ != null) ParentCase_.SelectedIndexChange -= new EventHandler(ParentCase_SelectedIndexChange);
                ParentCase_ = value;
                if (ParentCase_ != null) ParentCase_.SelectedIndexChange += new EventHandler(ParentCase_SelectedIndexChange);
                base.ParentCase = value;
                ParentCase_SelectedIndexChange(this, EventArgs.Empty); // For unit registration 
            }
        }

        /// <summary>
        /// True only when CalibrationFunction resolves to a non-null, valid function.
        /// </summary>
        public override bool Dependence_AllValid // Replaces READ ONLY nature of "Configuration"
        {
            get 
            {
                CalibrationFunction Function = CalibrationFunction; // Placed in single variable here for breakpoint debugging
                return Function != null && Function.IsNotNullAndValid();
            }
        }
        

        /// <summary>
        /// Opens the files as a group and adds them only when at least one bitmap comes back.
        /// </summary>
        private void BitmapManagedOpenImageGroup(string[] FileNames)
        {
            BitmapManaged[] BitmapManagedNew = BitmapManaged.BitmapManagedOpenImageGroup(FileNames, this, null);
            if (BitmapManagedNew.LengthSafe() > 0) AddBitmapManagedArray(BitmapManagedNew);
        }


        /// <summary>
        /// Drops null and empty bitmaps and returns if none remain. It reports the count, for
        /// example "1 bitmap opened." or "3 bitmaps opened.", and records the file paths in the
        /// history.
        /// </summary>
        private void AddBitmapManagedArray(BitmapManaged[] BitmapManagedNew)
        {
            BitmapManagedNew = BitmapManagedNew.Filter(bmx => bmx.IsNotNullOrEmpty());

            if (BitmapManagedNew.Length <= 0) return;

            ProgressStatusRequest(BitmapManagedNew.LengthSafe().ToLongString() + " bitmap" + "s".If(BitmapManagedNew.LengthSafe() > 1) + " opened.");
            TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Add(BitmapManagedNew.Convert(bmx => bmx.Uri.AbsoluteOrFilePath()));

            // When enabled, one empty film is appended after the opened ones as a placeholder.
            if (AutoAddEmptyBitmap) BitmapManagedNew = BitmapManagedNew.Append(new BitmapManaged[] { BitmapManaged.New() });

            // Existing empty films, including an earlier placeholder, are filtered out before
            // appending, so at most one placeholder remains. Going through Film rebuilds all
            // derived state.
            Film = Film.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(BitmapManagedNew);
        }


        /// <summary>
        /// Requires exactly one dependency; with zero, or with two or more, it returns null. This
        /// differs from the unit lookups, which take the first calibration found.
        /// </summary>
        private CalibrationFunction CalibrationFunction
        {
            get
            {
                if (Dependence.Length != 1) return null;
                ITreatmentObject_FilmCalibration TreatmentObject_FilmCalibration = Dependence[0].Obj as ITreatmentObject_FilmCalibration;
                if (TreatmentObject_FilmCalibration == null) return null;
                else return TreatmentObject_FilmCalibration.CalibrationFunction;
            }
        }

        #endregion
 
 
        #region TreatmentObject_DoseDistribution

        /// <summary>
        /// The getter matches RegistrationTemplate, but the setter writes only to the first film.
        /// BitmapRegistrationTemplateActive blocks re-entry from change handlers, and the finally
        /// block clears it even on the early return. The event fires only when films exist and the
        /// value differs by ==.
        /// </summary>
        public RegistrationTemplate BitmapRegistrationTemplate
        {
            get { return Film_.IsNullOrEmpty() ? null : Film_[0].RegistrationTemplate; }
            set
            {
                if (BitmapRegistrationTemplateActive) return; // Make sure there is no recursive loop
                BitmapRegistrationTemplateActive = true;
                try
                {
                    if (BitmapRegistrationTemplate == value) return;
                    if (Film_.IsNotNullOrEmpty())
                    {
                        Film_[0].RegistrationTemplate = value;
                        if (BitmapRegistrationTemplateChanged != null) BitmapRegistrationTemplateChanged(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".BitmapRegistrationTemplate.set: Exception assigning registration template." , ex); }
                finally { BitmapRegistrationTemplateActive = false; }
            }
        }
        public event EventHandler BitmapRegistrationTemplateChanged;


        public Type BitmapColorMapType 
        { 
            get { return BitmapColorMapType_; }
            set
            {
                // Null, or any type not derived from BitmapColorMapFromCalibrationFunction, falls
                // back to that base type, so an assigned value is never null. The maps are always
                // recomputed.
                if (value == null || !typeof(BitmapColorMapFromCalibrationFunction).IsAssignableFrom(value)) value = typeof(BitmapColorMapFromCalibrationFunction);
                if (BitmapColorMapType_ == value) return;
                BitmapColorMapType_ = value;
                UpdateData();
                if (BitmapColorMapTypeChanged != null) BitmapColorMapTypeChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler BitmapColorMapTypeChanged;
     

        /// <summary>
        /// Type must be BitmapColorMapTripleFromDosePixelToRelThickness
        /// </summary>
        public Type BitmapColorMapType_RelativeThickness
        {
            get { return BitmapColorMapType_RelativeThickness_;}
            set
            {
                // Uses the same coercion with the thickness map type. Recomputation happens only
                // while thickness maps are enabled, but the event fires on every real change.
                if (value == null || !typeof(BitmapColorMapTripleFromDosePixelToRelThickness).IsAssignableFrom(value)) value = typeof(BitmapColorMapTripleFromDosePixelToRelThickness);
                if (BitmapColorMapType_RelativeThickness_ == value) return;
                BitmapColorMapType_RelativeThickness_ = value;
                if (AssignRelThicknessBitmap) UpdateData(); 
                if (BitmapColorMapType_RelativeThickness_Changed != null) BitmapColorMapType_RelativeThickness_Changed(this, EventArgs.Empty);
            }
        }
        public event EventHandler BitmapColorMapType_RelativeThickness_Changed;


        /// <summary>
        /// Type must be BitmapColorMapFromDoseMapToConsistencyNorm
        /// </summary>
        public Type BitmapColorMapType_Consistency
        {
            get { return BitmapColorMapType_Consistency_;}
            set
            {
                // Uses the same coercion with the consistency map type. Recomputation happens only
                // while consistency maps are enabled.
                if (value == null || !typeof(BitmapColorMapFromDoseMapToConsistencyNorm).IsAssignableFrom(value)) value = typeof(BitmapColorMapFromDoseMapToConsistencyNorm);
                if (BitmapColorMapType_Consistency_ == value) return;
                BitmapColorMapType_Consistency_ = value;
                if (AssignConsistencyBitmap) UpdateData();  
                if (BitmapColorMapType_Consistency_Changed != null) BitmapColorMapType_Consistency_Changed(this, EventArgs.Empty);
            }
        }
        public event EventHandler BitmapColorMapType_Consistency_Changed;


        public ColorChannel ColorChannel_CalibrationReference
        {
            get { return ColorChannel_CalibrationReference_; }
            set
            {
                // A value outside the enum, for example an integer cast to ColorChannel, falls
                // back to ColorChannel.Value. Recomputation happens only when the dose color map
                // type implements IBitmapColorDoseMapExtension.
                if (!Enum.IsDefined(typeof(ColorChannel), value)) value = ColorChannel.Value;
                if (ColorChannel_CalibrationReference_ == value) return;
                ColorChannel_CalibrationReference_ = value;
                if (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType)) UpdateData();
                if (ColorChannel_CalibrationReferenceChanged != null) ColorChannel_CalibrationReferenceChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler ColorChannel_CalibrationReferenceChanged;
       

        public BitmapFilter BitmapFilterPreMap
        {
            get { return BitmapFilterPreMap_; }
            // Filters are compared with ==, so assigning the same instance does nothing. Any other
            // assignment, null included, triggers a recompute. The two filters below behave the
            // same way.
            set { if (BitmapFilterPreMap_ == value) return; BitmapFilterPreMap_ = value; UpdateData(); if (BitmapFilterPreMapChanged != null) BitmapFilterPreMapChanged(this, EventArgs.Empty); }
        }
        public event EventHandler BitmapFilterPreMapChanged;


        public BitmapFilter BitmapFilterRelThickness
        {
            get { return BitmapFilterRelThickness_; }
            set { if (BitmapFilterRelThickness_ == value) return; BitmapFilterRelThickness_ = value; UpdateData(); if (BitmapFilterRelThicknessChanged != null) BitmapFilterRelThicknessChanged(this, EventArgs.Empty); }
        }
        public event EventHandler BitmapFilterRelThicknessChanged;


        public BitmapFilter BitmapFilterPostMap
        {
            get { return BitmapFilterPostMap_; }
            set { if (BitmapFilterPostMap_ == value) return; BitmapFilterPostMap_ = value; UpdateData(); if (BitmapFilterPostMapChanged != null) BitmapFilterPostMapChanged(this, EventArgs.Empty); }
        }
        public event EventHandler BitmapFilterPostMapChanged;


        public bool AutoRangeDose
        {
            get { return AutoRangeDose_; }
            // The new value is also copied into AutoRangeDose_Default, and the data is always
            // recomputed.
            set { if (AutoRangeDose_ == value) return; AutoRangeDose_ = value; AutoRangeDose_Default = AutoRangeDose_; UpdateData(); if (AutoRangeDoseChanged != null) AutoRangeDoseChanged(this, EventArgs.Empty); }
        }
        public event EventHandler AutoRangeDoseChanged;


        public bool AutoRangeRelThickness
        {
            get { return AutoRangeRelThickness_; }
            set 
            { 
                if (AutoRangeRelThickness_ == value) return; 
                AutoRangeRelThickness_ = value; 
                AutoRangeRelThickness_Default = AutoRangeRelThickness_;
                // The recompute condition checks the dose color map type, not the thickness map
                // type. AutoRangeConsistency below uses the same condition.
                if (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType)) UpdateData();
                if (AutoRangeRelThicknessChanged != null) AutoRangeRelThicknessChanged(this, EventArgs.Empty); 
            }
        }
        public event EventHandler AutoRangeRelThicknessChanged;


        public bool AutoRangeConsistency
        {
            get { return AutoRangeConsistency_; }
            set
            {
                if (AutoRangeConsistency_ == value) return;
                AutoRangeConsistency_ = value;
                AutoRangeConsistency_Default = AutoRangeConsistency_;
                if (BitmapColorMapType != null && typeof(IBitmapColorDoseMapExtension).IsAssignableFrom(BitmapColorMapType)) UpdateData();
                if (AutoRangeConsistencyChanged != null) AutoRangeConsistencyChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler AutoRangeConsistencyChanged;


        public bool EnforceSameDoseRangeRGB
        {
            get { return EnforceSameDoseRangeRGB_; }
            // The dose maps are rebuilt whenever the data is valid; the enclosure applies to
            // automatic and manual ranges alike.
            set { if (EnforceSameDoseRangeRGB_ == value) return; EnforceSameDoseRangeRGB_ = value; EnforceSameDoseRangeRGB_Default = EnforceSameDoseRangeRGB_; if (IsValid) UpdateData(); if (EnforceSameDoseRangeRGBChanged != null) EnforceSameDoseRangeRGBChanged(this, EventArgs.Empty); }
        }
        public event EventHandler EnforceSameDoseRangeRGBChanged;


        public ArrayOfAnyType<string, IRangeScalar> RangeDose_UserDef
        {
            get { return RangeDose_UserDef_; }
            set
            {
                // Null becomes a new container holding the default entries. Only keys present in
                // the defaults are copied from the value, so extra keys are ignored. The defaults
                // then receive CloneSmart results of the new entries.
                if (value == null) value = new ArrayOfAnyType<string, IRangeScalar>(RangeDose_UserDef_Default.ToIndexArray(), RangeDose_UserDef_Default.ToObjectArray());
                // Compared by reference, so passing the same container instance again returns
                // early.
                if (RangeDose_UserDef_ == value) return;
                
                RangeDose_UserDef_ = new ArrayOfAnyType<string, IRangeScalar>();
                foreach (string Color in RangeDose_UserDef_Default.ToIndexArray()) { RangeDose_UserDef_[Color] = value[Color]; RangeDose_UserDef_Default[Color] = value[Color].CloneSmart(); }
                if (!AutoRangeDose) UpdateData(); else AutoRangeDose = false; // Knows to call UpdateData since AutoRangeDose_ is falsified and doesn't call UpdateData() itself
                if (RangeDose_UserDef_Changed != null) RangeDose_UserDef_Changed(this, EventArgs.Empty);
            }
        }
        public event EventHandler RangeDose_UserDef_Changed;


        public IRangeScalar RangeRelThickness_UserDef
        {
            get { return RangeRelThickness_UserDef_; }
            set
            {
                // Null falls back to a clone of the stored default. Each accepted value is cloned
                // back into the default for later resets.
                if (value == null) value = RangeRelThickness_UserDef_Default.Clone() as IRangeScalar; // Can not clone because private member is NULL
                if (RangeRelThickness_UserDef_ == value) return;
                RangeRelThickness_UserDef_ = value;
                RangeRelThickness_UserDef_Default = RangeRelThickness_UserDef_.Clone() as IRangeScalar;
                // When auto-ranging is on, it is switched off, and that setter performs the
                // recompute. Otherwise the recompute happens only when a dose color map type is
                // set.
                if (!AutoRangeRelThickness) { if (BitmapColorMapType != null) UpdateData(); } else AutoRangeRelThickness = false; // Knows to call UpdateData since AutoRangeRelThickness_ is falsified and doesn't call UpdateData() itself
                if (RangeRelThickness_UserDef_Changed != null) RangeRelThickness_UserDef_Changed(this, EventArgs.Empty);
            }
        }
        public event EventHandler RangeRelThickness_UserDef_Changed;


        public IRangeScalar RangeConsistency_UserDef
        {
            get { return RangeConsistency_UserDef_; }
            set
            {
                if (value == null) value = RangeConsistency_UserDef_Default.Clone() as IRangeScalar; // Can not clone because private member is NULL
                if (RangeConsistency_UserDef_ == value) return;
                RangeConsistency_UserDef_ = value;
                RangeConsistency_UserDef_Default = RangeConsistency_UserDef_.Clone() as IRangeScalar;
                // The static RelativeConsistency flag decides which consistency range is in use.
                // This absolute range recomputes only when the flag is false, and the relative
                // range below only when it is true. Both setters switch auto-ranging off.
                if (!AutoRangeConsistency) { if (!BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency && BitmapColorMapType_Consistency != null) UpdateData(); } else AutoRangeConsistency = false; // Knows to call UpdateData since AutoRangeConsistency_ is falsified and doesn't call UpdateData() itself
                if (RangeConsistency_UserDef_Changed != null) RangeConsistency_UserDef_Changed(this, EventArgs.Empty);
            }
        }
        public event EventHandler RangeConsistency_UserDef_Changed;

        public IRangeScalar RangeConsistencyRelative_UserDef
        {
            get { return RangeConsistencyRelative_UserDef_; }
            set
            {
                if (value == null) value = RangeConsistencyRelative_UserDef_Default.Clone() as IRangeScalar; // Can not clone because private member is NULL
                if (RangeConsistencyRelative_UserDef_ == value) return;
                RangeConsistencyRelative_UserDef_ = value;
                RangeConsistencyRelative_UserDef_Default = RangeConsistencyRelative_UserDef_.Clone() as IRangeScalar;
                if (!AutoRangeConsistency) { if (BitmapColorMapFromDoseMapToConsistencyNorm.RelativeConsistency && BitmapColorMapType_Consistency != null) UpdateData(); } else AutoRangeConsistency = false; // Knows to call UpdateData since AutoRangeConsistency_ is falsified and doesn't call UpdateData() itself
                if (RangeConsistency_UserDef_Changed != null) RangeConsistency_UserDef_Changed(this, EventArgs.Empty);
            }
        }


        public bool AssignRelThicknessBitmap
        {
            get { return AssignRelThicknessBitmap_; }
            // The bitmap listing is updated before recomputing. Maps are recomputed only when the
            // option is enabled, and disabling it does not recompute. IsValid then ignores the
            // thickness maps.
            set { if (AssignRelThicknessBitmap_ == value) return; AssignRelThicknessBitmap_ = value; UpdateBitmapManagedArray(); if (AssignRelThicknessBitmap_ && BitmapColorMapType_RelativeThickness != null) UpdateData(); if (AssignRelThicknessBitmapChanged != null) AssignRelThicknessBitmapChanged(this, EventArgs.Empty); }
        }
        public event EventHandler AssignRelThicknessBitmapChanged;
        

        public bool AssignConsistencyBitmap
        {
            get { return AssignConsistencyBitmap_; }
            // Follows the same sequence as AssignRelThicknessBitmap, but for the consistency maps,
            // which IsValid checks only while this option is enabled.
            set { if (AssignConsistencyBitmap_ == value) return; AssignConsistencyBitmap_ = value; UpdateBitmapManagedArray(); if (AssignConsistencyBitmap_ && BitmapColorMapType_Consistency != null) UpdateData(); if (AssignConsistencyBitmapChanged != null) AssignConsistencyBitmapChanged(this, EventArgs.Empty); }
        }
        public event EventHandler AssignConsistencyBitmapChanged;


        #endregion
    }
}
