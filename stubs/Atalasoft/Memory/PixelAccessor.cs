// Stand-in for Atalasoft.Imaging.Memory.PixelAccessor (Atalasoft DotImage): read and write access
// to the pixels, row by row; channels of a pixel in the order B, G, R (, A).
using System;

namespace Atalasoft.Imaging.Memory
{
  public class PixelAccessor : IDisposable
  {
    private AtalaImage Image;

    internal PixelAccessor(AtalaImage Image) { this.Image = Image; }

    public bool Valid => Image != null;


    /// <summary>Channel c of pixel x of row y, in the image's own depth.</summary>
    public ushort GetChannel(int x, int y, int c)
    {
      if (Image == null) throw new ObjectDisposedException(nameof(PixelAccessor));
      return Image.Data[(y * Image.Width + x) * Image.Channels + c];
    }

    public void SetChannel(int x, int y, int c, ushort Value)
    {
      if (Image == null) throw new ObjectDisposedException(nameof(PixelAccessor));
      Image.Data[(y * Image.Width + x) * Image.Channels + c] = Value;
    }

    public void Dispose() { Image = null; }
  }
}
