/*
 * Builds the dose-to-plan comparison report from a plan and a registered dose map set through
 * Assign, a case header taken from TreatmentCase, and report parameters that persist through
 * GetObjectData and SetObjectData. Create copies the inputs and the mapping in force into locals.
 * It then walks the selected report items in enumeration order and queues a caption and a drawing
 * function for each, taking the content size. Most items are drawn by a comparer control of the
 * matching type through DrawControl, with one of eleven settings blocks. The overlay uses the
 * registration view instead, and the profiles get a path built from the plan. The queued images
 * and the header lines go to CreatePages, and parameter setters set DataChanged only when a value
 * really changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Lays out the dose-to-plan comparison report: the case header and the comparison charts and
    /// maps of the plan against the registered dose map, drawn by the comparison controls with the
    /// settings copied into the memory blocks and the chosen comparison mapping.
    /// </summary>
    [DisplayName("Dose to plan comparison report")]
    [Description("QA report of a measured dose map against the treatment plan: histogram, iso maps and lines, profiles, overlay, area histogram and passing rate dependency.")]
    [DisplayIcon("DocReport")]
    public class DoseToPlanComparisonDocumentor : DocumentorBase, IDoseToPlanComparisonDocumentor, IDoseToPlanComparisonDocumentorParameter
    {
        /// <summary>
        /// Written under key 1 of the stream and read back by SetObjectData.
        /// </summary>
        private const int ClassVersion = 0;

        const string txt_Title = "Dose to plan comparison";

        #region constructor

        public DoseToPlanComparisonDocumentor()
        {
        }

        #endregion constructor

        #region IRecurSerializable

        /// <summary>
        /// Writes the parameters under keys built from the prefix, an underscore and a running
        /// number, with key 0 handed to the base class as its own prefix. The plan, dose maps,
        /// coordinate system and TreatmentCase are not written, so they must be set again after
        /// loading. Report items are stored as plain ints.
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // For a prefix "Doc" the keys are "Doc_0" for the base class and "Doc_1" to "Doc_9"
            // for the values below. SetObjectData reads by the same numbers, so renumbering here
            // breaks reading of stored reports.
            prefix += "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), ClassVersion);
            info.AddValue(prefix + 2.ToString(), Mem_);
            info.AddValue(prefix + 3.ToString(), DocumentImages_.ToArray().Select(dix => (int)dix).ToArray());
            info.AddValue(prefix + 4.ToString(), BitmapComparerMapping_);
            info.AddValue(prefix + 5.ToString(), BitmapComparerMappingsAvailable_);
            info.AddValue(prefix + 6.ToString(), BitmapComparerMappingIndexSelected_);
            info.AddValue(prefix + 7.ToString(), (int)Colors_);
            info.AddValue(prefix + 8.ToString(), SuppressChartTitle_);
            info.AddValue(prefix + 9.ToString(), SuppressChartAxisTitle_);
        }

        /// <summary>
        /// Reads the keys in the numbering of GetObjectData. Values read with an as cast fall back
        /// to an empty default when the stored object has another type, while the ints and bools
        /// are taken as stored.
        /// </summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            int classVersion = info.GetInt32(prefix + 1.ToString());
            byte[][] Mem = info.GetValue(prefix + 2.ToString(), typeof(byte[][])) as byte[][];
            // A stored array of any length other than MemLength is dropped for a fresh empty one,
            // not padded, so the indexes 0 to 10 used by MemGet stay in range. For example, a
            // stored array of 10 blocks loses all 10.
            Mem_ = Mem != null && Mem.Length == MemLength ? Mem : new byte[MemLength][];
            int[] DocumentImages = info.GetValue(prefix + 3.ToString(), typeof(int[])) as int[] ?? new int[0];
            DocumentImages_ = new EnumSet<DoseToPlanComparisonDocumentImages>(DocumentImages.Select(ix => (DoseToPlanComparisonDocumentImages)ix).ToArray());
            // The selected index below is restored without checking it against this array;
            // BitmapComparerMappingUsed falls back to this mapping when the index does not fit.
            BitmapComparerMapping_ = info.GetValue(prefix + 4.ToString(), typeof(IBitmapComparerMapping)) as IBitmapComparerMapping;
            BitmapComparerMappingsAvailable_ = info.GetValue(prefix + 5.ToString(), typeof(IBitmapComparerMapping[])) as IBitmapComparerMapping[] ?? new IBitmapComparerMapping[0];
            BitmapComparerMappingIndexSelected_ = info.GetInt32(prefix + 6.ToString());
            Colors_ = (ColorsRGB)info.GetInt32(prefix + 7.ToString());
            SuppressChartTitle_ = info.GetBoolean(prefix + 8.ToString());
            SuppressChartAxisTitle_ = info.GetBoolean(prefix + 9.ToString());
            // The fields are set directly, which skips the setters and
            // BitmapComparerMappingChanged; clearing DataChanged afterwards marks the loaded state
            // as unmodified.
            DataChanged = false;
        }

        #endregion IRecurSerializable

        #region data

        /// <summary>
        /// Inputs of the report, held in memory only and never serialized.
        /// </summary>
        BitmapManaged Plan_;
        BitmapManaged DoseMapRegistered_;
        BitmapManaged DoseMapUnregistered_;
        CoordinateSystemF CoordinateSystem_;

        /// <summary>Plan and dose maps to compare; set together by <see cref="Assign"/>.</summary>
        public BitmapManaged Plan { get { return Plan_; } }

        public BitmapManaged DoseMapRegistered { get { return DoseMapRegistered_; } }

        public BitmapManaged DoseMapUnregistered { get { return DoseMapUnregistered_; } }

        public CoordinateSystemF CoordinateSystem { get { return CoordinateSystem_; } }

        /// <summary>
        /// Sets the plan, the registered and unregistered dose maps and the registration
        /// together; this is no parameter change.
        /// </summary>
        public void Assign(BitmapManaged Plan, BitmapManaged DoseMapRegistered, BitmapManaged DoseMapUnregistered, CoordinateSystemF CoordinateSystem)
        {
            Plan_ = Plan;
            DoseMapRegistered_ = DoseMapRegistered;
            DoseMapUnregistered_ = DoseMapUnregistered;
            CoordinateSystem_ = CoordinateSystem;
        }

        /// <summary>Case whose header is printed on the pages.</summary>
        public ITreatmentCase TreatmentCase { get; set; }

        #endregion data

        #region IBitmapComparerMappingRef

        IBitmapComparerMapping BitmapComparerMapping_;

        /// <summary>
        /// Comparison mapping of the treatment object, used for the images when no mapping of
        /// <see cref="BitmapComparerMappingsAvailable"/> is selected.
        /// </summary>
        public IBitmapComparerMapping BitmapComparerMapping
        {
            get { return BitmapComparerMapping_; }
            set
            {
                // Reference comparison: assigning the mapping already held raises no event and
                // leaves DataChanged as it is.
                if (BitmapComparerMapping_ == value) return;
                BitmapComparerMapping_ = value;
                DataChanged = true;
                // Raised after the field and DataChanged are updated, so handlers read the new
                // mapping.
                BitmapComparerMappingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler BitmapComparerMappingChanged;

        #endregion IBitmapComparerMappingRef

        #region IDoseToPlanComparisonDocumentorMem

        /// <summary>
        /// Number of settings blocks, one per index 0 to 10 of the Mem properties below;
        /// SetObjectData rejects stored arrays of any other length.
        /// </summary>
        const int MemLength = 11;

        /// <summary>One settings block per comparison view, in the order of the properties below.</summary>
        byte[][] Mem_ = new byte[MemLength][];

        /// <summary>
        /// Returns the stored array itself; null means no settings were kept for that view.
        /// </summary>
        byte[] MemGet(int Index) { return Mem_[Index]; }

        /// <summary>
        /// MemAssign gets the array element by reference, so it can replace the block inside Mem_
        /// directly.
        /// </summary>
        void MemSet(int Index, byte[] value) { MemAssign(ref Mem_[Index], value); }

        /// <summary>
        /// Each index is also the position in the serialized array, so moving an index mixes up the
        /// settings of stored reports.
        /// </summary>
        public byte[] BitmapManagedRegistrationWinCtrlMem { get { return MemGet(0); } set { MemSet(0, value); } }
        public byte[] BitmapManagedComparerPassingRateVsParameterWinCtrlMem { get { return MemGet(1); } set { MemSet(1, value); } }
        public byte[] BitmapManagedComparerSensitivityWinCtrlMem { get { return MemGet(2); } set { MemSet(2, value); } }
        public byte[] BitmapManagedComparerNoiseWinCtrlMem { get { return MemGet(3); } set { MemSet(3, value); } }
        public byte[] BitmapManagedComparerAreaHistogramWinCtrlMem { get { return MemGet(4); } set { MemSet(4, value); } }
        public byte[] BitmapManagedComparerHistogramWinCtrlMem { get { return MemGet(5); } set { MemSet(5, value); } }
        public byte[] BitmapManagedComparerIsoLinesWinCtrlMem { get { return MemGet(6); } set { MemSet(6, value); } }
        public byte[] BitmapManagedComparerIsoMapWinCtrlMem { get { return MemGet(7); } set { MemSet(7, value); } }
        public byte[] BitmapManagedComparerSurface3DWinCtrlMem { get { return MemGet(8); } set { MemSet(8, value); } }
        public byte[] BitmapManagedComparerProfileWinCtrlMem { get { return MemGet(9); } set { MemSet(9, value); } }
        /// <summary>
        /// Index 10 holds a serialized BitmapPathSelector, read by ProfilePath for the user-defined
        /// profile, rather than the settings of a control.
        /// </summary>
        public byte[] BitmapPathSelectorMem { get { return MemGet(10); } set { MemSet(10, value); } }

        #endregion IDoseToPlanComparisonDocumentorMem

        #region IDoseToPlanComparisonDocumentorParameter

        /// <summary>
        /// Starts empty, not null, so the Length check in BitmapComparerMappingUsed needs no null
        /// test.
        /// </summary>
        IBitmapComparerMapping[] BitmapComparerMappingsAvailable_ = new IBitmapComparerMapping[0];

        /// <summary>Mappings offered for the images; null is kept as an empty array.</summary>
        public IBitmapComparerMapping[] BitmapComparerMappingsAvailable
        {
            get { return BitmapComparerMappingsAvailable_; }
            set
            {
                // Null becomes an empty array before the compare, so SequenceEqual never gets
                // null. The compare goes element by element: a new array holding the same mappings
                // in the same order counts as no change, and the old array is kept.
                if (value == null) value = new IBitmapComparerMapping[0];
                if (value.SequenceEqual(BitmapComparerMappingsAvailable_)) return;
                BitmapComparerMappingsAvailable_ = value;
                DataChanged = true;
            }
        }

        /// <summary>
        /// Any value is accepted, also one out of range; changing BitmapComparerMappingsAvailable
        /// does not reset it.
        /// </summary>
        int BitmapComparerMappingIndexSelected_ = -1;

        /// <summary>Index into BitmapComparerMappingsAvailable of the mapping used for the images; -1 for none.</summary>
        public int BitmapComparerMappingIndexSelected
        {
            get { return BitmapComparerMappingIndexSelected_; }
            set
            {
                if (BitmapComparerMappingIndexSelected_ == value) return;
                BitmapComparerMappingIndexSelected_ = value;
                DataChanged = true;
            }
        }

        /// <summary>
        /// Serialized as an int under key 7.
        /// </summary>
        ColorsRGB Colors_ = ColorsRGB.RGB;

        /// <summary>Colour channels compared in the images.</summary>
        public ColorsRGB Colors
        {
            get { return Colors_; }
            set
            {
                if (Colors_ == value) return;
                Colors_ = value;
                DataChanged = true;
            }
        }

        /// <summary>
        /// Serialized as an array of ints under key 3.
        /// </summary>
        EnumSet<DoseToPlanComparisonDocumentImages> DocumentImages_ = DocumentImagesAll<DoseToPlanComparisonDocumentImages>();

        /// <summary>Report items; all of them by default.</summary>
        public EnumSet<DoseToPlanComparisonDocumentImages> DocumentImages
        {
            get { return DocumentImages_; }
            set { DocumentImagesAssign(ref DocumentImages_, value); }
        }

        bool SuppressChartTitle_ = false;

        /// <summary>True leaves out the title above each chart of the report.</summary>
        public bool SuppressChartTitle
        {
            get { return SuppressChartTitle_; }
            set
            {
                if (SuppressChartTitle_ == value) return;
                SuppressChartTitle_ = value;
                DataChanged = true;
            }
        }

        bool SuppressChartAxisTitle_ = false;

        /// <summary>True hides the axis titles of the charts of the report.</summary>
        public bool SuppressChartAxisTitle
        {
            get { return SuppressChartAxisTitle_; }
            set
            {
                if (SuppressChartAxisTitle_ == value) return;
                SuppressChartAxisTitle_ = value;
                DataChanged = true;
            }
        }

        #endregion IDoseToPlanComparisonDocumentorParameter

        #region ParameterPanel

        protected override BaseControl ParameterPanelNew()
        {
            return new DoseToPlanComparisonDocumentorParameterWinCtrl(this);
        }

        #endregion ParameterPanel

        #region IDocumentGenerator

        /// <summary>
        /// Mapping used for the images: the selected one of BitmapComparerMappingsAvailable, else
        /// the mapping of the treatment object.
        /// </summary>
        IBitmapComparerMapping BitmapComparerMappingUsed
        {
            get
            {
                // With three mappings available and index 1, the second mapping is used. An index
                // of 3 or -1, or a null entry at index 1, gives BitmapComparerMapping_ instead,
                // which may itself be null.
                int Index = BitmapComparerMappingIndexSelected_;
                return Index >= 0 && Index < BitmapComparerMappingsAvailable_.Length && BitmapComparerMappingsAvailable_[Index] != null
                    ? BitmapComparerMappingsAvailable_[Index] : BitmapComparerMapping_;
            }
        }

        /// <summary>
        /// Writes the report pages of the chosen items, in the order of
        /// DoseToPlanComparisonDocumentImages.
        /// </summary>
        public void Create(DocumentWriter DocumentWriter, object Argument)
        {
            // The fields are copied into locals that the drawing functions capture. The images of
            // this call keep these inputs even if Assign runs again before the functions are
            // invoked.
            BitmapManaged Plan = Plan_, Dose = DoseMapRegistered_;
            CoordinateSystemF CoordinateSystem = CoordinateSystem_;
            IBitmapComparerMapping Mapping = BitmapComparerMappingUsed;
            ColorsRGB Colors = Colors_;
            // Inverted here so it can be assigned directly to ChartAxisTitleVisible of each
            // control.
            bool ShowAxisTitle = !SuppressChartAxisTitle_;

            var Images = new List<(string Caption, Func<Size, Bitmap> Draw)>();
            // The caption is null when chart titles are suppressed. The flag is read when an item
            // is added, not when it is drawn.
            Action<string, Func<Size, Bitmap>> Add = (Caption, Draw) => Images.Add(DocumentImage(SuppressChartTitle_ ? null : Caption, Draw));

            // A comparison chart or map, drawn by its comparer control with the chosen mapping.
            Func<Size, Bitmap> Comparer<T>(byte[] Mem, Action<T> Configure = null) where T : BitmapManagedComparerBaseWinCtrl, new()
            {
                // Axis titles, colours and the item-specific setup are applied before Assign, and
                // UpdateDataNow is called last, after every input is set. The settings block is
                // the one passed in when this function was built.
                return sx => DrawControl<T>(Mem, sx, cx =>
                {
                    cx.ChartAxisTitleVisible = ShowAxisTitle;
                    cx.Colors = Colors;
                    // Optional; only the profile items use it, to set the path before Assign.
                    Configure?.Invoke(cx);
                    cx.Assign(Plan, Dose, CoordinateSystem, Mapping);
                    cx.UpdateDataNow();
                });
            }

            foreach (DoseToPlanComparisonDocumentImages Item in DocumentImagesOrdered(DocumentImages_))
            {
                switch (Item)
                {
                    case DoseToPlanComparisonDocumentImages.Histogram:
                        Add(Item.DisplayName(), Comparer<BitmapManagedComparerHistogramWinCtrl>(BitmapManagedComparerHistogramWinCtrlMem));
                        break;

                    case DoseToPlanComparisonDocumentImages.IsoMap:
                        Add(Item.DisplayName(), Comparer<BitmapManagedComparerIsoMapWinCtrl>(BitmapManagedComparerIsoMapWinCtrlMem));
                        break;

                    case DoseToPlanComparisonDocumentImages.IsoLines:
                        Add(Item.DisplayName(), Comparer<BitmapManagedComparerIsoLinesWinCtrl>(BitmapManagedComparerIsoLinesWinCtrlMem));
                        break;

                    // All three profile kinds share one control type and one settings block; they
                    // differ only in the path set through Configure.
                    case DoseToPlanComparisonDocumentImages.ProfileIsoCenterHorizontal:
                    case DoseToPlanComparisonDocumentImages.ProfileIsoCenterVertical:
                    case DoseToPlanComparisonDocumentImages.ProfileUserDefined:
                        {
                            // The lambda captures this local. ProfilePath runs only when the image
                            // is drawn, so it reads BitmapPathSelectorMem at that time.
                            DoseToPlanComparisonDocumentImages ItemProfile = Item;
                            Add(Item.DisplayName(), Comparer<BitmapManagedComparerProfileWinCtrl>(BitmapManagedComparerProfileWinCtrlMem, cx => cx.BitmapPathSelector = ProfilePath(ItemProfile, Plan)));
                        }
                        break;

                    case DoseToPlanComparisonDocumentImages.PlanDoseMapOverlayImage:
                        // Drawn outside the comparer helper, so no mapping, colour or axis-title
                        // setting is applied to the overlay.
                        Add(Item.DisplayName(), sx => DrawOverlay(sx, Plan, Dose));
                        break;

                    case DoseToPlanComparisonDocumentImages.AreaHistogram:
                        Add(Item.DisplayName(), Comparer<BitmapManagedComparerAreaHistogramWinCtrl>(BitmapManagedComparerAreaHistogramWinCtrlMem));
                        break;

                    case DoseToPlanComparisonDocumentImages.PassRateDependency:
                        Add(Item.DisplayName(), Comparer<BitmapManagedComparerPassingRateVsParameterWinCtrl>(BitmapManagedComparerPassingRateVsParameterWinCtrlMem));
                        break;
                }
            }

            // The header uses the same mapping as the images, so the printed comparison name
            // matches them; this report passes no tables.
            CreatePages(DocumentWriter, txt_Title, HeaderLines(Mapping), null, Images);
        }

        /// <summary>
        /// Plan with the dose map laid over it, drawn by the registration view with its settings
        /// block: the registered dose map, projected with the registration in force.
        /// </summary>
        Bitmap DrawOverlay(Size ContentSize, BitmapManaged Plan, BitmapManaged DoseRegistered)
        {
            byte[] Mem = BitmapManagedRegistrationWinCtrlMem;
            // A missing block, or one that does not deserialize to a registration view, gives a
            // new control with default settings.
            BitmapManagedRegistrationWinCtrl Control = (Mem != null ? RecurSerializable.DeserializeFromMem(Mem) as BitmapManagedRegistrationWinCtrl : null) ?? new BitmapManagedRegistrationWinCtrl();
            // The finally block disposes the control even when drawing throws; the returned bitmap
            // is not disposed here and belongs to the caller.
            try
            {
                // The control is sized so that the content of its registrant image area equals
                // ContentSize, which makes the drawn content fill the bitmap exactly.
                Control.Size = Control.ImageAreaWithAxisWinCtrl_Registrant.SizeFromContentSize(ContentSize);
                Control.Assign(Plan, DoseRegistered);
                // the registered map lies in the plan's pixels: a registration kept in the settings block would move it again
                Control.ImageRegistrationWinCtrl.CoordinateSystemRegistration = BitmapManagedRegistrationWinCtrl.CoordinateSystemFromBitmap(Plan, DoseRegistered);
                // The bitmap has the content size, and the content is drawn into its full
                // rectangle from the origin.
                Bitmap Bitmap = new Bitmap(ContentSize.Width, ContentSize.Height);
                Control.ImageAreaWithAxisWinCtrl_Registrant.DrawContentToBitmap(Bitmap, new Rectangle(Point.Empty, ContentSize));
                return Bitmap;
            }
            finally
            {
                Control.Dispose();
            }
        }

        /// <summary>
        /// Profile path of the report: the user's path of the memory block, or a horizontal or
        /// vertical line across the plan through its machine isocenter (its centre without one).
        /// </summary>
        BitmapPathSelector ProfilePath(DoseToPlanComparisonDocumentImages Item, BitmapManaged Plan)
        {
            // A null block, or one that does not deserialize to a BitmapPathSelector, gives null
            // and leaves the profile control without a path; the plan is not needed here.
            if (Item == DoseToPlanComparisonDocumentImages.ProfileUserDefined)
                return BitmapPathSelectorMem != null ? RecurSerializable.DeserializeFromMem(BitmapPathSelectorMem) as BitmapPathSelector : null;
            // Without a plan, neither isocenter profile gets a path.
            if (Plan == null) return null;
            Size Size = Plan.Size;
            // Only the first fiducial of machine-isocenter type is used; any later ones are
            // ignored.
            BitmapPointSelector IsoCenterFiducial = (~Plan.Fiducials).FirstOrDefault(bpsx => bpsx.PointType == BitmapPointSelector.PointTypes.IsoCenterMachine);
            // A 400 × 300 plan without such a fiducial gives the centre (200, 150). Its horizontal
            // profile then runs from (0, 150) to (400, 150), and its vertical profile from (200,
            // 0) to (200, 300).
            PointF IsoCenter = IsoCenterFiducial != null ? IsoCenterFiducial.Point : new PointF(Size.Width / 2f, Size.Height / 2f);
            PointF[] Points = Item == DoseToPlanComparisonDocumentImages.ProfileIsoCenterHorizontal
                ? new PointF[] { new PointF(0, IsoCenter.Y), new PointF(Size.Width, IsoCenter.Y) }
                : new PointF[] { new PointF(IsoCenter.X, 0), new PointF(IsoCenter.X, Size.Height) };
            BitmapPathSelector Path = new BitmapPathSelector();
            Path.PathType = BitmapPathSelector.PathTypes.Ray;
            // An open two-point polygon, so the profile is one straight line across the whole
            // plan.
            Path.Path = new PolygonF(Points) { Closed = false };
            return Path;
        }

        /// <summary>Patient, site, staff and the comparison used.</summary>
        string[] HeaderLines(IBitmapComparerMapping Mapping)
        {
            var Lines = new List<string>();
            // Without a case or header the patient, site and facility lines are left out. With no
            // case, a plan named "P1", an unnamed dose map and no mapping, the header is the
            // single line "Plan: P1".
            TreatmentCaseHeader Header = TreatmentCase != null ? TreatmentCase.Header : null;
            if (Header != null)
            {
                if (Header.Id != null)
                    Lines.Add("Patient: " + Header.Id.PatientLastName + ", " + Header.Id.PatientFirstName + " (" + Header.Id.Id + ")");
                // Added whenever a header exists, even with empty fields; a null field shows as
                // empty text in the concatenation.
                Lines.Add("Site: " + Header.Site + "    Physicist: " + Header.Physicist + "    Physician: " + Header.Physician);
                if (!string.IsNullOrEmpty(Header.Facility)) Lines.Add("Facility: " + Header.Facility);
            }
            if (Plan_ != null && !string.IsNullOrEmpty(Plan_.Name)) Lines.Add("Plan: " + Plan_.Name);
            if (DoseMapRegistered_ != null && !string.IsNullOrEmpty(DoseMapRegistered_.Name)) Lines.Add("Dose map: " + DoseMapRegistered_.Name);
            if (Mapping != null) Lines.Add("Comparison: " + Mapping.DisplayName);
            return Lines.ToArray();
        }

        #endregion IDocumentGenerator
    }
}
