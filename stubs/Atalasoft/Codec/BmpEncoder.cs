// Stand-in for Atalasoft.Imaging.Codec.BmpEncoder (Atalasoft DotImage): writes BMP through System.Drawing (8 bit per channel).
using System.IO;

namespace Atalasoft.Imaging.Codec
{
  public class BmpEncoder : ImageEncoder
  {
    public override void Save(Stream Stream, AtalaImage Image)
    {
      using (System.Drawing.Bitmap B = Image.ToBitmap())
        B.Save(Stream, System.Drawing.Imaging.ImageFormat.Bmp);
    }
  }
}
