// Stand-in for Atalasoft.Imaging.Codec.BmpDecoder (Atalasoft DotImage): reads BMP (and JPEG, GIF)
// through System.Drawing as 24 or 32 bpp images.
using System.Drawing;
using System.IO;

namespace Atalasoft.Imaging.Codec
{
  public class BmpDecoder : ImageDecoder
  {
    public override bool IsValidFormat(byte[] Data)
    {
      return Data.Length >= 4 && ((Data[0] == 'B' && Data[1] == 'M') || (Data[0] == 0xFF && Data[1] == 0xD8) || (Data[0] == 'G' && Data[1] == 'I' && Data[2] == 'F'));
    }

    public override AtalaImage Read(byte[] Data)
    {
      using (MemoryStream M = new MemoryStream(Data))
      using (Bitmap B = new Bitmap(M))
        return PngDecoder.FromBitmap(B);
    }
  }
}
