using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// The device an image comes from (scanner): maker, product, and the scanned frame and the
  /// device's full frame in metres.
  /// </summary>
  [Serializable]
  public class SourceInfo : IRecurSerializable, ICloneable
  {
    public string Manufacturer { get; set; } = string.Empty;
    public string ProductName  { get; set; } = string.Empty;
    public float FrameWidth      { get; set; }
    public float FrameHeight     { get; set; }
    public float FullFrameWidth  { get; set; }
    public float FullFrameHeight { get; set; }

    public SourceInfo() { }

    /// <summary>
    /// From must not be null; every field is taken over, so the copy equals the original.
    /// </summary>
    public SourceInfo(SourceInfo From)
    {
      Manufacturer = From.Manufacturer; ProductName = From.ProductName;
      FrameWidth = From.FrameWidth; FrameHeight = From.FrameHeight;
      FullFrameWidth = From.FullFrameWidth; FullFrameHeight = From.FullFrameHeight;
    }

    /// <summary>The source's identification: maker and product.</summary>
    public string ProductId()
    { return (Manufacturer + " " + ProductName).Trim(); }

    /// <summary>The scanned frame, (0, 0, FrameWidth, FrameHeight), in metres.</summary>
    public RectangleF FrameRectangle()
    { return new RectangleF(0, 0, FrameWidth, FrameHeight); }

    /// <summary>Valid if the product is named and the frame has a size.</summary>
    public bool IsValid => !string.IsNullOrEmpty(ProductName) && FrameWidth > 0 && FrameHeight > 0;

    /// <summary>Empty if nothing identifies the source.</summary>
    public bool IsEmpty => string.IsNullOrEmpty(ProductName) && string.IsNullOrEmpty(Manufacturer) && FrameWidth == 0 && FrameHeight == 0;

    /// <summary>
    /// All six fields must match exactly. The sizes are compared as floats with ==, so values that
    /// differ only by rounding count as different.
    /// </summary>
    public override bool Equals(object obj)
    {
      SourceInfo S = obj as SourceInfo;
      return S != null && S.Manufacturer == Manufacturer && S.ProductName == ProductName
          && S.FrameWidth == FrameWidth && S.FrameHeight == FrameHeight && S.FullFrameWidth == FullFrameWidth && S.FullFrameHeight == FullFrameHeight;
    }

    /// <summary>
    /// Leaves out the full-frame sizes. Equal objects still hash alike, because Equals compares
    /// those fields too.
    /// </summary>
    public override int GetHashCode()
    { return (Manufacturer + "|" + ProductName).GetHashCode() ^ FrameWidth.GetHashCode() ^ FrameHeight.GetHashCode(); }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // Entry "0" is a version, always 0; SetObjectData does not read it.
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", Manufacturer);
      info.AddValue(prefix + "2", ProductName);
      // The four sizes go into one array whose order SetObjectData reads by position, so the order
      // must stay the same in both methods.
      info.AddValue(prefix + "3", new[] { FrameWidth, FrameHeight, FullFrameWidth, FullFrameHeight });
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      Manufacturer = info.GetString(prefix + "1");
      ProductName = info.GetString(prefix + "2");
      float[] f = (float[])info.GetValue(prefix + "3", typeof(float[]));
      // The stored array must hold at least four values.
      FrameWidth = f[0]; FrameHeight = f[1]; FullFrameWidth = f[2]; FullFrameHeight = f[3];
    }

    public object Clone()
    { return new SourceInfo(this); }

    public override string ToString()
    { return (Manufacturer + " " + ProductName).Trim(); }
  }
}
