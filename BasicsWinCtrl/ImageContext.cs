using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// What belongs to an image beside its pixels: its image info and its source.
  /// </summary>
  [Serializable]
  public class ImageContext : IRecurSerializable, ICloneable
  {
    public ImageInfo  ImageInfo  { get; set; }
    public SourceInfo SourceInfo { get; set; }

    public ImageContext()
    {
      ImageInfo = new ImageInfo();
      SourceInfo = new SourceInfo();
    }

    /// <summary>Context of the image: the info taken from its pixel data.</summary>
    public ImageContext(BitmapManaged BitmapManaged) : this()
    {
      if (BitmapManaged != null && !BitmapManaged.Size.IsEmpty)
      {
        ImageInfo I = BitmapManaged.ImageInfoFromBitmapData();
        ImageInfo.Resolution = I.Resolution;
        ImageInfo.PixelFormat = I.PixelFormat;
        ImageInfo.Frame = I.Frame;
      }
    }

    public ImageContext(ImageContext From) : this()
    { CopyFrom(From); }

    public void CopyFrom(ImageContext From)
    {
      if (From == null) return;
      ImageInfo = From.ImageInfo != null ? new ImageInfo(From.ImageInfo) : null;
      SourceInfo = From.SourceInfo != null ? new SourceInfo(From.SourceInfo) : null;
    }

    /// <summary>
    /// The source's full frame in pixels of the image's resolution (the full frame's metres
    /// converted with the resolution in dpi); without source the image's own frame.
    /// </summary>
    public Rectangle SourceFullFrame
    {
      get
      {
        if (SourceInfo == null || ImageInfo == null || SourceInfo.FullFrameWidth <= 0 || SourceInfo.FullFrameHeight <= 0)
          return ImageInfo != null ? new Rectangle(Point.Empty, ImageInfo.Frame.Size) : Rectangle.Empty;
        const double InchPerMetre = 1 / 0.0254;
        return new Rectangle(0, 0, (int)Math.Round(SourceInfo.FullFrameWidth * InchPerMetre * ImageInfo.Resolution.X),
                                   (int)Math.Round(SourceInfo.FullFrameHeight * InchPerMetre * ImageInfo.Resolution.Y));
      }
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", ImageInfo);
      info.AddValue(prefix + "2", SourceInfo);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      ImageInfo = info.GetValue(prefix + "1", typeof(ImageInfo)) as ImageInfo;
      SourceInfo = info.GetValue(prefix + "2", typeof(SourceInfo)) as SourceInfo;
    }

    public object Clone()
    { return new ImageContext(this); }
  }
}
