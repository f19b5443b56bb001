using System.Drawing.Imaging;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>GIF image files (8 bit per channel), through System.Drawing.</summary>
  [FileExtension("gif")]
  public class BitmapManagedFileHandlerGif : BitmapManagedFileHandlerDrawing
  {
    protected override ImageFormat Format => ImageFormat.Gif;
  }
}
