/*
 * Builds small RT dose DICOM files in memory and reads them back through the program's dose
 * readers. RtDose lays out the pixel values and the data elements, with explicit or implicit VR,
 * 16 or 32 bit values and optional geometry, and wraps them in the 128 byte preamble, the "DICM"
 * prefix and a file meta group. Element encodes one tag with its length and value, and Text pads
 * strings to even length. One test reads the file as a set of dose plans and compares each voxel
 * with Raw times the scaling; the other reads it as a cube of slices and checks slice positions,
 * axes and doses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    public class ResourcesTests
    {
        // A small RT dose file as a planning system exports it: two frames of 3 x 2 voxels, dose
        // grid scaling 0.001 Gy, pixel spacing 2.5 mm (rows) by 2 mm (columns).
        private const int Columns = 3, Rows = 2, Frames = 2;
        private const double Scaling = 0.001;

        /// <summary>
        /// Gives each voxel a distinct value: thousands for the frame counted from 1, hundreds for
        /// the row, tens for the column. Frame 1, row 1, column 2 gives 2000 + 100 + 20 = 2120,
        /// i.e. 2.12 Gy after scaling; all values fit in 16 bits.
        /// </summary>
        private static uint Raw(int Frame, int y, int x) => (uint)(1000 * (Frame + 1) + 100 * y + 10 * x);

        // Eclipse writes 32 bit doses in explicit VR; the 16 bit branch is read here from an
        // implicit VR file. In 32 bit data the value 2147483647 marks a zero-dose voxel.
        [Theory]
        [InlineData(true, 32)]
        [InlineData(false, 16)]
        public void EclipseReaderReadsRtDoseGridThroughDicomModule(bool ExplicitVR, int Bits)
        {
            // The program loads the module by file name beside it; here it stands beside FilmQa.dll.
            Assert.NotNull(Dicom.ModuleType);
            // Set before the reader is made, so the read below goes through the loaded module
            // type.
            DosePlanReaderTypes.DicomType = Dicom.ModuleType;

            DosePlanFloat[] Plans;
            using (var Stream = new MemoryStream(RtDose(ExplicitVR, Bits)))
                Plans = new DosePlanReaderEclipse().Read(Stream);

            Assert.Equal(Frames, Plans.Length);
            for (int f = 0; f < Frames; f++)
            {
                DosePlanFloat p = Plans[f];
                Assert.Equal("Gy", p.DoseUnit);
                Assert.Equal("Phantom^Test", p.Name);
                // Resolution is 25.4 mm per inch over the spacing; the pixel spacing element lists
                // the row spacing 2.5 mm first, so Y gets 25.4 / 2.5 and X gets 25.4 / 2.
                Assert.Equal(25.4f / 2.0f, p.ResolutionDpi.X, 4);
                Assert.Equal(25.4f / 2.5f, p.ResolutionDpi.Y, 4);
                // The expected isocentre is the middle of the 3 x 2 grid in pixel indices: (3 - 1)
                // / 2 = 1 and (2 - 1) / 2 = 0.5.
                Assert.Equal(1f, p.IsoCenter.X);
                Assert.Equal(0.5f, p.IsoCenter.Y);
                Assert.Equal(Rows, p.DosePlan.Length);
                for (int y = 0; y < Rows; y++)
                    for (int x = 0; x < Columns; x++)
                    {
                        // The same voxel RtDose writes as the 32 bit marker, so only in that case
                        // is 0 expected.
                        double Expected = Bits == 32 && f == 1 && y == 1 && x == 2 ? 0 : Raw(f, y, x) * Scaling;
                        Assert.Equal(Expected, p.DosePlan[y][x], 5);
                    }
            }
        }

        // The general DICOM reader turns the frames into slices of a 3D cube placed by the grid
        // frame offsets and the image orientation; the first slice carries the cube, through which
        // the plan opening interpolates a plane.
        [Fact]
        public void DicomReaderBuildsCubeFromGridFrameOffsets()
        {
            BitmapManaged[] Slices;
            using (var Stream = new MemoryStream(RtDose(true, 16, true)))
                Slices = new DosePlanReaderDicom().Read(Stream);

            Assert.Equal(Frames, Slices.Length);
            var Cube = Slices[0].Tags[typeof(DicomPlane3DSelectorWinCtrl.DicomBitmapManagedCube3D).Name] as DicomPlane3DSelectorWinCtrl.DicomBitmapManagedCube3D;
            Assert.NotNull(Cube);
            // The grid frame offsets 0 and 3 mm written in the file come back in metres.
            Assert.Equal(new[] { 0.0, 0.003 }, Cube.BitmapCube3D_Z_m.Select(zx => Math.Round(zx, 6)));
            // The orientation written puts the row direction along the second patient axis and the
            // column direction along the first, hence BasisX (0, 1) and BasisY with X = 1.
            Assert.Equal(0.0, Cube.BasisX.X, 6);
            Assert.Equal(1.0, Cube.BasisX.Y, 6);
            Assert.Equal(1.0, Cube.BasisY.X, 6);
            // Dose in SI (Gy), to the 16 bit steps of the slice image.
            double Step = Raw(1, 1, 2) * Scaling / 65535;
            for (int f = 0; f < Frames; f++)
                for (int y = 0; y < Rows; y++)
                    for (int x = 0; x < Columns; x++)
                        Assert.InRange(Cube.BitmapFArray[f][x, y].R, Raw(f, y, x) * Scaling - Step, Raw(f, y, x) * Scaling + Step);
        }

        #region DICOM writer
        /// <summary>
        /// Returns the complete file bytes; Geometry adds image position, orientation and grid
        /// frame offsets, and FrameCount sets how many frames of Columns x Rows values are written.
        /// </summary>
        internal static byte[] RtDose(bool ExplicitVR, int Bits, bool Geometry = false, int FrameCount = Frames)
        {
            var Pixels = new List<byte>();
            // Pixel bytes run frame by frame and row by row, with the column changing fastest, 4
            // bytes a value for 32 bits and 2 otherwise.
            for (int f = 0; f < FrameCount; f++)
                for (int y = 0; y < Rows; y++)
                    for (int x = 0; x < Columns; x++)
                    {
                        uint v = Bits == 32 && f == 1 && y == 1 && x == 2 ? 2147483647u : Raw(f, y, x);
                        Pixels.AddRange(Bits == 32 ? BitConverter.GetBytes(v) : BitConverter.GetBytes((ushort)v));
                    }

            var Data = new MemoryStream();
            // Data elements go out in ascending tag order, as a DICOM dataset requires.
            Element(Data, ExplicitVR, 0x0010, 0x0010, "PN", Text("Phantom^Test"));
            if (Geometry)
            {
                Element(Data, ExplicitVR, 0x0020, 0x0032, "DS", Text("-2\\-1.25\\10"));
                Element(Data, ExplicitVR, 0x0020, 0x0037, "DS", Text("0\\1\\0\\1\\0\\0"));
            }
            // Bits allocated and bits stored both take Bits and the high bit is Bits - 1, so a
            // value fills the whole width.
            Element(Data, ExplicitVR, 0x0028, 0x0002, "US", BitConverter.GetBytes((ushort)1));
            Element(Data, ExplicitVR, 0x0028, 0x0008, "IS", Text(FrameCount.ToString()));
            Element(Data, ExplicitVR, 0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)Rows));
            Element(Data, ExplicitVR, 0x0028, 0x0011, "US", BitConverter.GetBytes((ushort)Columns));
            Element(Data, ExplicitVR, 0x0028, 0x0030, "DS", Text("2.5\\2"));
            Element(Data, ExplicitVR, 0x0028, 0x0100, "US", BitConverter.GetBytes((ushort)Bits));
            Element(Data, ExplicitVR, 0x0028, 0x0101, "US", BitConverter.GetBytes((ushort)Bits));
            Element(Data, ExplicitVR, 0x0028, 0x0102, "US", BitConverter.GetBytes((ushort)(Bits - 1)));
            Element(Data, ExplicitVR, 0x3004, 0x0002, "CS", Text("GY"));
            if (Geometry)
                Element(Data, ExplicitVR, 0x3004, 0x000C, "DS", Text("0\\3"));
            Element(Data, ExplicitVR, 0x3004, 0x000E, "DS", Text("0.001"));
            Element(Data, ExplicitVR, 0x7FE0, 0x0010, "OW", Pixels.ToArray());

            var Meta = new MemoryStream();
            // The meta group is always explicit VR; its transfer syntax UID names explicit or
            // implicit VR little endian and is padded with a NUL, not a space.
            Element(Meta, true, 0x0002, 0x0010, "UI", Text(ExplicitVR ? "1.2.840.10008.1.2.1" : "1.2.840.10008.1.2", '\0'));
            var File = new MemoryStream();
            // A zero preamble of 128 bytes, then "DICM", starts every DICOM file.
            File.Write(new byte[128], 0, 128);
            File.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
            // The group length counts the meta bytes that follow it, so Meta is built and measured
            // before it is copied in.
            Element(File, true, 0x0002, 0x0000, "UL", BitConverter.GetBytes((uint)Meta.Length));
            Meta.WriteTo(File);
            Data.WriteTo(File);
            return File.ToArray();
        }

        private static byte[] Text(string s, char Pad = ' ')
        {
            // DICOM values need even length, so an odd string gets one pad character: "0.001" (5
            // characters) becomes "0.001 ".
            return Encoding.ASCII.GetBytes(s.Length % 2 == 0 ? s : s + Pad);
        }

        private static void Element(Stream s, bool ExplicitVR, ushort Group, ushort Element, string VR, byte[] Value)
        {
            var w = new BinaryWriter(s);
            // BinaryWriter writes the tag numbers and lengths little endian.
            w.Write(Group);
            w.Write(Element);
            // Implicit VR writes no VR, only a 4 byte length after the tag.
            if (!ExplicitVR)
                w.Write((uint)Value.Length);
            else if (VR == "OW" || VR == "OB")
            {
                // In explicit VR, OW and OB take two reserved zero bytes and then a 4 byte length.
                w.Write(Encoding.ASCII.GetBytes(VR));
                w.Write((ushort)0);
                w.Write((uint)Value.Length);
            }
            else
            {
                // Other VRs take a 2 byte length, which limits their values to 65535 bytes.
                w.Write(Encoding.ASCII.GetBytes(VR));
                w.Write((ushort)Value.Length);
            }
            w.Write(Value);
            // Flushes so the bytes reach the stream; the writer is not disposed, since that would
            // close the stream that is still being filled.
            w.Flush();
        }
        #endregion DICOM writer
    }
}
