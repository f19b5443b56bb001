// Stand-in for Atalasoft.Imaging.Codec.CodecErrorEventHandler (Atalasoft DotImage).
namespace Atalasoft.Imaging.Codec
{
  public delegate void CodecErrorEventHandler(object sender, CodecErrorEventArgs e);
}
