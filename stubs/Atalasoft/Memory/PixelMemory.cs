// Stand-in for Atalasoft.Imaging.Memory.PixelMemory (Atalasoft DotImage): access to an image's pixels.
namespace Atalasoft.Imaging.Memory
{
  public class PixelMemory
  {
    private readonly AtalaImage Image;
    internal PixelMemory(AtalaImage Image) { this.Image = Image; }

    public PixelAccessor AcquirePixelAccessor() { return new PixelAccessor(Image); }
  }
}
