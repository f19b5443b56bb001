using System;
using System.Drawing;

using Basics;
using Numerics;

namespace BasicsWinCtrl
{
  public static class BitmapManagedExtensions
  {
    public static bool IsNullOrEmpty(this BitmapManaged BitmapManaged)
    { return BitmapManaged == null || BitmapManaged.IsEmpty; }

    public static bool IsNotNullOrEmpty(this BitmapManaged BitmapManaged)
    { return !BitmapManaged.IsNullOrEmpty(); }

    /// <summary>True if there are images and none is null or empty.</summary>
    public static bool AreNoneNullAndNoneEmpty(this BitmapManaged[] Bitmaps)
    { return Bitmaps != null && Bitmaps.Length > 0 && Array.TrueForAll(Bitmaps, bmx => bmx.IsNotNullOrEmpty()); }

    /// <summary>Number of null or empty images.</summary>
    public static int CountEmptyBitmaps(this BitmapManaged[] Bitmaps)
    { return Bitmaps == null ? 0 : Array.FindAll(Bitmaps, bmx => bmx.IsNullOrEmpty()).Length; }

    public static int CountNoneEmptyBitmaps(this BitmapManaged[] Bitmaps)
    { return Bitmaps == null ? 0 : Array.FindAll(Bitmaps, bmx => bmx.IsNotNullOrEmpty()).Length; }
  

    /// <summary>
    /// The pixels as a float image of the quantities: each channel value v on [0,1] scaled by the
    /// image info's channel range to Min + v·(Max − Min).
    /// </summary>
    public static IBitmapF BitmapFScaledToSI(this BitmapManaged BitmapManaged)
    {
      IBitmapF F = BitmapManaged.BitmapF;
      if (F == null) return null;
      ArrayOfAnyType<ColorChannel, IRangeScalar> R = BitmapManaged.ImageContext != null && BitmapManaged.ImageContext.ImageInfo != null ? BitmapManaged.ImageContext.ImageInfo.Range : null;
      Func<ColorChannel, float, float> S = (c, v) =>
      {
        IRangeScalar r = R != null && R.Contains(c) ? R[c] : null;
        return r == null ? v : (float)(r.Min + v * (r.Max - r.Min));
      };
      for (int y = 0; y < F.Size.Height; y++)
        for (int x = 0; x < F.Size.Width; x++)
        {
          ColorF c = F[x, y];
          F[x, y] = ColorF.FromArgb(c.A, S(ColorChannel.R, c.R), S(ColorChannel.G, c.G), S(ColorChannel.B, c.B));
        }
      return F;
    }

    /// <summary>The mean colour of the channel statistics (alpha 1); NaN channels where there are no values.</summary>
    public static ColorF ToAveColorF(this ArrayOfAnyType<ColorChannel, ArrayStatistics> Statistics)
    {
      Func<ColorChannel, float> A = c => Statistics != null && Statistics.Contains(c) && Statistics[c] != null && Statistics[c].Length > 0 ? (float)Statistics[c].Ave : float.NaN;
      return ColorF.FromArgb(1f, A(ColorChannel.R), A(ColorChannel.G), A(ColorChannel.B));
    }
  }
}
