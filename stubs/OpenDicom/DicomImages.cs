// Stand-in for the outside DICOM module TorteRenOpenDicom.dll: turns the pixel data of parsed tags
// into one grey image per frame (monochrome, 8, 16 or 32 bits). With a dose grid scaling the grey
// range carries the dose in Gy (the 32 bit zero-dose marker 2147483647 read as 0); otherwise the
// stored values span the channel range.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;

using Basics;

namespace BasicsWinCtrl
{
    internal static class DicomImages
    {
        public static BitmapManaged[] FromTags(DicomTagData[] Tags)
        {
            DicomTagData PixelData = Tags.Find(0x7FE0, 0x0010);
            if (PixelData == null) return new BitmapManaged[0];

            int Samples = Number(Tags, 0x0028, 0x0002, 1);
            if (Samples != 1) throw new NotSupportedException("DicomOpenDicom: Only monochrome images are read, samples per pixel = " + Samples + ".");
            int Height = Number(Tags, 0x0028, 0x0010, 0), Width = Number(Tags, 0x0028, 0x0011, 0);
            int Frames = Number(Tags, 0x0028, 0x0008, 1);
            int Bits = Number(Tags, 0x0028, 0x0100, 16);
            bool Signed = Number(Tags, 0x0028, 0x0103, 0) == 1;

            byte[] Bytes = PixelData.Data as byte[];
            if (PixelData.Data is ushort[])
            {
                ushort[] Words = (ushort[])PixelData.Data;
                Bytes = new byte[Words.Length * 2];
                Buffer.BlockCopy(Words, 0, Bytes, 0, Bytes.Length);
            }
            int BytesPerPixel = Bits / 8;
            if (Bytes == null || BytesPerPixel < 1 || BytesPerPixel == 3 || BytesPerPixel > 4)
                throw new NotSupportedException("DicomOpenDicom: Pixel data with " + Bits + " bits allocated is not read.");
            if ((long)Frames * Width * Height * BytesPerPixel > Bytes.LongLength)
                throw new System.IO.InvalidDataException("DicomOpenDicom: Pixel data too short for " + Frames + " frame(s) of " + Width + " x " + Height + ".");

            // Pixel spacing is row spacing then column spacing, in mm.
            PointF Resolution = BitmapManaged.ResolutionDpiDefault;
            object[] Spacing = Tags.Find(0x0028, 0x0030)?.Data as object[];
            if (Spacing != null && Spacing.Length == 2)
                Resolution = new PointF((float)(25.4 / Convert.ToDouble(Spacing[1], CultureInfo.InvariantCulture)), (float)(25.4 / Convert.ToDouble(Spacing[0], CultureInfo.InvariantCulture)));

            // Dose in Gy per stored value, when the file is a dose grid.
            DicomTagData Scaling = Tags.Find(0x3004, 0x000E);
            double GyPerValue = Scaling == null ? double.NaN : Convert.ToDouble(Scaling.Data, CultureInfo.InvariantCulture);
            if (!double.IsNaN(GyPerValue) && string.Equals(Tags.Find(0x3004, 0x0002)?.strData, "CGY", StringComparison.OrdinalIgnoreCase))
                GyPerValue *= 0.01;

            string Name = Tags.Find(0x0010, 0x0010)?.strData ?? string.Empty;
            var Images = new BitmapManaged[Frames];
            for (int f = 0; f < Frames; f++)
            {
                double[] Values = new double[Width * Height];
                for (int i = 0; i < Values.Length; i++)
                {
                    Values[i] = Value(Bytes, ((long)f * Values.Length + i) * BytesPerPixel, BytesPerPixel, Signed);
                    if (BytesPerPixel == 4 && !double.IsNaN(GyPerValue) && Values[i] == int.MaxValue) Values[i] = 0;
                }
                Images[f] = Image(Values, Width, Height, Resolution, GyPerValue, Bits, Signed, Frames > 1 ? Name + " frame " + (f + 1) : Name);
            }
            return Images;
        }

        private static int Number(DicomTagData[] Tags, int Group, int Element, int Default)
        {
            DicomTagData Tag = Tags.Find(Group, Element);
            return Tag == null || Tag.Data is object[] ? Default : Convert.ToInt32(Tag.Data, CultureInfo.InvariantCulture);
        }

        private static double Value(byte[] Bytes, long Offset, int Size, bool Signed)
        {
            int o = (int)Offset;
            switch (Size)
            {
                case 1: return Signed ? (sbyte)Bytes[o] : Bytes[o];
                case 2: return Signed ? BitConverter.ToInt16(Bytes, o) : BitConverter.ToUInt16(Bytes, o);
                default: return Signed ? BitConverter.ToInt32(Bytes, o) : BitConverter.ToUInt32(Bytes, o);
            }
        }

        /// <summary>
        /// A 48 bit grey image of the values. A dose grid maps its dose range onto the channel range
        /// and carries that range in Gy; other images map the range of the stored bits.
        /// </summary>
        private static BitmapManaged Image(double[] Values, int Width, int Height, PointF Resolution, double GyPerValue, int Bits, bool Signed, string Name)
        {
            bool Dose = !double.IsNaN(GyPerValue);
            double Min, Max;
            if (Dose)
            {
                Min = Values.Length == 0 ? 0 : Values.Min() * GyPerValue;
                Max = Values.Length == 0 ? 0 : Values.Max() * GyPerValue;
            }
            else
            {
                Min = Signed ? -Math.Pow(2, Bits - 1) : 0;
                Max = Signed ? Math.Pow(2, Bits - 1) - 1 : Math.Pow(2, Bits) - 1;
            }
            double Scale = Max > Min ? Color64.ColorChannelMax / (Max - Min) : 0;

            var Size = new Size(Width, Height);
            var Gray = new Bitmap48bppRGB(Size, Resolution);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    double v = Values[y * Width + x] * (Dose ? GyPerValue : 1);
                    int c = (int)Math.Round(Math.Max(0, Math.Min(Color64.ColorChannelMax, (v - Min) * Scale)));
                    Gray[x, y] = Color64.FromArgb(c, c, c);
                }

            BitmapManaged Image = BitmapManaged.New(Size, Resolution);
            Image.Bitmap64 = Gray;
            Image.Name = Name;
            var Info = Image.ImageContext.ImageInfo;
            foreach (ColorChannel cc in new[] { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue })
            {
                Info.Name[cc] = (Dose ? "Dose map " : "Dicom image ") + Name;
                Info.UnitId[cc] = Dose ? UnitId.RadiationAbsorbedDose : UnitId.ColorChannel;
                Info.Range[cc] = Dose ? new RangeScalar(Min, Max) : RangeScalar.Zero2One;
            }
            return Image;
        }
    }
}
