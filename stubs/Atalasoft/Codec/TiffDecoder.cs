// Stand-in for Atalasoft.Imaging.Codec.TiffDecoder (Atalasoft DotImage): reads the first image of a
// TIFF file through LibTiff.NET.
using Atalasoft.Imaging.Codec.Tiff;

namespace Atalasoft.Imaging.Codec
{
  public class TiffDecoder : ImageDecoder
  {
    public override bool IsValidFormat(byte[] Data)
    { return Data.Length >= 4 && ((Data[0] == 'I' && Data[1] == 'I' && Data[2] == 42 && Data[3] == 0) || (Data[0] == 'M' && Data[1] == 'M' && Data[2] == 0 && Data[3] == 42)); }

    public override AtalaImage Read(byte[] Data)
    { return LibTiffCodec.Read(Data, null)[0].Image; }
  }
}
