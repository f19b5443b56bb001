using System.Drawing.Imaging;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>BMP image files (8 bit per channel), through System.Drawing.</summary>
  [FileExtension("bmp")]
  public class BitmapManagedFileHandlerBmp : BitmapManagedFileHandlerDrawing
  {
    protected override ImageFormat Format => ImageFormat.Bmp;
  }
}
