using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

using Basics;
using Numerics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Multi-channel image with its resolution in dpi: 16 bit per channel RGB (or ARGB) pixels held in
  /// a managed Bitmap64, with the image context (channel names, ranges and units, source), the
  /// regions (frames) and points (fiducials) drawn on it, the registration settings and tags.
  /// Derived classes (BitmapManagedAtala) keep the pixels elsewhere and reach them row by row
  /// through BitmapRow.
  /// </summary>
  [Serializable]
  public class BitmapManaged : ObjectBaseExceptionRequester, IRecurSerializable, ICloneable, IDisposable, IChangeable
  {
    #region Constants and static settings

    private const int ClassVersion = 0;

    /// <summary>Clipboard and drag and drop format of a serialized BitmapManaged.</summary>
    public static readonly string DataFormats_BitmapManaged = typeof(BitmapManaged).FullName;

    /// <summary>Type created by New; the host may set a derived type, e.g. BitmapManagedAtala.</summary>
    public static Type TypeDefault { get; set; } = typeof(BitmapManaged);

    public static readonly PointF ResolutionDpiDefault = new PointF(72f, 72f);

    public static readonly PointF ResolutionDpiMinLoadableDefault = new PointF(1f, 1f);
    public static readonly PointF ResolutionDpiMaxLoadableDefault = new PointF(2400f, 2400f);
    /// <summary>Images with a lower or higher resolution than these are refused when loaded.</summary>
    public static PointF ResolutionDpiMinLoadable { get; set; } = ResolutionDpiMinLoadableDefault;
    public static PointF ResolutionDpiMaxLoadable { get; set; } = ResolutionDpiMaxLoadableDefault;

    /// <summary>Pixel formats converted to 48 bpp RGB when loaded; others than 48/64 bpp are refused.</summary>
    public static bool PixelFormatLoadable_24bppRgb  { get; set; } = true;
    public static bool PixelFormatLoadable_16bppGray { get; set; } = true;
    public static bool PixelFormatLoadable_8bppGray  { get; set; } = true;

    /// <summary>Suspends the resolution restrictions, e.g. for images the program made itself.</summary>
    public static bool LoadRestrictionsSuspend { get; set; } = false;

    #endregion


    #region Constructors

    public BitmapManaged()
    {
      ImageContext_ = new ImageContext(this);
    }

    public BitmapManaged(Uri Uri, string Name) : this()
    {
      this.Uri = Uri;
      this.Name = Name;
    }

    public BitmapManaged(string Name) : this()
    { this.Name = Name; }

    /// <summary>Empty (black, opaque) image of the size and resolution.</summary>
    public BitmapManaged(Size Size, PointF Resolution) : this()
    {
      if (!Size.IsEmpty)
        Bitmap64_ = new Bitmap48bppRGB(Size, Resolution);
      ImageContext_ = new ImageContext(this);
    }

    /// <summary>Copy constructor: pixels, image context, frames, fiducials, registration and tags.</summary>
    public BitmapManaged(BitmapManaged From) : base(From)
    {
      if (From == null) { ImageContext_ = new ImageContext(this); return; }
      Name_ = From.Name_;
      Uri_ = From.Uri_;
      BitmapType_ = From.BitmapType_;
      LateralCorrection_ = From.LateralCorrection_;
      if (From.Bitmap64_ != null) Bitmap64_ = (IBitmap64)From.Bitmap64_.Clone();
      ImageContext_ = From.ImageContext_ != null ? (ImageContext)From.ImageContext_.Clone() : new ImageContext(this);
      CopyAttributesFrom(From);
    }

    /// <summary>
    /// New image of the default type (TypeDefault), or null if the type cannot be created.
    /// </summary>
    public static BitmapManaged New()
    { return NewOfType(TypeDefault, new object[0]) ?? new BitmapManaged(); }

    public static BitmapManaged New(string Name)
    {
      BitmapManaged B = New();
      B.Name = Name;
      return B;
    }

    /// <summary>New named image; ReadOnly protects it against changes from the user interface.</summary>
    public static BitmapManaged New(string Name, bool ReadOnly)
    {
      BitmapManaged B = New(Name);
      B.ReadOnly = ReadOnly;
      return B;
    }

    public static BitmapManaged New(Size Size, PointF Resolution)
    { return NewOfType(TypeDefault, new object[] { Size, Resolution }); }

    private static BitmapManaged NewOfType(Type Type, object[] Args)
    {
      if (Type == null || !typeof(BitmapManaged).IsAssignableFrom(Type)) Type = typeof(BitmapManaged);
      try { return Activator.CreateInstance(Type, Args) as BitmapManaged; }
      catch (System.Reflection.TargetInvocationException e) { throw e.InnerException ?? e; }
    }

    #endregion


    #region Serialization

    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", ClassVersion);
      info.AddValue(prefix + "1", Name_);
      info.AddValue(prefix + "2", Uri_ != null ? Uri_.ToString() : null);
      info.AddValue(prefix + "3", Origin);
      info.AddValue(prefix + "4", (int)BitmapType_);
      info.AddValue(prefix + "5", LateralCorrection_);
      info.AddValue(prefix + "6", ReadOnly_);
      info.AddValue(prefix + "7", ~Frames_);
      info.AddValue(prefix + "8", ~Fiducials_);
      info.AddValue(prefix + "9", RegistrationTemplate_);
      info.AddValue(prefix + "10", RegistrationDetectionSet_);
      info.AddValue(prefix + "11", Tags_.ToIndexArray());
      info.AddValue(prefix + "12", Tags_.ToObjectArray());
      info.AddValue(prefix + "13", ImageContext_);
      // the pixels of the managed storage; derived classes store their own pixel data
      if (IsManagedStorage)
      {
        info.AddValue(prefix + "14", Bitmap64_ != null ? new[] { Bitmap64_.Size.Width, Bitmap64_.Size.Height, Bitmap64_.BytesPerPixel } : null);
        info.AddValue(prefix + "15", Bitmap64_ != null ? Bitmap64ToBytes(Bitmap64_) : null);
        info.AddValue(prefix + "16", Bitmap64_ != null ? new[] { Bitmap64_.Resolution.X, Bitmap64_.Resolution.Y } : null);
      }
    }

    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      Name_ = info.GetString(prefix + "1");
      string u = info.GetString(prefix + "2");
      Uri_ = string.IsNullOrEmpty(u) ? null : new Uri(u);
      Origin = info.GetString(prefix + "3");
      BitmapType_ = (BitmapTypes)info.GetInt32(prefix + "4");
      LateralCorrection_ = info.GetString(prefix + "5");
      ReadOnly_ = info.GetBoolean(prefix + "6");
      Frames_ = new ArrayReadOnlyScalar<BitmapRegionSelector>(info.GetValue(prefix + "7", typeof(BitmapRegionSelector[])) as BitmapRegionSelector[] ?? new BitmapRegionSelector[0]);
      Fiducials_ = new ArrayReadOnlyScalar<BitmapPointSelector>(info.GetValue(prefix + "8", typeof(BitmapPointSelector[])) as BitmapPointSelector[] ?? new BitmapPointSelector[0]);
      RegistrationTemplate_ = info.GetValue(prefix + "9", typeof(RegistrationTemplate)) as RegistrationTemplate;
      RegistrationDetectionSet_ = info.GetValue(prefix + "10", typeof(RegistrationDetectionSet)) as RegistrationDetectionSet;
      string[] TagKeys = info.GetValue(prefix + "11", typeof(string[])) as string[];
      IRecurSerializable[] TagValues = info.GetValue(prefix + "12", typeof(IRecurSerializable[])) as IRecurSerializable[];
      Tags_ = TagKeys != null && TagValues != null ? new ArrayOfAnyType<string, IRecurSerializable>(TagKeys, TagValues) : new ArrayOfAnyType<string, IRecurSerializable>();
      if (IsManagedStorage)
      {
        int[] Dim = info.GetValue(prefix + "14", typeof(int[])) as int[];
        byte[] Data = info.GetValue(prefix + "15", typeof(byte[])) as byte[];
        float[] Res = info.GetValue(prefix + "16", typeof(float[])) as float[];
        Bitmap64_ = Dim != null && Data != null ? Bitmap64FromBytes(new Size(Dim[0], Dim[1]), Dim[2] == 8, Res != null ? new PointF(Res[0], Res[1]) : ResolutionDpiDefault, Data) : null;
        BitmapCache = null;
      }
      ImageContext_ = info.GetValue(prefix + "13", typeof(ImageContext)) as ImageContext ?? new ImageContext(this);
    }

    private static byte[] Bitmap64ToBytes(IBitmap64 B)
    {
      int n = B.BytesPerPixel / 2;
      byte[] D = new byte[B.Size.Width * B.Size.Height * n * 2];
      int k = 0;
      for (int y = 0; y < B.Size.Height; y++)
        for (int x = 0; x < B.Size.Width; x++)
        {
          Color64 c = B[x, y];
          ushort[] v = n == 4 ? new[] { c.A, c.R, c.G, c.B } : new[] { c.R, c.G, c.B };
          foreach (ushort vx in v) { D[k++] = (byte)(vx & 0xff); D[k++] = (byte)(vx >> 8); }
        }
      return D;
    }

    private static IBitmap64 Bitmap64FromBytes(Size Size, bool Alpha, PointF Resolution, byte[] D)
    {
      IBitmap64 B = Alpha ? new Bitmap64(Size, Resolution, true) : new Bitmap48bppRGB(Size, Resolution);
      int k = 0, n = Alpha ? 4 : 3;
      ushort[] v = new ushort[n];
      for (int y = 0; y < Size.Height; y++)
        for (int x = 0; x < Size.Width; x++)
        {
          for (int i = 0; i < n; i++) { v[i] = (ushort)(D[k] | D[k + 1] << 8); k += 2; }
          B[x, y] = Alpha ? Color64.FromArgb(v[0], v[1], v[2], v[3]) : Color64.FromArgb(v[0], v[1], v[2]);
        }
      return B;
    }

    #endregion


    #region Properties - general

    private string Name_ = string.Empty;
    public virtual string Name
    {
      get { return Name_; }
      set { Name_ = value; }
    }

    private Uri Uri_;
    /// <summary>The file the image was read from or written to.</summary>
    public Uri Uri
    {
      get { return Uri_; }
      set { Uri_ = value; }
    }

    /// <summary>Time of the image data: the file's time, or the time the image was made.</summary>
    public DateTime DateTime
    {
      get
      {
        try { if (Uri_ != null && Uri_.IsFile && File.Exists(Uri_.LocalPath)) return File.GetLastWriteTime(Uri_.LocalPath); }
        catch { /* no file time: time of creation */ }
        return Created;
      }
    }
    private readonly DateTime Created = DateTime.Now;

    private bool ReadOnly_;
    /// <summary>A read-only image refuses changes of its pixels.</summary>
    public bool ReadOnly
    {
      get { return ReadOnly_; }
      set { ReadOnly_ = value; }
    }

    /// <summary>Set while the pixel data is being changed.</summary>
    public bool Locked { get; set; }

    public bool Disposed { get; private set; }

    private bool DataChanged_;
    public bool DataChanged
    {
      get { return DataChanged_; }
      set { if (DataChanged_ == value) return; DataChanged_ = value; DataChangedChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler DataChangedChanged;

    private BitmapTypes BitmapType_ = BitmapTypes.None;
    public BitmapTypes BitmapType
    {
      get { return BitmapType_; }
      set { BitmapType_ = value; }
    }

    private string LateralCorrection_;
    /// <summary>Name of the scanner lateral correction applied to the pixels, null if none.</summary>
    public string LateralCorrection
    {
      get { return LateralCorrection_; }
      set { LateralCorrection_ = value; }
    }

    private ArrayOfAnyType<string, IRecurSerializable> Tags_ = new ArrayOfAnyType<string, IRecurSerializable>();
    /// <summary>Data attached to the image by its users, by key.</summary>
    public ArrayOfAnyType<string, IRecurSerializable> Tags => Tags_;

    /// <summary>A copy of the tags, each value cloned.</summary>
    public ArrayOfAnyType<string, IRecurSerializable> TagsCloned()
    {
      IRecurSerializable[] V = Tags_.ToObjectArray();
      return new ArrayOfAnyType<string, IRecurSerializable>(Tags_.ToIndexArray(),
        Array.ConvertAll(V, vx => vx is ICloneable ? (IRecurSerializable)(vx as ICloneable).Clone() : vx));
    }

    public override string ToString()
    { return "'" + Name + "'" + (IsEmpty ? " (empty)" : " (" + Size.Width + "x" + Size.Height + ")"); }

    #endregion


    #region Properties - image context

    private ImageContext ImageContext_;
    public ImageContext ImageContext
    {
      get { return ImageContext_; }
      set
      {
        ImageContext_ = value ?? new ImageContext(this);
        ImageContextChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler ImageContextChanged;

    /// <summary>Resolution in dpi, from the image info or else the pixel data.</summary>
    public PointF Resolution
    {
      get
      {
        if (ImageContext_ != null && ImageContext_.ImageInfo != null && !ImageContext_.ImageInfo.Resolution.IsEmpty)
          return ImageContext_.ImageInfo.Resolution;
        return Bitmap64_ != null ? Bitmap64_.Resolution : ImageInfoFromBitmapData().Resolution;
      }
      set
      {
        if (ImageContext_ != null && ImageContext_.ImageInfo != null) ImageContext_.ImageInfo.Resolution = value;
        if (Bitmap64_ != null) Bitmap64_.Resolution = value;
      }
    }

    /// <summary>The value ranges of the pixels of the whole image, per colour channel, in [0,1].</summary>
    public ArrayOfAnyType<ColorChannel, IRangeScalar> RangeColor => RangeColorOf(new Rectangle(Point.Empty, Size));

    /// <summary>The value ranges, in [0,1], of the pixels inside the frame's region.</summary>
    public ArrayOfAnyType<ColorChannel, IRangeScalar> RangeColorOf(BitmapRegionSelector Frame)
    {
      if (Frame == null) return RangeColor;
      RectangleF F = Frame.Frame;
      return RangeColorOf(Rectangle.Round(F), (x, y) => Frame.InSelector(new PointF(x, y)));
    }

    public ArrayOfAnyType<ColorChannel, IRangeScalar> RangeColorOf(Rectangle Frame)
    { return RangeColorOf(Frame, null); }

    private ArrayOfAnyType<ColorChannel, IRangeScalar> RangeColorOf(Rectangle Frame, Func<int, int, bool> Indicator)
    {
      ColorChannel[] C = { ColorChannel.R, ColorChannel.G, ColorChannel.B };
      IBitmap64 B = Bitmap64;
      if (B == null) return new ArrayOfAnyType<ColorChannel, IRangeScalar>(C, new IRangeScalar[] { null, null, null });
      return new ArrayOfAnyType<ColorChannel, IRangeScalar>(C, Array.ConvertAll(C, ccx =>
      {
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        Rectangle R = Rectangle.Intersect(Frame, new Rectangle(Point.Empty, B.Size));
        for (int y = R.Top; y < R.Bottom; y++)
          for (int x = R.Left; x < R.Right; x++)
            if (Indicator == null || Indicator(x, y))
            {
              double v = B[x, y][ccx] / (double)Color64.ColorChannelMax;
              if (v < min) min = v;
              if (v > max) max = v;
            }
        return min <= max ? (IRangeScalar)new RangeScalar(min, max) : null;
      }));
    }

    /// <summary>The colour map the pixels were mapped with, null if none.</summary>
    public BitmapColorMap BitmapColorMap { get; set; }

    /// <summary>True if the pixel values stand for a quantity other than the colour channel (e.g. a dose map).</summary>
    public bool IsMappedImage()
    {
      if (ImageContext_ == null || ImageContext_.ImageInfo == null || ImageContext_.ImageInfo.UnitId == null) return false;
      foreach (IUnitId uix in ImageContext_.ImageInfo.UnitId.ToObjectArray())
        if (uix != null && !uix.SameAs(UnitId.ColorChannel)) return true;
      return false;
    }

    #endregion


    #region Properties - frames, fiducials, registration

    private ArrayReadOnlyScalar<BitmapRegionSelector> Frames_ = new ArrayReadOnlyScalar<BitmapRegionSelector>(new BitmapRegionSelector[0]);
    /// <summary>The regions drawn on the image; null assigns none.</summary>
    public ArrayReadOnlyScalar<BitmapRegionSelector> Frames
    {
      get { return Frames_; }
      set
      {
        Frames_ = value ?? new ArrayReadOnlyScalar<BitmapRegionSelector>(new BitmapRegionSelector[0]);
        FramesChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler FramesChanged;

    private ArrayReadOnlyScalar<BitmapPointSelector> Fiducials_ = new ArrayReadOnlyScalar<BitmapPointSelector>(new BitmapPointSelector[0]);
    /// <summary>The points (fiducials) marked on the image; null assigns none.</summary>
    public ArrayReadOnlyScalar<BitmapPointSelector> Fiducials
    {
      get { return Fiducials_; }
      set
      {
        Fiducials_ = value ?? new ArrayReadOnlyScalar<BitmapPointSelector>(new BitmapPointSelector[0]);
        FiducialsChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler FiducialsChanged;

    private ArrayOfAnyType<BitmapRegionSelector.RegionTypes, IUnitId> FramesUnitIdDefault_ = new ArrayOfAnyType<BitmapRegionSelector.RegionTypes, IUnitId>();
    /// <summary>The unit new frames of a region type measure in.</summary>
    public ArrayOfAnyType<BitmapRegionSelector.RegionTypes, IUnitId> FramesUnitIdDefault => FramesUnitIdDefault_;

    private ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes> FramesRegionTypesAvailable_ = new ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes>(new BitmapRegionSelector.RegionTypes[0]);
    /// <summary>The region types offered for new frames; none offers all.</summary>
    public ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes> FramesRegionTypesAvailable
    {
      get { return FramesRegionTypesAvailable_; }
      set { FramesRegionTypesAvailable_ = value ?? new ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes>(new BitmapRegionSelector.RegionTypes[0]); }
    }

    private ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes> FramesRegionTypesEnableChangeable_;
    /// <summary>The region types the user may change frames to; unset it is FramesRegionTypesAvailable.</summary>
    public ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes> FramesRegionTypesEnableChangeable
    {
      get { return FramesRegionTypesEnableChangeable_ ?? FramesRegionTypesAvailable_; }
      set { FramesRegionTypesEnableChangeable_ = value; }
    }

    private RegistrationTemplate RegistrationTemplate_;
    public RegistrationTemplate RegistrationTemplate
    {
      get { return RegistrationTemplate_; }
      set
      {
        RegistrationTemplate_ = value;
        RegistrationTemplateChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler RegistrationTemplateChanged;

    /// <summary>The fiducials and markers detected with the registration template.</summary>
    public RegistrationDetectionSet RegistrationDetectionSet
    {
      get { return RegistrationDetectionSet_; }
      set { RegistrationDetectionSet_ = value; }
    }
    private RegistrationDetectionSet RegistrationDetectionSet_;

    private void CopyAttributesFrom(BitmapManaged From)
    {
      Frames_ = new ArrayReadOnlyScalar<BitmapRegionSelector>(Array.ConvertAll(~From.Frames_, brsx => brsx == null ? null : (BitmapRegionSelector)brsx.Clone()));
      Fiducials_ = new ArrayReadOnlyScalar<BitmapPointSelector>(Array.ConvertAll(~From.Fiducials_, bpsx => bpsx == null ? null : new BitmapPointSelector(bpsx)));
      FramesUnitIdDefault_ = new ArrayOfAnyType<BitmapRegionSelector.RegionTypes, IUnitId>(From.FramesUnitIdDefault_.ToIndexArray(), From.FramesUnitIdDefault_.ToObjectArray());
      FramesRegionTypesAvailable_ = new ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes>((BitmapRegionSelector.RegionTypes[])(~From.FramesRegionTypesAvailable_).Clone());
      FramesRegionTypesEnableChangeable_ = From.FramesRegionTypesEnableChangeable_;
      RegistrationTemplate_ = From.RegistrationTemplate_ != null ? (RegistrationTemplate)From.RegistrationTemplate_.Clone() : null;
      RegistrationDetectionSet_ = From.RegistrationDetectionSet_ != null ? (RegistrationDetectionSet)From.RegistrationDetectionSet_.Clone() : null;
      Tags_ = From.TagsCloned();
    }

    #endregion


    #region Properties - pixel data

    private IBitmap64 Bitmap64_;
    private Bitmap BitmapCache;

    /// <summary>True if the pixels are held in this class's Bitmap64 and not by a derived class.</summary>
    private bool IsManagedStorage => GetType().GetMethod(nameof(BitmapRow), new[] { typeof(int) }).DeclaringType == typeof(BitmapManaged);

    /// <summary>
    /// The pixels. Managed images give their storage itself; images of derived classes give a
    /// copy read row by row. Setting replaces the pixels (a derived class's image must be of the
    /// same size) and the resolution.
    /// </summary>
    public IBitmap64 Bitmap64
    {
      get
      {
        if (IsManagedStorage) return Bitmap64_;
        if (IsEmpty) return null;
        Size S = Size;
        Bitmap64 B = new Bitmap64(S, ImageInfoFromBitmapData().Resolution, PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppArgb);
        try
        {
          for (int y = 0; y < S.Height; y++)
          {
            BitmapRow R = BitmapRow(y);
            for (int x = 0; x < S.Width; x++) B[x, y] = R[x];
          }
        }
        finally { BitmapRowRelease(); }
        return B;
      }
      set
      {
        if (ReadOnly) { ExceptionReadOnly("Bitmap64"); return; }
        if (IsManagedStorage)
          Bitmap64_ = value;
        else if (value != null)
        {
          Size S = Size;
          if (S != value.Size)
          { ExceptionRequest("BitmapManaged.set_Bitmap64: Size mismatch, image size = " + S + ", bitmap size = " + value.Size + "."); return; }
          try
          {
            for (int y = 0; y < S.Height; y++)
            {
              BitmapRow R = BitmapRow(y);
              for (int x = 0; x < S.Width; x++) R[x] = value[x, y];
            }
          }
          finally { BitmapRowRelease(); }
        }
        if (value != null && ImageContext_ != null && ImageContext_.ImageInfo != null)
        {
          ImageContext_.ImageInfo.Resolution = value.Resolution;
          ImageContext_.ImageInfo.Frame = new Rectangle(Point.Empty, value.Size);
          ImageContext_.ImageInfo.PixelFormat = value.BytesPerPixel == 8 ? System.Drawing.Imaging.PixelFormat.Format64bppArgb : System.Drawing.Imaging.PixelFormat.Format48bppRgb;
        }
        OnBitmapChanged();
      }
    }

    /// <summary>A copy of the pixels inside the rectangle (clipped to the image).</summary>
    public IBitmap64 Bitmap64Get(Rectangle Rectangle)
    {
      IBitmap64 B = Bitmap64;
      if (B == null) return null;
      Rectangle R = System.Drawing.Rectangle.Intersect(Rectangle, new Rectangle(Point.Empty, B.Size));
      IBitmap64 D = B.BytesPerPixel == 8 ? new Bitmap64(R.Size, B.Resolution, true) : new Bitmap48bppRGB(R.Size, B.Resolution);
      for (int y = 0; y < R.Height; y++)
        for (int x = 0; x < R.Width; x++)
          D[x, y] = B[R.Left + x, R.Top + y];
      return D;
    }

    /// <summary>The pixels on the [0,1] scale as a float image; setting converts them back.</summary>
    public IBitmapF BitmapF
    {
      get
      {
        IBitmap64 B = Bitmap64;
        return B == null ? null : new BitmapFloatARGB(B);
      }
      set
      {
        if (value == null) { BitmapClear(); return; }
        IBitmap64 B = new Bitmap48bppRGB(value.Size, value.Resolution);
        for (int y = 0; y < value.Size.Height; y++)
          for (int x = 0; x < value.Size.Width; x++)
            B[x, y] = value[x, y].ToColor64();
        Bitmap64 = B;
      }
    }

    /// <summary>The pixels as a 24 bpp System.Drawing bitmap (upper 8 bits of each channel).</summary>
    public virtual Bitmap Bitmap
    {
      get
      {
        if (BitmapCache != null) return BitmapCache;
        IBitmap64 B = Bitmap64;
        if (B == null || B.Size.IsEmpty) return null;
        Bitmap D = new Bitmap(B.Size.Width, B.Size.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var L = D.LockBits(new Rectangle(Point.Empty, B.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, D.PixelFormat);
        try
        {
          byte[] Row = new byte[Math.Abs(L.Stride)];
          for (int y = 0; y < B.Size.Height; y++)
          {
            for (int x = 0; x < B.Size.Width; x++)
            {
              Color64 c = B[x, y];
              Row[3 * x] = (byte)(c.B >> 8); Row[3 * x + 1] = (byte)(c.G >> 8); Row[3 * x + 2] = (byte)(c.R >> 8);
            }
            System.Runtime.InteropServices.Marshal.Copy(Row, 0, L.Scan0 + y * L.Stride, Row.Length);
          }
        }
        finally { D.UnlockBits(L); }
        if (!B.Resolution.IsEmpty) D.SetResolution(B.Resolution.X, B.Resolution.Y);
        D.Tag = Name + " - " + Origin;
        return BitmapCache = D;
      }
      protected set { BitmapCache = value; }
    }

    /// <summary>A thumbnail of the image scaled into the size, keeping its aspect ratio.</summary>
    public Image BitmapUserSize(Size Size)
    {
      Bitmap T = new Bitmap(Math.Max(1, Size.Width), Math.Max(1, Size.Height));
      Bitmap B = Bitmap;
      using (Graphics G = Graphics.FromImage(T))
      {
        G.Clear(Color.Transparent);
        if (B != null)
        {
          float s = Math.Min((float)T.Width / B.Width, (float)T.Height / B.Height);
          G.InterpolationMode = InterpolationMode.HighQualityBilinear;
          G.DrawImage(B, (T.Width - B.Width * s) / 2, (T.Height - B.Height * s) / 2, B.Width * s, B.Height * s);
        }
      }
      return T;
    }

    /// <summary>Icon image of the bitmap for lists and trees: its thumbnail, or the empty icon.</summary>
    public static Image Image_BitmapMangedIcon(BitmapManaged BitmapManaged, IconSize IconSize)
    {
      if (BitmapManaged.IsNullOrEmpty())
        return Resources.Icons.PreDef.Empty.ToBitmap(IconSize);
      return BitmapManaged.BitmapUserSize(new Size((int)IconSize, (int)IconSize));
    }

    public virtual Size Size => Bitmap64_ != null ? Bitmap64_.Size : Size.Empty;
    public int Width => Size.Width;
    public int Height => Size.Height;
    public Rectangle Rectangle => new Rectangle(Point.Empty, Size);
    public RectangleF RectangleF => new RectangleF(PointF.Empty, Size);

    /// <summary>Identifies this instance (copies get their own).</summary>
    public Guid InstanceId { get; } = Guid.NewGuid();
    /// <summary>The image's frame in pixels: the image info's frame, or else the whole image.</summary>
    public Rectangle Frame => ImageContext_ != null && ImageContext_.ImageInfo != null && !ImageContext_.ImageInfo.Frame.Size.IsEmpty ? ImageContext_.ImageInfo.Frame : Rectangle;

    public virtual System.Drawing.Imaging.PixelFormat PixelFormat
    {
      get
      {
        if (Bitmap64_ == null) return (System.Drawing.Imaging.PixelFormat)(-1);
        return Bitmap64_.BytesPerPixel == 8 ? System.Drawing.Imaging.PixelFormat.Format64bppArgb : System.Drawing.Imaging.PixelFormat.Format48bppRgb;
      }
    }

    public virtual bool IsEmpty => Disposed || Size.IsEmpty;

    /// <summary>Drawing on a managed image: a 24 bpp copy whose drawing is not written back.</summary>
    public virtual Graphics Graphics => Graphics.FromImage(new Bitmap(Bitmap ?? new Bitmap(1, 1)));

    /// <summary>Resolution, pixel format and frame of the pixel data.</summary>
    public virtual ImageInfo ImageInfoFromBitmapData()
    {
      ImageInfo I = new ImageInfo();
      if (Bitmap64_ != null)
      {
        I.Resolution = Bitmap64_.Resolution;
        I.PixelFormat = PixelFormat;
        I.Frame = new Rectangle(Point.Empty, Bitmap64_.Size);
      }
      return I;
    }

    /// <summary>Row access to the pixels; release with BitmapRowRelease.</summary>
    public virtual BitmapRow BitmapRow(int iRow)
    { return Bitmap64_ == null ? null : new BitmapRowBitmap64(Bitmap64_, iRow); }

    /// <summary>Ends row access; managed rows hold nothing to release.</summary>
    public virtual void BitmapRowRelease() { }

    public event EventHandler BitmapChanged;

    protected void OnBitmapChanged()
    {
      BitmapCache = null;
      DataChanged = true;
      BitmapChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion


    #region Methods - pixel data

    /// <summary>Copies pixels and image context of the other image, keeping this image's identity.</summary>
    public virtual void CopyFrom(BitmapManaged BitmapManaged)
    {
      if (ReadOnly) { ExceptionReadOnly("CopyFrom"); return; }
      if (BitmapManaged == null) { BitmapClear(); return; }
      IBitmap64 B = BitmapManaged.Bitmap64;
      CopyFrom(B == null ? null : (IBitmap64)B.Clone(), BitmapManaged.ImageContext != null ? (ImageContext)BitmapManaged.ImageContext.Clone() : null);
      Frames = new ArrayReadOnlyScalar<BitmapRegionSelector>(Array.ConvertAll(~BitmapManaged.Frames, brsx => brsx == null ? null : (BitmapRegionSelector)brsx.Clone()));
      Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(Array.ConvertAll(~BitmapManaged.Fiducials, bpsx => bpsx == null ? null : new BitmapPointSelector(bpsx)));
    }

    /// <summary>Assigns the pixels and the image context.</summary>
    public void CopyFrom(IBitmap64 Bitmap64, ImageContext ImageContext)
    {
      if (ReadOnly) { ExceptionReadOnly("CopyFrom"); return; }
      if (Bitmap64 == null) BitmapClear();
      else if (IsManagedStorage || Size == Bitmap64.Size) this.Bitmap64 = Bitmap64;
      else CopyFrom(new BitmapManaged(Bitmap64.Size, Bitmap64.Resolution) { Bitmap64 = Bitmap64 });
      if (ImageContext != null) this.ImageContext = ImageContext;
    }

    /// <summary>
    /// Takes over the other image: name, file, pixels, image context, frames, fiducials,
    /// registration and tags. Returns true if the pixel data was taken over as is (same storage
    /// type), false if it was copied or the image cleared.
    /// </summary>
    public virtual bool AssignFrom(BitmapManaged BitmapManaged)
    {
      if (ReadOnly) { ExceptionReadOnly("AssignFrom"); return false; }
      if (BitmapManaged == null || ReferenceEquals(BitmapManaged, this)) return false;
      Name_ = BitmapManaged.Name_;
      Uri_ = BitmapManaged.Uri_;
      Origin = BitmapManaged.Origin;
      BitmapType_ = BitmapManaged.BitmapType_;
      LateralCorrection_ = BitmapManaged.LateralCorrection_;
      CopyAttributesFrom(BitmapManaged);
      if (IsManagedStorage && BitmapManaged.GetType() == typeof(BitmapManaged))
      {
        Bitmap64_ = BitmapManaged.Bitmap64_ != null ? (IBitmap64)BitmapManaged.Bitmap64_.Clone() : null;
        ImageContext = BitmapManaged.ImageContext != null ? (ImageContext)BitmapManaged.ImageContext.Clone() : new ImageContext(this);
        OnBitmapChanged();
        FramesChanged?.Invoke(this, EventArgs.Empty);
        FiducialsChanged?.Invoke(this, EventArgs.Empty);
        return true;
      }
      if (IsManagedStorage)
      {
        if (BitmapManaged.IsNotNullOrEmpty())
        {
          IBitmap64 B = BitmapManaged.Bitmap64;
          Bitmap64_ = B;
          ImageContext = BitmapManaged.ImageContext != null ? (ImageContext)BitmapManaged.ImageContext.Clone() : new ImageContext(this);
          OnBitmapChanged();
        }
        else
          BitmapClear();
        return false;
      }
      // derived storage: the derived class takes over its own kind of data
      return true;
    }

    /// <summary>Removes the pixels.</summary>
    public virtual void BitmapClear()
    {
      if (ReadOnly) { ExceptionReadOnly("BitmapClear"); return; }
      Bitmap64_ = null;
      OnBitmapChanged();
    }

    /// <summary>
    /// Marks the pixels inside the image's no-entry frames as excluded: their alpha is set to 0,
    /// so that statistics, filters and maps leave them out.
    /// </summary>
    public void ExcludeValues()
    {
      BitmapRegionSelector[] NoEntry = Array.FindAll(~Frames_, brsx => brsx != null && brsx.RegionType == BitmapRegionSelector.RegionTypes.NoEntry);
      if (NoEntry.Length == 0 || IsEmpty) return;
      IBitmap64 B = Bitmap64;
      if (B.BytesPerPixel != 8) B = new Bitmap64(B) ;
      IBitmap64 D = new Bitmap64(B.Size, B.Resolution, true);
      for (int y = 0; y < B.Size.Height; y++)
        for (int x = 0; x < B.Size.Width; x++)
        {
          Color64 c = B[x, y];
          PointF p = new PointF(x, y);
          foreach (BitmapRegionSelector brsx in NoEntry)
            if (brsx.InSelector(p)) { c.A = 0; break; }
          D[x, y] = c;
        }
      bool ro = ReadOnly_;
      ReadOnly_ = false;
      CopyFrom(D, null);
      ReadOnly_ = ro;
    }

    /// <summary>The part of the image inside the rectangle, with its frames and fiducials moved along.</summary>
    public BitmapManaged Crop(Rectangle Rectangle)
    {
      Rectangle R = System.Drawing.Rectangle.Intersect(Rectangle, this.Rectangle);
      BitmapManaged C = new BitmapManaged(this);
      C.ReadOnly = false;
      C.CopyFrom(Bitmap64Get(R), ImageContext_ != null ? (ImageContext)ImageContext_.Clone() : null);
      if (C.ImageContext.ImageInfo != null) C.ImageContext.ImageInfo.Frame = new Rectangle(Point.Empty, R.Size);
      RectangleF RC = new RectangleF(Point.Empty, R.Size);
      C.Frames = new ArrayReadOnlyScalar<BitmapRegionSelector>(Array.FindAll(Array.ConvertAll(~Frames_, brsx => brsx == null ? null : brsx.Shifted(new PointF(-R.Left, -R.Top))), brsx => brsx != null && RC.IntersectsWith(brsx.Frame)));
      C.Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(Array.FindAll(Array.ConvertAll(~Fiducials_, bpsx => new BitmapPointSelector(bpsx) { Point = new PointF(bpsx.Point.X - R.Left, bpsx.Point.Y - R.Top) }), bpsx => RC.Contains(bpsx.Point)));
      return C;
    }

    /// <summary>The part of the image inside the rectangle (as Crop).</summary>
    public BitmapManaged BitmapManagedGet(Rectangle Rectangle)
    { return Crop(Rectangle); }

    /// <summary>The part of the image inside the region's frame.</summary>
    public BitmapManaged Crop(BitmapRegionSelector Region)
    { return Crop(System.Drawing.Rectangle.Round(Region.Frame)); }

    /// <summary>The image rotated and flipped; frames and fiducials move with their pixels.</summary>
    public BitmapManaged BitmapManagedRotateFlip(RotateFlipType RotateFlipType)
    {
      BitmapManaged C = new BitmapManaged(this);
      if (RotateFlipType == RotateFlipType.RotateNoneFlipNone || IsEmpty) return C;
      IBitmap64 B = Bitmap64;
      Size S = B.Size;
      Func<PointF, PointF> Map = BitmapExtensions.RotateFlipMap(RotateFlipType, S);
      C.ReadOnly = false;
      C.CopyFrom(B.RotateFlip(RotateFlipType), ImageContext_ != null ? (ImageContext)ImageContext_.Clone() : null);
      if (C.ImageContext.ImageInfo != null)
      {
        C.ImageContext.ImageInfo.Frame = new Rectangle(Point.Empty, C.Size);
        C.ImageContext.ImageInfo.Resolution = C.Bitmap64.Resolution;
      }
      C.Frames = new ArrayReadOnlyScalar<BitmapRegionSelector>(Array.ConvertAll(~Frames_, brsx => brsx == null ? null : brsx.Mapped(Map)));
      C.Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(Array.ConvertAll(~Fiducials_, bpsx => new BitmapPointSelector(bpsx) { Point = Map(bpsx.Point) }));
      C.ReadOnly = ReadOnly;
      return C;
    }

    /// <summary>The image scaled (resampled bilinearly) to the size, with the resolution scaled along.</summary>
    public virtual BitmapManaged BitmapManagedUserSize(Size Size)
    {
      if (IsEmpty) return new BitmapManaged(this);
      IBitmap64 B = Bitmap64.Resample(Size);
      BitmapManaged C = new BitmapManaged(this);
      C.ReadOnly = false;
      C.CopyFrom(B, ImageContext_ != null ? (ImageContext)ImageContext_.Clone() : null);
      if (C.ImageContext.ImageInfo != null)
      {
        C.ImageContext.ImageInfo.Resolution = B.Resolution;
        C.ImageContext.ImageInfo.Frame = new Rectangle(Point.Empty, Size);
      }
      return C;
    }

    #endregion


    #region Methods - files

    /// <summary>Reads the image from the file through the file handler of its extension.</summary>
    public virtual void BitmapFromFile(string BitmapFileName)
    {
      if (ReadOnly) { ExceptionReadOnly("BitmapFromFile"); return; }
      IFileHandler<BitmapManaged> FileHandler = BitmapManagedFileHandlerColl.FileExtensionToFileHandler(Path.GetExtension(BitmapFileName), true, false);
      if (FileHandler == null)
      { ExceptionRequest("BitmapManaged.BitmapFromFile: No reader for file '" + BitmapFileName + "'."); return; }
      BitmapManaged Read = FileHandler.Reader(BitmapFileName);
      if (Read.IsNullOrEmpty())
      { ExceptionRequest("BitmapManaged.BitmapFromFile: Unable to read file '" + BitmapFileName + "'."); return; }
      string name = Name_;
      AssignFrom(Read);
      if (string.IsNullOrEmpty(Name_)) Name_ = name;
      Uri = new Uri(Path.GetFullPath(BitmapFileName));
      DataChanged = false;
    }

    /// <summary>Writes the image to the file through the file handler of its extension.</summary>
    public virtual void BitmapToFile(string BitmapFileName)
    {
      if (IsEmpty) { ExceptionRequest("Unable to save empty image '" + Name + "'."); return; }
      IFileHandler<BitmapManaged> FileHandler = BitmapManagedFileHandlerColl.FileExtensionToFileHandler(Path.GetExtension(BitmapFileName), false, true);
      if (FileHandler == null)
      { ExceptionRequest("BitmapManaged.BitmapToFile: No writer for file '" + BitmapFileName + "'."); return; }
      FileHandler.Writer(this, BitmapFileName);
      Uri = new Uri(Path.GetFullPath(BitmapFileName));
      DataChanged = false;
    }

    /// <summary>Writes one colour channel as a grey image.</summary>
    public virtual void BitmapChannelToFile(string BitmapFileName, ColorChannel ColorChannel)
    {
      if (IsEmpty) { ExceptionRequest("Unable to save empty image '" + Name + "'."); return; }
      IBitmap64 B = Bitmap64, D = new Bitmap48bppRGB(B.Size, B.Resolution);
      for (int y = 0; y < B.Size.Height; y++)
        for (int x = 0; x < B.Size.Width; x++)
        {
          ushort v = B[x, y][ColorChannel];
          D[x, y] = Color64.FromArgb(v, v, v);
        }
      BitmapManaged C = new BitmapManaged(Name + " " + ColorChannelExtensions.DisplayNameOf(ColorChannel));
      C.CopyFrom(D, null);
      C.ImageContext.SourceInfo = ImageContext_ != null ? ImageContext_.SourceInfo : null;
      C.BitmapToFile(BitmapFileName);
    }

    /// <summary>
    /// Opens the files as images, reporting failures to the requester (or throwing without one).
    /// The images are named after their files unless Names gives their names.
    /// </summary>
    public static BitmapManaged[] BitmapManagedOpenImageGroup(string[] FileNames, IExceptionRequester ExceptionRequester, string[] Names)
    {
      List<BitmapManaged> L = new List<BitmapManaged>();
      for (int i = 0; i < (FileNames == null ? 0 : FileNames.Length); i++)
      {
        try
        {
          BitmapManaged B = New(Names != null && i < Names.Length ? Names[i] : Path.GetFileNameWithoutExtension(FileNames[i]));
          string name = B.Name;
          B.BitmapFromFile(FileNames[i]);
          B.Name = name;
          if (B.IsNotNullOrEmpty()) L.Add(B);
        }
        catch (Exception e)
        {
          Exception ex = new Exception("BitmapManaged.BitmapManagedOpenImageGroup: Unable to open image file '" + FileNames[i] + "'.", e);
          if (ExceptionRequester != null) ExceptionRequester.ExceptionRequest(ex);
          else throw ex;
        }
      }
      return L.ToArray();
    }

    /// <summary>Clipboard / drag and drop data: the serialized image and its 24 bpp bitmap.</summary>
    public DataObject ToDataObject()
    {
      DataObject D = new DataObject();
      D.SetData(DataFormats_BitmapManaged, RecurSerializable.SerializeToMem(this));
      Bitmap B = Bitmap;
      if (B != null) D.SetData(DataFormats.Bitmap, B);
      return D;
    }

    #endregion


    #region Formatting and exceptions

    /// <summary>"min - max" of the range in the unit, each value in the unit's format.</summary>
    public static string ToStringConverter_Range(IRangeScalar Range, IUnitCast UnitCast)
    {
      if (Range == null) return "N/A";
      Func<double, string> f = v => UnitCast != null ? UnitCast.FromSI(v).ToString(UnitCast.Format) : v.ToString("G4");
      return f(Range.Min) + " - " + f(Range.Max);
    }

    protected void ExceptionReadOnly(string Method)
    { ExceptionRequest(GetType().Name + "." + Method + ": Image '" + Name + "' is read only."); }

    #endregion


    #region ICloneable, IDisposable

    public virtual object Clone()
    { return new BitmapManaged(this); }

    public virtual void Dispose()
    {
      if (Disposed) return;
      Disposed = true;
      if (BitmapCache != null) BitmapCache.Dispose();
      BitmapCache = null;
      Bitmap64_ = null;
    }

    #endregion
  }
}
