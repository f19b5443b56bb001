/*
 * Corrects film scans for scanner non-uniformity using a stored blank-film background scan. The
 * Background property holds one BitmapManaged and wires its change events to handlers. Those
 * handlers drop the cached per-channel statistics, keep a single validity region in the bitmap's
 * first frame, and can attach scanner source info to a background that lacks it. CorrectBackground
 * checks that an input image comes from the background's source, or is an accepted full-scan
 * image, then rescales each overlapping pixel by the region's average color divided by the
 * matching background pixel. DataLock serializes background replacement and correction.
 */
using Basics;
using BasicsWinCtrl;
using Numerics;
using Resources;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
    [LicenseProviderAttribute(typeof(BaseLicenseProvider))]
    [DescriptionAttribute("Scan of blank film to correct for scanner effects - obsolete implementation.")]
    [DisplayNameAttribute("Background (normalized single scan) - obsolete")]
    public class TreatmentObject_FilmBackground : TreatmentObject, ITreatmentObject_FilmBackground
    {
        #region Shared constructor, destructor

        /// <summary>
        /// Hides the base Icon with a warning film icon, matching the obsolete display name above.
        /// </summary>
        public static new Icon Icon
        {
            get
            {
                return Icons.PreDef.DocFilmWarning;
            }
        }

        #endregion
        #region Private data

        /// <summary>
        /// Formats a dpi resolution in the default unit system's standard resolution unit. Equal X
        /// and Y give one unit string; unequal values give "( x , y ) unit", each formatted with
        /// the standard cast's format string.
        /// </summary>
        private static string ToStringConverter_Resolution(PointF Resolution, IUnitSystem UnitSystem) // Resolution in dpi
        {
            // Both axes pass through SI so that FromSI on the standard cast can convert them to
            // whatever unit is standard.
            IUnit UnitResolution = UnitSystem[UnitId.Resolution];
            IUnitCast UnitCastResolution = UnitResolution["dpi"];
            IUnitCast UnitCastDefaultResolution = UnitResolution.Standard;
            double ResolutionSIX = UnitCastResolution.ToSI(Resolution.X);
            double ResolutionSIY = UnitCastResolution.ToSI(Resolution.Y);
            if (Resolution.X == Resolution.Y)
                return Unit.UnitStringFromSI(ResolutionSIX, UnitCastDefaultResolution);
            else
                return "( " + UnitCastDefaultResolution.FromSI(ResolutionSIX).ToString(UnitCastDefaultResolution.Format) + " , "
                    + UnitCastDefaultResolution.FromSI(ResolutionSIY).ToString(UnitCastDefaultResolution.Format) + " ) " + UnitCastDefaultResolution.ShortName;
        }

        /// <summary>
        /// When set, CorrectBackground accepts images without source info if they match the
        /// background's full-scan size and resolution. It is serialized under key 10.
        /// </summary>
        private bool IdFullScanImagesWithoutSourceInfo = false;
        /// <summary>
        /// When set, Background_BitmapChanged tries to identify scanner source info for a
        /// background that has none. It is not written by GetObjectData, so it is false after
        /// construction or deserialization.
        /// </summary>
        private bool IdFullScanBackgroundWithoutSourceInfo = false;

        #endregion
        #region Private data: Properties

        /// <summary>
        /// Owned background bitmap. After construction it is never null, because the Background
        /// setter replaces null with a new bitmap.
        /// </summary>
        private BitmapManaged Background_ = null;
        /// <summary>
        /// Cached per-channel statistics of the background inside the validity region. A null value
        /// means they must be recomputed.
        /// </summary>
        private ArrayOfAnyType<ColorChannel, Numerics.ArrayStatistics> BackgroundStatistics_ = null;
        /// <summary>
        /// Starts as -1 cast to the enum, and only round-trips as an int through GetObjectData and
        /// SetObjectData.
        /// </summary>
        private ColorChannel EquilibrationChannel_ = (ColorChannel)(-1);

        #endregion
        #region Private data: GUI

        /// <summary>
        /// Guards Background_ replacement and the whole correction pass, so a correction never sees
        /// the background swapped mid-loop.
        /// </summary>
        private object DataLock = new object();

        #endregion

        #region Construction, destruction

        public TreatmentObject_FilmBackground()
            : base()
        {
            // Goes through the Background setter, so even a default instance has an empty,
            // event-wired bitmap.
            Initialize();
        }

        public TreatmentObject_FilmBackground(TreatmentObject_FilmBackground From)
            : base(From)
        {
            // Initialize first installs a fresh empty bitmap with its own handlers. The clone then
            // replaces it, so the copy never shares the source object's bitmap.
            Initialize();

            if (From.Background_ != null)
                Background = From.Background_.Clone() as BitmapManaged;
        }

        #endregion
        #region Serialize, Clone

        private void Initialize()
        {
            // Setting null makes the setter create a new empty BitmapManaged, wire its events and
            // reset the statistics.
            Background = null;
            Dependence = null;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys are built from the prefix plus an underscore: with prefix "T", the base uses
            // "T_1" as its prefix and this class writes "T_9", "T_10" and "T_11".
            prefix += "_";
            base.GetObjectData(prefix + 1.ToString(), info, context);
            info.AddValue(prefix + 9.ToString(), (int)EquilibrationChannel_);
            info.AddValue(prefix + 10.ToString(), IdFullScanImagesWithoutSourceInfo); // for backward compatibility this has to happen before serialozation of the BitmapManaged
            info.AddValue(prefix + 11.ToString(), Background_);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // Reads in the same key order that GetObjectData writes.
            base.SetObjectData(prefix + 1.ToString(), info, context);
            EquilibrationChannel_ = (ColorChannel)info.GetInt32(prefix + 9.ToString());
            IdFullScanImagesWithoutSourceInfo = info.GetBoolean(prefix + 10.ToString()); // for backward compatibility this has to happen before serialozation of the BitmapManaged
            // AssignFrom loads into the existing Background_ instead of replacing it, so the event
            // handlers wired by the setter stay attached.
            Background.AssignFrom(info.GetValue(prefix + 11.ToString(), typeof(BitmapManaged)) as BitmapManaged);
            // Rebuilds the array explicitly, because AssignFrom bypasses the Background setter
            // that normally does this.
            UpdateBitmapManagedArray();
        }

        protected virtual void UpdateBitmapManagedArray()
        {
            // Exposes the background as a one-element read-only array. Every path that replaces or
            // reloads Background_ calls this.
            BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged [] { Background_ });
        }

        #endregion
        #region Properties

        public BitmapManaged Background
        {
            get
            {
                return Background_;
            }
            set
            {
                // Null is turned into a new empty bitmap, so callers can clear the background by
                // assigning null.
                if (value == null)
                    value = BitmapManaged.New();
                if (value == null)
                    throw new Exception(this.GetType().ToString() + "Background.set: Unable to create managed bitmap.");

                value.Name = "Background scan";

                lock (DataLock)
                {
                    // Unsubscribes from the old bitmap before subscribing to the new one.
                    // Otherwise a replaced bitmap would keep invoking these handlers, and
                    // reassigning the same bitmap would register them twice.
                    if (Background_ != null)
                    {
                        Background_.BitmapChanged -= new EventHandler(Background_BitmapChanged);
                        Background_.FramesChanged -= new EventHandler(Background_FramesChanged);
                    }

                    Background_ = value;

                    if (Background_ != null)
                    {
                        Background_.BitmapChanged += new EventHandler(Background_BitmapChanged);
                        Background_.FramesChanged += new EventHandler(Background_FramesChanged);
                    }

                    // Runs the change handler directly. Swapping the object raises no
                    // BitmapChanged event of its own, yet the cached statistics and region must
                    // still be reset.
                    Background_BitmapChanged(this, EventArgs.Empty);
                }

                UpdateBitmapManagedArray();

                if (BackgroundChanged != null)
                    BackgroundChanged(this, EventArgs.Empty);

                if (ContentChanged != null)
                    ContentChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler BackgroundChanged;

        /// <summary>
        /// The validity region, or the whole bitmap when there is none, mapped into scanner source
        /// coordinates. It is Rectangle.Empty when no background is loaded.
        /// </summary>
        public Rectangle BitmapRegionCompensatable
        {
            get
            {
                if (Background_.IsNullOrEmpty())
                    return Rectangle.Empty;
                Rectangle BitmapRegion_Frame = Background_.Size.ToRectangle();
                if (BitmapRegion != null)
                    BitmapRegion_Frame = BitmapRegion.Frame.ToRectangle();
                return Background_.ImageContext.ImageInfo.RectangleToSource(BitmapRegion_Frame);
            }
        }

        #endregion
        #region Background correction

        /// <summary>
        /// On every rejection or exception the input bitmap is cleared. Callers therefore never get
        /// an uncorrected image that looks corrected.
        /// </summary>
        public void CorrectBackground(BitmapManaged BitmapManaged)
        {
            lock (DataLock)
            {
                try
                {
                    // check input data
                    IBitmap64 Bitmap_Background = Background.Bitmap64;

                    // Becomes true only for an image without source info that passes the full-scan
                    // size and resolution checks below.
                    bool ProcessAsFullScanBitmap = false;
                    if (Background.IsEmpty)
                    {
                        ExceptionRequest("TreatmentObject_FilmBackground: TreatmentObject_FilmBackground: Background bitmap '" + Background.Name + "' does not contain source information and cannot be used for background compenstion.");
                        BitmapManaged.BitmapClear();
                        return;
                    }
                    if (Background.ImageContext == null)
                    {
                        ExceptionRequest("TreatmentObject_FilmBackground: Bitmap '" + Background.Name + "' does not have image information attached.");
                        BitmapManaged.BitmapClear();
                        return;
                    }
                    if (BitmapManaged.ImageContext == null)
                    {
                        ExceptionRequest("TreatmentObject_FilmBackground: Bitmap '" + BitmapManaged.Name + "' does not have image information attached.");
                        BitmapManaged.BitmapClear();
                        return;
                    }

                    if (Background.ImageContext.SourceInfo.IsNullOrNotValid())
                    {
                        ExceptionRequest("TreatmentObject_FilmBackground: Bitmap '" + Background.Name + "' does not have valid source information attached and cannot be used for background compenstion.");
                        BitmapManaged.BitmapClear();
                        return;
                    }

                    // A full-scan image is accepted only when its pixel size equals the
                    // background's SourceFullFrame size and both resolutions agree within 1e-6
                    // dpi.
                    if (BitmapManaged.ImageContext.SourceInfo.IsNullOrEmpty() && IdFullScanImagesWithoutSourceInfo)
                    {
                        if (Background_.ImageContext.SourceFullFrame.Size != BitmapManaged.Size)
                        {
                            ExceptionRequest("TreatmentObject_FilmBackground: Bitmap '" + BitmapManaged.Name + "' has no source info and its size "
                                + BitmapManaged.Size.ToString() + " is different from backgrounds full size scan ("
                                + Background_.ImageContext.SourceFullFrame.Size.ToString() + "), bitmap cannot be compensated.");
                            BitmapManaged.BitmapClear();
                            return;
                        }

                        if (!Background_.ImageContext.ImageInfo.Resolution.SameAs(BitmapManaged.ImageContext.ImageInfo.Resolution, 0.000001f))
                        {
                            ExceptionRequest("TreatmentObject_FilmBackground: Bitmap '" + BitmapManaged.Name + "' has no source info and its resolution "
                                + ToStringConverter_Resolution(BitmapManaged.ImageContext.ImageInfo.Resolution, UnitSystem.Default) + " is different from backgrounds resolution "
                                + ToStringConverter_Resolution(Background_.ImageContext.ImageInfo.Resolution, UnitSystem.Default) + ", bitmap cannot be compensated.");
                            BitmapManaged.BitmapClear();
                            return;
                        }

                        ProcessAsFullScanBitmap = true;
                    }
                    else
                    if (!object.Equals(BitmapManaged.ImageContext.SourceInfo, Background_.ImageContext.SourceInfo))
                    {
                        ExceptionRequest("TreatmentObject_FilmBackground: Bitmap '" + BitmapManaged.Name + "' source is different from background source, bitmap cannot be compensated.");
                        BitmapManaged.BitmapClear();
                        return;
                    }

                    BitmapRegionSelector BitmapRegion_ = this.BitmapRegion;
                    // Without a stored region, the statistics cover the whole background bitmap.
                    if (BitmapRegion_ == null)
                        BitmapRegion_ = new BitmapRegionSelector() { Frame = Background_.Size.ToSizeF().ToRectangleF() };

                    RectangleF BitmapRegion_Frame = BitmapRegion_.Frame.Normalize();

                    // Statistics are cached and reused across calls; Background_BitmapChanged and
                    // Background_FramesChanged reset the cache to null, so they are recomputed only
                    // after the background bitmap or its frames change.
                    ArrayOfAnyType<ColorChannel, ArrayStatistics> Background_Statistics = BackgroundStatistics_;
                    if (Background_Statistics == null)
                    {
                        // A rectangular region uses plain rectangle statistics. Other shapes, such
                        // as the default oval, filter each pixel of the bounding frame through
                        // InSelector.
                        if (BitmapRegion_.Shape.IsRectangular())
                        {
                            Background_Statistics = Bitmap_Background.Statistics(BitmapRegion_Frame.ToRectangle());
                        }
                        else
                        {
                            System.Func<PointF, RectangleF, bool> BitmapRegion_InSelector = BitmapRegion_.InSelector;
                            Background_Statistics = Bitmap_Background.Statistics(BitmapRegion_Frame.ToRectangle(),
                                (iXx, iYx) => BitmapRegion_InSelector(new PointF((float)iXx, (float)iYx), BitmapRegion_Frame));
                        }
                        BackgroundStatistics_ = Background_Statistics;
                    }

                    // find backgrounds region that can be used for background compensation of input bitmap
                    Rectangle Background_Frame = Background.Frame;
                    Rectangle BitmapManaged_Frame = Rectangle.Empty;
                    // A full-scan image covers its whole pixel area starting at the origin, which
                    // lines up with the background's full frame.
                    if (ProcessAsFullScanBitmap)
                        BitmapManaged_Frame = BitmapManaged.Size.ToRectangle();
                    else
                        BitmapManaged_Frame = BitmapManaged.Frame;
                    // Only the part of the background frame that the image also covers is
                    // corrected. Both frames are in source coordinates.
                    Rectangle Background_Validate = Background_Frame.Restrict(BitmapManaged_Frame).Normalize();

                    // convert ranges from double to int for accessing bitmaps
                    Rectangle Background_IndexRect = Background.ImageContext.ImageInfo.RectangleToImage(Background_Validate).ToIndexRectangle();
                    Rectangle Managed_Rect = BitmapManaged.ImageContext.ImageInfo.RectangleToImage(Background_Validate);
                    // Only the overlapping sub-bitmap is fetched. Managed_IndexRect is then
                    // shifted so that its normalized top-left corner becomes (0,0) inside that
                    // sub-bitmap.
                    IBitmap64 Bitmap_Managed = BitmapManaged.Bitmap64Get(Managed_Rect.Normalize());
                    Rectangle Managed_IndexRect = Managed_Rect.Shift(Managed_Rect.Normalize().TopLeft().Negative()).ToIndexRectangle();

                    // get ranges
                    int LinesNo = Background_Validate.Height;
                    int PixelsNo = Background_Validate.Width;

                    // init the two looping variables for input and output bitmaps
                    int Background_SourceX = Background_IndexRect.Left, Background_SourceY = Background_IndexRect.Top;
                    int Managed_TestX = -1, Managed_TestY = Managed_IndexRect.Top;

                    // increments for the two loops
                    int Background_StepY = Math.Sign(Background_IndexRect.Height), Background_StepX = Math.Sign(Background_IndexRect.Width);
                    int Managed_StepY = Math.Sign(Managed_IndexRect.Height), Managed_StepX = Math.Sign(Managed_IndexRect.Width);

                    // determine chromax factors for the entire background bitmap
                    float ChromaxR = (float)(Background_Statistics[ColorChannel.R].Ave * Color64.ColorChannelMax);
                    float ChromaxG = (float)(Background_Statistics[ColorChannel.G].Ave * Color64.ColorChannelMax);
                    float ChromaxB = (float)(Background_Statistics[ColorChannel.B].Ave * Color64.ColorChannelMax);

                    // loop over all pixels
                    Color64 BackgroundColor = Color64.Empty;
                    for (int y = 0; y < LinesNo; y++)
                    {
                        // Both column cursors restart at their row start for each line, while the
                        // row cursors advance once per line.
                        Background_SourceX = Background_IndexRect.Left;
                        Managed_TestX = Managed_IndexRect.Left;

                        for (int x = 0; x < PixelsNo; x++)
                        {
                            BackgroundColor = Bitmap_Background[Background_SourceX, Background_SourceY];
                            Bitmap_Managed[Managed_TestX, Managed_TestY] = Bitmap_Managed[Managed_TestX, Managed_TestY].Scale(ChromaxR / BackgroundColor.R,
                                ChromaxG / BackgroundColor.G, ChromaxB / BackgroundColor.B);

                            Background_SourceX += Background_StepX;
                            Managed_TestX += Managed_StepX;
                        }
                        Background_SourceY += Background_StepY;
                        Managed_TestY += Managed_StepY;
                    }

                    // The image context is cloned and its frame is set to the overlap's source
                    // top-left with the sub-bitmap's size, so the corrected result records where
                    // it sits on the scanner.
                    ImageContext ManagedBitmap_ImageContext = BitmapManaged.ImageContext.Clone() as ImageContext;
                    ManagedBitmap_ImageContext.ImageInfo.Frame = Background_Validate.TopLeft().ToRectangle(Bitmap_Managed.Size);
                    bool ManagedBitmap_ReadOnly = BitmapManaged.ReadOnly;
                    // ReadOnly is lifted only for CopyFrom and then restored to the caller's
                    // setting.
                    BitmapManaged.ReadOnly = false;
                    BitmapManaged.CopyFrom(Bitmap_Managed, ManagedBitmap_ImageContext);
                    BitmapManaged.ReadOnly = ManagedBitmap_ReadOnly;

                    ProgressStatusRequest(this.GetType().DisplayName() + " applied to '" + BitmapManaged.Name + "'.");
                }
                catch (Exception e)
                {
                    BitmapManaged.BitmapClear();
                    ExceptionRequest("TreatmentObject_FilmBackground.CorrectBackground: Exception applying background correction.", e);
                }
            }
        }

        #endregion
        #region ITreatmentObject_FilmBackground

        /// <summary>
        /// True only for a loaded background whose valid source info equals the given one.
        /// </summary>
        public bool ApplicableToSource(SourceInfo SourceInfo)
        {
            if (Background_.IsNullOrEmpty())
                return false;

            if (Background_.ImageContext.SourceInfo.IsNullOrNotValid())
                return false;

            return Background_.ImageContext.SourceInfo.Equals(SourceInfo);
        }

        #endregion
        #region Manage (only one) BitmapRegion

        /// <summary>
        /// Only the first frame of the background is treated as the region. The private setter
        /// stores at most one frame and clears all frames for null or empty input.
        /// </summary>
        public BitmapRegionSelector BitmapRegion
        {
            get
            {
                if (Background_.Frames.Length > 0)
                    return Background_.Frames[0];
                return null;
            }
            private set
            {
                if (value == null)
                {
                    Background_.Frames = new BitmapRegionSelector[] { };
                }
                else
                {
                    BitmapRegionSelector BitmapRegion_ = value;
                    if (BitmapRegion_.IsNullOrEmpty())
                        Background_.Frames = new BitmapRegionSelector[] { };
                    else
                        Background_.Frames = new BitmapRegionSelector[] { BitmapRegion_ };
                }
            }
        }

        /// <summary>
        /// Builds an oval centered on the background bitmap and sized from
        /// Background_.Size.Deflate(0). Its frame stays empty when no background is loaded.
        /// </summary>
        private BitmapRegionSelector BitmapRegionDefault
        {
            get
            {
                BitmapRegionSelector BitmapRegion_Default = new BitmapRegionSelector() { Frame = Rectangle.Empty, Shape = BitmapRegionSelector.Shapes.Oval };
                if (Background_.IsNotNullOrEmpty())
                    BitmapRegion_Default.Frame = Background_.Size.ToRectangle().MiddleCenter().ToRectangle(Background_.Size.Deflate(0), ContentAlignment.MiddleCenter).ToRectangleF();
                return BitmapRegion_Default;
            }
        }

        #endregion
        #region IContextMenuStripItemsRef

        /// <summary>
        /// Returns one "Background options" submenu with two toggle items. Each lambda flips its
        /// flag, and the third argument passes the flag's current value at build time.
        /// </summary>
        public new ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
        {
            ToolStripItem[] ToolStripItems = new ToolStripItem[] { };

            ToolStripMenuItem CompensationCurvesMenuItem = BaseControl.ToolStripMenuItemNew(Icons.PreDef.Settings1.ToBitmap(TreatmentObject.ToolStripMenuItemIconSize), "Background options");

            Size FullScanSize = Size.Empty;
            PointF FullScanResolution = PointF.Empty;
            if (Background_.IsNotNullOrEmpty() && Background_.ImageContext != null)
            {
                FullScanSize = Background_.ImageContext.SourceFullFrame.Size;
                FullScanResolution = Background_.ImageContext.ImageInfo.Resolution;
            }
            ToolStripMenuItem ComprehensiveScanMenuItem = BaseControl.ToolStripMenuItemNew("Identify full scan images without source info", 
                (ss, ee) => IdFullScanImagesWithoutSourceInfo = !IdFullScanImagesWithoutSourceInfo, IdFullScanImagesWithoutSourceInfo);
            // The tooltip text is assembled from pieces selected by If calls on the flag, the
            // full-scan size and the resolution read above.
            ComprehensiveScanMenuItem.ToolTipText = 
                "Images without source (scanner) info are accepted for compensation\nwhen its pixel size is the same as the full scanner area and\n"
                + "scanner and image resolutions are the same.\nSelected: "
                + "Decline images without source info".If(!IdFullScanImagesWithoutSourceInfo) 
                + "Compensate full scann images without source info".If(IdFullScanImagesWithoutSourceInfo) 
                + ("\nFull scan size: " + FullScanSize.ToString() + " (" + ToStringConverter_Resolution(FullScanResolution, UnitSystem.Default) + ")").If(!FullScanResolution.IsEmpty)
                    .If(IdFullScanImagesWithoutSourceInfo && FullScanSize != Size.Empty);
            CompensationCurvesMenuItem.DropDownItems.Add(ComprehensiveScanMenuItem);

            ToolStripMenuItem IdFullScanBackgroundMenuItem = BaseControl.ToolStripMenuItemNew("Identify full scan background without source info",
                (ss, ee) => IdFullScanBackgroundWithoutSourceInfo = !IdFullScanBackgroundWithoutSourceInfo, IdFullScanBackgroundWithoutSourceInfo);
            IdFullScanBackgroundMenuItem.ToolTipText =
                "Background source (scanner) info is identified by full scan pixel size at background resolution.\nSelected: "
                + "Off".If(!IdFullScanBackgroundWithoutSourceInfo)
                + "Identify source info".If(IdFullScanBackgroundWithoutSourceInfo);
            CompensationCurvesMenuItem.DropDownItems.Add(IdFullScanBackgroundMenuItem);

            ToolStripItems = ToolStripItems.Append(new ToolStripItem[] { CompensationCurvesMenuItem });

            return ToolStripItems;
        }

        #endregion
        #region ITreatmentObject

        /// <summary>
        /// Valid only while a non-empty background bitmap is loaded.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                return Background_.IsNotNullOrEmpty();
            }
        }
        public override event EventHandler ContentChanged;

        public override object Clone()
        {
            return new TreatmentObject_FilmBackground(this);
        }

        #endregion

        #region Events handling

        /// <summary>
        /// Runs on every bitmap change and from the Background setter. It drops the cached
        /// statistics, then fits the region to the bitmap: an empty frame becomes the default oval
        /// frame, and any other frame is restricted to the bitmap bounds.
        /// </summary>
        private void Background_BitmapChanged(object sender, EventArgs e)
        {
            try
            {
                BackgroundStatistics_ = null;
                BitmapRegionSelector BitmapRegion_ = BitmapRegion;
                if (BitmapRegion_ != null)
                {
                    if (BitmapRegion_.Frame.IsEmpty)
                        BitmapRegion_.Frame = BitmapRegionDefault.Frame;
                    else
                        BitmapRegion_.Frame = BitmapRegion_.Frame.Restrict(Background_.Size.ToRectangle().ToRectangleF());
                }
                if (!Background_.IsEmpty)
                {
                    // When the option is on, a background without source info is matched against
                    // scanner headers whose pixel frame at the background's resolution equals the
                    // bitmap's full rectangle.
                    if (Background_.ImageContext.SourceInfo == null && IdFullScanBackgroundWithoutSourceInfo)
                    {
                        Rectangle Background_FullFrame = Background_.Size.ToRectangle();
                        PointF Resolution = Background_.ImageContext.ImageInfo.Resolution;
                        ScannerHeader [] ScannerHeaderS = ScannerHeaderColl.Query(scx => scx.FramePix(Resolution) == Background_FullFrame);
                        // Source info is assigned only for a unique match. Zero or several
                        // matching headers leave it null, so CorrectBackground keeps rejecting
                        // this background.
                        if (ScannerHeaderS.Length == 1)
                            Background_.ImageContext.SourceInfo = ScannerHeaderS[0].ToSourceInfo();
                    }
                }

                if (ContentChanged != null)
                    ContentChanged(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Exceptions are reported rather than rethrown, because this runs inside event
                // handlers and the property setter.
                ExceptionRequest("TreatmentObject_FilmBackground.Background_BitmapChanged: Exception updating background data.", ex);
            }
        }

        /// <summary>
        /// A change of frames invalidates the cached statistics, which depend on the region. The
        /// first frame is also relabeled as the validity region.
        /// </summary>
        private void Background_FramesChanged(object sender, EventArgs e)
        {
            BackgroundStatistics_ = null;
            if (Background.Frames.Length > 0)
            {
                Background.Frames[0].Text = "Validity Region";
            }
        }

        #endregion
    }
}
