using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Scan of blank films used to correct scanner effects.</summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Scan of blank films to correct for scanner effects.")]
    [DisplayName("Film background (multiple scans)")]
    public class TreatmentObject_FilmBackgroundMultipleBitmap : TreatmentObject,
                                                                ITreatmentObject_FilmBackground
    {
        #region Static members

        /// <summary>Static name of films.</summary>
        private const string txt_Film_Name = "Background scan";

        /// <summary>Signed icon identifying this treatment object class. To be specified in every concrete class derived. (<see cref="TreatmentObject.TO_Icon"/> for info about limitations of singed object).</summary>
        public static System.Drawing.Icon Icon { get { return Resources.Icons.PreDef.DocFilm; } }

        #endregion

        #region TreatmentObject film scan automatic management

        /// <summary>Default is true. If set to false, when a bitmap becomes empty no new empty bitmap is automatically added.</summary>
        private bool AutoAddEmptyBitmap = true;

        /// <summary>Identifies images without source (scanner) info and adds it automatically when the image fits the same pixel size as the background full scan.</summary>
        private bool IdFullScanImagesWithoutSourceInfo = false;

        /// <summary>Identifies full scan background without source info by identifying its full frame with 100% ResolutionFactor resolution with scanner header info.</summary>
        private bool IdFullScanBackgroundWithoutSourceInfo = false;

        /// <summary>Lock protecting the background data.</summary>
        private object DataLock = new object();

        /// <summary>Guards against reentrance while the film scans are being updated.</summary>
        private bool Film_BitmapChangedActive = false;

        #endregion

        #region Constructor

        /// <summary>Tpc_ processing default constructor.</summary>
        public TreatmentObject_FilmBackgroundMultipleBitmap()
        {
            // Initialize assigns through the setters, which replace nulls with new empty bitmaps
            // and connect events.
            Initialize();
        }

        /// <summary>Tpc_ processing copy constructor.</summary>
        public TreatmentObject_FilmBackgroundMultipleBitmap(TreatmentObject_FilmBackgroundMultipleBitmap From) : base(From)
        {
            // Default members are created first, then overwritten with clones of the source so
            // events connect to the new bitmaps.
            Initialize();
            // Members properly treated by Linq
            FilmScan       = From.FilmScan_.Convert(bmx => bmx.CloneSmart());
            // The assignment goes through the setter so the clone gets its name, event handler and
            // reset cache.
            Background = From.Background_.CloneSmart();
        }

        /// <summary>Called from constructors to initialize object and called by Clone.</summary>
        private void Initialize()
        {
            Background = null;
            FilmScan       = null;
            Dependence          = null;
        }

        #endregion

        #region Save/Open IRecurSerializable implementation

        /// <summary>Sets serialization object properties of the indicated serialization data  provider.</summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            //Actual serialization version
            prefix += "_";
            // Keys are prefix_1 for the base data, prefix_10 and prefix_11 for the members.
            // SetObjectData must read the same keys.
            const int Version = 1;
            base.GetObjectData(prefix + Version.ToString(), info, context);

            info.AddValue(prefix + 10.ToString(), IdFullScanImagesWithoutSourceInfo); //v.5.0.8490
            info.AddValue(prefix + 11.ToString(), Background_                 );
        }

        /// <summary>Sets object properties of the indicated serialization data  source.</summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            //Get serialized version (always the first value) and enable treatment for versions compatibility.
            prefix += "_";
            // The literal "1" must match Version in GetObjectData.
            base.SetObjectData(prefix + "1", info, context);

            IdFullScanImagesWithoutSourceInfo = info.GetBoolean(prefix + 10.ToString());
            // The stored bitmap is assigned into the existing Background, so its event connection
            // is kept.
            Background.AssignFrom(info.GetValue(prefix + 11.ToString(), typeof(BitmapManaged)) as BitmapManaged);

            // The bitmap list is rebuilt after loading so the database and UI see the restored
            // data.
            UpdateBitmapManagedArray();
        }

        #endregion

        #region IBitmapManagedArrayRef

        /// <summary>Updates the bitmaps managed by the object for database and UI.</summary>
        protected virtual void UpdateBitmapManagedArray()
        {
            // Respecting other linq members of the object
            BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(FilmScan_.Append(new BitmapManaged[] { Background_ }));
        }

        #endregion

        #region Composition

        /// <summary>Background film scans.</summary>
        private BitmapManaged[] FilmScan_;

        /// <summary>Gets or sets the backscattered Film.</summary>
        public BitmapManaged[] FilmScan
        {
            get { return FilmScan_; }
            // Handlers are removed from the old array before it is replaced, so old bitmaps stop
            // raising FilmScan_BitmapChanged.
            protected set
            {
                // Must have at least one bitmap for null or empty cases
                if (value == null) value = new BitmapManaged[] { BitmapManaged.New() };

                // Disconnect current bitmaps
                FilmScanDisconnect();

                // Identify new bitmap
                FilmScan_ = value;

                // Connect new bitmaps
                FilmScanConnect();

                // Update names
                FilmScan_.Iterate((bmx, ix) => bmx.Name = "Background scan #" + (ix + 1).ToString());

                // Update database and UI
                UpdateBitmapManagedArray();

                // Notify changes
                if (FilmScanChanged != null) FilmScanChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>Raised when changing backscattered Film.</summary>
        public event EventHandler FilmScanChanged;

        /// <summary>Bitmap managed containing the background information and related work data.</summary>
        private BitmapManaged Background_;

        /// <summary>Cached statistics of the background region.</summary>
        private ArrayOfAnyType<ColorChannel, ArrayStatistics> BackgroundStatistics_;

        /// <summary>Gets or sets the background.</summary>
        public BitmapManaged Background
        {
            get { return Background_; }
            set
            {
                // Back to empty assignment
                if (value == null) value = BitmapManaged.New();
                // A null value becomes a new empty bitmap, so Background_ is never null after
                // assignment.
                value.Name = txt_Film_Name;
                    
                // The handler is moved to the new bitmap under DataLock, and the cache is reset at
                // once by calling the change handler.
                lock (DataLock)
                {
                    // Perform disconnection / connection operations
                    if (Background_ != null) Background_.BitmapChanged -= Background_BitmapChanged;
                    Background_ = value;
                    if (Background_ != null) Background_.BitmapChanged += Background_BitmapChanged;

                    // Correct new background information on connection
                    Background_BitmapChanged(this, EventArgs.Empty);
                }

                // Update database and UI
                UpdateBitmapManagedArray();

                // Notify changes
                if (BackgroundChanged != null) BackgroundChanged(this, EventArgs.Empty);
                // ContentChanged is also raised inside Background_BitmapChanged, so assignment
                // notifies it twice.
                if (ContentChanged    != null) ContentChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>Raised when backscattered changed.</summary>
        public event EventHandler BackgroundChanged;

        #region Composition FilmScan utilities

        /// <summary>Connects bitmaps events.</summary>
        private void FilmScanConnect()
        {
            // Connect events
            if (FilmScan_ != null)
                for (int ix = 0; ix < FilmScan_.Length; ix++)
                    FilmScan_[ix].BitmapChanged += FilmScan_BitmapChanged;  //lint !e1551 No exception expected
        }

        /// <summary>Disconnects bitmaps events.</summary>
        private void FilmScanDisconnect()
        {
            // Disconnect events
            if (FilmScan_ != null)
                for (int ix = 0; ix < FilmScan_.Length; ix++)
                    FilmScan_[ix].BitmapChanged -= FilmScan_BitmapChanged;
        }

        #endregion

        #endregion

        #region Data utilities

        /// <summary>Gets the region of the background that can be compensated, in source coordinates.</summary>
        public Rectangle BitmapRegionCompensatable
        {
            get
            {
                // An empty background gives Rectangle.Empty.
                if (Background_.IsNullOrEmpty()) return Rectangle.Empty;
                else
                {
                    Rectangle region = Background_.Size.ToRectangle();
                    // A selected region replaces the full bitmap rectangle.
                    if (BitmapRegion != null) region = BitmapRegion.Frame.ToRectangle();
                    // The result is returned in source coordinates.
                    return Background_.ImageContext.ImageInfo.RectangleToSource(region);
                }
            }
        }

        /// <summary>Gets or sets the bitmap region of the background bitmap in the image pixel coordinates at the resolution of the background image.</summary>
        public BitmapRegionSelector BitmapRegion
        {
            get 
            {
                // The first frame of the background bitmap is the region; with no frames there is
                // none.
                if(Background_.Frames.Length > 0)
                    return Background_.Frames[0];
                else
                    return null;
            }
            private set
            {
                if (value == null)
                {
                    Background_.Frames = new BitmapRegionSelector[0];
                }
                else
                {
                    BitmapRegionSelector BitmapRegion = value;
                    // An empty region is stored as no frames, so the getter then returns null.
                    if(BitmapRegion.IsNullOrEmpty()) Background_.Frames = new BitmapRegionSelector[0];
                    else  
                        Background_.Frames = new BitmapRegionSelector[] { BitmapRegion };
                }
            }
        }

        /// <summary>Default bitmap region selection when no bitmap region can be identified automatically.</summary>
        private BitmapRegionSelector BitmapRegionDefault
        {
            get
            {
                // Without a background, the default frame stays Rectangle.Empty.
                BitmapRegionSelector BitmapRegionDefault = new BitmapRegionSelector() { Frame = Rectangle.Empty, Shape= BitmapRegionSelector.Shapes.Rectangle };
                if (Background_.IsNotNullOrEmpty())
                    BitmapRegionDefault.Frame = Background_.Size.ToRectangle().MiddleCenter().ToRectangle(Background_.Size.Deflate(0), ContentAlignment.MiddleCenter).ToRectangleF();
                return BitmapRegionDefault;
            }
        }

        #endregion

        #region BackgroundCorrection

        /// <summary>Applies background correction to a bitmap managed.</summary>
        public void CorrectBackground(BitmapManaged BitmapManaged)
        {
            // The whole correction runs under DataLock, the same lock the Background setter holds
            // while swapping bitmaps and resetting the cache.
            lock (DataLock) 
            {
                IBitmap64 background = Background.Bitmap64;
                bool need_adjusting = false;

                // Guard backgroud compensation
                // Global backgroud bitmap is source identified
                if (Background.IsEmpty)
                {
                    // Each failed guard clears the target bitmap, so an uncorrected image is never
                    // returned as if it had been corrected.
                    ExceptionRequest("TreatmentObject_FilmBackgroundMultipleBitmap: TreatmentObject_FilmBackgroundMultipleBitmap: Background bitmap '" + Background.Name + "' does not contain source information and cannot be used for background compenstion.");
                    BitmapManaged.BitmapClear();
                    return;
                }
                // Backgroud bitmap has source info
                if (Background.ImageContext == null)
                {
                    ExceptionRequest("TreatmentObject_FilmBackgroundMultipleBitmap: Bitmap '" + Background.Name + "' does not have image information attached.");
                    BitmapManaged.BitmapClear();
                    return;
                }
                // Bitmap to be compensated has source info
                if (BitmapManaged.ImageContext == null)
                {
                    ExceptionRequest("TreatmentObject_FilmBackgroundMultipleBitmap: Bitmap '" + BitmapManaged.Name + "' does not have image information attached.");
                    BitmapManaged.BitmapClear();
                    return;
                }

                // Global backgroud bitmap is source identified
                if (!Background.ImageContext.SourceInfo.IsNotNullAndValid())
                {
                    ExceptionRequest("TreatmentObject_FilmBackgroundMultipleBitmap: Bitmap '" + Background.Name + "' does not have valid source information attached and cannot be used for background compenstion.");
                    BitmapManaged.BitmapClear();
                    return;
                }
                // Source is unidentified but image has full scanner size => adapt, otherwise the source must match
                if (BitmapManaged.ImageContext.SourceInfo.IsNullOrEmpty() && IdFullScanImagesWithoutSourceInfo)
                {
                    // Guard sized equal to scanner size pixels
                    if (Background_.ImageContext.SourceFullFrame.Size != BitmapManaged.Size)
                    {
                        ExceptionRequest("TreatmentObject_FilmBackgroundMultipleBitmap: Bitmap '" + BitmapManaged.Name + "' has no source info and its size " + BitmapManaged.Size.ToString() + " is different from backgrounds full size scan (" + Background_.ImageContext.SourceFullFrame.Size.ToString() + "), bitmap cannot be compensated.");
                        BitmapManaged.BitmapClear();
                        return;
                    }
                    // Guard resolution the same
                    if(!Background_.ImageContext.ImageInfo.Resolution.SameAs(BitmapManaged.ImageContext.ImageInfo.Resolution, -3f))
                    {
                        ExceptionRequest("TreatmentObject_FilmBackgroundMultipleBitmap: Bitmap '" + BitmapManaged.Name + "' has no source info and its resolution " + ToStringConverter_Resolution(BitmapManaged.ImageContext.ImageInfo.Resolution, UnitSystem.Default) + " is different from backgrounds resolution "+ ToStringConverter_Resolution(Background_.ImageContext.ImageInfo.Resolution, UnitSystem.Default) + ", bitmap cannot be compensated.");
                        BitmapManaged.BitmapClear();
                        return;
                    }
                    // Without source info, the whole target bitmap is taken as its frame because
                    // its size already matches the background full scan.
                    need_adjusting = true;
                }
                else if (!Object.Equals(BitmapManaged.ImageContext.SourceInfo, Background_.ImageContext.SourceInfo))
                {
                    ExceptionRequest("TreatmentObject_FilmBackgroundMultipleBitmap: Bitmap '" + BitmapManaged.Name + "' source is different from background source, bitmap cannot be compensated.");
                    BitmapManaged.BitmapClear();
                    return;
                }

                // Background statistics identified by its BitmapRegion or by the whole image
                BitmapRegionSelector BitmapRegion_ = this.BitmapRegion;
                // With no region selected, the statistics cover the whole background bitmap.
                if(BitmapRegion_ == null) BitmapRegion_ = new BitmapRegionSelector() { Frame = Background_.Size.ToSizeF().ToRectangleF() };
                RectangleF BitmapRegion_Frame = BitmapRegion_.Frame.Normalize();
                ArrayOfAnyType<ColorChannel, ArrayStatistics> ProcessStatistics = BackgroundStatistics_;
                if (ProcessStatistics == null)
                {
                    if (BitmapRegion_.Shape.IsRectangular())
                        ProcessStatistics = background.Statistics(BitmapRegion_Frame.ToRectangle());
                    else 
                    {
                        Func<PointF, RectangleF, bool> BitmapRegion_InSelector = BitmapRegion_.InSelector;
                        // For non-rectangular shapes, each pixel of the bounding frame is counted
                        // only if the selector accepts it.
                        ProcessStatistics = background.Statistics(BitmapRegion_Frame.ToRectangle(), (iXx, iYx) => BitmapRegion_InSelector(new PointF((float)iXx, (float)iYx), BitmapRegion_Frame));
                    }
                    // The statistics are cached here and reset to null in
                    // Background_BitmapChanged, so they are recomputed only after the background
                    // changes.
                    BackgroundStatistics_ = ProcessStatistics;
                }

                // Global image area
                Rectangle Background_frame_RC = this.Background.Frame;
                Rectangle BitmapManaged_frame_RC = Rectangle.Empty;
                if (need_adjusting) BitmapManaged_frame_RC = BitmapManaged.Size.ToRectangle();
                else                BitmapManaged_frame_RC = BitmapManaged.Frame;
                // The corrected area is the overlap of the background frame and the target frame,
                // in source coordinates. Target pixels outside it are not scaled.
                Rectangle RC_nocorrect = Background_frame_RC.Restrict(BitmapManaged_frame_RC).Normalize();

                // Common area of the backgroud and the bitmap to be corrected is specified and traverses in pixel coordinates, both at its resolutions
                Rectangle Src_I_RC = this.Background.ImageContext.ImageInfo.RectangleToImage(RC_nocorrect).ToIndexRectangle();
                // The destination rectangle is converted to image pixels at the target resolution.
                Rectangle Dst_I_RC = BitmapManaged.ImageContext.ImageInfo.RectangleToImage(RC_nocorrect);
                IBitmap64 dst = BitmapManaged.Bitmap64Get(Dst_I_RC.Normalize());
                // The destination bitmap holds only the extracted sub-area, so the rectangle is
                // shifted to start at its own origin before indexing.
                Dst_I_RC = Dst_I_RC.Shift(Dst_I_RC.Normalize().TopLeft().Negative()).ToIndexRectangle();

                // Traverse pixels identifies by the used rectangle minus the top correction
                int NX = RC_nocorrect.Height;
                int NY = RC_nocorrect.Width;
                int Ix_src = Src_I_RC.Top;
                int Ix_dst = Dst_I_RC.Top;

                // Traversing increments
                int Ix_dst_left = -1;
                // The step per row or column is the sign of the rectangle extent, so a negative
                // extent is traversed backwards and a zero extent gives a zero step.
                int Ix_TS = Math.Sign(Src_I_RC.Height);
                int Ix_LS = Math.Sign(Src_I_RC.Width );
                int Ix_TT = Math.Sign(Dst_I_RC.Height);
                int Ix_LT = Math.Sign(Dst_I_RC.Width );

                // Height and Width are the same in backgrounds and bitmap when need_adjusting = true
                float Ratio_R = (float)(ProcessStatistics[ColorChannel.Red].Ave * Color64.ColorChannelMax);
                float Ratio_G = (float)(ProcessStatistics[ColorChannel.Green].Ave * Color64.ColorChannelMax);
                float Ratio_B = (float)(ProcessStatistics[ColorChannel.Blue] .Ave * Color64.ColorChannelMax);
                Color64 clr = Color64.Empty;
                for (int ix = 0; ix < NX; ix++)
                {
                    int Ix_left = Src_I_RC.Left;
                    Ix_dst_left = Dst_I_RC.Left;
                    for (int iy = 0; iy < NY; iy++)
                    {
                        clr = background[Ix_left, Ix_src];
                        dst[Ix_dst_left, Ix_dst] = dst[Ix_dst_left, Ix_dst].Scale(
                            Ratio_R / clr.R,
                            Ratio_G / clr.G,
                            Ratio_B / clr.B
                        );
                        
                        // Next column
                        Ix_left     += Ix_LS;
                        Ix_dst_left += Ix_LT;
                    }
                    // Next row
                    Ix_src          += Ix_TS;
                    Ix_dst += Ix_TT;
                }
                // Assign the image context of the compensated region
                ImageContext imageContext = BitmapManaged.ImageContext.Clone() as ImageContext;
                imageContext.ImageInfo.Frame = RC_nocorrect;
                // The ReadOnly flag is lifted only for the copy and then set back to its previous
                // value.
                bool ReadOnly = BitmapManaged.ReadOnly;
                BitmapManaged.ReadOnly = false;
                BitmapManaged.CopyFrom(dst, imageContext);
                BitmapManaged.ReadOnly = ReadOnly;
            }
        }

        /// <summary>Checks if the film background is applicable to source info.</summary>
        public bool ApplicableToSource(SourceInfo SourceInfo)
        {
            // A background that is empty or has invalid source info never applies.
            if (Background_.IsNullOrEmpty()) return false;
            if (Background_.ImageContext.SourceInfo.IsNullOrNotValid()) return false;
            // Otherwise the result depends on equality with the given source info, the same test
            // that CorrectBackground applies.
            return Background_.ImageContext.SourceInfo.Equals(SourceInfo);
        }

        #endregion

        #region TreatmentObjectUI members
        #region IContextMenuStripItemsRef

        /// <summary>Defines the collection of menu items displayed in the scalar property propertyGrid item when clicking with the mouse menu button over this object.</summary>
        public System.Windows.Forms.ToolStripItem[] ContextMenuStripItems(System.Windows.Forms.ToolStripItem sender)
        {
            ToolStripItem[] ContextMenuStripItems = new ToolStripItem[0];

            // Sub-menu for background options
            ToolStripMenuItem background = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Settings1.ToBitmap(ToolStripMenuItemIconSize), "Background options");

            // Background full scan sizes
            Size Background_fullSourceSize = Size.Empty;
            PointF Background_resolution = PointF.Empty;
            // Sizes stay empty when there is no background or image context, and the tooltip then
            // omits them.
            if (Background_.IsNotNullOrEmpty() && Background_.ImageContext != null)
            {
                Background_fullSourceSize = Background_.ImageContext.SourceFullFrame.Size;
                Background_resolution = Background_.ImageContext.ImageInfo.Resolution;
            }
            // Full scan identification of images without source information with the same full scan pixels
            ToolStripMenuItem IdFullScanImagesWithoutSourceInfo_mnu = BaseControl.ToolStripMenuItemNew("Identify full scan images without source info",
                (ss, ee) => IdFullScanImagesWithoutSourceInfo = !IdFullScanImagesWithoutSourceInfo,
                IdFullScanImagesWithoutSourceInfo);
            IdFullScanImagesWithoutSourceInfo_mnu.ToolTipText = "Images without source (scanner) info are accepted for compensation\nwhen its pixel size is the same as the full scanner area and\nscanner and image resolutions are the same.\nSelected: "
                + "Decline images without source info".If(!IdFullScanImagesWithoutSourceInfo)
                + "Compensate full scann images without source info".If(IdFullScanImagesWithoutSourceInfo)
                + ("\nFull scan size: " + Background_fullSourceSize.ToString() + " (" + ToStringConverter_Resolution(Background_resolution, UnitSystem.Default) + ")").If(IdFullScanImagesWithoutSourceInfo && Background_fullSourceSize != Size.Empty && !Background_resolution.IsEmpty);
            background.DropDownItems.Add(IdFullScanImagesWithoutSourceInfo_mnu);

            // Backgroud compensations with full scan - full resolution
            ToolStripMenuItem IdFullScanBackgroundWithoutSourceInfo_mnu = BaseControl.ToolStripMenuItemNew("Identify full scan background without source info",
                (ss, ee) => IdFullScanBackgroundWithoutSourceInfo = !IdFullScanBackgroundWithoutSourceInfo,
                IdFullScanBackgroundWithoutSourceInfo);
            IdFullScanBackgroundWithoutSourceInfo_mnu.ToolTipText = "Background source (scanner) info is identified by full scan pixel size at background resolution.\nSelected: " + "Off".If(!IdFullScanBackgroundWithoutSourceInfo) + "Identify source info".If(IdFullScanBackgroundWithoutSourceInfo);
            background.DropDownItems.Add(IdFullScanBackgroundWithoutSourceInfo_mnu);

            ContextMenuStripItems = ContextMenuStripItems.Append(new ToolStripItem[] { background });
            return ContextMenuStripItems;
        }

        /// <summary>Converts the indicated resolution in the indicated unitSystem into a string, ej 100 dpi .</summary>
        private static string ToStringConverter_Resolution(PointF Resolution, IUnitSystem UnitSystem)
        {
            IUnit      unit   = UnitSystem[UnitId.Resolution];
            // The resolution is read as dpi and converted to the unit system's standard unit.
            IUnitCast  source = unit["dpi"];
            IUnitCast  dest   = unit.Standard;

            double x = source.ToSI(Resolution.X);
            double y = source.ToSI(Resolution.Y);

            // Equal X and Y resolutions give a single value; otherwise both are shown as a pair.
            if (Resolution.X == Resolution.Y) return Unit.UnitStringFromSI(x, dest);
            else
            {
                return "( " + dest.FromSI(x).ToString(dest.Format) + " , " + dest.FromSI(y).ToString(dest.Format) + " ) " + dest.ShortName;
            }
        }
        #endregion
        #endregion

        #region Validation
        /// <summary>Guard property to know if the object can be used in a treatment.</summary>
        public override bool IsValid { get { return Background_.IsNotNullOrEmpty(); } }

        #endregion Validation

        #region IChangeable members

        /// <summary>Event raised when something changes.</summary>
        public override event EventHandler ContentChanged;
        #endregion

        #region ICloneable members

        /// <summary>Clones the object.</summary>
        public override object Clone() { return new TreatmentObject_FilmBackgroundMultipleBitmap(this); }
        #endregion

        #region Event handlers
        /// <summary>Event raised when Background bitmap changes.</summary>
        private void Background_BitmapChanged(object sender, EventArgs e)
        {
            try
            {
                // Nullify cached backgroud statistics
                BackgroundStatistics_ = null;
                                                                        
                // Validate regions (should not be necessary but handled in old versions of the programs)
                BitmapRegionSelector BitmapRegion_ = BitmapRegion;
                if (BitmapRegion_ != null)
                {
                    // An empty frame gets the default; otherwise the frame is clipped to the
                    // background bounds.
                    if (BitmapRegion_.Frame.IsEmpty) BitmapRegion_.Frame = BitmapRegionDefault.Frame;
                    else                             BitmapRegion_.Frame = BitmapRegion_.Frame.Restrict(Background_.Size.ToRectangle().ToRectangleF());
                }

                // Validate scanner size recognition, this allows proper processing from old databases (5.0.8796)
                if (!Background_.IsEmpty)
                {
                    // Source info is filled in only when it is missing and the option is on.
                    if (Background_.ImageContext.SourceInfo == null && IdFullScanBackgroundWithoutSourceInfo)
                    {
                        // Background image without source has to be identified by its full resolution size (by a known scanner brand configuration)
                        Rectangle Background_FullFrame = Background_.Size.ToRectangle();
                        PointF Resolution = Background_.ImageContext.ImageInfo.Resolution;
                        // A scanner is matched when its frame in pixels at this resolution equals
                        // the bitmap size.
                        ScannerHeader[] headers = ScannerHeaderColl.Query(scx => scx.FramePix(Resolution) == Background_FullFrame);
                        // Only a single unambiguous match is used; none or several leave the
                        // source info null.
                        if(headers.Length == 1) Background_.ImageContext.SourceInfo = headers[0].ToSourceInfo();
                    }
                }

                // Notify changes
                if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
            }
            catch (Exception e_found)
            {
                // Exceptions are reported through ExceptionRequest and are not rethrown to the
                // event source.
                ExceptionRequest("TreatmentObject_FilmBackgroundMultipleBitmap.Background_BitmapChanged: Exception updating background data.", e_found); //lint !e668
            }
            
        }

        /// <summary>Event raised when FilmScan bitmap changes.</summary>
        private void FilmScan_BitmapChanged(object sender, EventArgs args)
        {
            // Assigning FilmScan below may raise further BitmapChanged events, and this flag stops
            // them from re-entering.
            if (Film_BitmapChangedActive) return; else try
            {
                Film_BitmapChangedActive = true;

                // The rule kept here is exactly one empty scan, placed last, as the slot for
                // adding a new one in the UI.
                switch (FilmScan_.Count(bmx => bmx.IsEmpty))
                {
                    case 0:
                        // Add empty annoucement in UI when active
                        if (AutoAddEmptyBitmap)
                        {
                            BitmapManaged new_BitmapManaged = BitmapManaged.New();
                            // Empty scans are dropped and one new empty bitmap is appended. The
                            // setter renames all scans and reconnects their events.
                            FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(new BitmapManaged[] { new_BitmapManaged });
                        }
                        break;
                    case 1:
                        // OK nothing to do, format is fine
                        break;
                    default:
                        // Once filled remove empty annoucement in UI when active
                        BitmapManaged empty = FilmScan_.First(bmx => bmx.IsEmpty);
                        // With several empty scans, the first one is kept as the single trailing
                        // empty slot.
                        FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(new BitmapManaged[] { empty });
                        break;
                }
            }
            catch (Exception e_found)
            {
                ExceptionRequest("TreatmentObject_FilmBackgroundMultipleBitmap.FilmScan_BitmapChanged: Exception managing bitmaps.", e_found); //lint !e668
            }
            finally
            {
                // The flag is reset even after an exception, so later changes are still handled.
                Film_BitmapChangedActive = false;
            }
        }
        #endregion
    }
}
