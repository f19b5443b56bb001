/*
 * Holds an image as one flat array of Color64 pixels in row-major order. When Alpha is false, the
 * constructors, both indexers and Translate all force A to ColorChannelMax, so stored pixels stay
 * opaque. The Statistics overloads take pixel positions from Positions, which clips the frame to
 * the image and applies an optional indicator. They gather per-channel values on [0,1], or values
 * from a caller's function or a colour map, into ArrayStatistics. The copy constructor and Clone
 * copy pixel by pixel through the IBitmap64 indexer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Basics;
using Numerics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Managed image of Color64 pixels, stored row by row, with its resolution in dpi. Without
  /// alpha (BytesPerPixel 6) every pixel is opaque.
  /// </summary>
  [Serializable]
  public class Bitmap64 : IBitmap64
  {
    /// <summary>
    /// Pixel (x, y) sits at index y * Width + x; for example, in a width-4 image, (1, 2) is at
    /// index 9.
    /// </summary>
    private readonly Color64[] Pixels;
    /// <summary>
    /// Fixed at construction; when false, every write path re-sets A to ColorChannelMax.
    /// </summary>
    private readonly bool      Alpha;

    public Size   Size       { get; private set; }
    public PointF Resolution { get; set; }
    public int    BytesPerPixel => Alpha ? 8 : 6;

    public Bitmap64(Size Size, PointF Resolution, bool Alpha)
    {
      // Negative sizes become positive, so the array length is never negative; for example, (-3,
      // 2) gives a 3×2 image.
      this.Size = new Size(Math.Abs(Size.Width), Math.Abs(Size.Height));
      this.Resolution = Resolution;
      this.Alpha = Alpha;
      Pixels = new Color64[this.Size.Width * this.Size.Height];
      // A new array is all zeros, so without alpha every pixel must be made opaque up front.
      if (!Alpha)
        for (int i = 0; i < Pixels.Length; i++) Pixels[i].A = Color64.ColorChannelMax;
    }

    public Bitmap64(Size Size, PointF Resolution) : this(Size, Resolution, true) { }

    /// <summary>
    /// Alpha is kept only when the source reports 8 bytes per pixel; any other count gives an
    /// opaque copy.
    /// </summary>
    public Bitmap64(IBitmap64 From) : this(From.Size, From.Resolution, From.BytesPerPixel == 8)
    {
      for (int y = 0; y < Size.Height; y++)
        for (int x = 0; x < Size.Width; x++)
          this[x, y] = From[x, y];
    }

    public Color64 this[int x, int y]
    {
      get { return Pixels[y * Size.Width + x]; }
      // A is forced before the store, so an opaque image never keeps a caller's alpha.
      set { if (!Alpha) value.A = Color64.ColorChannelMax; Pixels[y * Size.Width + x] = value; }
    }

    public Color64 this[Point Position]
    {
      get { return this[Position.X, Position.Y]; }
      set { this[Position.X, Position.Y] = value; }
    }

    /// <summary>
    /// Takes PointF so fractional positions are tested; for example, (3.5, 0) is inside a width-4
    /// image and (4, 0) is not.
    /// </summary>
    public bool IsPositionInside(PointF Position)
    { return Position.X >= 0 && Position.Y >= 0 && Position.X < Size.Width && Position.Y < Size.Height; }

    /// <summary>
    /// Map sees each pixel once in storage order, and without alpha its result is made opaque
    /// again.
    /// </summary>
    public void Translate(Func<Color64, Color64> Map)
    {
      for (int i = 0; i < Pixels.Length; i++)
      {
        Color64 c = Map(Pixels[i]);
        if (!Alpha) c.A = Color64.ColorChannelMax;
        Pixels[i] = c;
      }
    }

    /// <summary>The pixel positions of the frame (clipped to the image) that the indicator accepts.</summary>
    private IEnumerable<Point> Positions(Rectangle Frame, Func<int, int, bool> Indicator)
    {
      // Intersect clips the frame to the image, so a frame wholly outside yields no positions;
      // positions are produced lazily as the caller enumerates.
      Rectangle F = Rectangle.Intersect(Frame, new Rectangle(Point.Empty, Size));
      for (int y = F.Top; y < F.Bottom; y++)
        for (int x = F.Left; x < F.Right; x++)
          if (Indicator == null || Indicator(x, y))
            yield return new Point(x, y);
    }

    public ArrayOfAnyType<ColorChannel, ArrayStatistics> Statistics(Rectangle Frame)
    { return Statistics(Frame, null); }

    public ArrayOfAnyType<ColorChannel, ArrayStatistics> Statistics(Rectangle Frame, Func<int, int, bool> Indicator)
    {
      // The alpha channel is reported only when the image stores alpha.
      ColorChannel[] Channels = Alpha ? new[] { ColorChannel.R, ColorChannel.G, ColorChannel.B, ColorChannel.A }
                                      : new[] { ColorChannel.R, ColorChannel.G, ColorChannel.B };
      List<double>[] Values = new List<double>[Channels.Length];
      for (int i = 0; i < Values.Length; i++) Values[i] = new List<double>();
      // Dividing by ColorChannelMax puts every channel value on [0,1].
      const double m = Color64.ColorChannelMax;
      foreach (Point p in Positions(Frame, Indicator))
      {
        Color64 c = this[p.X, p.Y];
        for (int i = 0; i < Channels.Length; i++) Values[i].Add(c[Channels[i]] / m);
      }
      ArrayStatistics[] S = new ArrayStatistics[Channels.Length];
      for (int i = 0; i < S.Length; i++) S[i] = new ArrayStatistics(Values[i].ToArray());
      return new ArrayOfAnyType<ColorChannel, ArrayStatistics>(Channels, S);
    }

    public ArrayStatistics Statistics(Func<Color64, double> Map, Rectangle Frame)
    { return Statistics(Map, Frame, null); }

    /// <summary>
    /// Map's results are collected as they are, with no scaling.
    /// </summary>
    public ArrayStatistics Statistics(Func<Color64, double> Map, Rectangle Frame, Func<int, int, bool> Indicator)
    {
      List<double> Values = new List<double>();
      foreach (Point p in Positions(Frame, Indicator))
        Values.Add(Map(this[p.X, p.Y]));
      return new ArrayStatistics(Values.ToArray());
    }

    public ArrayOfAnyType<ColorChannel, ArrayStatistics> Statistics(BitmapColorMap Map, Rectangle Frame)
    {
      ColorChannel[] Channels = { ColorChannel.R, ColorChannel.G, ColorChannel.B };
      List<double>[] Values = { new List<double>(), new List<double>(), new List<double>() };
      foreach (Point p in Positions(Frame, null))
      {
        // Color64Map returns channels already scaled by the map's own ranges.
        ColorF c = Map.Color64Map(this[p.X, p.Y]);
        Values[0].Add(c.R); Values[1].Add(c.G); Values[2].Add(c.B);
      }
      return new ArrayOfAnyType<ColorChannel, ArrayStatistics>(Channels, Array.ConvertAll(Values, vx => new ArrayStatistics(vx.ToArray())));
    }

    /// <summary>
    /// Virtual so that a subclass can return a copy of its own type.
    /// </summary>
    public virtual object Clone()
    { return new Bitmap64(this); }
  }
}
