// Stand-in for Atalasoft.Imaging.Codec.Tiff.TiffDirectory (Atalasoft DotImage): one image of a TIFF
// file with its tags.
namespace Atalasoft.Imaging.Codec.Tiff
{
  public class TiffDirectory
  {
    public TiffDirectory(AtalaImage Image, TiffCompression Compression)
    { this.Image = Image; this.Compression = Compression; }

    public AtalaImage Image { get; internal set; }
    public TiffCompression Compression { get; private set; }
    public TiffTagCollection Tags { get; } = new TiffTagCollection();
  }
}
