using System;
using System.ComponentModel;
using System.Data.Linq.Mapping;
using System.Drawing;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Identifies the scanner an image was taken with: manufacturer, product and the size of its
  /// scan frame. The sizes are lengths in metres, as the image sizes of
  /// <see cref="BitmapManaged"/> converted with their resolution.
  /// </summary>
  [Table]
  [Description("Scanner data identifying the scanner and its scan frame.")]
  public class ScannerHeader : ObjectBase, IRecurSerializable, IComparable,
    ICloneable, IChangeable
  {
    #region SerializationVersion
    /// <summary>Version of class used for serialization</summary>
    private const int ClassVersion = 0;
    #endregion

    /// <summary>
    /// Two frame sizes closer than this (metres) count as equal, the tolerance the case tree uses
    /// to find a scanner by the size of an image.
    /// </summary>
    public const float FrameTolerance = .0005f;

    #region Local Component Instances
    private string Manufacturer_ = string.Empty;
    private string ProductName_ = string.Empty;
    private float FrameWidth_ = 0;
    private float FrameHeight_ = 0;
    private float FullFrameWidth_ = 0;
    private float FullFrameHeight_ = 0;
    private bool DataChanged_ = true;
    #endregion

    #region Constructors
    /// <summary>Constructs an empty (not valid) instance</summary>
    public ScannerHeader()
    { }

    /// <summary>Copy constructs an instance of this class</summary>
    public ScannerHeader(ScannerHeader From)
      : base(From)
    {
      this.Manufacturer_ = From.Manufacturer_;
      this.ProductName_ = From.ProductName_;
      this.FrameWidth_ = From.FrameWidth_;
      this.FrameHeight_ = From.FrameHeight_;
      this.FullFrameWidth_ = From.FullFrameWidth_;
      this.FullFrameHeight_ = From.FullFrameHeight_;
    }
    #endregion

    #region Serialization
    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Keys are prefix + "_0" (version) to "_7"; they must stay in step with SetObjectData.
      prefix += "_";
      info.AddValue(prefix + 0, ClassVersion);
      info.AddValue(prefix + 1, Origin);
      info.AddValue(prefix + 2, Manufacturer_);
      info.AddValue(prefix + 3, ProductName_);
      info.AddValue(prefix + 4, FrameWidth_);
      info.AddValue(prefix + 5, FrameHeight_);
      info.AddValue(prefix + 6, FullFrameWidth_);
      info.AddValue(prefix + 7, FullFrameHeight_);
      DataChanged = false;
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.GetInt32(prefix + 0); // version 0 is the only layout so far
      Origin = info.GetString(prefix + 1);
      Manufacturer_ = info.GetString(prefix + 2);
      ProductName_ = info.GetString(prefix + 3);
      FrameWidth_ = info.GetSingle(prefix + 4);
      FrameHeight_ = info.GetSingle(prefix + 5);
      FullFrameWidth_ = info.GetSingle(prefix + 6);
      FullFrameHeight_ = info.GetSingle(prefix + 7);
      DataChanged = false;
    }
    #endregion

    #region Table(Linq)
    [Column]
    [DisplayName("Manufacturer")]
    [Description("Manufacturer of the scanner")]
    public string Manufacturer
    {
      get { return Manufacturer_; }
      set
      {
        if (value == null) value = string.Empty;
        Manufacturer_ = value;
        DataChanged = true;
      }
    }

    [Column(IsPrimaryKey = true)]
    [DisplayName("Product")]
    [Description("Product name of the scanner")]
    public string ProductName
    {
      get { return ProductName_; }
      set
      {
        if (value == null) value = string.Empty;
        ProductName_ = value;
        DataChanged = true;
      }
    }

    [Column]
    [DisplayName("Frame width (m)")]
    [Description("Width of the scan frame in metres")]
    public float FrameWidth
    {
      get { return FrameWidth_; }
      set { FrameWidth_ = value; DataChanged = true; }
    }

    [Column]
    [DisplayName("Frame height (m)")]
    [Description("Height of the scan frame in metres")]
    public float FrameHeight
    {
      get { return FrameHeight_; }
      set { FrameHeight_ = value; DataChanged = true; }
    }

    [Column]
    [DisplayName("Full frame width (m)")]
    [Description("Width of the whole scanner bed in metres")]
    public float FullFrameWidth
    {
      get { return FullFrameWidth_; }
      set { FullFrameWidth_ = value; DataChanged = true; }
    }

    [Column]
    [DisplayName("Full frame height (m)")]
    [Description("Height of the whole scanner bed in metres")]
    public float FullFrameHeight
    {
      get { return FullFrameHeight_; }
      set { FullFrameHeight_ = value; DataChanged = true; }
    }
    #endregion

    #region Frame and source info
    /// <summary>
    /// True when the product is named and its scan frame has a size, as for the image source
    /// info.
    /// </summary>
    [Browsable(false)]
    public bool IsValid
    {
      get
      {
        return !ProductName_.IsNullOrTrimmedEmpty() && FrameWidth_ > 0 && FrameHeight_ > 0;
      }
    }

    /// <summary>
    /// The scan frame in pixels at the given resolution, at the origin: the whole image a scan of
    /// the frame gives.
    /// </summary>
    public Rectangle FramePix(PointF Resolution)
    {
      return new RectangleF(0, 0, FrameWidth_, FrameHeight_).ToPixelFromLength(Resolution).ToRectangle();
    }

    /// <summary>The image source info describing this scanner</summary>
    public SourceInfo ToSourceInfo()
    {
      return new SourceInfo
      {
        Manufacturer = Manufacturer_,
        ProductName = ProductName_,
        FrameWidth = FrameWidth_,
        FrameHeight = FrameHeight_,
        FullFrameWidth = FullFrameWidth_,
        FullFrameHeight = FullFrameHeight_,
      };
    }
    #endregion

    #region Cache Changes
    [Browsable(false)]
    public bool DataChanged
    {
      get
      {
        return DataChanged_;
      }
      set
      {
        // The event is only raised on an actual change of value.
        if (DataChanged_ == value) return;

        DataChanged_ = value;
        if (DataChangedChanged != null)
          DataChangedChanged.Invoke(this, EventArgs.Empty);
      }
    }
    /// <summary>Event triggered when value of data changed property changed</summary>
    public event EventHandler DataChangedChanged;
    #endregion

    #region Compare
    /// <summary>
    /// Orders by manufacturer, product, frame and full frame; frame sizes within
    /// <see cref="FrameTolerance"/> compare equal. 0 means the same scanner.
    /// </summary>
    public int CompareTo(object obj)
    {
      ScannerHeader sh = obj as ScannerHeader;
      // A null or foreign argument sorts before this one.
      if (sh == null) return 1;

      int r = string.Compare(Manufacturer_, sh.Manufacturer_, StringComparison.Ordinal);
      if (r != 0) return r;
      r = string.Compare(ProductName_, sh.ProductName_, StringComparison.Ordinal);
      if (r != 0) return r;
      r = CompareFrame(FrameWidth_, sh.FrameWidth_);
      if (r != 0) return r;
      r = CompareFrame(FrameHeight_, sh.FrameHeight_);
      if (r != 0) return r;
      r = CompareFrame(FullFrameWidth_, sh.FullFrameWidth_);
      if (r != 0) return r;
      return CompareFrame(FullFrameHeight_, sh.FullFrameHeight_);
    }

    private static int CompareFrame(float a, float b)
    {
      return Math.Abs(a - b) < FrameTolerance ? 0 : a.CompareTo(b);
    }

    /// <summary>
    /// Names every property in which the given scanner differs from this one, for a mismatch
    /// message; empty when CompareTo gives 0.
    /// </summary>
    public string CompareToMessage(ScannerHeader ScannerHeader)
    {
      if (ScannerHeader == null) return "No scanner data to compare with.";

      string msg = string.Empty;
      if (Manufacturer_ != ScannerHeader.Manufacturer_)
        msg += "Manufacturer '" + Manufacturer_ + "' differs from '" + ScannerHeader.Manufacturer_ + "'. ";
      if (ProductName_ != ScannerHeader.ProductName_)
        msg += "Product '" + ProductName_ + "' differs from '" + ScannerHeader.ProductName_ + "'. ";
      if (CompareFrame(FrameWidth_, ScannerHeader.FrameWidth_) != 0 || CompareFrame(FrameHeight_, ScannerHeader.FrameHeight_) != 0)
        msg += "Frame " + FrameText(FrameWidth_, FrameHeight_) + " differs from " + FrameText(ScannerHeader.FrameWidth_, ScannerHeader.FrameHeight_) + ". ";
      if (CompareFrame(FullFrameWidth_, ScannerHeader.FullFrameWidth_) != 0 || CompareFrame(FullFrameHeight_, ScannerHeader.FullFrameHeight_) != 0)
        msg += "Full frame " + FrameText(FullFrameWidth_, FullFrameHeight_) + " differs from " + FrameText(ScannerHeader.FullFrameWidth_, ScannerHeader.FullFrameHeight_) + ". ";
      return msg.Trim();
    }

    private static string FrameText(float Width, float Height)
    {
      // Shown in millimetres, e.g. "310.0 x 420.0 mm".
      return (Width * 1000).ToString("0.0") + " x " + (Height * 1000).ToString("0.0") + " mm";
    }
    #endregion

    public virtual object Clone()
    {
      return new ScannerHeader(this);
    }

    public override string ToString()
    {
      return Manufacturer_ + " " + ProductName_;
    }
  }
}
