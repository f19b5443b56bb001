// Stand-in for Atalasoft.Imaging.Codec.ImageEncoder (Atalasoft DotImage): writes one image format.
using System.IO;

namespace Atalasoft.Imaging.Codec
{
  public abstract class ImageEncoder
  {
    public abstract void Save(Stream Stream, AtalaImage Image);
  }
}
