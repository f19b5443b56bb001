// Stand-in for Atalasoft.Imaging.ImageProcessing.ResampleCommand (Atalasoft DotImage): bilinear
// resampling of an image to a new size.
using System;
using System.Drawing;

namespace Atalasoft.Imaging.ImageProcessing
{
  public class ResampleCommand
  {
    private readonly Size Size;

    public ResampleCommand(Size Size) { this.Size = Size; }

    /// <summary>
    /// Always bilinear, with source positions clamped to the edge pixels, while DotImage's
    /// ResampleCommand also offers other resampling methods.
    /// </summary>
    public ImageResults Apply(AtalaImage Image)
    {
      Image.SyncShadow();
      AtalaImage R = new AtalaImage(Size.Width, Size.Height, Image.PixelFormat) { Resolution = Image.Resolution };
      int n = Image.Channels, w = Image.Width, h = Image.Height;
      for (int y = 0; y < Size.Height; y++)
        for (int x = 0; x < Size.Width; x++)
        {
          double sx = Math.Max(0, Math.Min(w - 1, (x + 0.5) * w / Size.Width - 0.5)), sy = Math.Max(0, Math.Min(h - 1, (y + 0.5) * h / Size.Height - 0.5));
          int x0 = (int)sx, y0 = (int)sy, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
          double fx = sx - x0, fy = sy - y0;
          for (int c = 0; c < n; c++)
          {
            Func<int, int, double> V = (xx, yy) => Image.Data[(yy * w + xx) * n + c];
            R.Data[(y * Size.Width + x) * n + c] = (ushort)Math.Round((V(x0, y0) * (1 - fx) + V(x1, y0) * fx) * (1 - fy) + (V(x0, y1) * (1 - fx) + V(x1, y1) * fx) * fy);
          }
        }
      return new ImageResults(R);
    }
  }
}
