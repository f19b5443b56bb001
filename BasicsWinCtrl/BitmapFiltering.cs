using System;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Applies a filter to the pixels of a 64 bit bitmap in place: the channels are filtered as
  /// floating point values and written back, rounded and clipped to 16 bit. Pixels with alpha 0
  /// (excluded) keep their values and do not contribute to their neighbours.
  /// </summary>
  public static class BitmapFiltering
  {
    /// <summary>Filters Bitmap with the kernel of Filter; a null or empty filter leaves it unchanged.</summary>
    public static void Filter(IBitmap64 Bitmap, BitmapFilter Filter)
    {
      if (Bitmap == null || Filter == null || Filter.IsEmpty) return;
      Convolve(Bitmap, Filter.Apply);
    }

    private static void Convolve(IBitmap64 Bitmap, Action<IBitmapF, IBitmapF> Worker)
    {
      var Source = new BitmapFloatARGB(Bitmap);
      var Target = new BitmapFloatARGB(Bitmap.Size, Bitmap.Resolution);
      Worker(Source, Target);
      for (int y = 0; y < Bitmap.Size.Height; y++)
        for (int x = 0; x < Bitmap.Size.Width; x++)
        {
          Color64 c0 = Bitmap[x, y];
          if (c0.A == 0) continue;
          Color64 c = Target[x, y].ToColor64();
          c.A = c0.A;
          Bitmap[x, y] = c;
        }
    }
  }
}
