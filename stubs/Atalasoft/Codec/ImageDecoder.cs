// Stand-in for Atalasoft.Imaging.Codec.ImageDecoder (Atalasoft DotImage): reads one image format.
namespace Atalasoft.Imaging.Codec
{
  public abstract class ImageDecoder
  {
    public abstract bool IsValidFormat(byte[] Data);
    public abstract AtalaImage Read(byte[] Data);
  }
}
