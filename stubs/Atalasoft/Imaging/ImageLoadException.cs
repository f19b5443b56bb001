// Stand-in for Atalasoft.Imaging.ImageLoadException (Atalasoft DotImage): image data no decoder reads.
using System;

namespace Atalasoft.Imaging
{
  public class ImageLoadException : Exception
  {
    public ImageLoadException(string Message) : base(Message) { }
  }
}
