// Stand-in for Atalasoft.Imaging.ImageProcessing.ImageResults (Atalasoft DotImage): a command's result image.
namespace Atalasoft.Imaging.ImageProcessing
{
  public class ImageResults
  {
    public ImageResults(AtalaImage Image) { this.Image = Image; }
    public AtalaImage Image { get; private set; }
  }
}
