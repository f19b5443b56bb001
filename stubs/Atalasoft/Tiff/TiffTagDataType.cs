// Stand-in for Atalasoft.Imaging.Codec.Tiff.TiffTagDataType (Atalasoft DotImage).
namespace Atalasoft.Imaging.Codec.Tiff
{
  public enum TiffTagDataType { Byte = 1, Ascii = 2, Short = 3, Long = 4, Rational = 5 }
}
