using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  public static class BitmapFConvolutionExtensions
  {
    /// <summary>
    /// Writes Source into Target (same size; Source is not changed) with the pixels inside the
    /// frames filtered: each frame is filtered on its own, from the pixels of its bounding
    /// rectangle only, so neighbouring regions do not mix; pixels outside the frames stay as in
    /// Source. No frames (null or none) filter the whole image, as Convolve(Source, Target).
    /// Returns early, with the frames done so far, once CancelledTest (may be null) is true.
    /// </summary>
    public static void Convolve(this IBitmapFConvolution Convolution, IBitmapF Source, IBitmapF Target, BitmapRegionSelector[] Frames, Func<bool> CancelledTest)
    {
      BitmapRegionSelector[] F = Frames == null ? new BitmapRegionSelector[0] : Array.FindAll(Frames, brsx => brsx != null && !brsx.IsEmpty);
      if (F.Length == 0) { Convolution.Convolve(Source, Target); return; }
      Size S = Source.Size;
      if (!ReferenceEquals(Source, Target))
        for (int y = 0; y < S.Height; y++)
          for (int x = 0; x < S.Width; x++)
            Target[x, y] = Source[x, y];
      foreach (BitmapRegionSelector brsx in F)
      {
        if (CancelledTest != null && CancelledTest()) return;
        RectangleF f = brsx.Frame.Normalize();
        Rectangle R = Rectangle.Intersect(Rectangle.FromLTRB((int)Math.Floor(f.Left), (int)Math.Floor(f.Top), (int)Math.Ceiling(f.Right), (int)Math.Ceiling(f.Bottom)), new Rectangle(Point.Empty, S));
        if (R.Width <= 0 || R.Height <= 0) continue;
        IBitmapF Part = Source.Crop(R), PartFiltered = (IBitmapF)Part.Clone();
        Convolution.Convolve(Part, PartFiltered);
        for (int y = 0; y < R.Height; y++)
          for (int x = 0; x < R.Width; x++)
            if (brsx.InSelector(new PointF(R.Left + x, R.Top + y)))
              Target[R.Left + x, R.Top + y] = PartFiltered[x, y];
      }
    }
  }
}
