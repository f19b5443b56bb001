/*
 * Float ARGB image stored row-major in one array (index y·Width + x). Every copy constructor and
 * Crop go through the virtual indexer, and Crop can produce another image type through that type's
 * (Size, PointF) constructor.
 */
using System;
using System.Drawing;
using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Managed image of float ARGB pixels.
  /// </summary>
  [Serializable]
  public class BitmapFloatARGB : IBitmapF
  {
    protected ColorF[] Pixels;

    public Size   Size       { get; protected set; }
    public PointF Resolution { get; set; }
    [NonSerialized] private object Tag_;
    public object Tag { get { return Tag_; } set { Tag_ = value; } }

    public BitmapFloatARGB(Size Size, PointF Resolution)
    {
      // Negative sizes are made positive before the array is allocated.
      this.Size = new Size(Math.Abs(Size.Width), Math.Abs(Size.Height));
      this.Resolution = Resolution;
      Pixels = new ColorF[this.Size.Width * this.Size.Height];
    }

    public BitmapFloatARGB(IBitmapF From) : this(From.Size, From.Resolution)
    {
      for (int y = 0; y < Size.Height; y++)
        for (int x = 0; x < Size.Width; x++)
          this[x, y] = From[x, y];
    }

    /// <summary>The image of the 64 bit pixels scaled to [0,1].</summary>
    public BitmapFloatARGB(IBitmap64 From) : this(From.Size, From.Resolution)
    {
      for (int y = 0; y < Size.Height; y++)
        for (int x = 0; x < Size.Width; x++)
          this[x, y] = ColorF.FromColor64(From[x, y]);
    }

    public virtual ColorF this[int x, int y]
    {
      // Out-of-range coordinates are not checked beyond the bounds of the pixel array.
      get { return Pixels[y * Size.Width + x]; }
      set { Pixels[y * Size.Width + x] = value; }
    }

    public IBitmapF Crop(Rectangle Rectangle)
    { return Crop(Rectangle, GetType()); }

    public IBitmapF Crop(Rectangle Rectangle, Type BitmapFType)
    {
      // Intersect yields an empty rectangle when there is no overlap, so the result is then 0x0.
      Rectangle R = System.Drawing.Rectangle.Intersect(Rectangle, new Rectangle(Point.Empty, Size));
      if (R.Width < 0 || R.Height < 0) R = System.Drawing.Rectangle.Empty;
      // A grey target type is replaced by ARGB. Any other type is built via its (Size, PointF)
      // constructor and filled through its own indexer.
      IBitmapF Result = (IBitmapF)Activator.CreateInstance(BitmapFType == typeof(BitmapFloatGray) ? typeof(BitmapFloatARGB) : BitmapFType, R.Size, Resolution);
      for (int y = 0; y < R.Height; y++)
        for (int x = 0; x < R.Width; x++)
          Result[x, y] = this[R.Left + x, R.Top + y];
      return Result;
    }

    public IBitmap64 ToBitmap48RGB(ArrayOfAnyType<ColorChannel, IRangeScalar> Range)
    { return BitmapExtensions.ToBitmap48RGB(this, Range); }

    public virtual object Clone()
    { return new BitmapFloatARGB(this); }
  }
}
