// Stand-in for Atalasoft.Imaging.Codec.TiffEncoder (Atalasoft DotImage): writes TIFF through LibTiff.NET.
using System.IO;

using Atalasoft.Imaging.Codec.Tiff;

namespace Atalasoft.Imaging.Codec
{
  public class TiffEncoder : ImageEncoder
  {
    public TiffCompression Compression { get; set; } = TiffCompression.Default;

    public override void Save(Stream Stream, AtalaImage Image)
    { LibTiffCodec.Write(Stream, new[] { new TiffDirectory(Image, Compression) }); }
  }
}
