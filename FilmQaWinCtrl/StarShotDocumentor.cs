/*
 * Builds the star shot report. Create walks the chosen report items in order. The analysis item
 * becomes two text tables computed from StarShotData. Each image item becomes a deferred drawing:
 * it restores a view control from its memory block, hands it the current data and renders it at
 * the size the page asks for. Tables, images and a header line naming the image then go to
 * CreatePages. Only the three memory blocks and the item set are persisted, under numbered keys
 * that GetObjectData and SetObjectData must keep matched; the image and the analysis data are not
 * stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;

using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Lays out the star shot report: the analysis table from the star shot data, and the profile
    /// chart, the isocenter drawing and the star shot image drawn by the view controls with the
    /// settings copied into the memory blocks.
    /// </summary>
    [DisplayName("Star shot report")]
    [Description("Star shot analysis report with isocenter, radius of the beam intersections and beam angles.")]
    [DisplayIcon("DocReport")]
    public class StarShotDocumentor : DocumentorBase, IStarShotDocumentor, IStarShotDocumentorParameter
    {
        /// <summary>
        /// Layout version written under key 1 of the record.
        /// </summary>
        private const int ClassVersion = 0;

        const string txt_Title = "Star shot analysis";

        #region constructor

        public StarShotDocumentor()
        {
        }

        #endregion constructor

        #region IRecurSerializable

        /// <summary>
        /// Keys are prefix + "_0" to "_5": the base data, the version, the three memory blocks in a
        /// fixed order, and the report items. SetObjectData reads the same numbers, so a change on
        /// one side must be made on the other.
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), ClassVersion);
            info.AddValue(prefix + 2.ToString(), StarShotAnalysisWinCtrlMem_);
            info.AddValue(prefix + 3.ToString(), StarShotProfileWinCtrlMem_);
            info.AddValue(prefix + 4.ToString(), BitmapStarShotRegistrationWinCtrlMem_);
            // The item set is stored as the integer values of the enum members, so the record
            // holds a plain int array.
            info.AddValue(prefix + 5.ToString(), DocumentImages_.ToArray().Select(dix => (int)dix).ToArray());
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            int classVersion = info.GetInt32(prefix + 1.ToString());
            StarShotAnalysisWinCtrlMem_ = info.GetValue(prefix + 2.ToString(), typeof(byte[])) as byte[];
            StarShotProfileWinCtrlMem_ = info.GetValue(prefix + 3.ToString(), typeof(byte[])) as byte[];
            BitmapStarShotRegistrationWinCtrlMem_ = info.GetValue(prefix + 4.ToString(), typeof(byte[])) as byte[];
            // A null item array becomes an empty set, so the report then has no items rather than
            // failing on a null set.
            int[] DocumentImages = info.GetValue(prefix + 5.ToString(), typeof(int[])) as int[] ?? new int[0];
            DocumentImages_ = new EnumSet<StarShotDocumentImages>(DocumentImages.Select(ix => (StarShotDocumentImages)ix).ToArray());
            // The fields were just restored from the record, so the documentor counts as unchanged
            // after reading.
            DataChanged = false;
        }

        #endregion IRecurSerializable

        #region data

        /// <summary>Image and analysis data to document; assigning them is no parameter change.</summary>
        public BitmapManaged BitmapManaged { get; set; }

        public StarShotData StarShotData { get; set; }

        #endregion data

        #region IStarShotDocumentorMem

        byte[] StarShotAnalysisWinCtrlMem_;
        byte[] StarShotProfileWinCtrlMem_;
        byte[] BitmapStarShotRegistrationWinCtrlMem_;

        public byte[] StarShotAnalysisWinCtrlMem
        {
            get { return StarShotAnalysisWinCtrlMem_; }
            set { MemAssign(ref StarShotAnalysisWinCtrlMem_, value); }
        }

        public byte[] StarShotProfileWinCtrlMem
        {
            get { return StarShotProfileWinCtrlMem_; }
            set { MemAssign(ref StarShotProfileWinCtrlMem_, value); }
        }

        public byte[] BitmapStarShotRegistrationWinCtrlMem
        {
            get { return BitmapStarShotRegistrationWinCtrlMem_; }
            set { MemAssign(ref BitmapStarShotRegistrationWinCtrlMem_, value); }
        }

        #endregion IStarShotDocumentorMem

        #region IStarShotDocumentorParameter

        /// <summary>
        /// A new documentor reports every item until the user narrows the set.
        /// </summary>
        EnumSet<StarShotDocumentImages> DocumentImages_ = DocumentImagesAll<StarShotDocumentImages>();

        /// <summary>Report items; all of them by default.</summary>
        public EnumSet<StarShotDocumentImages> DocumentImages
        {
            get { return DocumentImages_; }
            set { DocumentImagesAssign(ref DocumentImages_, value); }
        }

        #endregion IStarShotDocumentorParameter

        #region ParameterPanel

        protected override BaseControl ParameterPanelNew()
        {
            return new StarShotDocumentorParameterWinCtrl(this);
        }

        #endregion ParameterPanel

        #region IDocumentGenerator

        /// <summary>
        /// Writes the report pages of the chosen items, in the order of StarShotDocumentImages.
        /// </summary>
        public void Create(DocumentWriter DocumentWriter, object Argument)
        {
            // The properties are copied into locals so the drawing lambdas, which run when the
            // pages are laid out, use the data present at this call even if the properties are
            // reassigned meanwhile.
            StarShotData StarShotData = this.StarShotData;
            BitmapManaged BitmapManaged = this.BitmapManaged;

            var Tables = new List<(string Caption, string[][] Rows)>();
            var Images = new List<(string Caption, Func<Size, Bitmap> Draw)>();
            foreach (StarShotDocumentImages Item in DocumentImagesOrdered(DocumentImages_))
            {
                switch (Item)
                {
                    case StarShotDocumentImages.AnalysisTable:
                        // Without analysis data this item adds no tables, while the image items
                        // below are still added and receive null data.
                        if (StarShotData != null)
                        {
                            Tables.Add(("Star shot analysis", AnalysisTable(StarShotData)));
                            Tables.Add(("Beam angles", BeamAngleTable(StarShotData)));
                        }
                        break;

                    case StarShotDocumentImages.ProfileAnalysisPath:
                        // Each image is a function of the target size. DrawControl gets the
                        // control's memory block so it draws with the saved settings, and the
                        // lambda then supplies the data; the profile and isocenter controls get
                        // UpdateDataNow after their data, the star shot image control does not.
                        Images.Add(DocumentImage("Profile along the analysis path", sx => DrawControl<StarShotProfileWinCtrl>(StarShotProfileWinCtrlMem_, sx, cx =>
                        {
                            cx.StarShotData = StarShotData;
                            cx.UpdateDataNow();
                        })));
                        break;

                    case StarShotDocumentImages.IsocenterDrawing:
                        Images.Add(DocumentImage("Isocenter and beam intersections", sx => DrawControl<StarShotAnalysisWinCtrl>(StarShotAnalysisWinCtrlMem_, sx, cx =>
                        {
                            cx.BitmapManaged = BitmapManaged;
                            cx.StarShotData = StarShotData;
                            cx.UpdateDataNow();
                        })));
                        break;

                    case StarShotDocumentImages.StarShotImage:
                        Images.Add(DocumentImage("Star shot image", sx => DrawControl<BitmapStarShotRegistrationWinCtrl>(BitmapStarShotRegistrationWinCtrlMem_, sx, cx =>
                        {
                            cx.BitmapManagedStarShot = BitmapManaged;
                            cx.StarShotData = StarShotData;
                        })));
                        break;
                }
            }

            // The header names the image only when it has a non-empty name, for example "Image:
            // film1"; otherwise the pages get no header lines.
            string[] HeaderLines = BitmapManaged != null && !string.IsNullOrEmpty(BitmapManaged.Name) ? new string[] { "Image: " + BitmapManaged.Name } : new string[0];
            CreatePages(DocumentWriter, txt_Title, HeaderLines, Tables, Images);
        }

        #endregion IDocumentGenerator

        #region tables

        /// <summary>
        /// Pixel count to mm as Pixel * 25.4 / Dpi. For example, 100 pixels at 72 dpi gives 35.28;
        /// a zero or negative resolution gives "N/A".
        /// </summary>
        static string mm(double Pixel, float Dpi)
        {
            return Dpi > 0 ? (Pixel * 25.4 / Dpi).ToString("0.00", CultureInfo.InvariantCulture) : "N/A";
        }

        /// <summary>Length of a pixel offset in mm, each axis with its own resolution.</summary>
        static string mm(PointF OffsetPixel, PointF Dpi)
        {
            // Both axes need a positive resolution, or the length is "N/A". For example, an offset
            // of (3, 4) pixels at 25.4 dpi on both axes is 3 and 4 mm, shown as 5.00.
            if (!(Dpi.X > 0 && Dpi.Y > 0)) return "N/A";
            double x = OffsetPixel.X * 25.4 / Dpi.X, y = OffsetPixel.Y * 25.4 / Dpi.Y;
            return Math.Sqrt(x * x + y * y).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One decimal in the invariant culture, so the report reads the same under any regional
        /// setting.
        /// </summary>
        static string px(double Pixel)
        {
            return Pixel.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Isocenter, its offset from the machine isocenter and the radii of the beam
        /// intersections, in mm (from the image resolution) and in pixels.
        /// </summary>
        static string[][] AnalysisTable(StarShotData StarShotData)
        {
            PointF Dpi = StarShotData.BitmapManagedResolutionDpi;
            // Radii have no single axis, so they use the mean resolution; 72 and 75 dpi give 73.5.
            // With one axis at zero the mean can still be positive, so radii get mm values while
            // the offsets show "N/A".
            float DpiMean = (Dpi.X + Dpi.Y) / 2;
            // Offsets are taken in pixels against the machine isocenter; the pixel column shows
            // their Euclidean length via Norm, without the image resolution.
            PointF IsoCenterOffset = new PointF(StarShotData.IsoCenter.X - StarShotData.IsoCenterMachine.X, StarShotData.IsoCenter.Y - StarShotData.IsoCenterMachine.Y);
            PointF Centroid = StarShotData.LineIntersectionsCentroid;
            PointF CentroidOffset = new PointF(Centroid.X - StarShotData.IsoCenterMachine.X, Centroid.Y - StarShotData.IsoCenterMachine.Y);
            Func<PointF, double> Norm = pt => Math.Sqrt(pt.X * pt.X + pt.Y * pt.Y);
            // Missing Lines or LineIntersections arrays are counted as zero. Counts have no unit,
            // so their pixel cell is left empty.
            return new string[][]
            {
                new string[] { "Quantity", "mm", "pixel" },
                new string[] { "Number of beams", (StarShotData.Lines == null ? 0 : StarShotData.Lines.Length).ToString(), string.Empty },
                new string[] { "Number of beam intersections", (StarShotData.LineIntersections == null ? 0 : StarShotData.LineIntersections.Length).ToString(), string.Empty },
                new string[] { "Isocenter x, y", mm(StarShotData.IsoCenter.X, Dpi.X) + ", " + mm(StarShotData.IsoCenter.Y, Dpi.Y), px(StarShotData.IsoCenter.X) + ", " + px(StarShotData.IsoCenter.Y) },
                new string[] { "Isocenter offset from machine isocenter", mm(IsoCenterOffset, Dpi), px(Norm(IsoCenterOffset)) },
                new string[] { "Centroid offset from machine isocenter", mm(CentroidOffset, Dpi), px(Norm(CentroidOffset)) },
                new string[] { "Radius of minimum circle", mm(StarShotData.RadiusMax, DpiMean), px(StarShotData.RadiusMax) },
                new string[] { "Average distance of intersections", mm(StarShotData.RadiusAve, DpiMean), px(StarShotData.RadiusAve) },
                new string[] { "Minimum distance of intersections", mm(StarShotData.RadiusMin, DpiMean), px(StarShotData.RadiusMin) },
            };
        }

        /// <summary>
        /// Direction of each beam line in degrees, counter-clockwise from the image x axis in 0 to
        /// 180, sorted by angle.
        /// </summary>
        static string[][] BeamAngleTable(StarShotData StarShotData)
        {
            var Rows = new List<string[]> { new string[] { "Beam", "Angle (deg)", "Used" } };
            // Without lines the table holds only its heading row.
            var Lines = StarShotData.Lines ?? new LineF[0];
            var Angles = Lines.Select((lx, ix) =>
            {
                // Y is negated because image rows grow downward, so angles run counter-clockwise
                // as seen. Both directions of a line give the same result: (0,0) to (10,-10) gives
                // 45°, and (0,0) to (-10,10) gives -135°, which the wrap below turns into 45°.
                double Angle = Math.Atan2(-(lx.p2.Y - lx.p1.Y), lx.p2.X - lx.p1.X) * 180 / Math.PI;
                // Rounded before the wrap, so a direction just below 180° is shown as 0.0.
                Angle = ((Math.Round(Angle, 1) % 180) + 180) % 180;
                // The original position is kept, so after sorting the rows still name each beam by
                // its 1-based number in Lines.
                return new { Index = ix, Angle, lx.Enable };
            }).OrderBy(ax => ax.Angle);
            foreach (var ax in Angles)
                Rows.Add(new string[] { (ax.Index + 1).ToString(), ax.Angle.ToString("0.0", CultureInfo.InvariantCulture), ax.Enable ? "yes" : "no" });
            return Rows.ToArray();
        }

        #endregion tables
    }
}
