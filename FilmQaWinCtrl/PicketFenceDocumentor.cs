/*
 * Create turns the assigned images and picket fence data into a list of tables and a list of image
 * drawers, in the order of the chosen report items, and hands both to CreatePages. Each drawn view
 * is a control set up from one of the serialized settings blocks, so the look chosen in the
 * parameter panel carries into the report. The leaf analysis is computed lazily by a control
 * deserialized from its block and cached per image for the two leaf tables. GetObjectData and
 * SetObjectData store the base data, a version, the four blocks and the item set under matching
 * numbered keys.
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
    /// Lays out the picket fence report of one or more picket fence images: the beam table from
    /// the picket fence data, the leaf opening tables of the leaf analysis, and the leaf analysis,
    /// profile and image views drawn by the view controls with the settings copied into the memory
    /// blocks.
    /// </summary>
    [DisplayName("Picket fence report")]
    [Description("MLC picket fence report with beam positions and distances and the leaf openings per leaf and per beam.")]
    [DisplayIcon("DocReport")]
    public class PicketFenceDocumentor : DocumentorBase, IPicketFenceDocumentor, IPicketFenceDocumentorParameter
    {
        /// <summary>
        /// Written under key 1 of the serialized data.
        /// </summary>
        private const int ClassVersion = 0;

        /// <summary>
        /// Title handed to CreatePages for every report.
        /// </summary>
        const string txt_Title = "MLC picket fence analysis";

        #region constructor

        public PicketFenceDocumentor()
        {
        }

        #endregion constructor

        #region IRecurSerializable

        /// <summary>
        /// Keys are the prefix plus "_" and an index, e.g. prefix "Doc" gives "Doc_2" for the multi
        /// profile block; the base class gets "Doc_0" as its own prefix. SetObjectData reads the
        /// same keys, so indices and types must stay in step on both sides.
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), ClassVersion);
            info.AddValue(prefix + 2.ToString(), PicketFenceMultiProfileWinCtrlMem_);
            info.AddValue(prefix + 3.ToString(), PicketFenceSingleProfileWinCtrlMem_);
            info.AddValue(prefix + 4.ToString(), BitmapPicketFenceRegistrationWinCtrlMem_);
            info.AddValue(prefix + 5.ToString(), PicketFenceLeafAnalysisDataWinCtrlMem_);
            // The item set is stored as the int values of its enum members, so renumbering
            // PicketFenceDocumentImages changes what stored reports select.
            info.AddValue(prefix + 6.ToString(), DocumentImages_.ToArray().Select(dix => (int)dix).ToArray());
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            int classVersion = info.GetInt32(prefix + 1.ToString());
            // The "as byte[]" cast leaves a block null when the stored value is not a byte array.
            PicketFenceMultiProfileWinCtrlMem_ = info.GetValue(prefix + 2.ToString(), typeof(byte[])) as byte[];
            PicketFenceSingleProfileWinCtrlMem_ = info.GetValue(prefix + 3.ToString(), typeof(byte[])) as byte[];
            BitmapPicketFenceRegistrationWinCtrlMem_ = info.GetValue(prefix + 4.ToString(), typeof(byte[])) as byte[];
            PicketFenceLeafAnalysisDataWinCtrlMem_ = info.GetValue(prefix + 5.ToString(), typeof(byte[])) as byte[];
            // A missing or non-array value gives an empty set, so such a report lists no items.
            int[] DocumentImages = info.GetValue(prefix + 6.ToString(), typeof(int[])) as int[] ?? new int[0];
            DocumentImages_ = new EnumSet<PicketFenceDocumentImages>(DocumentImages.Select(ix => (PicketFenceDocumentImages)ix).ToArray());
            // Cleared after loading so the restored values do not count as a change.
            DataChanged = false;
        }

        #endregion IRecurSerializable

        #region data

        /// <summary>
        /// Images and their analysis data, index for index; assigning them is no parameter change.
        /// </summary>
        public BitmapManaged[] BitmapManaged { get; set; }

        /// <summary>
        /// Entries that are null are skipped by Create.
        /// </summary>
        public PicketFenceData[] PicketFenceData { get; set; }

        #endregion data

        #region IPicketFenceDocumentorMem

        /// <summary>
        /// Serialized settings of the view controls, used as templates when the report draws them.
        /// </summary>
        byte[] PicketFenceMultiProfileWinCtrlMem_;
        byte[] PicketFenceSingleProfileWinCtrlMem_;
        byte[] BitmapPicketFenceRegistrationWinCtrlMem_;
        byte[] PicketFenceLeafAnalysisDataWinCtrlMem_;

        public byte[] PicketFenceMultiProfileWinCtrlMem
        {
            get { return PicketFenceMultiProfileWinCtrlMem_; }
            set { MemAssign(ref PicketFenceMultiProfileWinCtrlMem_, value); }
        }

        public byte[] PicketFenceSingleProfileWinCtrlMem
        {
            get { return PicketFenceSingleProfileWinCtrlMem_; }
            set { MemAssign(ref PicketFenceSingleProfileWinCtrlMem_, value); }
        }

        public byte[] BitmapPicketFenceRegistrationWinCtrlMem
        {
            get { return BitmapPicketFenceRegistrationWinCtrlMem_; }
            set { MemAssign(ref BitmapPicketFenceRegistrationWinCtrlMem_, value); }
        }

        public byte[] PicketFenceLeafAnalysisDataWinCtrlMem
        {
            get { return PicketFenceLeafAnalysisDataWinCtrlMem_; }
            set { MemAssign(ref PicketFenceLeafAnalysisDataWinCtrlMem_, value); }
        }

        #endregion IPicketFenceDocumentorMem

        #region IPicketFenceDocumentorParameter

        /// <summary>
        /// Starts with every member of PicketFenceDocumentImages.
        /// </summary>
        EnumSet<PicketFenceDocumentImages> DocumentImages_ = DocumentImagesAll<PicketFenceDocumentImages>();

        /// <summary>Report items; all of them by default.</summary>
        public EnumSet<PicketFenceDocumentImages> DocumentImages
        {
            get { return DocumentImages_; }
            set { DocumentImagesAssign(ref DocumentImages_, value); }
        }

        #endregion IPicketFenceDocumentorParameter

        #region ParameterPanel

        /// <summary>
        /// The panel is built around this instance and edits its parameters.
        /// </summary>
        protected override BaseControl ParameterPanelNew()
        {
            return new PicketFenceDocumentorParameterWinCtrl(this);
        }

        #endregion ParameterPanel

        #region IDocumentGenerator

        /// <summary>
        /// Writes the report pages of the chosen items, in the order of PicketFenceDocumentImages;
        /// items of a single image are repeated for each image with data.
        /// </summary>
        public void Create(DocumentWriter DocumentWriter, object Argument)
        {
            // Null arrays become empty ones, so a report with no data is still written, with the
            // header "Images: 0".
            PicketFenceData[] PicketFenceData = this.PicketFenceData ?? new PicketFenceData[0];
            BitmapManaged[] BitmapManaged = this.BitmapManaged ?? new BitmapManaged[0];
            // Positions that have data, e.g. data [d0, null, d2] gives {0, 2}; captions keep the
            // original position, so d2 is still "image 3".
            int[] Indices = Enumerable.Range(0, PicketFenceData.Length).Where(ix => PicketFenceData[ix] != null).ToArray();
            // When fewer images than data sets are assigned, the image held by the data set is
            // used, e.g. with one image and three data sets, positions 1 and 2 use
            // PicketFenceData[ix].BitmapManaged.
            Func<int, BitmapManaged> BitmapAt = ix => ix < BitmapManaged.Length ? BitmapManaged[ix] : PicketFenceData[ix].BitmapManaged;
            Func<int, string> ImageName = ix => "image " + (ix + 1).ToString() + " '" + PicketFenceData[ix].BitmapManagedName + "'";

            // The leaf analysis is made once per image and shared by both leaf tables; when it
            // fails, the tables carry its message instead of stopping the report.
            var LeafAnalysis = new Dictionary<int, PicketFenceLeafAnalysisData>();
            var LeafAnalysisError = new Dictionary<int, string>();
            // The first call for an image stores the analysis or null; later calls return the
            // stored entry, even null, so a failed analysis is not retried for the second table.
            Func<int, PicketFenceLeafAnalysisData> LeafAnalysisAt = ix =>
            {
                if (!LeafAnalysis.ContainsKey(ix))
                {
                    // The inner exception's message is preferred, since it usually names the
                    // actual cause when an exception wraps another.
                    try { LeafAnalysis[ix] = LeafAnalysisData(BitmapAt(ix), PicketFenceData[ix]); }
                    catch (Exception ex) { LeafAnalysis[ix] = null; LeafAnalysisError[ix] = (ex.InnerException ?? ex).Message; }
                }
                return LeafAnalysis[ix];
            };
            // With no analysis, OpeningTable returns only its header row, and the caption is
            // extended with the stored error.
            Func<string, int, bool, (string Caption, string[][] Rows)> LeafTable = (Caption, ix, PerLeaf) =>
            {
                string[][] Rows = OpeningTable(LeafAnalysisAt(ix), PicketFenceData[ix], PerLeaf);
                return (LeafAnalysisError.ContainsKey(ix) ? Caption + " - leaf analysis not available: " + LeafAnalysisError[ix] : Caption, Rows);
            };

            var Tables = new List<(string Caption, string[][] Rows)>();
            var Images = new List<(string Caption, Func<Size, Bitmap> Draw)>();
            foreach (PicketFenceDocumentImages Item in DocumentImagesOrdered(DocumentImages_))
            {
                switch (Item)
                {
                    // One beam table per image with data.
                    case PicketFenceDocumentImages.BeamAnalysisTable:
                        foreach (int ix in Indices)
                            Tables.Add(("Beams of " + ImageName(ix), BeamTable(PicketFenceData[ix])));
                        break;

                    case PicketFenceDocumentImages.OpeningRangeTablePerLeaf:
                        foreach (int ix in Indices)
                            Tables.Add(LeafTable("Leaf openings per leaf, " + ImageName(ix), ix, true));
                        break;

                    case PicketFenceDocumentImages.OpeningRangeTablePerBeam:
                        foreach (int ix in Indices)
                            Tables.Add(LeafTable("Leaf openings per beam, " + ImageName(ix), ix, false));
                        break;

                    case PicketFenceDocumentImages.LeafAnalysisImage:
                        foreach (int ix in Indices)
                        {
                            // The drawing lambda keeps its own copy of the index for when the page
                            // is drawn.
                            int i = ix;
                            // The control is set up from the leaf analysis block and runs its own
                            // analysis here, separate from the one cached for the tables.
                            Images.Add(DocumentImage("Leaf analysis, " + ImageName(i), sx => DrawControl<PicketFenceLeafAnalysisDataWinCtrl>(PicketFenceLeafAnalysisDataWinCtrlMem_, sx, cx =>
                            {
                                cx.BitmapManaged = BitmapAt(i);
                                cx.PicketFenceData = PicketFenceData[i];
                                cx.UpdateDataNow();
                            })));
                        }
                        break;

                    case PicketFenceDocumentImages.ProfilePathAcrossImages:
                        // One view over all images with data, left out when there are none.
                        if (Indices.Length > 0)
                            Images.Add(DocumentImage("Profiles across images", sx => DrawControl<PicketFenceMultiProfileWinCtrl>(PicketFenceMultiProfileWinCtrlMem_, sx, cx =>
                            {
                                // Only the non-null data sets are passed, in position order.
                                cx.PicketFenceData = Indices.Select(ix => PicketFenceData[ix]).ToArray();
                                cx.UpdateDataNow();
                            })));
                        break;

                    case PicketFenceDocumentImages.PicketFenceImages:
                        foreach (int ix in Indices)
                        {
                            int i = ix;
                            Images.Add(DocumentImage("Picket fence " + ImageName(i), sx => DrawControl<BitmapPicketFenceRegistrationWinCtrl>(BitmapPicketFenceRegistrationWinCtrlMem_, sx, cx =>
                            {
                                cx.BitmapManagedPicketFence = BitmapAt(i);
                                cx.PicketFenceData = PicketFenceData[i];
                            })));
                        }
                        break;

                    case PicketFenceDocumentImages.ProfilePathEachImage:
                        foreach (int ix in Indices)
                        {
                            int i = ix;
                            Images.Add(DocumentImage("Profiles of " + ImageName(i), sx => DrawControl<PicketFenceSingleProfileWinCtrl>(PicketFenceSingleProfileWinCtrlMem_, sx, cx =>
                            {
                                cx.PicketFenceData = PicketFenceData[i];
                                cx.UpdateDataNow();
                            })));
                        }
                        break;
                }
            }

            // The header counts only the images that have data.
            string[] HeaderLines = new string[] { "Images: " + Indices.Length.ToString() };
            CreatePages(DocumentWriter, txt_Title, HeaderLines, Tables, Images);
        }

        /// <summary>
        /// Leaf analysis of one image, made by the leaf analysis control with the settings of its
        /// memory block.
        /// </summary>
        PicketFenceLeafAnalysisData LeafAnalysisData(BitmapManaged BitmapManaged, PicketFenceData PicketFenceData)
        {
            // Deserializing the block gives the control the settings chosen by the user; a null
            // block, or one holding another type, falls back to a new control with default
            // settings.
            PicketFenceLeafAnalysisDataWinCtrl Control = (PicketFenceLeafAnalysisDataWinCtrlMem_ != null ? RecurSerializable.DeserializeFromMem(PicketFenceLeafAnalysisDataWinCtrlMem_) as PicketFenceLeafAnalysisDataWinCtrl : null)
                                                         ?? new PicketFenceLeafAnalysisDataWinCtrl();
            // The finally block disposes the control even when the analysis throws; the exception
            // then reaches LeafAnalysisAt, which records its message.
            try
            {
                Control.BitmapManaged = BitmapManaged;
                Control.PicketFenceData = PicketFenceData;
                Control.UpdateDataNow();
                // The result is read before the control is disposed in the finally block.
                return Control.PicketFenceLeafAnalysisData;
            }
            finally
            {
                Control.Dispose();
            }
        }

        #endregion IDocumentGenerator

        #region tables

        /// <summary>
        /// NaN and infinity print as "N/A"; the invariant culture always writes a decimal point,
        /// e.g. 3.14159 with "0.00" gives "3.14".
        /// </summary>
        static string Number(double Value, string Format)
        {
            return double.IsNaN(Value) || double.IsInfinity(Value) ? "N/A" : Value.ToString(Format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One row per beam line: its position across the beams at the isocenter height, the
        /// distance to the next beam, both in mm from the image resolution, and its angle.
        /// </summary>
        static string[][] BeamTable(PicketFenceData PicketFenceData)
        {
            // The header row comes first, so an image without lines still yields a one-row table.
            var Rows = new List<string[]> { new string[] { "Beam", "Position (mm)", "Distance to next (mm)", "Angle (deg)" } };
            LineF[] Lines = PicketFenceData.Lines ?? new LineF[0];
            float Dpi = PicketFenceData.BitmapManagedResolutionDpi.X;
            // Pixels to mm at 25.4 mm per inch, e.g. 100 px at 72 dpi is 35.28 mm; a resolution of
            // 0 gives NaN, printed as "N/A".
            Func<double, double> ToMm = px => Dpi > 0 ? px * 25.4 / Dpi : double.NaN;
            float yIso = PicketFenceData.IsoCenterMachine.Y;
            for (int i = 0; i < Lines.Length; i++)
            {
                // The line's X at the isocenter row, minus the isocenter X, so beams left of the
                // isocenter get negative positions.
                double Position = ToMm(Lines[i].XfromY(yIso) - PicketFenceData.IsoCenterMachine.X);
                // A missing distance list or entry becomes NaN and prints as "N/A".
                double Distance = PicketFenceData.LineDistanceAtIsoCenter != null && i < PicketFenceData.LineDistanceAtIsoCenter.Length ? ToMm(PicketFenceData.LineDistanceAtIsoCenter[i]) : double.NaN;
                // Beams are numbered from 1; the last beam has no next one, so its distance cell
                // stays empty.
                Rows.Add(new string[] { (i + 1).ToString(), Number(Position, "0.00"), i < Lines.Length - 1 ? Number(Distance, "0.00") : string.Empty, Number(Lines[i].AngleDeg, "0.00") });
            }
            return Rows.ToArray();
        }

        /// <summary>
        /// Width of the leaf openings in mm, averaged with its minimum and maximum either over the
        /// beams of each leaf (PerLeaf) or over the leaves of each beam.
        /// </summary>
        static string[][] OpeningTable(PicketFenceLeafAnalysisData LeafAnalysis, PicketFenceData PicketFenceData, bool PerLeaf)
        {
            var Rows = new List<string[]> { new string[] { PerLeaf ? "Leaf" : "Beam", "Opening mean (mm)", "Opening min (mm)", "Opening max (mm)" } };
            // Without an analysis or its opening ranges only the header row is returned.
            IRangeScalar[][] Opening = LeafAnalysis != null ? LeafAnalysis.LeafOpeningRange : null;
            if (Opening == null) return Rows.ToArray();
            float Dpi = PicketFenceData.BitmapManagedResolutionDpi.X;
            // A null range or a resolution of 0 gives NaN, which is filtered out below.
            Func<IRangeScalar, double> WidthMm = rx => rx == null || !(Dpi > 0) ? double.NaN : rx.Width * 25.4 / Dpi;
            int nLeaves = Opening.Length;
            // Opening is indexed [leaf][beam] and may be ragged; the beam count is the longest
            // leaf row, e.g. rows of 5 and 4 ranges give 5 beams, and beam 5 then has only the
            // first leaf's range.
            int nBeams = Opening.Length == 0 ? 0 : Opening.Max(rx => rx == null ? 0 : rx.Length);
            int nRows = PerLeaf ? nLeaves : nBeams;
            for (int r = 0; r < nRows; r++)
            {
                // Per leaf, a row covers the beams of leaf r; per beam, it covers beam r across
                // all leaves. NaN widths are dropped, so mean, minimum and maximum use only the
                // ranges present.
                double[] Widths = (PerLeaf
                    ? (Opening[r] ?? new IRangeScalar[0]).Select(WidthMm)
                    : Opening.Select(lx => lx != null && r < lx.Length ? WidthMm(lx[r]) : double.NaN))
                    .Where(wx => !double.IsNaN(wx)).ToArray();
                // The analysis's own leaf or line numbers name the row, shown from 1; without them
                // the row number is used.
                int[] Index = PerLeaf ? LeafAnalysis.LeafIndex : LeafAnalysis.PicketFenceLineIndex;
                string Name = (Index != null && r < Index.Length ? Index[r] + 1 : r + 1).ToString();
                // A row with no usable widths shows "N/A" in all three value columns.
                Rows.Add(Widths.Length == 0
                    ? new string[] { Name, "N/A", "N/A", "N/A" }
                    : new string[] { Name, Number(Widths.Average(), "0.00"), Number(Widths.Min(), "0.00"), Number(Widths.Max(), "0.00") });
            }
            return Rows.ToArray();
        }

        #endregion tables
    }
}
