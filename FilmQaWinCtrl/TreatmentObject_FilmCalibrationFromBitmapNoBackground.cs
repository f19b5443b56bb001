/*
 * Holds a scanned calibration film of regions with known doses and keeps a filtered copy of it
 * (FilmCorr_) that a background worker rebuilds whenever the film, the filter or the lateral
 * correction changes. Assigning Film rewires event handlers, recreates FilmCorr_ from the new
 * film, rebuilds the bitmap array and calls CompleteData; CompleteData snapshots the film and
 * filter and queues a task that writes the result into FilmCorr_ and raises ContentChanged. Frames
 * are mirrored between Film_ and FilmCorr_ by two handlers that share one reentrancy flag. A
 * lateral correction replaces the film with a corrected image built from archiveImage_, an
 * uncorrected copy that is kept so the correction can be undone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Defines calibration <see cref="TreatmentObject"/> from a calibration film of many known different doses.
    /// The calibration of this object is a ratio of Dose-To-DosePerFilmValue. 
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Film calibration defined by single film scan with multiple regions of known exposure, no background compensation.")]
    [DisplayName("Film calibration (ordinary)")]
    public class TreatmentObject_FilmCalibrationFromBitmapNoBackground : TreatmentObject_FilmCalibrationFromTable, ITreatmentObject_FilmCalibrationFromBitmap, IBitmapFConvolutionRef
    {
        /// <summary>
        /// Appended to the prefix handed to the base class, so the base keys carry this class's
        /// version.
        /// </summary>
        private const int ClassVersion = 1; //static class version, which will be saved to the object serialization info
        private const string txt_Film_Name = "Calibration film";
        /// <summary>
        /// Used both in progress messages and as the name given to the filtered bitmap after each
        /// rebuild.
        /// </summary>
        private static readonly string txt_FilmCorr_Name = "Calibration film filtered";

        public static Icon Icon => Resources.Icons.PreDef.FilmCalibration;

        private BitmapManaged Film_;
        /// <summary>
        /// The background task briefly clears ReadOnly on FilmCorr_ to write into it, then sets it
        /// again.
        /// </summary>
        private BitmapManaged FilmCorr_; //should be always as Film_, except when Film_ changes. FilmCorr_ assignments are event driven. FilmCorr_ is read-only.
        private IBitmapFConvolution BitmapFConvolution_;
        /// <summary>
        /// Uncorrected copy of the film, taken just before the first lateral correction is applied;
        /// it is serialized under key 12 and becomes the film again when the correction is removed.
        /// </summary>
        private BitmapManaged archiveImage_;

        public static IBitmapFConvolution[] BitmapFConvolutionsAvailable => TreatmentObject_DoseFromFilm02.BitmapConvolutionsAvailable();
        /// <summary>
        /// Guid of the queued background rebuild, or Empty when none is pending; CompleteData uses
        /// it to cancel a rebuild that a newer one replaces.
        /// </summary>
        private System.Guid WorkerId = Guid.Empty;

        /// <summary>
        /// Blocks a reentrant SetObjectData, and stops the Film setter from calling CompleteData
        /// while deserializing.
        /// </summary>
        private bool _setObjectDataActive = false;
        private bool _BitmapFConvolutionActive = false;

        private string LateralCorrection_ = null;
        /// <summary>
        /// Rebuilt from scratch on every read of LateralCorrectionsAvailable.
        /// </summary>
        private List<string> LateralCorrectionsAvailable_;

        #region Constructors
        public TreatmentObject_FilmCalibrationFromBitmapNoBackground()
        {
            // The license key must equal this class's GUID string; any other key throws, so the
            // object is never built.
            if (LicenseManager.Validate(typeof(TreatmentObject_FilmCalibrationFromBitmapNoBackground), this).LicenseKey.CompareTo(typeof(TreatmentObject_FilmCalibrationFromBitmapNoBackground).GUID.ToString()) != 0)
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            // Sets up an empty film and the scanner header handlers before anything else uses
            // Film_.
            Initialize();
        }
        /// <summary>
        /// Construction by assignment.
        /// </summary>
        public TreatmentObject_FilmCalibrationFromBitmapNoBackground(TreatmentObject_FilmCalibrationFromBitmapNoBackground From)
            : base(From)
        {
            // Must run first so Film_, FilmCorr_ and the handlers exist before the copied film is
            // assigned.
            Initialize();
            BitmapFConvolution_ = From.BitmapFConvolution_.CloneSmart();
            archiveImage_ = From.archiveImage_.CloneSmart();
            // Copied into the field rather than through the LateralCorrection setter, so no
            // correction is computed again.
            LateralCorrection_ = From.LateralCorrection_;
            // Goes through the Film setter, which rewires the handlers and queues a rebuild of the
            // filtered copy.
            if (From.Film_ != null) Film = From.Film_.Clone() as BitmapManaged;
        }
        /// <remarks>When implementing the cloning, don't forget to call this method to avoid null references.</remarks>
        private void Initialize()
        {
            // Film_ is still null here, so the setter's early return is skipped: the null becomes
            // a new bitmap named txt_Film_Name, handlers are attached, FilmCorr_ is cloned from
            // it, CompleteData runs unless deserializing, and FilmChanged fires.
            Film = null;
            CalibrationFunctionChanged += new EventHandler(UpdateCalibrationFunctionScannerHeader);
            CalibrationFunctionContentChanged += new EventHandler(UpdateCalibrationFunctionScannerHeader);
        }
        #endregion

        #region Serialization I/O
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Key layout, e.g. prefix "X": base receives "X_1", and this class writes "X_10",
            // "X_10a", "X_11" and "X_12".
            prefix += "_";
            base.GetObjectData(prefix + ClassVersion.ToString(), info, context);
            // A one-element int array at key 10 marks the versioned layout; SetObjectData tells it
            // apart from the older layout, where key 10 held the film bitmap itself.
            info.AddValue(prefix + 10.ToString(), new int[] { 1 });
            info.AddValue(prefix + 10.ToString() + "a", Film_);
            info.AddValue(prefix + 11.ToString(), BitmapFConvolution);
            info.AddValue(prefix + 12.ToString(), archiveImage_);
        }
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // A nested call made while restoring returns at once instead of restoring twice.
            if (_setObjectDataActive) return;
            _setObjectDataActive = true;
            try
            {
                prefix += "_";
                // Version stays 0 for the older layout, which skips reading the archive below.
                base.SetObjectData(prefix + ClassVersion.ToString(), info, context); int Version = 0;
                object _ = info.GetValue<object>(prefix + 10.ToString());
                if (_ is int[])
                {
                    Version = (_ as int[])[0];
                    Film = info.GetValue<BitmapManaged>(prefix + 10.ToString() + "a");
                    BitmapFConvolution = info.GetValue<IBitmapFConvolution>(prefix + 11.ToString());
                }
                else
                {
                    // Older layout: key 10 is the film itself and no filter was stored.
                    Film = _ as BitmapManaged;
                    BitmapFConvolution = null;
                }
                // Runs after both film and filter are set, so the array holds one or two bitmaps
                // to match the filter.
                UpdateBitmapManagedArray();
                // The archive is read only for version 1 or later; any failure while reading it
                // leaves archiveImage_ null.
                if (Version >= 1) { try { archiveImage_ = BitmapManaged.New(); archiveImage_.CopyFrom(info.GetValue(prefix + 12.ToString(), typeof(BitmapManaged)) as BitmapManaged); } catch { archiveImage_ = null; } }
            }
            finally { _setObjectDataActive = false; }
        }
        #endregion

        #region Properties
        public override bool IsValid
        {
            // Valid as soon as the film has content; the filtered copy is not checked.
            get { return Film_.IsNotNullOrEmpty(); }
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised by AssignDataChanged, once a background rebuild ends or the filtered copy is
        /// cleared.
        /// </summary>
        public override event EventHandler ContentChanged;
        #endregion

        #region Overrides and misc
        public override string Description
        {
            // Appends the active filter's name, or "N/A" when no filter is set.
            get { return base.Description + "\nFilter: " + ((BitmapFConvolution != null) ? BitmapFConvolution.Name : "N/A"); }
        }
        public override ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
        {
            var _ = new List<ToolStripItem>();
            // A rebuild entry, which reruns CompleteData, is offered only when a filter or a
            // lateral correction is set.
            if (BitmapFConvolution != null || LateralCorrection != null)
            {
                _.Add(BaseControl.ToolStripMenuItemNew(TreatmentObject.IconRebuilt.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), "Rebuilt Calibration Film", (ss, ee) => CompleteData()));
                _.Add(new ToolStripSeparator());
            }
            // In ClinicalOffline mode the menu shows only the lateral correction items; export and
            // filter choices are left out.
            if (BaseControl.StartupMode == StartupMode.ClinicalOffline)
            {
                _.Add(LateralCorrectionMenuItem());
                _.Add(new ToolStripSeparator());
                return _.ToArray();
            }
            var _Export = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocExport.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), "Export");
            _.Add(_Export);
            _Export.DropDownItems.AddRange(ToolStripMenuItem_SaveFixedCalibration());
            _Export.DropDownItems.AddRange(ToolStripMenuItem_AddAsUniversalCalibration());
            _Export.DropDownItems.AddRange(ToolStripMenuItem_AddCalibrationAsColorMap());

            Image _None = Resources.Icons.PreDef.ColorBlocksRGBYW.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize).TransformSaturation(0);
            // Each available convolution becomes a checked or unchecked item (checked when
            // CompareTo with the current filter is 0); clicking it assigns the filter, which
            // queues a rebuild.
            var _Filter = BaseControl.ToolStripMenuItemNew(BitmapFConvolution != null ? BitmapFConvolution.Icon.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize) : _None, "Filter", BitmapFConvolutionsAvailable.Convert(bcx => BaseControl.ToolStripMenuItemNew(bcx.Icon.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), bcx.Name, (ss, ee) => BitmapFConvolution = bcx, bcx.CompareTo(BitmapFConvolution) == 0, true, bcx.ToolTipText)));
            // A "None" item goes to the top of the list, ahead of the separator, and clears the
            // filter.
            _Filter.DropDownItems.SeparatorAdd(0); _Filter.DropDownItems.Insert(0, BaseControl.ToolStripMenuItemNew(_None, "None", (ss, ee) => BitmapFConvolution = null, BitmapFConvolution == null));
            _.Add(_Filter);
            _.Add(LateralCorrectionMenuItem());
            
            return _.ToArray();
        }
        public ToolStripMenuItem LateralCorrectionMenuItem()
        {
            Image latCorr = Resources.Icons.PreDef.EditDouble.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize);
            Image _None = Resources.Icons.PreDef.No.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize);
            Image _Lat = latCorr;
            // One item per correction name found in the correction folder; the item whose name
            // matches the current correction is checked.
            var _Lat_ = BaseControl.ToolStripMenuItemNew(_Lat, "Lateral Correction", LateralCorrectionsAvailable.Convert(lcx => BaseControl.ToolStripMenuItemNew(latCorr, "Apply '" + lcx + "'", (ss, ee) => LateralCorrection = lcx, (lcx.CompareTo(LateralCorrection) == 0), true, "Apply '" + lcx + "' correction to the image.")));
            // Clearing runs through the setter, which restores the archived film; in
            // ClinicalOffline mode CompleteData is also called again.
            _Lat_.DropDownItems.SeparatorAdd(0); _Lat_.DropDownItems.Insert(0, BaseControl.ToolStripMenuItemNew(_None, "None", (ss, ee) => { LateralCorrection = null; if (BaseControl.StartupMode == StartupMode.ClinicalOffline) { CompleteData(); } }, LateralCorrection == null));
            return _Lat_;
        }
        #endregion

        #region Cloning and Assignment
        /// <summary>
        /// <see cref="ICloneable.Clone"/>
        /// </summary>
        public override object Clone()
        {
            // Uses the copy constructor, which takes the filter, the archive, the correction name
            // and a copy of the film.
            return new TreatmentObject_FilmCalibrationFromBitmapNoBackground(this);
        }
        #endregion

        #region ITreatmentObject_FilmCalibrationFromBitmap Members
        /// <summary>
        /// The array holds the film and the filtered copy only when a filter is set, otherwise just
        /// the film.
        /// </summary>
        protected virtual void UpdateBitmapManagedArray()
        {
            UpdateFilmFramesRegionTypesAvailable();
            BitmapManagedArray = (BitmapFConvolution != null) ? new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[] { Film_, FilmCorr_ }) : new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[] { Film_ });
        }
        private void UpdateFilmFramesRegionTypesAvailable()
        {
            if (Film_ != null)
            {
                Film_.FramesRegionTypesAvailable = FramesRegionTypesAvailableDefault;
                // Average rectangles default to dose units, since each calibration region is read
                // against a known dose.
                Film_.FramesUnitIdDefault[BitmapRegionSelector.RegionTypes.AverageRectangle] = UnitId.RadiationAbsorbedDose;
            }
        }
        private static BitmapRegionSelector.RegionTypes[] FramesRegionTypesAvailableDefault = new BitmapRegionSelector.RegionTypes[] { BitmapRegionSelector.RegionTypes.AverageRectangle, BitmapRegionSelector.RegionTypes.AverageLine, BitmapRegionSelector.RegionTypes.None };

        /// <see cref="ITreatmentObject_FilmCalibrationFromBitmap.Film"/>
        public BitmapManaged Film { get { return Film_; } protected set { if (Film_ != null && (object.Equals(value, Film_) || (value.IsNullOrEmpty() && Film_.IsNullOrEmpty()))) return; { if (value == null) { value = BitmapManaged.New(txt_Film_Name); } if (Film_ != null) { Film_.BitmapChanged -= CompleteData; Film_.FramesChanged -= Film_FramesChanged; } if (FilmCorr_ != null) FilmCorr_.FramesChanged -= FilmCorr_FramesChanged; Film_ = value; FilmCorr_ = Film_.CloneSmart(); if (Film_ != null) { Film_.BitmapChanged += CompleteData; FilmCorr_.Frames = Film_.Frames; FilmCorr_.FramesChanged += FilmCorr_FramesChanged; Film_.FramesChanged += Film_FramesChanged; } UpdateBitmapManagedArray(); if (!_setObjectDataActive) CompleteData(); FilmChanged?.Invoke(this, EventArgs.Empty); } } }
        /// <see cref="ITreatmentObject_FilmCalibrationFromBitmap.FilmChanged"/>
        public event EventHandler FilmChanged;
        /// <see cref="ITreatmentObject_FilmCalibrationFromBitmap.FilmCorrected"/>
        public BitmapManaged FilmCorrected { get { return FilmCorr_; } }
        /// <see cref="ITreatmentObject_FilmCalibrationFromBitmap.BitmapFConvolution"/>
        public IBitmapFConvolution BitmapFConvolution { get { return BitmapFConvolution_; } set { _BitmapFConvolutionActive = true; if (BitmapFConvolution_ == value) return; { BitmapFConvolution_ = value; UpdateBitmapManagedArray(); CompleteData(); BitmapFConvolutionChanged?.Invoke(this, EventArgs.Empty); } _BitmapFConvolutionActive = false; } }
        /// <summary>
        /// Raised by the BitmapFConvolution setter only when the value really changes, after the
        /// array is rebuilt and CompleteData is queued.
        /// </summary>
        public event EventHandler BitmapFConvolutionChanged;

        public string[] LateralCorrectionsAvailable
        {
            // Lists the .txt files in LateralCorrectionToolForm.pathName and strips ".txt", e.g.
            // "water.txt" gives "water"; the folder is read again on every access.
            get { LateralCorrectionsAvailable_ = new List<string>(); string compCorr = LateralCorrectionToolForm.pathName; DirectoryInfo d = new DirectoryInfo(compCorr); FileInfo[] Files = d.GetFiles("*.txt"); for (int i = 0; i < Files.Length; i++) { LateralCorrectionsAvailable_.Add(Files[i].ToString().Replace(".txt", "")); } return LateralCorrectionsAvailable_.ToArray(); }
        }

        public string LateralCorrection
        {
            get
            {
                // Read from the film, not from LateralCorrection_, so an empty film reports no
                // correction.
                if (Film.IsNotNullOrEmpty())
                    return Film.LateralCorrection;
                else
                    return null;
            }

            set
            {
                string oldLateralCorrection = this.LateralCorrection_;
                try
                {
                    // Nothing happens only when both the field and the film already hold the
                    // requested value.
                    if (this.LateralCorrection_ == value && Film.LateralCorrection == value)
                        return;
                    else
                    if (Film.IsNotNullOrEmpty() && Film.LateralCorrection == null)
                    {
                        // The archive is taken only while the film carries no correction, so
                        // switching from one correction to another corrects the archived original
                        // instead of a corrected image.
                        archiveImage_ = BitmapManaged.New();
                        archiveImage_.CopyFrom(Film);
                    }

                    this.LateralCorrection_ = value;
                    // Records the choice per calibration name in a map shared across the
                    // application.
                    BaseControl.CorrectionFactorsOnCalibrationFilms[Name] = value;

                    // Frames, fiducials, registration data, source and unit settings are saved
                    // here because assigning a new Film replaces the bitmap, and they are put back
                    // after the swap.
                    ArrayReadOnlyScalar<BitmapRegionSelector> oldFrames = (~Film.Frames).CloneArray();
                    ArrayReadOnlyScalar<BitmapPointSelector> oldFiducials = (~Film.Fiducials).CloneArray();
                    RegistrationTemplate oldRegistrationTemplate = Film.RegistrationTemplate.CloneSmart();
                    RegistrationDetectionSet oldRegistrationDetectionSet = Film.RegistrationDetectionSet.CloneSmart();
                    Uri oldUri = Film.Uri;
                    string oldOrigin = Film.Origin;
                    BitmapTypes oldBitmapType = Film.BitmapType;
                    ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes> oldFramesRegionTypesAvailable = Film.FramesRegionTypesAvailable.CloneSmart();
                    var oldFramesUnitId = Film.FramesUnitIdDefault.ToIndexArray();
                    var oldFramesUnitIdDefault = Film.FramesUnitIdDefault.ToObjectArray();
                    var oldTags = Film.TagsCloned(); //Assigning correctino factor messes up the old tags, so we collect them here and assign after the correction

                    if (value == null)
                    {
                        this.ProgressStatusRequest("Removing Correction to Image");
                        // The Film setter rewires the handlers and FilmCorr_ to the archived
                        // image.
                        this.Film = archiveImage_;
                        Film.CopyFrom(archiveImage_);
                        Film.Name = "Calibration Film";
                        Film.LateralCorrection = null;
                        this.ProgressStatusRequest("Image correction reverted.");
                    }
                    else
                    {
                        this.ProgressStatusRequest("Correcting Image with '" + this.LateralCorrection + "'");
                        // The correction is computed from the archive, never from the film
                        // currently shown.
                        var correctedImage = LateralCorrectionToolForm.correctImageWithLateralCorretionFactor(archiveImage_, value);
                        this.Film = correctedImage;
                        Film.CopyFrom(correctedImage);
                        // The image context, which supplies the scanner header, is taken from the
                        // archive.
                        Film.ImageContext.CopyFrom(archiveImage_.ImageContext);
                        Film.Name = "Calibration Film";
                        Film.LateralCorrection = value;
                        this.ProgressStatusRequest("Corrected Image with '" + this.LateralCorrection + "'");
                    }

                    // Puts back the metadata saved before the swap, so regions drawn on the film
                    // survive the correction.
                    Film.Frames = oldFrames; Film.Fiducials = oldFiducials;
                    Film.RegistrationTemplate = oldRegistrationTemplate; Film.RegistrationDetectionSet = oldRegistrationDetectionSet;
                    Film.Uri = oldUri; Film.Origin = oldOrigin; Film.BitmapType = oldBitmapType;
                    Film.FramesRegionTypesAvailable = oldFramesRegionTypesAvailable;
                    Film.FramesUnitIdDefault.Assign(oldFramesUnitId, oldFramesUnitIdDefault);
                    Film.Tags.Assign(oldTags);

                    // Rebuilt after the restore so the array points at the new film with its final
                    // frames.
                    this.UpdateBitmapManagedArray();

                    // Queues a rebuild of the filtered copy from the corrected or restored film.
                    CompleteData();
                    FilmChanged?.Invoke(this, EventArgs.Empty);
                }
                catch
                {
                    // On failure the field, the shared map entry and the film's correction tag go
                    // back to the old name, and the user is told.
                    this.LateralCorrection_ = oldLateralCorrection;
                    BaseControl.CorrectionFactorsOnCalibrationFilms[Name] = LateralCorrection_;
                    Film.LateralCorrection = this.LateralCorrection_;
                    this.ProgressStatusRequest("Failed to correct image.");
                    MessageBox.Show("Could NOT Apply Lateral Correction!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }


        #endregion

        #region Data processing
        /// <summary>
        /// Because nothing was changed but the results were not yet calculated,
        /// this method offers the possibility to complete the ending of the change phase.
        /// </summary>
        private void AssignDataChanged()
        {
            try
            {
                // Marks results as recalculated before listeners hear of it through
                // ContentChanged.
                DataChanged = true;
                ContentChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                // Errors from ContentChanged handlers are reported here, not thrown.
                ExceptionRequest("TreatmentObject_FilmCalibrationFromBitmapNoBackground.AssignDataChanged: Exception auto completing data.", e);
            }
        }
        private void CompleteData()
        {
            try
            {
                // A rebuild needs a film with content and valid dependencies; otherwise the
                // filtered copy is cleared.
                if (Film_.IsNotNullOrEmpty() && Dependence_AllValid)
                {
                    TreatmentDependence[] _TDs = this.Dependence_Find(typeof(ITreatmentObject_FilmBackground), true);
                    // Rebuilds only when at most one background dependency is found; with more,
                    // nothing is queued or cleared.
                    if (_TDs.Length <= 1)
                    {
                        // Cancels a rebuild that is still pending, so an older result cannot land
                        // after a newer request.
                        if (WorkerId != Guid.Empty) { TreatmentObject.BitmapManagedCommandInvoker.Cancel(WorkerId); WorkerId = Guid.Empty; }
                        // The filter, source info and film are captured on the calling thread, so
                        // the task works with the state at queue time even if the user changes
                        // them meanwhile.
                        IBitmapFConvolution bitmapFConvolution_ = BitmapFConvolution.CloneSmart();
                        SourceInfo srcInfo = Film_.ImageContext.SourceInfo;
                        BitmapManaged filmCorr = Film_.CloneSmart();
                        // When the fresh clone has no frames but the old filtered copy does, its
                        // frames are carried over, keeping only those lying fully inside the film;
                        // e.g. on a 1000x800 film a frame at (900,700) sized 200x200 is dropped.
                        if (filmCorr.Frames != null && filmCorr.Frames.Length == 0 && FilmCorr_ != null && FilmCorr_.Frames.Length > 0)
                        {
                            RectangleF filmCorrRectangleF = filmCorr.Size.ToSizeF().ToRectangleF();
                            filmCorr.Frames = (~FilmCorr_.Frames).Convert(brsx => brsx.CloneSmart()).Filter(brsx => brsx != null && filmCorrRectangleF.Contains(brsx.Frame));
                        }
                        WorkerId = TreatmentObject.BitmapManagedCommandInvoker.Assign(a =>
                        {
                            if (bitmapFConvolution_ != null)
                            {
                                ProgressStatusRequest("Generating '" + txt_FilmCorr_Name + "' of '" + Name + "'.");
                                IBitmapF filmF_ = filmCorr.BitmapF;
                                // Convolves a copy of the pixels into filmF_, limited to the
                                // frames.
                                bitmapFConvolution_.Convolve(filmF_.CloneSmart(), filmF_, (~filmCorr.Frames), null);
                                filmCorr.BitmapF = filmF_;
                            }
                            // WorkerId is cleared only if this task is still the latest one; a
                            // newer task keeps its own id.
                            if (WorkerId == a.TaskGuid) WorkerId = Guid.Empty;
                            // ReadOnly is lifted only for this copy and set again right after.
                            FilmCorr_.ReadOnly = false;
                            FilmCorr_.AssignFrom(filmCorr);
                            FilmCorr_.Name = txt_FilmCorr_Name;
                            FilmCorr_.ReadOnly = true;
                            // The scanner header comes from source info captured when the task was
                            // queued.
                            if (CalibrationFunction != null && srcInfo != null) CalibrationFunction.ScannerHeader = srcInfo.ToScannerHeader();
                            if (bitmapFConvolution_ != null) ProgressStatusRequest("Finished '" + txt_FilmCorr_Name + "' of '" + Name + "'.");
                            UpdateFilmFramesRegionTypesAvailable();
                            AssignDataChanged();
                        }
                        );
                    }
                }
                else
                {
                    // Without a usable film the filtered copy is emptied, and listeners are still
                    // told of the change.
                    ClearFilmCorrected();
                }
            }
            catch (Exception e)
            {
                ExceptionRequest("TreatmentObject_FilmCalibrationFromBitmap.CompleteData: Exception auto completing data.", e);
            }
        }

        private void ClearFilmCorrected()
        {
            if (FilmCorr_ != null)
            {
                // The bitmap is cleared but the object is kept, so references to FilmCorrected
                // stay valid.
                FilmCorr_.ReadOnly = false; FilmCorr_.BitmapClear(); FilmCorr_.ReadOnly = true;
            }
            AssignDataChanged();
        }
        private void CompleteData(object sender, EventArgs e)
        {
            CompleteData();
        }
        private void UpdateCalibrationFunctionScannerHeader(object sender, EventArgs e)
        {
            try
            {
                CalibrationFunction _CF = CalibrationFunction;
                if (_CF != null)
                {
                    // Takes the header from the first bitmap in the array with content and valid
                    // source info, the film before the filtered copy.
                    BitmapManaged sdfk = BitmapManagedArray.First(bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.SourceInfo.IsNotNullAndValid());
                    _CF.ScannerHeader = sdfk != null ? sdfk.ImageContext.SourceInfo.ToScannerHeader() : null;
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest(GetType().Name + ".this_CalibrationFunctionChanged: Exception assigning scanner header.", ex);
            }
        }

        private void Film_FramesChanged(object sender, EventArgs e)
        {
            // The shared flag stops the two frame handlers from setting each other's frames in an
            // endless loop.
            if (_filmXxxFramesChangedActive) return; _filmXxxFramesChangedActive = true;
            try { if (Film_ != null) FilmCorr_.Frames = Film_.Frames; } finally { _filmXxxFramesChangedActive = false; }
        }
        private void FilmCorr_FramesChanged(object sender, EventArgs e)
        {
            if (_filmXxxFramesChangedActive) return; _filmXxxFramesChangedActive = true;
            // Frames edited on the filtered copy are copied back to the film in the same way.
            try { if (Film_ != null) Film_.Frames = FilmCorr_.Frames; } finally { _filmXxxFramesChangedActive = false; }
        }
        private bool _filmXxxFramesChangedActive = false;
        #endregion
    }
}
