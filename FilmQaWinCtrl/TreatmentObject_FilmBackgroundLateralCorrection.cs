/*
 * Keeps a set of background film scans, builds from them a lateral (horizontal) scanner
 * linearization, and applies it to other bitmaps. Scans come in through the file menus or
 * deserialization and are stored in FilmScan. FilmScan hooks each bitmap's change event, keeps a
 * single empty placeholder bitmap at the end of the list, and resets the calibration whenever the
 * scans change. CalibrationCreate checks that the non-empty scans agree on scanner, resolution and
 * light path. It then lays a row of grid points across the compensatable region, initializes a
 * ScannerColorCalibration and feeds it reference data from every scan. CorrectBackground builds
 * the calibration on demand and applies it under a lock. Reentrancy flags break the event loops
 * between setters, handlers and SetObjectData.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

using Resources;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Treatment object that holds background scans and the ScannerColorCalibration built from
    /// them; the tool preference attribute pairs it with the scanner linearization tool control.
    /// </summary>
    [System.ComponentModel.LicenseProviderAttribute(typeof(BaseLicenseProvider))]
    [System.ComponentModel.DescriptionAttribute("Film scans to correct for lateral scanner non-linearities.")]
    [System.ComponentModel.DisplayName("Background (lateral linearization)")]
    [TreatmentToolPreference(typeof(TreatmentToolWinCtrl_ScannerLinearization))]
    public class TreatmentObject_FilmBackgroundLateralCorrection :
        TreatmentObject, ITreatmentObject_FilmBackgroundColorCalibration

    {

        #region Static

        /// <summary>
        /// Shared parameter template. Each new instance copies its parameters, and the "Use current
        /// parameters" menu writes the current calibration's parameters back into it.
        /// </summary>
        private static ScannerColorCalibration
          ScannerCalibrationTemplate_;

        /// <summary>
        /// Backing arrays for the menu choices; the public properties fill them with defaults on
        /// first read.
        /// </summary>
        private static int[]
          GridX_Length_PreDef_,
          AverageRegionWidth_PreDef_;

        private const string txt_Film_Name = "Background scan";

        public static Icon Icon { get { return Resources.Icons.PreDef.DocFilm; } }

        /// <summary>
        /// Converts each component from dpi to SI, then formats in the resolution unit's standard
        /// cast. Equal components, e.g. (300, 300), give one value with its unit; (300, 600) gives
        /// "( x , y ) unit", each part in the unit's format.
        /// </summary>
        public static string ToStringConverter_Resolution(PointF Resolution, Basics.IUnitSystem UnitSystem)
        {
            // The resolution unit of the given unit system supplies both the dpi cast used for
            // input and the standard cast used for output.
            Basics.IUnit unit = UnitSystem[Basics.UnitId.Resolution];
            Basics.IUnitCast unit2 = unit["dpi"];
            Basics.IUnitCast unit2SI = unit.Standard;
            double
              resolution = unit2.ToSI(Resolution.X),
              resolutionY = unit2.ToSI(Resolution.Y);
            return (Resolution.X == Resolution.Y) ?
              Basics.Unit.UnitStringFromSI(resolution, unit2SI) :
              "( " + unit2SI.FromSI(resolution).ToString(unit2SI.Format)
                   + " , " +
                   unit2SI.FromSI(resolutionY).ToString(unit2SI.Format)
                   + " ) " + unit2SI.ShortName;
        }

        /// <summary>
        /// Created lazily on first read with a rational-linear calibrator, boundary-value border
        /// handling on both axes and a reference region 5 % of the frame wide and 98 % high.
        /// </summary>
        public static ScannerColorCalibration ScannerCalibrationTemplate
        {
            get
            {
                if (ScannerCalibrationTemplate_ == null)
                {
                    ScannerCalibrationTemplate_ =
                      new ScannerColorCalibration()
                      {
                          ColorCalibratorType = typeof(ColorCalibrator01_RationalLinear),
                          GridBorderModeX = ImageColorCalibrationBorderModes.BoundaryValue,
                          GridBorderModeY = ImageColorCalibrationBorderModes.BoundaryValue,
                          ReferenceRegionDefaultSizeRelative = new SizeF(0.05f, 0.98f)
                      }
                    ;
                }
                return ScannerCalibrationTemplate_;
            }
        }

        /// <summary>
        /// Reading while the backing array is null first installs the default list by assigning
        /// null through the setter. The setter stores the ~ result of a non-null value, while null
        /// restores the default counts.
        /// </summary>
        public static Basics.ArrayReadOnlyScalar<int> GridX_Length_PreDef
        {
            get
            {
                // Assigning null routes through the setter, which is the only place the defaults
                // are written.
                if (GridX_Length_PreDef_ == null) GridX_Length_PreDef = null;
                return new Basics.ArrayReadOnlyScalar<int>(GridX_Length_PreDef_);
            }
            set
            {
                if (!(value == null)) GridX_Length_PreDef_ = ~value;
                else GridX_Length_PreDef_ = new int[] { 3, 5, 7, 11, 21, 33, 51, 71, 101, 151, 201, 301 };

            }
        }


        /// <summary>
        /// Same lazy-default scheme as GridX_Length_PreDef, for the averaging widths offered in
        /// pixels.
        /// </summary>
        public static Basics.ArrayReadOnlyScalar<int> AverageRegionWidth_PreDef
        {
            get
            {
                if (AverageRegionWidth_PreDef_ == null) AverageRegionWidth_PreDef = null;
                return new Basics.ArrayReadOnlyScalar<int>(AverageRegionWidth_PreDef_);
            }
            set
            {
                if (!(value == null)) AverageRegionWidth_PreDef_ = ~value;
                else AverageRegionWidth_PreDef_ = new int[] { 1, 3, 5, 7, 11, 15, 21, 31, 51, 71, 101 };
            }
        }

        #endregion Static

        #region Globals

        /// <summary>
        /// Initialize runs while ScannerCalibration_ is still null, so the reset triggered by
        /// FilmScan = null returns at once; the calibration is created afterwards from the
        /// template's parameters.
        /// </summary>
        public TreatmentObject_FilmBackgroundLateralCorrection()
        {
            Initialize();
            ScannerCalibration_ = new ScannerColorCalibration();
            ScannerCalibration_.CopyParametersFrom(ScannerCalibrationTemplate);
        }

        /// <summary>
        /// Each scan and the calibration are copied with CloneSmart. FilmScan is set before
        /// ScannerCalibration_, so the CalibrationReset fired by the FilmScan setter finds no
        /// calibration and cannot disturb the copied one.
        /// </summary>
        public TreatmentObject_FilmBackgroundLateralCorrection(TreatmentObject_FilmBackgroundLateralCorrection From)
          : base(From)
        {
            Initialize();
            FilmScan = From.FilmScan_.Convert(bmx => bmx.CloneSmart()); 
            ScannerCalibration_ = From.ScannerCalibration_.CloneSmart();
        }

        /// <summary>
        /// FilmScan = null installs a single empty placeholder bitmap. The subscription to the
        /// object's own BitmapChanged event drives this_BitmapChanged.
        /// </summary>
        void Initialize()
        {
            FilmScan = null;
            Dependence = null;
            BitmapChanged += this_BitmapChanged;
        }
        /// <summary>
        /// When true, a fresh empty bitmap is appended after opened files and whenever no empty
        /// bitmap remains, giving the user a slot for the next scan.
        /// </summary>
        bool AutoAddEmptyBitmap = true;
        #endregion Globals

        #region ObjectBase Members

        /// <summary>
        /// Serializes CorrectBackground calls so that two corrections cannot build or reset the
        /// calibration at the same time.
        /// </summary>
        object DataLock = new object();
        /// <summary>
        /// Set during SetObjectData; both bitmap handlers return immediately while it is true, so
        /// restoring state does not reset the calibration being restored.
        /// </summary>
        bool SetObjectDataActive = false;

        /// <summary>
        /// Keys are the prefix plus "_" and a number: 1 for the base object, 10 to 15 for this
        /// class. SetObjectData must read the same keys and types. The scans are not written here;
        /// SetObjectData rebuilds them from BitmapManagedArray after the base call.
        /// </summary>
        public override void GetObjectData(
          string prefix,
          Basics.ISerializationInfo info, Basics.IStreamingContext context)
        {
            prefix += "_";
            base.GetObjectData(prefix + 1.ToString(), info, context);
            info.AddValue(prefix + 10.ToString(), IdFullScanImagesWithoutSourceInfo);
            info.AddValue(prefix + 11.ToString(), IdFullScanBackgroundWithoutSourceInfo);
            info.AddValue(prefix + 12.ToString(), ScannerCalibration_);
            info.AddValue(prefix + 13.ToString(), GridX_Length_);

            info.AddValue(prefix + 14.ToString(), AverageRegionWidth_);
            // SizeF goes through the drawing serialization helper and is read back with its
            // GetSizeF counterpart.
            RecurSerializableDrawing.AddSizeF(info, prefix + 15.ToString(), ReferenceRegionSizeRelative);
        }

        /// <summary>
        /// Returns immediately if already restoring, so a nested call from an event raised during
        /// restore does nothing.
        /// </summary>
        public override void SetObjectData(
          string prefix,
          Basics.ISerializationInfo info, Basics.IStreamingContext context)
        {
            if (SetObjectDataActive) return;
            SetObjectDataActive = true;
            try
            {
                prefix += "_";
                base.SetObjectData(prefix + 1.ToString(), info, context);
                IdFullScanImagesWithoutSourceInfo = info.GetBoolean(prefix + 10.ToString());
                IdFullScanBackgroundWithoutSourceInfo = info.GetBoolean(prefix + 11.ToString());
                ScannerColorCalibration
                  TSC = info.GetValue(prefix + 12.ToString(),
                    typeof(ScannerColorCalibration)) as ScannerColorCalibration;
                // Grid length and averaging width are written to their backing fields, bypassing
                // the properties whose setters would call CalibrationReset.
                GridX_Length_ = info.GetInt32(prefix + 13.ToString());
                AverageRegionWidth_ = info.GetInt32(prefix + 14.ToString());
                ReferenceRegionSizeRelative = RecurSerializableDrawing.GetSizeF(info, prefix + 15.ToString());
                // Rebuilds FilmScan from the array the base call restored. The handler it triggers
                // is suppressed by SetObjectDataActive, so no placeholder is added and no reset
                // happens here.
                FilmScan = ~BitmapManagedArray;
                // Assigned last and through the property, so ScannerCalibrationChanged and
                // ContentChanged fire once, with the restored calibration and scans in place.
                ScannerCalibration = TSC;
            }
            finally { SetObjectDataActive = false; }
        }

        /// <summary>
        /// Opens the files as bitmaps; when at least one opens, reports the count, records the
        /// paths in the recent-groups history and appends the new bitmaps. For example, two scans
        /// plus a placeholder, then opening three files, gives 2 + 3 + 1 new placeholder = 6
        /// entries.
        /// </summary>
        void BitmapManagedOpenImageGroup(string[] FileNames)
        {
            BitmapManaged[] bma = BitmapManaged.BitmapManagedOpenImageGroup(FileNames, this, null);
            if (bma.LengthSafe() > 0)
            {
                ProgressStatusRequest(bma.Length.ToLongString() + " bitmap" + ((bma.Length > 1) ? "s" : string.Empty) + " opened.");
                TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Add(bma.Convert(bmx => bmx.Uri.AbsoluteOrFilePath()));
                if (AutoAddEmptyBitmap)
                    bma = bma.Append(BitmapManaged.New());
                // Existing empty bitmaps are dropped before appending, so the old placeholder does
                // not stay in the middle of the list.
                FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(bma);
            }
        }

        /// <summary>
        /// Publishes FilmScan_ as the base BitmapManagedArray, which the validity checks,
        /// calibration building and reset all read.
        /// </summary>
        protected virtual void UpdateBitmapManagedArray()
        { BitmapManagedArray = new Basics.ArrayReadOnlyScalar<BitmapManaged>(FilmScan_); }

        BitmapManaged[] FilmScan_;

        public BitmapManaged[] FilmScan
        {
            get { return FilmScan_; }
            protected set
            {
                // Null becomes a one-element array holding an empty bitmap, so FilmScan_ is never
                // null after a set.
                if (value == null)
                    value = new BitmapManaged[] { BitmapManaged.New() };
                // Unsubscribing from the old bitmaps before replacing the array keeps old bitmaps
                // from calling FilmScan_BitmapChanged afterwards.
                FilmScanDisconnect();
                FilmScan_ = value;
                FilmScanConnect();
                // Names follow array position, e.g. the third entry becomes "Background scan #3",
                // and are renewed on every assignment.
                FilmScan_.Iterate((bmx, ix) => bmx.Name = "Background scan #" + (ix + 1).ToString());
                UpdateBitmapManagedArray();
                // Runs placeholder maintenance and the calibration reset directly, since replacing
                // the array raises no bitmap event of its own.
                FilmScan_BitmapChanged(this, EventArgs.Empty);
                if (FilmScanChanged != null) FilmScanChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler FilmScanChanged;

        void FilmScanConnect()
        {
            if (!(FilmScan_ == null))
            {
                for (int ix = 0; ix < FilmScan_.Length; ix++) FilmScan_[ix].BitmapChanged += FilmScan_BitmapChanged;
            }
        }

        void FilmScanDisconnect()
        {
            if (!(FilmScan_ == null))
            {
                for (int ix = 0; ix < FilmScan_.Length; ix++) FilmScan_[ix].BitmapChanged -= FilmScan_BitmapChanged;
            }
        }

        /// <summary>
        /// Requires an initialized calibration and at least one non-empty scan with valid source
        /// info. Every such scan must match the first one in source, resolution and light path.
        /// Scans without valid source info are ignored rather than making the object invalid.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                if (ScannerCalibration_ == null ||
                    !ScannerCalibration_.IsInitialized)
                    return false;
                BitmapManaged[] bma = BitmapManagedArray.Filter(bmx => bmx.IsNotNullOrEmpty() &&
                     bmx.ImageContext.SourceInfo.IsNotNullAndValid());
                if (bma.Length == 0) return false;
                SourceInfo
                  SourceInfo = bma[0].ImageContext.SourceInfo;
                int
                  ix;
                // IndexOfFirst yields the index of the first scan that differs; the code treats
                // any non-negative result as a mismatch.
                if ((ix = bma.IndexOfFirst(bmx => !bmx.ImageContext.SourceInfo.Equals(SourceInfo))) >= 0)
                    return false;
                PointF
                  Resolution = bma[0].ImageContext.ImageInfo.Resolution;
                if ((ix = bma.IndexOfFirst(bmx => (bmx.ImageContext.ImageInfo.Resolution != Resolution))) >= 0)
                    return false;
                ImageInfo.LightPathModes
                  LightPathMode = bma[0].ImageContext.ImageInfo.LightPathMode;
                if ((ix = bma.IndexOfFirst(bmx => !(bmx.ImageContext.ImageInfo.LightPathMode == LightPathMode))) >= 0)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Raised by the ScannerCalibration setter, by the build menu item and by
        /// this_BitmapChanged.
        /// </summary>
        public override event EventHandler ContentChanged;

        /// <summary>
        /// Multi-line summary, also stored as the description of a saved fixed background. A
        /// positive averaging width is shown as fixed. Otherwise the width derived from the
        /// compensatable width and grid length is shown when the calibration is initialized, else
        /// "auto". Calibrator, smoothing, scanner, resolution and light path lines follow only when
        /// a calibration exists.
        /// </summary>
        public override string Description
        {
            get
            {
                string Separator = "\n  ";
                bool IsInitialized = (ScannerCalibration_ != null && ScannerCalibration_.IsInitialized);
                string Desc =
                    GetType().DisplayName() +
                    "\n\nCalibrators: " + GridX_Length_.ToString() + "  (horizontal)" + "\nCalibration points: " +
                    (IsInitialized ? ScannerCalibration_.GridDataPointCount.ToLongString() : "not initialized") +
                    "\nParameters: " + Separator +
                    "Averaging width: " +
                    (AverageRegionWidth_ > 0 ?
                      AverageRegionWidth_.ToString() + " pix" :
                      ((IsInitialized) ?
                         (ScannerColorCalibration.AverageRegionDimension(ScannerCalibration_.ScannerRegionCompensatable.Width, ScannerCalibration_.GridLengthX).ToString() + " pix (auto)") :
                         "auto"
                ));
                if (ScannerCalibration_ != null)
                    Desc += Separator + "Calibrator function: " +
                             (ScannerCalibration_.ColorCalibratorType != null ?
                               ScannerCalibration_.ColorCalibratorType.DisplayName() :
                               string.Empty) +
                             Separator + "Lateral smoothing: " +
                               (ScannerCalibration_.GridXSmootherType != null ?
                                  ScannerCalibration_.GridXSmootherType.DisplayName() +
                                   (typeof(IGridSmootherFunction).IsAssignableFrom(ScannerCalibration_.GridXSmootherType) ? " (vertex)" : string.Empty) : "none") +
                                 ((ScannerCalibration_.GridXSmootherType != null) ? (Separator + "Lateral correlation: " + ScannerCalibration_.GridSmoothingCorrelationMode.DisplayName()) : string.Empty) +
                             Separator + "Scanner: " +
                               (ScannerCalibration_.ScannerHeader != null ? ScannerCalibration_.ScannerHeader.ProductName : "N/A") +
                             Separator + "Resolution: " +
                               ToStringConverter_Resolution(ScannerCalibration_.ScannerResolution, Basics.UnitSystem.Default) +
                             Separator + "Light path: " +
                               ImageInfoExtensions.DisplayName(ScannerCalibration_.ScannerLightPathMode);
                return Desc;
            }
        }

        /// <summary>
        /// Rectangle.Empty when there is no calibration object.
        /// </summary>
        public System.Drawing.Rectangle BitmapRegionCompensatable
        {
            get
            {
                return (ScannerCalibration_ == null) ? Rectangle.Empty :
                  ScannerCalibration_.ImageColorCalibration.BitmapRegionCompensatable;
            }
        }

        /// <summary>
        /// Under DataLock, builds the calibration when it is missing, uninitialized or has no data
        /// points, then applies it to the given bitmap in place. If it is still unusable, the
        /// bitmap is cleared and an exception request is raised, so no uncorrected image passes as
        /// corrected.
        /// </summary>
        public void CorrectBackground(BitmapManaged BitmapManaged)
        {
            lock (DataLock)
            {
                try
                {
                    // CalibrationCreate reports problems and returns without throwing, so the
                    // checks below must test the outcome again.
                    if (this.ScannerCalibration == null || this.ScannerCalibration.IsInitialized == false || this.ScannerCalibration.GridDataPointCount == 0) CalibrationCreate();
                    // Read again through the property because CalibrationCreate can assign a new
                    // calibration object.
                    ScannerColorCalibration ScannerCalibration = this.ScannerCalibration;
                    if (!ScannerCalibration.IsInitialized)
                    {
                        ExceptionRequest(
                          GetType().DisplayName() + ": No scanner calibration available to correct bitmap '" +
                          BitmapManaged.Name + "'.");
                        BitmapManaged.BitmapClear();
                    }
                    else if (ScannerCalibration.GridDataPointCount == 0)
                    {
                        ExceptionRequest(GetType().DisplayName() + ": Scanner calibration does not have any valid data points.");
                        BitmapManaged.BitmapClear();
                    }
                    else
                    {
                        ScannerCalibration.ImageColorCalibration.Apply(BitmapManaged, this);
                        ProgressStatusRequest(GetType().DisplayName() + " applied to '" + BitmapManaged.Name + "'.");
                    }
                }
                catch (Exception e)
                {
                    // Resetting makes the next call rebuild the calibration, and clearing the
                    // bitmap drops any partly corrected pixels.
                    ScannerCalibration_.Reset();
                    BitmapManaged.BitmapClear();
                    ExceptionRequest("TreatmentObject_FilmBackgroundLateralCorrection.CorrectBackground: Exception applying background correction.", e);
                }
            }
        }

        /// <summary>
        /// True only when an initialized calibration has a valid scanner header whose source info
        /// equals the given one.
        /// </summary>
        public bool ApplicableToSource(SourceInfo SourceInfo)
        {
            if (ScannerCalibration_ == null || !ScannerCalibration_.IsInitialized) return false;
            else if (ScannerCalibration.ScannerHeader.IsNullOrNotValid()) return false;
            else return (ScannerCalibration.ScannerHeader.ToSourceInfo().Equals(SourceInfo));
        }

        private ScannerColorCalibration ScannerCalibration_;

        /// <summary>
        /// Even when the same instance is assigned, as CalibrationReset and CalibrationCreate do,
        /// the setter raises ScannerCalibrationChanged and ContentChanged.
        /// </summary>
        public ScannerColorCalibration ScannerCalibration
        {
            get { return ScannerCalibration_; }
            private set
            {
                ScannerCalibration_ = value;
                if (ScannerCalibrationChanged != null) ScannerCalibrationChanged(this, EventArgs.Empty);
                // 13.08.2024. Do NOT! raise FilmScan_BitmapChanged from property ScannerCalibration.
                if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler ScannerCalibrationChanged;

        /// <summary>
        /// Calibrator references must be unwrapped by provider!  (26.02.2013)
        /// </summary>
        public void
          ScannerColorCalibrationAddReferenceData(
              ScannerColorCalibration ScannerColorCalibration,
              Action<float> ProgressEventHandler)
        {

            // The reference region is centered in the scanner frame, taken in pixels at the
            // calibration resolution, and scaled by ReferenceRegionSizeRelative. A 2000 × 3000 px
            // frame with 0.05 × 0.98 gives a 100 × 2940 px rectangle in the middle.
            Rectangle
              RegionScanner = ScannerColorCalibration.ScannerHeader.FramePix(ScannerColorCalibration.ScannerResolution);
            SizeF
              ss = ReferenceRegionSizeRelative;
            Rectangle
              ReferenceRegion =
                RegionScanner.MiddleCenter().ToRectangle(
                  new Size((ss.Width * RegionScanner.Width).ToInt(), (ss.Height * RegionScanner.Height).ToInt()),
                  ContentAlignment.MiddleCenter);

            // Each non-empty scan adds reference data together with its non-empty selection
            // frames, converted to rectangles.
            BitmapManaged[] bma = BitmapManagedArray.Filter(bmx => bmx.IsNotNullOrEmpty());
            for (int ix = 0; ix < bma.Length; ix++)
            {
                ScannerColorCalibration.AddReferenceData(
                  bma[ix],
                  ReferenceRegion,
                  true,
                  bma[ix].Frames.Filter(brsx => !brsx.IsNullOrEmpty()).
                    Convert(brsx => brsx.Frame.ToRectangle()));
                // Reports progress as ix / (n − 1); with five scans the values are 0, 0.25, 0.5,
                // 0.75 and 1.
                if (!(ProgressEventHandler == null))
                    ProgressEventHandler(ix / (float)(bma.Length - 1));
            }

        }

        #endregion ObjectBase Members

        #region ToolStripMenuItem

        /// <summary>
        /// Builds the context menu. An exception while building is reported and the items created
        /// so far are still returned.
        /// </summary>
        public
          System.Windows.Forms.ToolStripItem[]
             ContextMenuStripItems(ToolStripItem sender)
        {
            List<ToolStripItem> lss = new List<ToolStripItem>();
            try
            {
                lss.Add(
                    BaseControl.ToolStripMenuItemNew(
                      Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize),
                      "Open multiple images from files",
                      (ss, ee) =>
                      {
                          ProgressStatusRequest("Open image file dialog started.");
                          // The shared bitmap dialog is reused, and its initial directory is moved
                          // to the chosen folder for the next call.
                          OpenFileDialog pofd = FileDialogs.BitmapFileSelectionDialog;
                          pofd.Multiselect = true;
                          pofd.Title = "Open image files";
                          if (pofd.ShowDialog() == DialogResult.OK)
                          {
                              pofd.InitialDirectory = Path.GetDirectoryName(pofd.FileName);
                              BitmapManagedOpenImageGroup(pofd.FileNames);
                          }
                      })
                  );

                // The recent-groups submenu appears only when history exists. Each entry's click
                // looks the group up by the item's text, so the item text must equal the history
                // entry's name.
                if (TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Length > 0)
                {
                    ToolStripMenuItem tsmiRecent =
                      BaseControl.ToolStripMenuItemNew(
                        Resources.Icons.PreDef.DocFilm.ToBitmap(FormFromControl.ToolStripMenuItemIconSize),
                        "Recent image file goups");
                    ToolStripItemCollection tsic2 = tsmiRecent.DropDownItems;

                    ToolStripItem[] tsa = TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray().Convert(
                      fnex =>
                      {
                          ToolStripMenuItem tsmi = BaseControl.ToolStripMenuItemNew(fnex.Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), fnex.Name,
                                  (ss, ee) =>
                                      BitmapManagedOpenImageGroup(
                                        TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[
                                          ((ToolStripMenuItem)ss).Text].FileNames));
                          tsmi.ToolTipText = fnex.ToolTipText;
                          return tsmi;
                      });
                    tsic2.AddRange(tsa);
                    lss.Add(tsmiRecent);
                }
                // Builds the calibration on demand and raises ContentChanged so views refresh.
                // Errors are reported instead of thrown out of the click handler.
                lss.Add(
                    BaseControl.ToolStripMenuItemNew(
                      TreatmentObject.IconRebuilt.ToBitmap(BaseControl.ComboBoxItemIconSize),
                      "Built background linearization",
                    (ss, ee) =>
                    {
                        try
                        {
                            CalibrationCreate();
                            if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
                        }
                        catch (Exception e)
                        {
                            ExceptionRequest("TreatmentObject_FilmBackgroundLateralCorrection.ContextMenuStripItems: Exception genrating scanner calibration.", e);
                        }
                      })
                  );
                // The trailing flag is true only when FilmScan_ has more than one entry. The
                // confirmation text counts only the non-empty images.
                lss.Add(
                    BaseControl.ToolStripMenuItemNew(
                      Resources.Icons.PreDef.New1.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize),
                      "Reset (remove all images)",
                      (ss, ee) =>
                      {
                          if (MessageBox.Show(
                            "Reset background linearizatiom, remove " + FilmScan_.Count(bmx=>bmx.IsNotNullOrEmpty()).ToLongString() +
                            " non-empty image" + ((FilmScan_.Length > 1)? "s" : string.Empty) +
                            " from memory",
                            "Reset background linearizatio",
                            MessageBoxButtons.OKCancel) == DialogResult.OK
                            )
                          {
                              // Null installs a single placeholder; the setter's handler chain
                              // then resets the calibration.
                              FilmScan = null;
                          }
                      },
                      false,
                      FilmScan_.Length > 1
                  )
                );
                lss.Add(new ToolStripSeparator());
                // Saves a read-only fixed-background object made from the current calibration and
                // Description. The outer catch covers the dialog and the inner one covers building
                // and writing the object. The trailing flag is the current IsValid.
                ToolStripMenuItem
                  SaveCalibration = BaseControl.ToolStripMenuItemNew(
                      Resources.Icons.PreDef.DiskSave.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize),
                      "Save as fixed background (lateral linearization)",
                  (ss, ee) =>
                  {
                      try
                      {
                          SaveFileDialog
                            sfd = FileDialogsFilmQa.TreatmentObjectFileSaveDialog;
                          sfd.FileName = FileDialogsFilmQa.TreatmentObjectFileNameDefault(this);
                          if (sfd.ShowDialog() == DialogResult.OK)
                          {
                              try
                              {
                                  TreatmentObject_FilmBackgroundLateralReadOnly
                                      bgr = new TreatmentObject_FilmBackgroundLateralReadOnly(this.ScannerCalibration, Description);
                                  RecurSerializable.SerializeToFile(sfd.FileName, bgr);
                                  sfd.InitialDirectory = Path.GetDirectoryName(sfd.FileName);
                                  ProgressStatusRequest("'" + bgr.Name + "' object saved as fixed background (lateral linearization) to " + sfd.FileName + ".");
                              }
                              catch (Exception e)
                              {
                                  ExceptionRequest("TreatmentObject_FilmCalibration.ToolStripMenuItem_SaveCalibration: Exception savinge calibration with table.", e);
                              }
                          }
                      }
                      catch (Exception e)
                      {
                          ExceptionRequest("TreatmentObject_FilmCalibration.ToolStripMenuItem_SaveCalibration: Exception saving object '" + Name + "'.", e);
                      }
                  }
                        , false, IsValid
                        );
                lss.Add(SaveCalibration);
                lss.Add(new ToolStripSeparator());
                // Copies this calibration's parameters into the shared template, so instances
                // constructed afterwards start with them. The flag requires an initialized
                // calibration.
                lss.Add(BaseControl.ToolStripMenuItemNew(
                  Resources.Icons.PreDef.DocDouble.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize).Overlay(
                    Resources.Icons.PreDef.OverlayNew1.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize)
                  )
                  , "Use current parameters for new background linearizations"
                  , (ss, ee) => { ScannerCalibrationTemplate.CopyParametersFrom(ScannerCalibration_); }  
                  , false 
                  , ScannerCalibration_ != null && ScannerCalibration_.IsInitialized));

                ToolStripMenuItem 
                  SetDefaultCalibrationParametersMenuItem0 = BaseControl.ToolStripMenuItemNew(
                    Resources.Icons.PreDef.Settings1.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize)
                    , "Background options"
                    );
                // One item per predefined grid length, checked when it equals the current value.
                // Choosing one goes through the GridX_Length setter, which resets the calibration.
                if (GridX_Length_PreDef.Length > 0)
                {
                    ToolStripMenuItem
                      tsmi1 = BaseControl.ToolStripMenuItemNew("Number of lateral calibrators (" + GridX_Length.ToString() + ")");
                    (~GridX_Length_PreDef).Convert(ix => BaseControl.ToolStripMenuItemNew(ix.ToString(), (ss, ee) => GridX_Length = ix, GridX_Length == ix)).AddTo(tsmi1);
                    SetDefaultCalibrationParametersMenuItem0.DropDownItems.Add(tsmi1);
                }

                // "auto" stores −1, and any width at or below zero counts as auto for the check
                // mark and for CalibrationCreate.
                ToolStripMenuItem
                  tsmi2 = BaseControl.ToolStripMenuItemNew("Calibrator averaging range (" + (AverageRegionWidth > 0 ? AverageRegionWidth.ToString() + " pix" : "auto") + ")");
                tsmi2.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("auto", (ss, ee) => AverageRegionWidth = -1, AverageRegionWidth <= 0));
                (~AverageRegionWidth_PreDef).Convert(ix => BaseControl.ToolStripMenuItemNew(ix.ToString() + " pix", (ss, ee) => AverageRegionWidth = ix, AverageRegionWidth == ix)).AddTo(tsmi2);
                SetDefaultCalibrationParametersMenuItem0.DropDownItems.Add(tsmi2);

                // Calibrator-function and lateral-smoother choices are supplied by the calibration
                // object itself and exist only when it is present.
                if (ScannerCalibration_ != null)
                {
                    ScannerCalibration_.AddMenuItem_CalibratorType(
                      SetDefaultCalibrationParametersMenuItem0.DropDownItems,
                      -1, TreatmentObject.ToolStripMenuItemIconSize);
                    ScannerCalibration_.AddMenuItem_GridXSmootherType(
                      SetDefaultCalibrationParametersMenuItem0.DropDownItems,
                      -1, TreatmentObject.ToolStripMenuItemIconSize);
                }

                SetDefaultCalibrationParametersMenuItem0.DropDownItems.SeparatorAdd();

                // Scanner size and resolution are known only from an initialized calibration;
                // otherwise they stay empty and the tooltip leaves out the full-scan line.
                Size
                  FullScanSize = System.Drawing.Size.Empty;
                PointF
                  FullScanResolution = PointF.Empty;
                if (ScannerCalibration_ != null && ScannerCalibration_.IsInitialized)
                {
                    FullScanResolution = ScannerCalibration.ScannerResolution;
                    FullScanSize = ScannerCalibration.ScannerHeader.FramePix(FullScanResolution).Size;
                }
                // Within this class the flag is only toggled, serialized and described in the
                // tooltip.
                ToolStripMenuItem
                  tsmiIdFullScan = BaseControl.ToolStripMenuItemNew(
                    "Identify full scan images without source info",
                    (ss, ee) => IdFullScanImagesWithoutSourceInfo = !IdFullScanImagesWithoutSourceInfo,
                    IdFullScanImagesWithoutSourceInfo
                  );
                // Each If part is appended only when its condition holds. The full-scan size line
                // needs a known resolution, the flag switched on and a non-empty size.
                tsmiIdFullScan.ToolTipText = 
                    "Images without source (scanner) info are accepted for compensation\n" +
                    "when its pixel size is the same as the full scanner area and\n" +
                    "scanner and image resolutions are the same.\n" +
                    "Selected: " +
                    "Decline images without source info".If(!IdFullScanImagesWithoutSourceInfo) +
                    "Compensate full scann images without source info".If(IdFullScanImagesWithoutSourceInfo) +
                    ("\nFull scan size: " + FullScanSize.ToString() + " (" + ToStringConverter_Resolution(FullScanResolution, UnitSystem.Default) + ")")
                      .If(FullScanResolution.IsEmpty == false && IdFullScanImagesWithoutSourceInfo && 
                               FullScanSize != System.Drawing.Size.Empty)
                ;
                SetDefaultCalibrationParametersMenuItem0.DropDownItems.Add(tsmiIdFullScan);
                ToolStripMenuItem
                  tsmiIdFullScanBackground = BaseControl.ToolStripMenuItemNew(
                    "Identify full scan background without source info",
                    (ss, ee) => IdFullScanBackgroundWithoutSourceInfo = !IdFullScanBackgroundWithoutSourceInfo,
                    IdFullScanBackgroundWithoutSourceInfo
                  );
                tsmiIdFullScanBackground.ToolTipText = 
                    "Background source (scanner) info is identified by full scan pixel size at background resolution.\n" +
                    "Selected: " +
                    "Off".If(!IdFullScanBackgroundWithoutSourceInfo) +
                    ("Identify source info").If(IdFullScanBackgroundWithoutSourceInfo)
                ;
                SetDefaultCalibrationParametersMenuItem0.DropDownItems.Add(tsmiIdFullScanBackground);
                lss.Add(SetDefaultCalibrationParametersMenuItem0);
            }
            catch (Exception e) { ExceptionRequest("TreatmentObject_FilmBackgroundLateralCorrection.ContextMenuStripItems: Exception creating menu items.", e); }
            // Returns whatever items were built, possibly none if an exception came early.
            return lss.ToArray();
        }


        #endregion ToolStripMenuItem

        #region Calibration entry

        /// <summary>
        /// Number of lateral grid points (calibrators) laid across the compensatable width by
        /// CalibrationCreate.
        /// </summary>
        int GridX_Length_ = 71;

        /// <summary>
        /// The setter does nothing for an unchanged value; a new value resets the calibration, and
        /// the grid is laid out with the new count at the next CalibrationCreate.
        /// </summary>
        int GridX_Length
        {
            get { return GridX_Length_; }
            set
            {
                if (GridX_Length_ == value) return;
                GridX_Length_ = value;
                CalibrationReset();
            }
        }

        /// <summary>
        /// Auto = -1, Range: 2...
        /// </summary>
        int AverageRegionWidth_ = -1;
        /// <summary>
        /// A new value resets the calibration. Values at or below zero select the automatic width
        /// computed by AverageRegionDimension.
        /// </summary>
        int AverageRegionWidth
        {
            get { return AverageRegionWidth_; }
            set
            {
                if (AverageRegionWidth_ == value) return;
                AverageRegionWidth_ = value;
                CalibrationReset();
            }
        }

        /// <summary>
        /// Copied from the template when the instance is constructed; SizeF is a struct, so later
        /// template changes do not reach existing instances.
        /// </summary>
        SizeF
          ReferenceRegionSizeRelative = ScannerCalibrationTemplate.ReferenceRegionDefaultSizeRelative;

        bool
          IdFullScanImagesWithoutSourceInfo = false,
          IdFullScanBackgroundWithoutSourceInfo = false;

        /// <summary>
        /// Same consistency rules as IsValid, but over every non-empty scan whether or not its
        /// source info is valid, and without needing a calibration.
        /// </summary>
        public bool CalibrationDataValid()
        {
            BitmapManaged[] bma = BitmapManagedArray.Filter(bmx => bmx.IsNotNullOrEmpty());
            if (bma.Length == 0) return false;
            SourceInfo
              SourceInfo = bma[0].ImageContext.SourceInfo;
            int
              ix;
            if ((ix = bma.IndexOfFirst(bmx => !bmx.ImageContext.SourceInfo.Equals(SourceInfo))) >= 0)
                return false;
            PointF
              Resolution = bma[0].ImageContext.ImageInfo.Resolution;
            if ((ix = bma.IndexOfFirst(bmx => (bmx.ImageContext.ImageInfo.Resolution != Resolution))) >= 0)
                return false;
            ImageInfo.LightPathModes
              LightPathMode = bma[0].ImageContext.ImageInfo.LightPathMode;
            if ((ix = bma.IndexOfFirst(bmx => !(bmx.ImageContext.ImageInfo.LightPathMode == LightPathMode))) >= 0)
                return false;
            return true;
        }

        public void CalibrationReset()
        { CalibrationReset(true); }

        /// <summary>
        /// Does nothing unless an initialized calibration exists. Otherwise it resets the
        /// calibration and re-initializes it from the first scan with valid image and source info.
        /// That scan supplies the header, resolution and light path; the grid and averaging size
        /// are read back from the calibration after Reset. A null result from First means no such
        /// scan, and the calibration then stays reset.
        /// </summary>
        void CalibrationReset(bool Assign)
        {
            if (ScannerCalibration_ == null || !ScannerCalibration_.IsInitialized) return;
            ScannerHeader
              ScannerHeaderBAK = ScannerCalibration_.ScannerHeader;
            ScannerCalibration_.Reset();
            BitmapManaged
              bmx = BitmapManagedArray.First(bmx1 => bmx1.IsNotNullOrEmpty() &&
               bmx1.ImageContext.ImageInfo.IsNotNullAndValid() &&
               bmx1.ImageContext.SourceInfo.IsNotNullAndValid());
            if (bmx != null)
            {
                int[]
                  GridX = ~ScannerCalibration_.GridX,
                  GridY = ~ScannerCalibration_.GridY;
                Size
                  SizeAverageRegion = ScannerCalibration_.SizeAverageRegion;
                ScannerCalibration_.Initialize(bmx.ImageContext.SourceInfo.ToScannerHeader(),
                  bmx.ImageContext.ImageInfo.Resolution, bmx.ImageContext.ImageInfo.LightPathMode,
                  GridX, GridY, SizeAverageRegion);
            }
            // Assign = true sends the calibration through the property so its change events fire.
            if (Assign) ScannerCalibration = ScannerCalibration_;
            // The header saved before Reset names the scanner in the status message.
            if (ScannerHeaderBAK.IsNotNullAndValid())
                ProgressStatusRequest(GetType().DisplayName() + ": Scanner calibration for '" + ScannerHeaderBAK.ProductName + "' reset.");
        }

        /// <summary>
        /// Guards against reentry, since assigning ScannerCalibration inside CalibrationCreate
        /// raises events whose handlers may call it again.
        /// </summary>
        bool CalibrationCreateActive = false; 
        /// <summary>
        /// Steps: collect non-empty scans with valid source info, require one scanner, resolution
        /// and light path, and derive the grid. Then initialize the calibration, add reference data
        /// and assign it. Each failed check raises an exception request and returns without
        /// changing the calibration.
        /// </summary>
        public void CalibrationCreate()
        {
            if (CalibrationCreateActive) return;
            CalibrationCreateActive = true;
            try
            {
                try
                {
                    BitmapManaged[]
                      bma = BitmapManagedArray.Filter(bmx => bmx.IsNotNullOrEmpty());
                    if (bma.Length == 0)
                    {
                        ExceptionRequest(GetType().DisplayName() + ": No scans available to calibrate scanner.");
                        return;
                    }
                    bma = bma.Filter(bmx => bmx.ImageContext.SourceInfo.IsNotNullAndValid());
                    if (bma.Length == 0)
                    {
                        ExceptionRequest(GetType().DisplayName() + ": No scans with source information available.");
                        return;
                    }
                    SourceInfo
                      SourceInfo = bma[0].ImageContext.SourceInfo;
                    int
                      ix;
                    if ((ix = bma.IndexOfFirst(bmx => !bmx.ImageContext.SourceInfo.Equals(SourceInfo))) >= 0)
                    {
                        ExceptionRequest(
                          GetType().DisplayName() + ": Scanner mismatch, '" + bma[0].Name + "' source = '" + SourceInfo.ProductName +
                          "', " + bma[ix].Name + "' source = '" + bma[ix].ImageContext.SourceInfo.ProductName +
                          "'.  Unable to calibrate.");
                        return;
                    }
                    PointF
                      Resolution = bma[0].ImageContext.ImageInfo.Resolution;
                    if ((ix = bma.IndexOfFirst(bmx => (bmx.ImageContext.ImageInfo.Resolution != Resolution))) >= 0)
                    {
                        ExceptionRequest(
                          GetType().DisplayName() + ": Resolution mismatch, '" + bma[0].Name + "' resolution = " + ToStringConverter_Resolution(Resolution, UnitSystem.Default) +
                          ", " + bma[ix].Name + "' resolution = " + ToStringConverter_Resolution(bma[ix].ImageContext.ImageInfo.Resolution, UnitSystem.Default) +
                          ".  Unable to calibrate.");
                        return;
                    }
                    ImageInfo.LightPathModes
                      LightPathMode = bma[0].ImageContext.ImageInfo.LightPathMode;
                    if ((ix = bma.IndexOfFirst(bmx => !(bmx.ImageContext.ImageInfo.LightPathMode == LightPathMode))) >= 0)
                    {
                        ExceptionRequest(
                            GetType().DisplayName() + ": Light path mismatch, '" + bma[0].Name + "' light path = '" + LightPathMode.DisplayName() +
                            "', " + bma[ix].Name + "' light path = '" + bma[ix].ImageContext.ImageInfo.LightPathMode.DisplayName() +
                            "'.  Unable to calibrate.");
                        return;
                    }

                    // The full scanner frame in pixels at the scan resolution; only its height is
                    // used, for the averaging region.
                    Rectangle
                      FullScanRegion = SourceInfo.FrameRectangle().ToPixelFromLength(Resolution).ToRectangle();

                    // Compensatable region derived from the scans' selections; a zero or negative
                    // width means nothing can be linearized.
                    Rectangle
                      BitmapRegionCompensatable = ScannerColorCalibration.BitmapRegionCompensatableSelected(bma);
                    if (BitmapRegionCompensatable.Width <= 0)
                    {
                        ExceptionRequest(GetType().DisplayName() + ": Empty bitmap compensation region, check selection frames.");
                        return;
                    }

                    // Grid points start 2 px in from the left edge and are spaced (width − 4) /
                    // max(2, N − 1). For width 1004 and N = 71, the step is 1000 / 70 ≈ 14.29 px
                    // and the points run from Left + 2 to Left + 1002. For N = 3 the step is 500
                    // and the points are Left + 2, + 502 and + 1002. The max keeps N = 1 from
                    // dividing by zero.
                    int
                      GridX_offset = 2;
                    float
                      GridX_stp = (BitmapRegionCompensatable.Width - 2 * GridX_offset) / Math.Max(2f, GridX_Length - 1f);
                    int[]
                      GridX = new int[GridX_Length].Assign(
                        igx => (BitmapRegionCompensatable.Left + GridX_offset + igx * GridX_stp).ToInt());
                    // A single grid row at the region's vertical center.
                    int[] 
                      GridY = new int[] { BitmapRegionCompensatable.MiddleCenter().Y };

                    // Each calibrator averages a column almost the full scan height (height − 2).
                    // The width is fixed when AverageRegionWidth is positive, otherwise derived
                    // from the region width and grid count.
                    Size
                      AverageRegionWidth = (this.AverageRegionWidth <= 0) ?
                        new Size(ScannerColorCalibration.AverageRegionDimension(BitmapRegionCompensatable.Width, GridX.Length), FullScanRegion.Height-2) :
                        new Size(this.AverageRegionWidth, FullScanRegion.Height-2);
                    ScannerColorCalibration
                      ScannerCalibration = this.ScannerCalibration;

                    if (ScannerCalibration == null)
                        ScannerCalibration = new ScannerColorCalibration();
                    ScannerCalibration.Initialize(SourceInfo.ToScannerHeader(), Resolution, LightPathMode, GridX, GridY, AverageRegionWidth);
                    // The averaging size set above is kept fixed and locked in the calibration.
                    ScannerCalibration.AverageRegionMode = ScannerColorCalibration.AverageRegionModes.Fixed_locked;
                    // Reference data is added before the property assignment, so listeners to
                    // ScannerCalibrationChanged see a filled calibration.
                    ScannerColorCalibrationAddReferenceData(ScannerCalibration, null);
                    this.ScannerCalibration = ScannerCalibration;
                    int
                      ValidPoints = ScannerCalibration.GridDataPointCount;
                    if (ValidPoints > 0)
                        ProgressStatusRequest(GetType().DisplayName() +  ": Scanner '" + SourceInfo.ProductName +
                          "' calibration generated using " + ValidPoints.ToLongString() + " point" + ((ValidPoints == 1)? string.Empty : "s") +
                          " in " + bma.Length.ToLongString() + " image" + bma.Length.IsPlural("s") +
                          ", linearized region " +
                          ScannerCalibration.ImageColorCalibration.BitmapRegionCompensatable.ToString() + ".");
                    else ExceptionRequest(GetType().DisplayName() + ": Scanner '" + SourceInfo.ProductName + "'failed, data point could not be added!");
                }
                catch (Exception e)
                {
                    // Reset on failure so CorrectBackground rebuilds next time instead of using
                    // half-built data.
                    ScannerCalibration.Reset();
                    ExceptionRequest("TreatmentObject_FilmBackgroundLateralCorrection.CalibrationCreate: Exception genrating scanner calibration.", e);
                }
            }
            finally
            {
                // Cleared in finally, so the early returns above also release the guard.
                CalibrationCreateActive = false;
            }
        }

        #endregion Calibration entry

        #region Cloneable Members

        /// <summary>
        /// Deep copy through the copy constructor, which clones the scans and the calibration.
        /// </summary>
        public override object Clone()
        { return new TreatmentObject_FilmBackgroundLateralCorrection(this); }

        #endregion Cloneable Members

        #region Event Handling

        /// <summary>
        /// Set while the handler runs, so the FilmScan reassignments it makes, which call it again,
        /// return at once.
        /// </summary>
        bool FilmScan_BitmapChangedActive = false;

        /// <summary>
        /// Keeps one empty placeholder. None empty: a new one is appended when AutoAddEmptyBitmap
        /// is set. One empty: nothing changes. More than one: the non-empty scans are kept and
        /// followed by the first empty one, e.g. [A, empty, B, empty] becomes [A, B, empty]. The
        /// calibration is reset in every case.
        /// </summary>
        void FilmScan_BitmapChanged(object sender, EventArgs args)
        {
            if (FilmScan_BitmapChangedActive || SetObjectDataActive) return;
            try
            {
                FilmScan_BitmapChangedActive = true;
                switch (FilmScan_.Count(bmx => bmx.IsEmpty))
                {
                    case 0:
                        if (AutoAddEmptyBitmap)
                        {
                            BitmapManaged
                            bmEmpty = BitmapManaged.New();
                            this.FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(bmEmpty);
                        }
                        break;
                    case 1:
                        break;
                    default:
                        BitmapManaged
                            bmEmpty1 = FilmScan_.First(bmx => bmx.IsEmpty);
                        FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(bmEmpty1);
                        break;
                }
                CalibrationReset();
            }
            catch (Exception e) { ExceptionRequest("TreatmentObject_FilmBackgroundLateralCorrection.FilmScan_BitmapChanged: Exception managing bitmaps.", e); }
            finally { FilmScan_BitmapChangedActive = false; }
        }

        /// <summary>
        /// Reacts to the object's own BitmapChanged event by resetting the calibration and raising
        /// ContentChanged; skipped while SetObjectData is restoring state.
        /// </summary>
        void this_BitmapChanged(object sender, EventArgsWithIndex args)
        {
            if (SetObjectDataActive) return; 
            CalibrationReset();
            if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
        }

        #endregion Event Handling
    }
}
