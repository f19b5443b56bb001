/*
 * Reads a DICOM stream into a cube of float slices with their geometry, and hands that cube to a
 * Plane3DPerpendicularSelectorWinCtrl that produces the interpolated plane image. OpenFile creates
 * an engine of DicomType. DicomRead gets the frames and tags from the engine, converts offsets and
 * positions from millimetres to metres and fills a DicomBitmapManagedCube3D, whose slices and
 * geometry then go to the selector's Assign. BitmapInterpolated reads the selector's image and
 * stamps it with the opened file. A read that fails before Assign is only reported, leaving the
 * previous cube and file name in place.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Opens a DICOM file holding an image cube (e.g. an RT dose grid) through the DICOM engine
    /// and selects a plane through the cube, whose interpolated image it provides.
    /// </summary>
    public class DicomPlane3DSelectorWinCtrl : BaseControl
    {
        #region Cube
        /// <summary>
        /// The slices of a DICOM image cube, in SI units, with their geometry: the offsets along the
        /// normal (m), the in-plane axes and the isocentre in cube coordinates (m along BasisX,
        /// BasisY and the normal from the first voxel).
        /// </summary>
        public class DicomBitmapManagedCube3D : IRecurSerializable
        {
            /// <summary>
            /// ToBitmapManagedArray indexes BitmapCube3D_Z_m by slice, so that array needs at least
            /// one entry per slice.
            /// </summary>
            public IBitmapF[] BitmapFArray { get; set; } = new IBitmapF[0];
            public double[] BitmapCube3D_Z_m { get; set; } = new double[0];
            public PointDbl3D BasisX { get; set; } = PointDbl3D.Ex;
            public PointDbl3D BasisY { get; set; } = PointDbl3D.Ey;
            public PointDbl3D IsoCenter { get; set; }
            public IUnitId BitmapCube3DUnitId { get; set; }

            /// <summary>
            /// One image per slice; a slice's Tag that can be saved goes into the image's Tags
            /// under its type name.
            /// </summary>
            public BitmapManaged[] ToBitmapManagedArray()
            {
                ColorChannel[] Channels = { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue };
                return BitmapFArray.Select((bfx, ix) =>
                {
                    // Each slice is scanned on its red channel for its own minimum and maximum, so
                    // every slice gets a separate range.
                    float Min = float.MaxValue, Max = float.MinValue;
                    for (int y = 0; y < bfx.Size.Height; y++)
                        for (int x = 0; x < bfx.Size.Width; x++)
                        {
                            Min = Math.Min(Min, bfx[x, y].R);
                            Max = Math.Max(Max, bfx[x, y].R);
                        }
                    // A flat slice would give an empty range, so the top is raised by 1; a slice
                    // that is 2 everywhere gets the range 2 to 3.
                    var Range = new RangeScalar(Min, Max > Min ? Max : Min + 1);
                    // Example: the second slice at 0.0125 m is named "Slice 2 at 12.5 mm".
                    string Name = "Slice " + (ix + 1) + " at " + (1000 * BitmapCube3D_Z_m[ix]).ToString("0.##") + " mm";

                    BitmapManaged bm = BitmapManaged.New(bfx.Size, bfx.Resolution);
                    // Each channel gets its own clone of the range rather than one shared object;
                    // the image info below does the same.
                    bm.Bitmap64 = bfx.ToBitmap48RGB(new ArrayOfAnyType<ColorChannel, IRangeScalar>(Channels, Channels.Select(cx => (IRangeScalar)Range.Clone()).ToArray()));
                    bm.Name = Name;
                    ImageInfo Info = bm.ImageContext.ImageInfo;
                    foreach (ColorChannel cx in Channels)
                    {
                        Info.Name[cx] = Name;
                        Info.Range[cx] = (IRangeScalar)Range.Clone();
                        if (BitmapCube3DUnitId != null) Info.UnitId[cx] = BitmapCube3DUnitId;
                    }
                    // Tags are keyed by type name, so each slice carries at most one tag per type.
                    if (bfx.Tag is IRecurSerializable) bm.Tags[bfx.Tag.GetType().Name] = (IRecurSerializable)bfx.Tag;
                    return bm;
                }).ToArray();
            }

            public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                // The key layout is _0 the slice count; _1_k_0 the size, _1_k_1 the resolution and
                // _1_k_2 the values of slice k; then _2 to _6 the geometry and the unit.
                // SetObjectData reads the same keys.
                info.AddValue(prefix + "_0", BitmapFArray.Length);
                for (int k = 0; k < BitmapFArray.Length; k++)
                {
                    IBitmapF bfx = BitmapFArray[k];
                    // Values are stored row by row, red channel only; pixel (2,1) of a slice 3
                    // pixels wide goes to index 1*3+2 = 5.
                    float[] Values = new float[bfx.Size.Width * bfx.Size.Height];
                    for (int y = 0; y < bfx.Size.Height; y++)
                        for (int x = 0; x < bfx.Size.Width; x++)
                            Values[y * bfx.Size.Width + x] = bfx[x, y].R;
                    info.AddValue(prefix + "_1_" + k + "_0", new int[] { bfx.Size.Width, bfx.Size.Height });
                    info.AddValue(prefix + "_1_" + k + "_1", new float[] { bfx.Resolution.X, bfx.Resolution.Y });
                    info.AddValue(prefix + "_1_" + k + "_2", Values);
                }
                info.AddValue(prefix + "_2", BitmapCube3D_Z_m);
                info.AddValue(prefix + "_3", BasisX.ToArray());
                info.AddValue(prefix + "_4", BasisY.ToArray());
                info.AddValue(prefix + "_5", IsoCenter.ToArray());
                info.AddValue(prefix + "_6", BitmapCube3DUnitId);
            }

            public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                BitmapFArray = new IBitmapF[info.GetInt32(prefix + "_0")];
                for (int k = 0; k < BitmapFArray.Length; k++)
                {
                    int[] Size = (int[])info.GetValue(prefix + "_1_" + k + "_0", typeof(int[]));
                    float[] Res = (float[])info.GetValue(prefix + "_1_" + k + "_1", typeof(float[]));
                    float[] Values = (float[])info.GetValue(prefix + "_1_" + k + "_2", typeof(float[]));
                    // Slices come back as gray float bitmaps with the value in all three channels;
                    // neither the slice type nor the Tag is restored.
                    var Slice = new BitmapFloatGray(new Size(Size[0], Size[1]), new PointF(Res[0], Res[1]));
                    for (int y = 0; y < Size[1]; y++)
                        for (int x = 0; x < Size[0]; x++)
                        {
                            float v = Values[y * Size[0] + x];
                            Slice[x, y] = ColorF.FromArgb(v, v, v);
                        }
                    BitmapFArray[k] = Slice;
                }
                BitmapCube3D_Z_m = (double[])info.GetValue(prefix + "_2", typeof(double[]));
                BasisX = PointDbl3D.FromArray((double[])info.GetValue(prefix + "_3", typeof(double[])));
                BasisY = PointDbl3D.FromArray((double[])info.GetValue(prefix + "_4", typeof(double[])));
                IsoCenter = PointDbl3D.FromArray((double[])info.GetValue(prefix + "_5", typeof(double[])));
                BitmapCube3DUnitId = info.GetValue(prefix + "_6", typeof(IUnitId)) as IUnitId;
            }
        }
        #endregion Cube

        #region Static
        /// <summary>
        /// Taken once from Dicom.ModuleType, which is null when the engine module was not found in
        /// the assembly's folder.
        /// </summary>
        private static Type DicomType_ = Dicom.ModuleType;

        /// <summary>Type of the DICOM engine, an IDicom; by default the module beside the program.</summary>
        public static Type DicomType
        {
            get { return DicomType_; }
            set
            {
                // A null type is accepted; OpenFile then reports that no type is assigned.
                if (value != null && !typeof(IDicom).IsAssignableFrom(value))
                    throw new ArgumentException("DicomPlane3DSelectorWinCtrl.DicomType: Type '" + value.Name + "' is not assignable to IDicom.");
                DicomType_ = value;
            }
        }

        /// <summary>Resolution of interpolated planes unless one is chosen: 1 mm pixels.</summary>
        public static readonly PointF BitmapInterpolationResolutionDpiDefault = new PointF(25.4f, 25.4f);

        /// <summary>
        /// Reads the image cube of a DICOM stream: its frames as slices in SI units and their
        /// geometry from the image position and orientation, the grid frame offsets (else the
        /// slice spacing or thickness, else 1 mm) and the isocentre (else the cube centre).
        /// Problems go to the requester; null when the stream holds no image.
        /// </summary>
        public static DicomBitmapManagedCube3D DicomRead(Stream Stream, IDicom Dicom, IExceptionRequester ExceptionRequester)
        {
            // Dicom here is the engine parameter, not the static class Dicom.
            BitmapManaged[] Images = Dicom.Read(Stream);
            if (Images == null || Images.Length == 0)
            {
                ExceptionRequester.ExceptionRequest("DicomPlane3DSelectorWinCtrl.DicomRead: Dicom stream holds no image.");
                return null;
            }
            // Tags are parsed from the same stream, limited to those that ParseTagsAvailable
            // lists.
            DicomTagData[] Tags = Dicom.ParseTags(Stream, Dicom.ParseTagsAvailable(Stream));

            // Slices are converted to SI values; the unit is taken from the first image's red
            // channel.
            var Cube = new DicomBitmapManagedCube3D()
            {
                BitmapFArray = Images.Select(bmx => bmx.BitmapFScaledToSI()).ToArray(),
                BitmapCube3DUnitId = Images[0].ImageContext.ImageInfo.UnitId[ColorChannel.Red]
            };

            double[] Orientation = Numbers(Tags.Find(0x0020, 0x0037));
            // With six values, the first three become BasisX and the last three BasisY; otherwise
            // the unit axes stay.
            if (Orientation.Length == 6)
            {
                Cube.BasisX = new PointDbl3D(Orientation[0], Orientation[1], Orientation[2]);
                Cube.BasisY = new PointDbl3D(Orientation[3], Orientation[4], Orientation[5]);
            }
            PointDbl3D Normal = Cube.BasisX * Cube.BasisY;

            double[] Offsets = Numbers(Tags.Find(0x3004, 0x000C));
            double Spacing_mm = Numbers(Tags.Find(0x0018, 0x0088)).FirstOrDefault();
            // The test !(x > 0) also catches the 0 that FirstOrDefault returns for a missing tag,
            // and NaN, so the chain falls through to 1 mm.
            if (!(Spacing_mm > 0)) Spacing_mm = Numbers(Tags.Find(0x0018, 0x0050)).FirstOrDefault();
            if (!(Spacing_mm > 0)) Spacing_mm = 1;
            // Offsets are kept only when there is one per frame. Example: 3 frames without offsets
            // and a spacing of 2.5 mm give 0, 2.5 and 5 mm, that is 0, 0.0025 and 0.005 m. A list
            // that exists but has the wrong count is reported before it is replaced.
            if (Offsets.Length != Images.Length)
            {
                if (Offsets.Length > 0)
                    ExceptionRequester.ExceptionRequest(DicomTagDefinition.ToStringConverter(Tags.Find(0x3004, 0x000C)) + " holds " + Offsets.Length + " offsets for " + Images.Length + " frames; slices are placed " + Spacing_mm + " mm apart.");
                Offsets = Enumerable.Range(0, Images.Length).Select(ix => ix * Spacing_mm).ToArray();
            }
            Cube.BitmapCube3D_Z_m = Offsets.Select(mmx => 0.001 * mmx).ToArray();

            double[] Position = Numbers(Tags.Find(0x0020, 0x0032));
            double[] Iso = Numbers(Tags.Find(0x300A, 0x012C));
            // The first slice gives the fallback isocentre: its centre pixel converted to metres
            // at 0.0254 / dpi, and halfway between the first and last offsets. Example: 101 pixels
            // wide at 25.4 dpi gives 0.5*100*0.001 = 0.05 m.
            IBitmapF First = Cube.BitmapFArray[0];
            // The isocentre minus the position, taken from millimetres to metres, is projected on
            // BasisX, BasisY and the normal scaled with NormSqrtTo(1). Example: isocentre (10, 20,
            // 30) mm and position at the origin give d = (0.01, 0.02, 0.03) m.
            if (Position.Length == 3 && Iso.Length == 3)
            {
                PointDbl3D d = new PointDbl3D(Iso[0] - Position[0], Iso[1] - Position[1], Iso[2] - Position[2]) * 0.001;
                Cube.IsoCenter = new PointDbl3D(PointDbl3D.Dot(d, Cube.BasisX), PointDbl3D.Dot(d, Cube.BasisY), PointDbl3D.Dot(d, Normal.NormSqrtTo(1)));
            }
            else
                Cube.IsoCenter = new PointDbl3D(
                  0.5 * (First.Size.Width - 1) * 0.0254 / First.Resolution.X,
                  0.5 * (First.Size.Height - 1) * 0.0254 / First.Resolution.Y,
                  0.5 * (Cube.BitmapCube3D_Z_m.First() + Cube.BitmapCube3D_Z_m.Last()));
            return Cube;
        }

        /// <summary>The numbers of a tag's value (one or several); none when the tag is missing.</summary>
        private static double[] Numbers(DicomTagData Tag)
        {
            // A missing tag or value gives an empty array, which the callers treat as absent.
            if (Tag == null || Tag.Data == null) return new double[0];
            // A single value is wrapped, so one value and several values take the same path.
            object[] Values = Tag.Data as object[] ?? new object[] { Tag.Data };
            // InvariantCulture reads texts such as "1.5" the same under any locale; a
            // FormatException drops all values of the tag.
            try { return Values.Select(vx => Convert.ToDouble(vx, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); }
            catch (FormatException) { return new double[0]; }
        }
        #endregion Static

        #region Internal vars
        /// <summary>
        /// Set only after a successful read; while it is null the label shows the placeholder text.
        /// </summary>
        private string FileName_;
        /// <summary>
        /// Starts the next file dialog in the last folder, and is saved and restored.
        /// </summary>
        private string Directory_;
        private readonly Plane3DPerpendicularSelectorWinCtrl p3d_Selector = new Plane3DPerpendicularSelectorWinCtrl() { Dock = DockStyle.Fill };
        private readonly Button bt_Open = new Button() { Text = "Open Dicom file ...", Dock = DockStyle.Left, Width = 140 };
        private readonly Label lb_File = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        #endregion Internal vars

        #region Constructors
        public DicomPlane3DSelectorWinCtrl()
        {
            // Fill controls are added before the edge-docked ones, because docking starts from the
            // last added control. The panel therefore takes the top strip and the selector the
            // rest; the label and the button work the same way.
            var pn_File = new Panel() { Dock = DockStyle.Top, Height = 28 };
            pn_File.Controls.Add(lb_File);
            pn_File.Controls.Add(bt_Open);
            Controls.Add(p3d_Selector);
            Controls.Add(pn_File);
            Size = new Size(480, 480);
            bt_Open.Click += (s, e) => OpenFileDialog();
            ExceptionInvoker_Add(p3d_Selector);
            ProgressReporter_Add(p3d_Selector);
            // The label shows the placeholder until a file is opened.
            UpdateFileText();
        }
        #endregion Constructors

        #region Properties
        public Plane3DPerpendicularSelectorWinCtrl Plane3DPerpendicularSelectorWinCtrl
        {
            get { return p3d_Selector; }
        }

        /// <summary>The image in the selected plane, with the file it comes from; null without a cube.</summary>
        public BitmapManaged BitmapInterpolated
        {
            get
            {
                // Null while the selector holds no cube; each read sets Uri to the full path of
                // the opened file.
                BitmapManaged bm = p3d_Selector.BitmapInterpolated;
                if (bm != null && FileName_ != null) bm.Uri = new Uri(FileName_);
                return bm;
            }
        }
        #endregion Properties

        #region Public Methods
        /// <summary>Lets the user pick a DICOM file and reads its cube.</summary>
        public void OpenFileDialog()
        {
            // An empty InitialDirectory leaves the choice of folder to the dialog.
            using (var ofd = new OpenFileDialog() { Filter = "Dicom files (*.dcm)|*.dcm|All files (*.*)|*.*", InitialDirectory = Directory_ ?? string.Empty })
                if (ofd.ShowDialog(this) == DialogResult.OK)
                    OpenFile(ofd.FileName);
        }

        /// <summary>Reads the cube of a DICOM file and shows it in the plane selector.</summary>
        public void OpenFile(string FileName)
        {
            // Without an engine type nothing is opened.
            if (DicomType == null)
            {
                ExceptionRequest(GetType().Name + ".OpenFile: DicomType not assigned, unable to read Dicom file '" + FileName + "'.");
                return;
            }
            try
            {
                // A new engine is created for each file rather than using the shared
                // Dicom.Accessor.
                IDicom Engine = (IDicom)Activator.CreateInstance(DicomType);
                DicomBitmapManagedCube3D Cube;
                // The file is closed as soon as DicomRead returns, so the cube is fully in memory
                // before Assign.
                using (Stream s = File.OpenRead(FileName))
                    Cube = DicomRead(s, Engine, this);
                // DicomRead has already reported why it returned null.
                if (Cube == null) return;
                PointF Res = p3d_Selector.BitmapInterpolationResolutionDpi;
                // A zero, negative or NaN resolution falls back to 25.4 dpi, which is 1 pixel per
                // mm.
                if (!(Res.X > 0 && Res.Y > 0)) Res = BitmapInterpolationResolutionDpiDefault;
                p3d_Selector.Assign(Cube.BitmapFArray, Cube.BitmapCube3D_Z_m, Cube.BasisX, Cube.BasisY, Res, Cube.IsoCenter, Cube.BitmapCube3DUnitId);
                // The name and folder change only after Assign succeeds, so a failed open keeps
                // the old label.
                FileName_ = Path.GetFullPath(FileName);
                Directory_ = Path.GetDirectoryName(FileName_);
                UpdateFileText();
                ProgressStatusRequest("Dicom file with " + Cube.BitmapFArray.Length + " image" + (Cube.BitmapFArray.Length == 1 ? "" : "s") + " loaded from '" + FileName_ + "'.");
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file or an unreadable stream, is reported instead
                // of thrown.
                ExceptionRequest(GetType().Name + ".OpenFile: Exception reading Dicom file '" + FileName + "'.", ex);
            }
        }

        /// <summary>Drops the cube; the settings stay.</summary>
        public void Clear()
        {
            // Directory_ is kept, so the next dialog opens in the same folder.
            p3d_Selector.Clear();
            FileName_ = null;
            UpdateFileText();
        }

        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // The cube itself is not saved, only the folder and, under prefix_1, the selector's
            // state.
            info.AddValue(prefix + "_0", Directory_);
            p3d_Selector.GetObjectData(prefix + "_1", info, context);
        }

        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            Directory_ = info.GetValue(prefix + "_0", typeof(string)) as string;
            p3d_Selector.SetObjectData(prefix + "_1", info, context);
        }
        #endregion Public Methods

        #region Private Methods
        private void UpdateFileText()
        {
            lb_File.Text = FileName_ ?? "No Dicom file opened.";
        }
        #endregion Private Methods
    }
}
