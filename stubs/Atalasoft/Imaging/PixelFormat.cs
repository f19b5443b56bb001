// Stand-in for Atalasoft.Imaging.PixelFormat (Atalasoft DotImage): the pixel formats BitmapManagedAtala names.
namespace Atalasoft.Imaging
{
  public enum PixelFormat
  {
    Pixel1bppIndexed,
    Pixel8bppGrayscale,
    Pixel16bppGrayscale,
    Pixel24bppBgr,
    Pixel32bppBgr,
    Pixel32bppBgra,
    Pixel48bppBgr,
    Pixel64bppBgra,
  }
}
