/*
 * Describes what an image's pixel values mean. Each colour channel has a name, a value range and a
 * unit, and the image also carries a resolution, a pixel format, a light path and its frame within
 * its source. The frame's location is the offset between image and source coordinates, which the
 * conversion methods add or subtract. The copy constructor, Clone and the serialization methods
 * all carry Id too, so a copy or a restored object keeps the same Id as its origin.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Description of an image's pixels: per colour channel their name, value range and unit, the
  /// resolution in dpi, the pixel format, the light path of the scan and the image's frame, i.e.
  /// its place (in pixels) in the full frame of its source.
  /// </summary>
  [Serializable]
  public class ImageInfo : IRecurSerializable, ICloneable
  {
    public enum LightPathModes { Reflection = 0, Transmission = 1 }

    /// <summary>
    /// Keys of the three channel maps that the parameterless constructor builds.
    /// </summary>
    private static readonly ColorChannel[] Channels = { ColorChannel.R, ColorChannel.G, ColorChannel.B };

    /// <summary>
    /// Each new instance gets a fresh Guid; the copy constructor and SetObjectData overwrite it
    /// with the source's.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public ArrayOfAnyType<ColorChannel, string>       Name   { get; set; }
    public ArrayOfAnyType<ColorChannel, IRangeScalar> Range  { get; set; }
    public ArrayOfAnyType<ColorChannel, IUnitId>      UnitId { get; set; }
    /// <summary>
    /// Stays (0,0) unless a constructor taking a resolution, the copy constructor or SetObjectData
    /// sets it. While it is (0,0), IsValid is false.
    /// </summary>
    public PointF         Resolution    { get; set; }
    public PixelFormat    PixelFormat   { get; set; } = PixelFormat.Format48bppRgb;
    public Rectangle      Frame         { get; set; }
    public LightPathModes LightPathMode { get; set; } = LightPathModes.Reflection;

    /// <summary>Colour channel image: channels named by colour, range [0,1], unit colour channel.</summary>
    public ImageInfo()
    {
      // Name, Range and UnitId are maps keyed by colour channel, and all three start with the same
      // three keys.
      Name   = new ArrayOfAnyType<ColorChannel, string>(Channels, Array.ConvertAll(Channels, ccx => ColorChannelExtensions.DisplayNameOf(ccx)));
      Range  = new ArrayOfAnyType<ColorChannel, IRangeScalar>(Channels, Array.ConvertAll(Channels, ccx => (IRangeScalar)RangeScalar.Zero2One));
      UnitId = new ArrayOfAnyType<ColorChannel, IUnitId>(Channels, Array.ConvertAll(Channels, ccx => (IUnitId)Basics.UnitId.ColorChannel));
    }

    public ImageInfo(Size Size, PixelFormat PixelFormat) : this()
    {
      // The frame starts at the origin, so image and source coordinates coincide until Frame is
      // moved.
      Frame = new Rectangle(Point.Empty, Size);
      this.PixelFormat = PixelFormat;
    }

    public ImageInfo(Size Size, PixelFormat PixelFormat, PointF Resolution) : this(Size, PixelFormat)
    { this.Resolution = Resolution; }

    public ImageInfo(ImageInfo From) : this()
    {
      Id = From.Id;
      // Builds new maps from From's key and value arrays instead of reusing From's map objects.
      Name   = new ArrayOfAnyType<ColorChannel, string>(From.Name.ToIndexArray(), From.Name.ToObjectArray());
      Range  = new ArrayOfAnyType<ColorChannel, IRangeScalar>(From.Range.ToIndexArray(), From.Range.ToObjectArray());
      UnitId = new ArrayOfAnyType<ColorChannel, IUnitId>(From.UnitId.ToIndexArray(), From.UnitId.ToObjectArray());
      Resolution = From.Resolution;
      PixelFormat = From.PixelFormat;
      Frame = From.Frame;
      LightPathMode = From.LightPathMode;
    }

    /// <summary>Valid if it has a frame and a regular resolution.</summary>
    public bool IsValid => Frame.Width > 0 && Frame.Height > 0 && Resolution.X > 0 && Resolution.Y > 0 && Name != null && Range != null && UnitId != null;

    #region Image and source coordinates

    /// <summary>
    /// With Frame at (100,50), image point (10,20) becomes source point (110,70), and PointToImage
    /// maps it back.
    /// </summary>
    public Point PointToSource(Point Point)         { return new Point(Point.X + Frame.X, Point.Y + Frame.Y); }
    public Point PointToImage(Point Point)          { return new Point(Point.X - Frame.X, Point.Y - Frame.Y); }
    public Point PointToImage(int X, int Y)         { return PointToImage(new Point(X, Y)); }
    /// <summary>
    /// Only the location is shifted; the size is kept.
    /// </summary>
    public Rectangle  RectangleToSource(Rectangle R)  { return new Rectangle(PointToSource(R.Location), R.Size); }
    public Rectangle  RectangleToImage(Rectangle R)   { return new Rectangle(PointToImage(R.Location), R.Size); }

    #endregion

    #region Serialization

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // Key 0 holds a constant 0 that SetObjectData does not read.
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", Id.ToString());
      // Each map is written as two arrays under consecutive keys, the channel keys as ints and the
      // values. SetObjectData pairs them again by position.
      info.AddValue(prefix + "2", Array.ConvertAll(Name.ToIndexArray(), ccx => (int)ccx));
      info.AddValue(prefix + "3", Name.ToObjectArray());
      info.AddValue(prefix + "4", Array.ConvertAll(Range.ToIndexArray(), ccx => (int)ccx));
      // A missing range is written as NaN, NaN, and SetObjectData turns a NaN minimum back into
      // null.
      info.AddValue(prefix + "5", Array.ConvertAll(Range.ToObjectArray(), rx => rx == null ? new[] { double.NaN, double.NaN } : new[] { rx.Min, rx.Max }));
      info.AddValue(prefix + "6", Array.ConvertAll(UnitId.ToIndexArray(), ccx => (int)ccx));
      info.AddValue(prefix + "7", UnitId.ToObjectArray());
      info.AddValue(prefix + "8", new[] { Resolution.X, Resolution.Y });
      info.AddValue(prefix + "9", (int)PixelFormat);
      info.AddValue(prefix + "10", new[] { Frame.X, Frame.Y, Frame.Width, Frame.Height });
      info.AddValue(prefix + "11", (int)LightPathMode);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      Id = new Guid(info.GetString(prefix + "1"));
      Name = new ArrayOfAnyType<ColorChannel, string>(Array.ConvertAll((int[])info.GetValue(prefix + "2", typeof(int[])), ix => (ColorChannel)ix),
                                                       (string[])info.GetValue(prefix + "3", typeof(string[])));
      Range = new ArrayOfAnyType<ColorChannel, IRangeScalar>(Array.ConvertAll((int[])info.GetValue(prefix + "4", typeof(int[])), ix => (ColorChannel)ix),
                                                       Array.ConvertAll((double[][])info.GetValue(prefix + "5", typeof(double[][])), dx => double.IsNaN(dx[0]) ? null : (IRangeScalar)new RangeScalar(dx[0], dx[1])));
      UnitId = new ArrayOfAnyType<ColorChannel, IUnitId>(Array.ConvertAll((int[])info.GetValue(prefix + "6", typeof(int[])), ix => (ColorChannel)ix),
                                                       (IUnitId[])info.GetValue(prefix + "7", typeof(IUnitId[])));
      float[] r = (float[])info.GetValue(prefix + "8", typeof(float[]));
      Resolution = new PointF(r[0], r[1]);
      PixelFormat = (PixelFormat)info.GetInt32(prefix + "9");
      int[] f = (int[])info.GetValue(prefix + "10", typeof(int[]));
      Frame = new Rectangle(f[0], f[1], f[2], f[3]);
      LightPathMode = (LightPathModes)info.GetInt32(prefix + "11");
    }

    #endregion

    public object Clone()
    { return new ImageInfo(this); }

    /// <summary>
    /// Gives, for example, "Frame {X=0,Y=0,Width=100,Height=50}, 300x300 dpi, Format48bppRgb,
    /// Reflection".
    /// </summary>
    public override string ToString()
    { return "Frame " + Frame + ", " + Resolution.X + "x" + Resolution.Y + " dpi, " + PixelFormat + ", " + LightPathMode; }
  }
}
