// Stand-in for Atalasoft.Imaging.Codec.TiffDecoder (Atalasoft DotImage): reads the first image of a
// TIFF file through LibTiff.NET.
using Atalasoft.Imaging.Codec.Tiff;

namespace Atalasoft.Imaging.Codec
{
  public class TiffDecoder : ImageDecoder
  {
    public override bool IsValidFormat(byte[] D)
    { return D.Length >= 4 && ((D[0] == 'I' && D[1] == 'I' && D[2] == 42 && D[3] == 0) || (D[0] == 'M' && D[1] == 'M' && D[2] == 0 && D[3] == 42)); }

    public override AtalaImage Read(byte[] Data)
    { return LibTiffCodec.Read(Data, null)[0].Image; }
  }
}
