// Stand-in for Atalasoft.Imaging.Codec.TiffCompression (Atalasoft DotImage).
namespace Atalasoft.Imaging.Codec
{
  public enum TiffCompression { Default = 0, NoCompression = 1, Lzw = 5, Deflate = 8 }
}
