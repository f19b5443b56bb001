using System;
using System.Collections.Generic;
using System.Drawing;

using Basics;
using Numerics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Pixel work on the managed image types: statistics, channel maps, geometry.
  /// </summary>
  public static class BitmapExtensions
  {
    private static readonly ColorChannel[] RGB = { ColorChannel.R, ColorChannel.G, ColorChannel.B };

    #region Size

    public static int Width(this IBitmap64 Bitmap)  { return Bitmap == null ? 0 : Bitmap.Size.Width; }
    public static int Height(this IBitmap64 Bitmap) { return Bitmap == null ? 0 : Bitmap.Size.Height; }
    public static Size SizeSafe(this IBitmapF Bitmap) { return Bitmap == null ? Size.Empty : Bitmap.Size; }

    #endregion


    #region Statistics

    /// <summary>Statistics per colour channel of the R, G and B values of all pixels of all images.</summary>
    public static ArrayOfAnyType<ColorChannel, ArrayStatistics> ToStatistics(this IBitmapF[] Bitmaps)
    {
      List<double>[] V = { new List<double>(), new List<double>(), new List<double>() };
      foreach (IBitmapF b in Bitmaps ?? new IBitmapF[0])
        if (b != null)
          for (int y = 0; y < b.Size.Height; y++)
            for (int x = 0; x < b.Size.Width; x++)
            {
              ColorF c = b[x, y];
              V[0].Add(c.R); V[1].Add(c.G); V[2].Add(c.B);
            }
      return new ArrayOfAnyType<ColorChannel, ArrayStatistics>(RGB, Array.ConvertAll(V, vx => new ArrayStatistics(vx.ToArray())));
    }

    /// <summary>Statistics per colour channel of each image.</summary>
    public static ArrayOfAnyType<ColorChannel, ArrayStatistics>[] ToStatisticsArray(this IBitmapF[] Bitmaps)
    { return Bitmaps == null ? null : Array.ConvertAll(Bitmaps, bx => ToStatistics(new[] { bx })); }

    /// <summary>Statistics per colour channel of all pixels of all images.</summary>
    public static ArrayOfAnyType<ColorChannel, ArrayStatistics> StatisticsOf(IBitmapDbl[] Bitmaps)
    {
      List<double>[] V = { new List<double>(), new List<double>(), new List<double>() };
      foreach (IBitmapDbl b in Bitmaps ?? new IBitmapDbl[0])
        if (b != null)
          for (int y = 0; y < b.Size.Height; y++)
            for (int x = 0; x < b.Size.Width; x++)
            {
              ColorDbl c = b[x, y];
              V[0].Add(c.R); V[1].Add(c.G); V[2].Add(c.B);
            }
      return new ArrayOfAnyType<ColorChannel, ArrayStatistics>(RGB, Array.ConvertAll(V, vx => new ArrayStatistics(vx.ToArray())));
    }

    public static ArrayOfAnyType<ColorChannel, ArrayStatistics>[] ToStatisticsArray(this IBitmapDbl[] Bitmaps)
    { return Bitmaps == null ? null : Array.ConvertAll(Bitmaps, bx => StatisticsOf(new[] { bx })); }

    /// <summary>Statistics of all values of all images.</summary>
    public static ArrayStatistics ToStatistics(this IBitmapDblGray[] Bitmaps)
    {
      List<double> V = new List<double>();
      foreach (IBitmapDblGray b in Bitmaps ?? new IBitmapDblGray[0])
        if (b != null)
          for (int y = 0; y < b.Size.Height; y++)
            for (int x = 0; x < b.Size.Width; x++)
              V.Add(b[x, y]);
      return new ArrayStatistics(V.ToArray());
    }

    /// <summary>Statistics of all values of the image.</summary>
    public static ArrayStatistics ToStatistics(this IBitmapDblGray Bitmap)
    { return new[] { Bitmap }.ToStatistics(); }

    public static bool IsNotNullOrEmpty(this IBitmapF Bitmap)
    { return Bitmap != null && Bitmap.Size.Width > 0 && Bitmap.Size.Height > 0; }

    #endregion


    #region Channel maps

    /// <summary>The channel's values as a single channel image.</summary>
    public static IBitmapDblGray ToDblGrayMap(this IBitmapF Bitmap, ColorChannel ColorChannel)
    {
      BitmapDoubleGray G = new BitmapDoubleGray(Bitmap.Size, Bitmap.Resolution);
      Func<ColorF, double> F = ColorChannel.ToColorFFilter();
      for (int y = 0; y < Bitmap.Size.Height; y++)
        for (int x = 0; x < Bitmap.Size.Width; x++)
          G[x, y] = F(Bitmap[x, y]);
      return G;
    }

    /// <summary>
    /// The 48 bpp image of the float image: each channel value scaled to [0,1] by the channel's
    /// range (a missing range keeps the value) and to 0..ColorChannelMax, clipped.
    /// </summary>
    public static IBitmap64 ToBitmap48RGB(IBitmapF Bitmap, ArrayOfAnyType<ColorChannel, IRangeScalar> Range)
    {
      Func<ColorChannel, IRangeScalar> R = ccx =>
      {
        if (Range == null) return null;
        foreach (ColorChannel ix in Range.ToIndexArray()) if (ix == ccx) return Range[ccx];
        return null;
      };
      IRangeScalar r = R(ColorChannel.R), g = R(ColorChannel.G), b = R(ColorChannel.B);
      Func<IRangeScalar, float, double> S = (rx, v) => rx == null || rx.Max == rx.Min ? v : (v - rx.Min) / (rx.Max - rx.Min);
      const double m = Color64.ColorChannelMax;
      Bitmap48bppRGB D = new Bitmap48bppRGB(Bitmap.Size, Bitmap.Resolution);
      for (int y = 0; y < Bitmap.Size.Height; y++)
        for (int x = 0; x < Bitmap.Size.Width; x++)
        {
          ColorF c = Bitmap[x, y];
          D[x, y] = new Color64 { A = Color64.ColorChannelMax, R = Color64.Clip(S(r, c.R) * m), G = Color64.Clip(S(g, c.G) * m), B = Color64.Clip(S(b, c.B) * m) };
        }
      return D;
    }

    #endregion


    /// <summary>
    /// Fills the image with a table of colour blocks, Columns per row, each block framed by a one
    /// pixel line of the frame colour; the block size is the image size over the rows and columns.
    /// </summary>
    public static void AssignTable(this IBitmapF Bitmap, ColorF FrameColor, int Columns, ColorF[] Colors)
    {
      Columns = Math.Max(1, Columns);
      int Rows = Math.Max(1, (Colors.Length + Columns - 1) / Columns);
      int bw = Bitmap.Size.Width / Columns, bh = Bitmap.Size.Height / Rows;
      for (int y = 0; y < Bitmap.Size.Height; y++)
        for (int x = 0; x < Bitmap.Size.Width; x++)
        {
          int c = bw > 0 ? x / bw : 0, r = bh > 0 ? y / bh : 0, i = r * Columns + c;
          bool frame = bw <= 0 || bh <= 0 || x % bw == 0 || y % bh == 0 || x % bw == bw - 1 || y % bh == bh - 1;
          Bitmap[x, y] = frame || c >= Columns || i >= Colors.Length ? FrameColor : Colors[i];
        }
    }

    /// <summary>Copies the source rectangle of an image to the offset in this image (clipped to it).</summary>
    public static void CopyFromBitmap(this IBitmap64 Target, IBitmap64 Source, Point Offset, Rectangle SourceRectangle)
    {
      Rectangle S = Rectangle.Intersect(SourceRectangle, new Rectangle(Point.Empty, Source.Size));
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
        {
          int tx = Offset.X + x, ty = Offset.Y + y;
          if (tx >= 0 && ty >= 0 && tx < Target.Size.Width && ty < Target.Size.Height) Target[tx, ty] = Source[S.Left + x, S.Top + y];
        }
    }

    /// <summary>Copies the source rectangle of an 8 bit bitmap (each value v as 257·v) to the offset in this image.</summary>
    public static void CopyFromBitmap(this IBitmap64 Target, Bitmap Source, Point Offset, Rectangle SourceRectangle)
    {
      Rectangle S = Rectangle.Intersect(SourceRectangle, new Rectangle(Point.Empty, Source.Size));
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
        {
          int tx = Offset.X + x, ty = Offset.Y + y;
          if (tx >= 0 && ty >= 0 && tx < Target.Size.Width && ty < Target.Size.Height) Target[tx, ty] = Color64.FromColor(Source.GetPixel(S.Left + x, S.Top + y));
        }
    }



    #region Geometry

    /// <summary>Where a pixel position of an image of the size goes when the image is rotated and flipped.</summary>
    public static Func<PointF, PointF> RotateFlipMap(RotateFlipType RotateFlipType, Size Size)
    {
      float w = Size.Width, h = Size.Height;
      // pixel centres: x + 0.5 maps to the new centre, so positions are mapped as centres
      switch (RotateFlipType)
      {
        case RotateFlipType.Rotate90FlipNone:   return p => new PointF(h - 1 - p.Y, p.X);
        case RotateFlipType.Rotate180FlipNone:  return p => new PointF(w - 1 - p.X, h - 1 - p.Y);
        case RotateFlipType.Rotate270FlipNone:  return p => new PointF(p.Y, w - 1 - p.X);
        case RotateFlipType.RotateNoneFlipX:    return p => new PointF(w - 1 - p.X, p.Y);
        case RotateFlipType.Rotate90FlipX:      return p => new PointF(p.Y, p.X);
        case RotateFlipType.RotateNoneFlipY:    return p => new PointF(p.X, h - 1 - p.Y);
        case RotateFlipType.Rotate270FlipX:     return p => new PointF(h - 1 - p.Y, w - 1 - p.X);
        default:                                return p => p;
      }
    }

    /// <summary>The image rotated clockwise and flipped as System.Drawing's RotateFlipType says.</summary>
    public static IBitmap64 RotateFlip(this IBitmap64 Bitmap, RotateFlipType RotateFlipType)
    {
      bool Swap = RotateFlipType == RotateFlipType.Rotate90FlipNone || RotateFlipType == RotateFlipType.Rotate270FlipNone
               || RotateFlipType == RotateFlipType.Rotate90FlipX || RotateFlipType == RotateFlipType.Rotate270FlipX;
      Size S = Bitmap.Size;
      Size D = Swap ? new Size(S.Height, S.Width) : S;
      PointF Res = Swap ? new PointF(Bitmap.Resolution.Y, Bitmap.Resolution.X) : Bitmap.Resolution;
      IBitmap64 R = Bitmap.BytesPerPixel == 8 ? new Bitmap64(D, Res, true) : new Bitmap48bppRGB(D, Res);
      Func<PointF, PointF> Map = RotateFlipMap(RotateFlipType, S);
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
        {
          PointF p = Map(new PointF(x, y));
          R[(int)p.X, (int)p.Y] = Bitmap[x, y];
        }
      return R;
    }

    /// <summary>The image resampled bilinearly to the size; the resolution scales along.</summary>
    public static IBitmap64 Resample(this IBitmap64 Bitmap, Size Size)
    {
      Size S = Bitmap.Size;
      PointF Res = new PointF(S.Width > 0 ? Bitmap.Resolution.X * Size.Width / S.Width : Bitmap.Resolution.X,
                              S.Height > 0 ? Bitmap.Resolution.Y * Size.Height / S.Height : Bitmap.Resolution.Y);
      IBitmap64 R = Bitmap.BytesPerPixel == 8 ? new Bitmap64(Size, Res, true) : new Bitmap48bppRGB(Size, Res);
      if (S.Width == 0 || S.Height == 0) return R;
      for (int y = 0; y < Size.Height; y++)
        for (int x = 0; x < Size.Width; x++)
        {
          double sx = Math.Max(0, Math.Min(S.Width - 1, (x + 0.5) * S.Width / Size.Width - 0.5));
          double sy = Math.Max(0, Math.Min(S.Height - 1, (y + 0.5) * S.Height / Size.Height - 0.5));
          int x0 = (int)sx, y0 = (int)sy, x1 = Math.Min(x0 + 1, S.Width - 1), y1 = Math.Min(y0 + 1, S.Height - 1);
          double fx = sx - x0, fy = sy - y0;
          Color64 c00 = Bitmap[x0, y0], c10 = Bitmap[x1, y0], c01 = Bitmap[x0, y1], c11 = Bitmap[x1, y1];
          Func<ushort, ushort, ushort, ushort, ushort> L = (a, b, c, d) =>
            Color64.Clip((a * (1 - fx) + b * fx) * (1 - fy) + (c * (1 - fx) + d * fx) * fy);
          R[x, y] = new Color64 { A = L(c00.A, c10.A, c01.A, c11.A), R = L(c00.R, c10.R, c01.R, c11.R), G = L(c00.G, c10.G, c01.G, c11.G), B = L(c00.B, c10.B, c01.B, c11.B) };
        }
      return R;
    }

    #endregion
  }
}
