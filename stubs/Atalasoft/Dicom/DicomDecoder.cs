// Stand-in for Atalasoft.Imaging.Codec.Dicom.DicomDecoder (Atalasoft DotImage): reads the pixel data
// of uncompressed DICOM images (grey, 8 or 16 bit, 32 bit brought into 16 by the frame's maximum;
// RGB 8 bit) with the pixel spacing as resolution.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Atalasoft.Imaging.Codec.Dicom
{
  public class DicomDecoder : ImageDecoder
  {
    public override bool IsValidFormat(byte[] Data) { return DicomParser.IsDicom(Data); }

    public override AtalaImage Read(byte[] Data)
    {
      Dictionary<uint, byte[]> Elements = DicomParser.Parse(Data);
      // Any transfer syntax other than implicit or explicit VR little endian ends here in an
      // ImageLoadException, while DotImage's DICOM decoder also reads JPEG compressed pixel data.
      if (Elements.ContainsKey(0xFFFFFFFF)) throw new ImageLoadException("DICOM transfer syntax '" + DicomParser.Text(Elements, 0xFFFF, 0xFFFF) + "' is not supported.");
      byte[] PixelData;
      if (!Elements.TryGetValue(DicomParser.Tag(0x7FE0, 0x0010), out PixelData) || PixelData == null) throw new ImageLoadException("DICOM file holds no pixel data.");
      int rows = DicomParser.UShort(Elements, 0x0028, 0x0010, 0), cols = DicomParser.UShort(Elements, 0x0028, 0x0011, 0);
      int bits = DicomParser.UShort(Elements, 0x0028, 0x0100, 16), spp = DicomParser.UShort(Elements, 0x0028, 0x0002, 1), signed = DicomParser.UShort(Elements, 0x0028, 0x0103, 0);
      if (rows == 0 || cols == 0) throw new ImageLoadException("DICOM image has no size.");
      AtalaImage Image;
      if (spp == 3)
      {
        Image = new AtalaImage(cols, rows, PixelFormat.Pixel24bppBgr);
        for (int i = 0; i < rows * cols && 3 * i + 2 < PixelData.Length; i++) { Image.Data[3 * i] = PixelData[3 * i + 2]; Image.Data[3 * i + 1] = PixelData[3 * i + 1]; Image.Data[3 * i + 2] = PixelData[3 * i]; }
      }
      else if (bits == 8)
      {
        Image = new AtalaImage(cols, rows, PixelFormat.Pixel8bppGrayscale);
        for (int i = 0; i < rows * cols && i < PixelData.Length; i++) Image.Data[i] = PixelData[i];
      }
      else if (bits == 32)
      {
        Image = new AtalaImage(cols, rows, PixelFormat.Pixel16bppGrayscale);
        int n = Math.Min(rows * cols, PixelData.Length / 4);
        uint max = 0;
        for (int i = 0; i < n; i++) max = Math.Max(max, BitConverter.ToUInt32(PixelData, 4 * i));
        for (int i = 0; i < n; i++) Image.Data[i] = (ushort)(max == 0 ? 0 : Math.Round(BitConverter.ToUInt32(PixelData, 4 * i) * (double)ushort.MaxValue / max));
      }
      else
      {
        Image = new AtalaImage(cols, rows, PixelFormat.Pixel16bppGrayscale);
        for (int i = 0; i < rows * cols && 2 * i + 1 < PixelData.Length; i++)
        {
          int v = BitConverter.ToUInt16(PixelData, 2 * i);
          Image.Data[i] = (ushort)(signed == 1 ? (short)v + 32768 : v);
        }
      }
      string sp = DicomParser.Text(Elements, 0x0028, 0x0030);
      double mm;
      if (sp != null && double.TryParse(sp.Split('\\')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out mm) && mm > 0)
        Image.Resolution = new Dpi(25.4 / mm, 25.4 / mm, ResolutionUnit.DotsPerInch);
      return Image;
    }
  }
}
