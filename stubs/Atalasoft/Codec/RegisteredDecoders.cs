// Stand-in for Atalasoft.Imaging.Codec.RegisteredDecoders (Atalasoft DotImage): TIFF, PNG and BMP
// (also JPEG, GIF) are registered from the start; others (DICOM) are added by the application.
namespace Atalasoft.Imaging.Codec
{
  public static class RegisteredDecoders
  {
    public static DecoderCollection Decoders { get; } = Defaults();

    private static DecoderCollection Defaults()
    {
      DecoderCollection D = new DecoderCollection();
      D.Add(new TiffDecoder());
      D.Add(new PngDecoder());
      D.Add(new BmpDecoder());
      return D;
    }
  }
}
