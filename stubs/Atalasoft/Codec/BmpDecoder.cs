// Stand-in for Atalasoft.Imaging.Codec.BmpDecoder (Atalasoft DotImage): reads BMP (and JPEG, GIF)
// through System.Drawing as 24 or 32 bpp images.
using System.Drawing;
using System.IO;

namespace Atalasoft.Imaging.Codec
{
  public class BmpDecoder : ImageDecoder
  {
    public override bool IsValidFormat(byte[] D)
    {
      return D.Length >= 4 && ((D[0] == 'B' && D[1] == 'M') || (D[0] == 0xFF && D[1] == 0xD8) || (D[0] == 'G' && D[1] == 'I' && D[2] == 'F'));
    }

    public override AtalaImage Read(byte[] Data)
    {
      using (MemoryStream M = new MemoryStream(Data))
      using (Bitmap B = new Bitmap(M))
        return PngDecoder.FromBitmap(B);
    }
  }
}
