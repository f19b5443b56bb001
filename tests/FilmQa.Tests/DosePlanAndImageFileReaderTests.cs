using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec.Dicom;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    public class DosePlanAndImageFileReaderTests
    {
        // An RT dose file of 3 x 2 voxels per frame, 1 mm apart in all directions, dose grid
        // scaling 0.001 Gy; the frames lie at the grid frame offsets 0, 1, ... mm.
        private const int Columns = 3, Rows = 2;

        private static uint Raw(int Frame, int y, int x) => (uint)(1000 * (Frame + 1) + 100 * y + 10 * x);

        // BitmapManagedAtala reads the pixel data tag of the DICOM module as the factor that with
        // the dose grid scaling gives the channel range of the image the decoder makes of the file;
        // a 32 bit grid the decoder brings into the grey channel by its maximum, and the factor follows it.
        [Theory]
        [InlineData(16, 1, 9)]
        [InlineData(32, 100, 2)]
        public void DicomModuleGivesPixelDataFactorForTheDoseRange(int Bits, uint Factor, int Precision)
        {
            string FileName = RtDose(Bits, 1, (f, y, x) => Factor * Raw(f, y, x));
            try
            {
                IDicom DicomAccessor = BasicsWinCtrl.Dicom.Accessor;
                DicomTagData[] Tags;
                using (var StreamDicom = File.OpenRead(FileName))
                    Tags = DicomAccessor.ParseTags(StreamDicom, DicomAccessor.ParseTagsAvailable(StreamDicom));
                var TagPixel = Tags.First(dtdx => dtdx.Name == DicomTags.Tag("Pixel Data").Name);
                var TagDose = Tags.First(dtdx => dtdx.Name == DicomTags.Tag("Dose Grid Scaling").Name);
                Double PixelData = TagPixel.Data is Double ? Convert.ToDouble(TagPixel.Data) : Double.Parse(TagPixel.strData);
                Double DoseData = TagDose.Data is Double ? Convert.ToDouble(TagDose.Data) : Double.Parse(TagDose.strData);
                var DoseUnitRange = new RangeScalar(0, DoseData * PixelData * Color64.ColorChannelMax);

                AtalaImage Image = new DicomDecoder().Read(File.ReadAllBytes(FileName)).GetChangedPixelFormat(PixelFormat.Pixel48bppBgr);
                using (var Pixels = Image.PixelMemory.AcquirePixelAccessor())
                    for (int y = 0; y < Rows; y++)
                        for (int x = 0; x < Columns; x++)
                            Assert.Equal(Factor * Raw(0, y, x) * 0.001, Pixels.GetChannel(x, y, 2) * DoseUnitRange.Max / Color64.ColorChannelMax, Precision);
            }
            finally { File.Delete(FileName); }
        }

        // As the treatment case tree registers the FITS handler for saving and opening images.
        [Fact]
        public void FitsFileKeepsTheResolution()
        {
            FileHandlerColl.AddToKnown(new BitmapManagedFileHandlerFits());
            string FileName = Path.Combine(Path.GetTempPath(), "image-" + Guid.NewGuid() + ".fit");
            try
            {
                new BitmapManaged(new Size(4, 3), new PointF(300, 150)).BitmapToFile(FileName);
                var Read = new BitmapManaged();
                Read.BitmapFromFile(FileName);
                Assert.Equal(new PointF(300, 150), Read.Resolution);
            }
            finally { File.Delete(FileName); }
        }

        // As "Paste CSV data as image" reads a table copied from a spreadsheet.
        [Fact]
        public void CsvTableWithLineEndAfterTheLastRowGivesItsOwnSize()
        {
            float[][] Csv = "1\t2\t3\r\n4\t5\t6\r\n".Split(new char[] { '\n' }).CsvToColumnArray<float>(float.TryParse, "\t");
            var Gray = new BitmapFloatGray(Csv, PointF.Empty, true);
            Assert.Equal(new Size(3, 2), Gray.Size);
            float[] Values = Enumerable.Range(0, 6).Select(ix => Gray.Value(ix % 3, ix / 3)).ToArray();
            Assert.Equal(new float[] { 1, 2, 3, 4, 5, 6 }, Values);
        }

        // As the plan opening with the general DICOM reader hands the cube to the plane selector.
        [Fact]
        public void PlaneAcrossDicomSlicesReachesTheFarSlice()
        {
            string FileName = RtDose(16, 6, Raw);
            try
            {
                BitmapManaged[] Slices;
                using (var Stream = File.OpenRead(FileName))
                    Slices = new DosePlanReaderDicom().Read(Stream);
                var Cube = (DicomPlane3DSelectorWinCtrl.DicomBitmapManagedCube3D)Slices[0].Tags[typeof(DicomPlane3DSelectorWinCtrl.DicomBitmapManagedCube3D).Name];
                using (var Selector = new Plane3DPerpendicularSelectorWinCtrl())
                {
                    Selector.Assign(Cube.BitmapFArray, Cube.BitmapCube3D_Z_m, Cube.BasisX, Cube.BasisY, DicomPlane3DSelectorWinCtrl.BitmapInterpolationResolutionDpiDefault, Cube.IsoCenter, Cube.BitmapCube3DUnitId);
                    Selector.PlaneNormal = Plane3DPerpendicularSelectorWinCtrl.PlaneNormals.BasisY;
                    Selector.Position_m = 0;
                    BitmapManaged Plane = Selector.BitmapInterpolated;
                    Assert.Equal(new Size(Columns, 6), Plane.Size);
                    IBitmapF Dose = Plane.BitmapFScaledToSI();
                    Assert.Equal(Raw(5, 0, 0) * 0.001, Dose[0, 5].R, 2);
                }
            }
            finally { File.Delete(FileName); }
        }

        // Eclipse marks zero-dose voxels of 32 bit grids with 2147483647.
        [Fact]
        public void DicomModuleReadsTheZeroDoseMarkerAsZero()
        {
            string FileName = RtDose(32, 1, (f, y, x) => y == 1 && x == 2 ? 2147483647u : Raw(f, y, x));
            try
            {
                BitmapManaged[] Slices;
                using (var Stream = File.OpenRead(FileName))
                    Slices = new DosePlanReaderDicom().Read(Stream);
                IBitmapF Dose = Slices[0].BitmapFScaledToSI();
                Assert.Equal(0, Dose[2, 1].R, 6);
                Assert.Equal(Raw(0, 1, 1) * 0.001, Dose[1, 1].R, 4);
            }
            finally { File.Delete(FileName); }
        }

        // An axial plane with rising coordinates is stored with falling ones: rows and columns
        // reversed, the isocentre mirrored with them.
        [Fact]
        public void BrainLabReaderReadsAxialTable()
        {
            string FileName = Path.Combine(Path.GetTempPath(), "brainlab-dose-" + Guid.NewGuid() + ".dat");
            File.WriteAllText(FileName, "BrainLAB Dose Export Version: 1.0\nPatient: Phantom\nBeam Profile: 6 MV\nGeometry: 2 - Axial Plane\n"
                + "Number of Planes: 1\nNumber of Rows: 2\nNumber of Columns: 3\nTable Entries in Gy\nPlane 1\n"
                + "-1\t1\t3\n-0.5\t1.1\t1.2\t1.3\n1.5\t2.1\t2.2\t2.3\n");
            try
            {
                DosePlanFloat Plan = new DosePlanReaderBrainLab().Read(FileName).Single();
                Assert.Equal(new[] { new[] { 2.3f, 2.2f, 2.1f }, new[] { 1.3f, 1.2f, 1.1f } }, Plan.DosePlan);
                Assert.Equal(new PointF(1.5f, 0.75f), Plan.IsoCenter);
                Assert.Equal(new PointF(12.7f, 12.7f), Plan.ResolutionDpi);
                Assert.Equal("Gy", Plan.DoseUnit);
                Assert.Equal("6 MV", Plan.TagMachine);
            }
            finally { File.Delete(FileName); }
        }

        // A .header file with its .img twin of 4 byte floats, sizes in cm.
        [Fact]
        public void PinnacleReaderReadsHeaderAndImage()
        {
            string Root = Path.Combine(Path.GetTempPath(), "pinnacle-dose-" + Guid.NewGuid());
            File.WriteAllText(Root + ".header", "byte_order = 0;\nbytes_pix = 4;\nx_dim = 3;\ny_dim = 2;\nx_pixdim = 0.2;\ny_pixdim = 0.25;\n"
                + "x_start = -0.2;\ny_start = -0.25;\ndb_name = Phantom;\n");
            File.WriteAllBytes(Root + ".img", new float[] { 10, 20, 30, 40, 50, 60 }.SelectMany(BitConverter.GetBytes).ToArray());
            try
            {
                DosePlanFloat Plan = new DosePlanReaderPinnacle().Read(Root + ".header").Single();
                Assert.Equal(new[] { new[] { 10f, 20f, 30f }, new[] { 40f, 50f, 60f } }, Plan.DosePlan);
                Assert.Equal(new PointF(1, 1), Plan.IsoCenter);
                Assert.Equal(12.7f, Plan.ResolutionDpi.X, 4);
                Assert.Equal(10.16f, Plan.ResolutionDpi.Y, 4);
                Assert.Equal("cGy", Plan.DoseUnit);
                Assert.Equal("Phantom", Plan.TagPatient);
            }
            finally { File.Delete(Root + ".header"); File.Delete(Root + ".img"); }
        }

        // A table with its key block: the values after the ':' are read whole.
        [Fact]
        public void PinnacleReaderReadsTheKeysOfTheAsciiTable()
        {
            string FileName = Path.Combine(Path.GetTempPath(), "pinnacle-dose-" + Guid.NewGuid() + ".txt");
            File.WriteAllText(FileName, "Patient: Phantom\nBeam: 6MV\n\n-1,0,1\n0,1,2,3\n1,4,5,6\n");
            try
            {
                DosePlanFloat Plan = new DosePlanReaderPinnacle().Read(FileName).Single();
                Assert.Equal("Phantom", Plan.TagPatient);
                Assert.Equal("6MV", Plan.TagMachine);
                Assert.Equal(new[] { new[] { 1f, 2f, 3f }, new[] { 4f, 5f, 6f } }, Plan.DosePlan);
            }
            finally { File.Delete(FileName); }
        }

        // The MSK twin files: a text file of keys and a binary file of 2 columns of 3 rows, each
        // column after an 8 byte header. Returns the plans read and the errors the reader reported.
        private static DosePlanFloat[] ReadMsk(string Ascii, bool AsciiLocked, out string[] Errors)
        {
            string Root = Path.Combine(Path.GetTempPath(), "msk-dose-" + Guid.NewGuid());
            File.WriteAllText(Root + ".dose_asciifile", Ascii);
            File.WriteAllBytes(Root + ".dose_binfile", Enumerable.Range(0, 2).SelectMany(c => new byte[8].Concat(Enumerable.Range(0, 3).SelectMany(r => BitConverter.GetBytes((ushort)(10000 + r))))).ToArray());
            var Reader = new DosePlanReaderMemorialSloanKettering();
            var Reported = new System.Collections.Generic.List<string>();
            Reader.ExceptionOccurred += (s, e) => Reported.Add(e.Message);
            try
            {
                using (AsciiLocked ? new FileStream(Root + ".dose_asciifile", FileMode.Open, FileAccess.ReadWrite, FileShare.None) : null)
                    return Reader.Read(Root + ".dose_binfile");
            }
            finally
            {
                Errors = Reported.ToArray();
                File.Delete(Root + ".dose_asciifile"); File.Delete(Root + ".dose_binfile");
            }
        }

        // A text file that another program holds open cannot be read: the reader reports that once
        // and reads no plan.
        [Fact]
        public void MskReaderStopsAtAnAsciiFileItCannotRead()
        {
            Assert.Null(ReadMsk("N_HOR = 3 N_VER = 2\nGRID: 0.25\n", true, out string[] Errors));
            Assert.Contains("Exception parsing file", Assert.Single(Errors));
        }

        // Without the patient and grid lines the reader reports the missing grid step.
        [Fact]
        public void MskReaderReportsAnAsciiFileWithoutGridStep()
        {
            Assert.Null(ReadMsk("N_HOR = 3 N_VER = 2\n", false, out string[] Errors));
            Assert.Contains("grid step", Assert.Single(Errors));
        }

        #region DICOM writer
        /// <summary>Writes an RT dose file (explicit VR little endian) to a temporary file.</summary>
        private static string RtDose(int Bits, int Frames, Func<int, int, int, uint> Value)
        {
            var Pixels = new MemoryStream();
            for (int f = 0; f < Frames; f++)
                for (int y = 0; y < Rows; y++)
                    for (int x = 0; x < Columns; x++)
                        Pixels.Write(Bits == 32 ? BitConverter.GetBytes(Value(f, y, x)) : BitConverter.GetBytes((ushort)Value(f, y, x)), 0, Bits / 8);

            string FileName = Path.Combine(Path.GetTempPath(), "rtdose-" + Guid.NewGuid() + ".dcm");
            using (var w = new BinaryWriter(File.Create(FileName)))
            {
                w.Write(new byte[128]);
                w.Write(Encoding.ASCII.GetBytes("DICM"));
                Action<ushort, ushort, string, byte[]> Element = (g, e, vr, v) =>
                {
                    w.Write(g); w.Write(e); w.Write(Encoding.ASCII.GetBytes(vr));
                    if (vr == "OW") { w.Write((ushort)0); w.Write((uint)v.Length); } else w.Write((ushort)v.Length);
                    w.Write(v);
                };
                Func<string, byte[]> Text = s => Encoding.ASCII.GetBytes(s.Length % 2 == 0 ? s : s + " ");
                Element(0x0002, 0x0010, "UI", Encoding.ASCII.GetBytes("1.2.840.10008.1.2.1\0"));
                Element(0x0028, 0x0002, "US", BitConverter.GetBytes((ushort)1));
                Element(0x0028, 0x0008, "IS", Text(Frames.ToString()));
                Element(0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)Rows));
                Element(0x0028, 0x0011, "US", BitConverter.GetBytes((ushort)Columns));
                Element(0x0028, 0x0030, "DS", Text("1\\1"));
                Element(0x0028, 0x0100, "US", BitConverter.GetBytes((ushort)Bits));
                Element(0x3004, 0x0002, "CS", Text("GY"));
                Element(0x3004, 0x000C, "DS", Text(string.Join("\\", Enumerable.Range(0, Frames))));
                Element(0x3004, 0x000E, "DS", Text("0.001"));
                Element(0x7FE0, 0x0010, "OW", Pixels.ToArray());
            }
            return FileName;
        }
        #endregion DICOM writer
    }
}
