/*
 * Builds the flatness and symmetry report from an image and its analysis data, both set by the
 * caller. Three view settings blocks and the item selection persist through GetObjectData and
 * SetObjectData. Create walks the selected items in enumeration order: the analysis table becomes
 * rows of text, and every other item becomes a caption with a drawing function that takes the
 * content size. Those items are drawn through DrawControl by a view control of the matching type
 * with its settings block, after the data is set and UpdateDataNow is called. The tables, images
 * and an image-name header line go to CreatePages.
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
    /// Lays out the flatness and symmetry report: the analysis table from the profiles of the
    /// flatness and symmetry data, and the profile charts, the image with its analysis paths and
    /// the 3D surface drawn by the view controls with the settings copied into the memory blocks.
    /// </summary>
    [DisplayName("Flatness and symmetry report")]
    [Description("Flatness and symmetry report with field width, flatness, symmetry and penumbra of each analysis path.")]
    [DisplayIcon("DocReport")]
    public class FlatnessSymmetryDocumentor : DocumentorBase, IFlatnessSymmetryDocumentor, IFlatnessSymmetryDocumentorMem, IFlatnessSymmetryDocumentorParameter, IDocumentGenerator, IRecurSerializable
    {
        /// <summary>
        /// Written under key 1 of the stream and read back by SetObjectData.
        /// </summary>
        private const int ClassVersion = 0;

        const string txt_Title = "Flatness and symmetry analysis";

        #region constructor

        public FlatnessSymmetryDocumentor()
        {
        }

        #endregion constructor

        #region IRecurSerializable

        /// <summary>
        /// Writes the three settings blocks and the report items under keys built from the prefix,
        /// an underscore and a running number, with key 0 for the base class. The image and
        /// analysis data are not written and must be set again after loading.
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // For a prefix "Doc" the keys are "Doc_0" to "Doc_5"; SetObjectData reads by the same
            // numbers.
            prefix += "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), ClassVersion);
            info.AddValue(prefix + 2.ToString(), FlatnessSymmetryProfileWinCtrlMem_);
            info.AddValue(prefix + 3.ToString(), BitmapFlatnessSymmetryRegistrationWinCtrlMem_);
            info.AddValue(prefix + 4.ToString(), FlatnessSymmetrySurface3DWinCtrlMem_);
            info.AddValue(prefix + 5.ToString(), DocumentImages_.ToArray().Select(dix => (int)dix).ToArray());
        }

        /// <summary>
        /// Reads the keys in the numbering of GetObjectData. A block that is missing or of another
        /// type becomes null through the as cast, and missing items become an empty selection.
        /// </summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            int classVersion = info.GetInt32(prefix + 1.ToString());
            FlatnessSymmetryProfileWinCtrlMem_ = info.GetValue(prefix + 2.ToString(), typeof(byte[])) as byte[];
            BitmapFlatnessSymmetryRegistrationWinCtrlMem_ = info.GetValue(prefix + 3.ToString(), typeof(byte[])) as byte[];
            FlatnessSymmetrySurface3DWinCtrlMem_ = info.GetValue(prefix + 4.ToString(), typeof(byte[])) as byte[];
            int[] DocumentImages = info.GetValue(prefix + 5.ToString(), typeof(int[])) as int[] ?? new int[0];
            DocumentImages_ = new EnumSet<FlatnessSymmetryDocumentImages>(DocumentImages.Select(ix => (FlatnessSymmetryDocumentImages)ix).ToArray());
            // The fields are set directly; clearing DataChanged marks the loaded state as
            // unmodified.
            DataChanged = false;
        }

        #endregion IRecurSerializable

        #region data

        /// <summary>Image and analysis data to document; assigning them is no parameter change.</summary>
        public BitmapManaged BitmapManaged { get; set; }

        public FlatnessSymmetryData FlatnessSymmetryData { get; set; }

        #endregion data

        #region IFlatnessSymmetryDocumentorMem

        /// <summary>
        /// Settings blocks of the profile, image and surface views, handed to DrawControl when an
        /// item is drawn; each can be null after loading.
        /// </summary>
        byte[] FlatnessSymmetryProfileWinCtrlMem_;
        byte[] BitmapFlatnessSymmetryRegistrationWinCtrlMem_;
        byte[] FlatnessSymmetrySurface3DWinCtrlMem_;

        public byte[] FlatnessSymmetryProfileWinCtrlMem
        {
            get { return FlatnessSymmetryProfileWinCtrlMem_; }
            // MemAssign gets the field by reference, so it can replace the stored block.
            set { MemAssign(ref FlatnessSymmetryProfileWinCtrlMem_, value); }
        }

        public byte[] BitmapFlatnessSymmetryRegistrationWinCtrlMem
        {
            get { return BitmapFlatnessSymmetryRegistrationWinCtrlMem_; }
            set { MemAssign(ref BitmapFlatnessSymmetryRegistrationWinCtrlMem_, value); }
        }

        public byte[] FlatnessSymmetrySurface3DWinCtrlMem
        {
            get { return FlatnessSymmetrySurface3DWinCtrlMem_; }
            set { MemAssign(ref FlatnessSymmetrySurface3DWinCtrlMem_, value); }
        }

        #endregion IFlatnessSymmetryDocumentorMem

        #region IFlatnessSymmetryDocumentorParameter

        EnumSet<FlatnessSymmetryDocumentImages> DocumentImages_ = DocumentImagesAll<FlatnessSymmetryDocumentImages>();

        /// <summary>Report items; all of them by default.</summary>
        public EnumSet<FlatnessSymmetryDocumentImages> DocumentImages
        {
            get { return DocumentImages_; }
            set { DocumentImagesAssign(ref DocumentImages_, value); }
        }

        #endregion IFlatnessSymmetryDocumentorParameter

        #region ParameterPanel

        protected override BaseControl ParameterPanelNew()
        {
            return new FlatnessSymmetryDocumentorParameterWinCtrl(this);
        }

        #endregion ParameterPanel

        #region IDocumentGenerator

        /// <summary>
        /// Writes the report pages of the chosen items, in the order of
        /// FlatnessSymmetryDocumentImages; the single path profiles give one image per analysis path.
        /// </summary>
        public void Create(DocumentWriter DocumentWriter, object Argument)
        {
            // Copied into locals that the drawing functions capture, so the images use the data of
            // this call even if the properties change later.
            FlatnessSymmetryData FlatnessSymmetryData = this.FlatnessSymmetryData;
            BitmapManaged BitmapManaged = this.BitmapManaged;
            // Zero when the data or its profiles are null. The table and single-path items then
            // add nothing, while the other items are still added and draw with null data.
            int nProfiles = FlatnessSymmetryData == null || FlatnessSymmetryData.Profiles == null ? 0 : FlatnessSymmetryData.Profiles.Length;

            var Tables = new List<(string Caption, string[][] Rows)>();
            var Images = new List<(string Caption, Func<Size, Bitmap> Draw)>();
            foreach (FlatnessSymmetryDocumentImages Item in DocumentImagesOrdered(DocumentImages_))
            {
                switch (Item)
                {
                    case FlatnessSymmetryDocumentImages.AnalysisTable:
                        // Skipped without profiles, so AnalysisTable is only called with a
                        // non-null Profiles array.
                        if (nProfiles > 0) Tables.Add(("Flatness and symmetry analysis", AnalysisTable(FlatnessSymmetryData)));
                        break;

                    case FlatnessSymmetryDocumentImages.ProfileAllPath:
                        Images.Add(DocumentImage("Profiles of all analysis paths", sx => DrawControl<FlatnessSymmetryProfileWinCtrl>(FlatnessSymmetryProfileWinCtrlMem_, sx, cx =>
                        {
                            cx.FlatnessSymmetryData = FlatnessSymmetryData;
                            cx.UpdateDataNow();
                        })));
                        break;

                    case FlatnessSymmetryDocumentImages.ProfileSinglePath:
                        // Three profiles give three images, each captioned with the display name
                        // of its path type.
                        for (int i = 0; i < nProfiles; i++)
                        {
                            // ReduceProfiles runs now, not at draw time, and each image captures
                            // its own single-profile data; the caption is also built now from
                            // Profiles[i].
                            FlatnessSymmetryData FlatnessSymmetryDataSingle = FlatnessSymmetryData.ReduceProfiles(i);
                            Images.Add(DocumentImage("Profile " + FlatnessSymmetryData.Profiles[i].PathType.DisplayName(), sx => DrawControl<FlatnessSymmetryProfileWinCtrl>(FlatnessSymmetryProfileWinCtrlMem_, sx, cx =>
                            {
                                cx.FlatnessSymmetryData = FlatnessSymmetryDataSingle;
                                cx.UpdateDataNow();
                            })));
                        }
                        break;

                    case FlatnessSymmetryDocumentImages.FlatnessSymmetryImage:
                        Images.Add(DocumentImage("Image with analysis paths", sx => DrawControl<BitmapFlatnessSymmetryRegistrationWinCtrl>(BitmapFlatnessSymmetryRegistrationWinCtrlMem_, sx, cx =>
                        {
                            // The views take arrays of images, so the one image is wrapped in a
                            // single-element array.
                            cx.BitmapManagedFlatnessSymmetry = new BitmapManaged[] { BitmapManaged };
                            cx.FlatnessSymmetryData = FlatnessSymmetryData;
                            cx.UpdateDataNow();
                        })));
                        break;

                    case FlatnessSymmetryDocumentImages.FlatnessSymmetrySurface3D:
                        Images.Add(DocumentImage("Dose surface", sx => DrawControl<FlatnessSymmetrySurface3DWinCtrl>(FlatnessSymmetrySurface3DWinCtrlMem_, sx, cx =>
                        {
                            cx.BitmapManagedArray = new BitmapManaged[] { BitmapManaged };
                            cx.FlatnessSymmetryData = FlatnessSymmetryData;
                            cx.UpdateDataNow();
                        })));
                        break;
                }
            }

            // The only header line is the image name, and there is none when the image or its name
            // is missing.
            string[] HeaderLines = BitmapManaged != null && !string.IsNullOrEmpty(BitmapManaged.Name) ? new string[] { "Image: " + BitmapManaged.Name } : new string[0];
            CreatePages(DocumentWriter, txt_Title, HeaderLines, Tables, Images);
        }

        #endregion IDocumentGenerator

        #region tables

        /// <summary>
        /// Width divided by dpi gives inches, and 25.4 turns them into mm. For example, a width of
        /// 600 at 300 dpi gives 600 × 25.4 / 300 = 50.8, shown as "50.8". A null range or a dpi of
        /// zero or less gives "N/A".
        /// </summary>
        static string mm(IRangeScalar RangeX, float Dpi)
        {
            return RangeX != null && Dpi > 0 ? (RangeX.Width * 25.4 / Dpi).ToString("0.0", CultureInfo.InvariantCulture) : "N/A";
        }

        /// <summary>
        /// Takes a fraction: 0.0123 gives "1.23", and NaN gives "N/A". Invariant culture keeps the
        /// decimal point whatever the system locale.
        /// </summary>
        static string Percent(double Value)
        {
            return double.IsNaN(Value) ? "N/A" : (100 * Value).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One row per analysis path: field width at half value, flatness and symmetry in percent,
        /// and the penumbra widths on both sides in mm (from the profile resolution).
        /// </summary>
        static string[][] AnalysisTable(FlatnessSymmetryData FlatnessSymmetryData)
        {
            // A header row first, then one six-column row per profile in the order of Profiles.
            var Rows = new List<string[]> { new string[] { "Path", "Field width (mm)", "Flatness (%)", "Symmetry (%)", "Penumbra left (mm)", "Penumbra right (mm)" } };
            // Profiles must not be null here; Create only calls this when nProfiles is above zero.
            foreach (FlatnessSymmetryProfile Profile in FlatnessSymmetryData.Profiles)
                Rows.Add(new string[]
                {
                    Profile.PathType.DisplayName(),
                    mm(Profile.RangeX_HalfValue, Profile.ResolutionDpi),
                    Percent(Profile.Flatness),
                    Percent(Profile.Symmetry),
                    mm(Profile.PenumbraRangeLeftX, Profile.ResolutionDpi),
                    mm(Profile.PenumbraRangeRightX, Profile.ResolutionDpi),
                });
            return Rows.ToArray();
        }

        #endregion tables
    }
}
