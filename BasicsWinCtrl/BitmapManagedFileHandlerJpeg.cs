using System.Drawing.Imaging;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>JPEG image files (8 bit per channel), through System.Drawing.</summary>
  [FileExtension("jpg", "jpeg")]
  public class BitmapManagedFileHandlerJpeg : BitmapManagedFileHandlerDrawing
  {
    protected override ImageFormat Format => ImageFormat.Jpeg;
  }
}
