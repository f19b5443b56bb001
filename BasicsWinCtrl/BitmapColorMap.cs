using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Maps the colours of an image pixel by pixel to other quantities (dose, consistency, ...):
  /// ColorFMap gives per channel the quantity scaled to [0,1] by the channel's Range; Map writes
  /// the mapped image with the channels' names, ranges and units into the image info.
  /// A map is a UserInterfaceItem: its Name, ToolTipText and Icon are the user's handles to it
  /// (the name defaults to the class's DisplayName, the icon to the colour-map icon).
  /// </summary>
  [Serializable]
  public abstract class BitmapColorMap : UserInterfaceItem, IRecurSerializable, ICloneable, IDisposable, IComparable
  {
    protected static readonly ColorChannel[] ChannelsRGB = { ColorChannel.R, ColorChannel.G, ColorChannel.B };

    /// <summary>The name a new map gets: the DisplayName of its class.</summary>
    public override string NameDefault => DisplayNameOf(GetType());

    public ArrayOfAnyType<ColorChannel, string> NameColorChannel { get; set; }
    public ArrayOfAnyType<ColorChannel, IRangeScalar> Range { get; set; }
    private ArrayOfAnyType<ColorChannel, IUnitId> UnitId_;
    public virtual ArrayOfAnyType<ColorChannel, IUnitId> UnitId
    {
      get { return UnitId_; }
      set { UnitId_ = value; }
    }

    protected BitmapColorMap()
    {
      Icon = Resources.Icons.PreDef.ColorMapCalibration;
      DataChanged = false;   // the defaults are no change
      NameColorChannel = new ArrayOfAnyType<ColorChannel, string>(ChannelsRGB, Array.ConvertAll(ChannelsRGB, ccx => ColorChannelExtensions.DisplayNameOf(ccx)));
      Range = new ArrayOfAnyType<ColorChannel, IRangeScalar>(ChannelsRGB, Array.ConvertAll(ChannelsRGB, ccx => (IRangeScalar)RangeScalar.Zero2One));
      UnitId_ = new ArrayOfAnyType<ColorChannel, IUnitId>(ChannelsRGB, Array.ConvertAll(ChannelsRGB, ccx => (IUnitId)Basics.UnitId.ColorChannel));
    }

    protected BitmapColorMap(BitmapColorMap From) : this()
    { CopyFrom(From); }

    private static string DisplayNameOf(Type T)
    {
      object[] A = T.GetCustomAttributes(typeof(System.ComponentModel.DisplayNameAttribute), true);
      return A.Length > 0 ? ((System.ComponentModel.DisplayNameAttribute)A[0]).DisplayName : T.Name;
    }

    /// <summary>Takes name, tool tip, icon, channel names, ranges and units of From.</summary>
    public override void CopyFrom(UserInterfaceItem From)
    {
      BitmapColorMap M = From as BitmapColorMap;
      if (M != null) CopyFrom(M); else base.CopyFrom(From);
    }

    public void CopyFrom(BitmapColorMap From)
    {
      if (From == null) return;
      base.CopyFrom(From);
      NameColorChannel = new ArrayOfAnyType<ColorChannel, string>(From.NameColorChannel.ToIndexArray(), From.NameColorChannel.ToObjectArray());
      Range = new ArrayOfAnyType<ColorChannel, IRangeScalar>(From.Range.ToIndexArray(), From.Range.ToObjectArray());
      ArrayOfAnyType<ColorChannel, IUnitId> U = From.UnitId_;
      UnitId_ = new ArrayOfAnyType<ColorChannel, IUnitId>(U.ToIndexArray(), U.ToObjectArray());
    }

    /// <summary>Sets the range of every channel.</summary>
    public void RangeSet(IRangeScalar Range)
    {
      foreach (ColorChannel ccx in this.Range.ToIndexArray()) this.Range[ccx] = Range;
      DataChanged = true;
    }

    /// <summary>Sets the unit of every channel (e.g. the dose unit of the calibration the map uses).</summary>
    public void UnitIdSet(IUnitId UnitId)
    {
      ArrayOfAnyType<ColorChannel, IUnitId> U = this.UnitId;
      foreach (ColorChannel ccx in U.ToIndexArray()) U[ccx] = UnitId;
      this.UnitId = U;
      DataChanged = true;
    }

    /// <summary>Whether Map(BitmapManaged) fits the ranges to the data.</summary>
    public bool AutoRangeDefault { get; set; }

    public virtual bool IsValid() { return true; }

    /// <summary>The value scaled to [0,1] by the range (not clipped); no range keeps it.</summary>
    protected static float Scale01(IRangeScalar Range, double Value)
    { return (float)(Range == null || Range.Max == Range.Min ? Value : (Value - Range.Min) / (Range.Max - Range.Min)); }

    /// <summary>The colour (channels on [0,1]) mapped, each channel scaled to [0,1] by its Range.</summary>
    public abstract ColorF ColorFMap(ColorF Color);

    public ColorF Color64Map(Color64 Color)
    { return ColorFMap(ColorF.FromColor64(Color)); }

    #region Map

    public bool Map(BitmapManaged BitmapManaged)
    { return Map(BitmapManaged, AutoRangeDefault, null); }

    public bool Map(BitmapManaged BitmapManaged, bool AutoRange, Func<bool> CancelledTest)
    { return Map(BitmapManaged, AutoRange, false, CancelledTest); }

    /// <summary>
    /// Maps the image's pixels in place. AutoRange fits each channel's range to the mapped values
    /// (from zero if AutoRangeFromZero). Returns true if CancelledTest cancelled the mapping, the
    /// image then being unchanged.
    /// </summary>
    public bool Map(BitmapManaged BitmapManaged, bool AutoRange, bool AutoRangeFromZero, Func<bool> CancelledTest)
    { return Map(BitmapManaged, null, default(ColorF), AutoRange, AutoRangeFromZero, CancelledTest); }

    /// <summary>
    /// As Map, but pixels outside every frame of the valid region type get ValueOutOfRegion (on the
    /// scale of the mapped values, [0,1] of the channel ranges). The caller has scaled that value on
    /// the ranges it set, so AutoRange fits only the channels without a range.
    /// </summary>
    public bool Map(BitmapManaged BitmapManaged, BitmapRegionSelector.RegionTypes ValidRegion, ColorF ValueOutOfRegion, bool AutoRange, Func<bool> CancelledTest)
    { return Map(BitmapManaged, (BitmapRegionSelector.RegionTypes?)ValidRegion, ValueOutOfRegion, AutoRange, false, CancelledTest); }

    private bool Map(BitmapManaged BitmapManaged, BitmapRegionSelector.RegionTypes? ValidRegion, ColorF ValueOutOfRegion, bool AutoRange, bool AutoRangeFromZero, Func<bool> CancelledTest)
    {
      if (BitmapManaged.IsNullOrEmpty()) return false;
      if (!IsValid()) { ExceptionRequest(GetType().Name + ".Map: Color map '" + Name + "' is not valid, image '" + BitmapManaged.Name + "' not mapped."); return false; }
      IBitmap64 Source = BitmapManaged.Bitmap64;
      Size S = Source.Size;
      BitmapRegionSelector[] Valid = ValidRegion == null ? null
        : Array.FindAll(~BitmapManaged.Frames, brsx => brsx != null && brsx.Enabled && brsx.RegionType == ValidRegion.Value);

      // mapping on the channels' ranges (a channel without one on the range a copy of the map gives
      // itself, e.g. a calibration's doses, else 0..1), the values taken back to the channels'
      // quantities, so they can be scaled afterwards; a map that clips its output to [0,1] so clips
      // to its range, not to 0..1 of the quantity
      ArrayOfAnyType<ColorChannel, IRangeScalar> RangeKept = Range;
      IRangeScalar[] R0 = Array.ConvertAll(ChannelsRGB, ccx => RangeKept[ccx] ?? ((BitmapColorMap)Clone()).Range[ccx] ?? RangeScalar.Zero2One);
      ColorF[] Raw = new ColorF[S.Width * S.Height];
      bool[] Out = new bool[Raw.Length];
      try
      {
        Range = new ArrayOfAnyType<ColorChannel, IRangeScalar>(ChannelsRGB, R0);
        for (int y = 0; y < S.Height; y++)
        {
          if (CancelledTest != null && CancelledTest()) return true;
          for (int x = 0; x < S.Width; x++)
          {
            int i = y * S.Width + x;
            if (Valid != null && Valid.Length > 0 && !Array.Exists(Valid, brsx => brsx.InSelector(new PointF(x, y))))
            { Out[i] = true; continue; }
            ColorF c = ColorFMap(ColorF.FromColor64(Source[x, y]));
            Raw[i] = ColorF.FromArgb(c.A, (float)R0[0].ScaleFrom01(c.R), (float)R0[1].ScaleFrom01(c.G), (float)R0[2].ScaleFrom01(c.B));
          }
        }
      }
      finally { Range = RangeKept; }

      if (AutoRange)
        foreach (ColorChannel ccx in ChannelsRGB)
        {
          if (ValidRegion != null && RangeKept[ccx] != null) continue;
          double min = double.PositiveInfinity, max = double.NegativeInfinity;
          for (int i = 0; i < Raw.Length; i++)
            if (!Out[i])
            {
              double v = Raw[i][ccx];
              if (double.IsNaN(v) || double.IsInfinity(v)) continue;
              if (v < min) min = v;
              if (v > max) max = v;
            }
          if (AutoRangeFromZero) min = Math.Min(0, min);
          if (min < max) Range[ccx] = new RangeScalar(min, max);
        }

      Bitmap64 Target = new Bitmap64(S, Source.Resolution, true);
      IRangeScalar[] R = Array.ConvertAll(ChannelsRGB, ccx => Range[ccx]);
      Func<IRangeScalar, double, double> Scale = (rx, v) => rx == null || rx.Max == rx.Min ? v : (v - rx.Min) / (rx.Max - rx.Min);
      const double m = Color64.ColorChannelMax;
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
        {
          int i = y * S.Width + x;
          ColorF c = Out[i] ? ValueOutOfRegion : ColorF.FromArgb(Raw[i].A, (float)Scale(R[0], Raw[i].R), (float)Scale(R[1], Raw[i].G), (float)Scale(R[2], Raw[i].B));
          Target[x, y] = new Color64 { A = Out[i] ? (ushort)0 : Color64.Clip(c.A * m), R = Color64.Clip(c.R * m), G = Color64.Clip(c.G * m), B = Color64.Clip(c.B * m) };
        }

      bool ro = BitmapManaged.ReadOnly;
      BitmapManaged.ReadOnly = false;
      try
      {
        ImageContext C = (ImageContext)BitmapManaged.ImageContext.Clone();
        AssignTo(C.ImageInfo);
        BitmapManaged.CopyFrom(Target, C);
        BitmapManaged.BitmapColorMap = this;
      }
      finally { BitmapManaged.ReadOnly = ro; }
      return false;
    }

    /// <summary>Writes the channels' names, ranges and units into the image info.</summary>
    protected void AssignTo(ImageInfo ImageInfo)
    {
      ArrayOfAnyType<ColorChannel, IUnitId> U = UnitId;
      ImageInfo.Name = new ArrayOfAnyType<ColorChannel, string>(ChannelsRGB, Array.ConvertAll(ChannelsRGB, ccx => NameColorChannel[ccx]));
      ImageInfo.Range = new ArrayOfAnyType<ColorChannel, IRangeScalar>(ChannelsRGB, Array.ConvertAll(ChannelsRGB, ccx => Range[ccx]));
      ImageInfo.UnitId = new ArrayOfAnyType<ColorChannel, IUnitId>(ChannelsRGB, Array.ConvertAll(ChannelsRGB, ccx => U[ccx]));
    }

    #endregion

    #region Serialization

    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      base.GetObjectData(prefix, info, context);   // name, tool tip, icon (keys prefix + "_UII...")
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", Name);
      info.AddValue(prefix + "2", Array.ConvertAll(ChannelsRGB, ccx => NameColorChannel[ccx]));
      info.AddValue(prefix + "3", Array.ConvertAll(ChannelsRGB, ccx => Range[ccx] == null ? new[] { double.NaN, double.NaN } : new[] { Range[ccx].Min, Range[ccx].Max }));
      info.AddValue(prefix + "4", Array.ConvertAll(ChannelsRGB, ccx => UnitId_[ccx]));
    }

    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      base.SetObjectData(prefix, info, context);
      prefix += "_";
      Name = info.GetString(prefix + "1");
      NameColorChannel = new ArrayOfAnyType<ColorChannel, string>(ChannelsRGB, (string[])info.GetValue(prefix + "2", typeof(string[])));
      Range = new ArrayOfAnyType<ColorChannel, IRangeScalar>(ChannelsRGB, Array.ConvertAll((double[][])info.GetValue(prefix + "3", typeof(double[][])), dx => double.IsNaN(dx[0]) ? null : (IRangeScalar)new RangeScalar(dx[0], dx[1])));
      UnitId_ = new ArrayOfAnyType<ColorChannel, IUnitId>(ChannelsRGB, (IUnitId[])info.GetValue(prefix + "4", typeof(IUnitId[])));
    }

    #endregion

    public abstract override object Clone();

    /// <summary>Maps compare by type, name and ranges.</summary>
    public int CompareTo(object obj)
    {
      BitmapColorMap M = obj as BitmapColorMap;
      if (M == null) return 1;
      int c = string.Compare(GetType().FullName, M.GetType().FullName, StringComparison.Ordinal);
      if (c != 0) return c;
      c = string.Compare(Name, M.Name, StringComparison.Ordinal);
      if (c != 0) return c;
      foreach (ColorChannel ccx in ChannelsRGB)
      {
        IRangeScalar a = Range[ccx], b = M.Range[ccx];
        if (a == null || b == null) { if (a != b) return a == null ? -1 : 1; continue; }
        c = a.Min.CompareTo(b.Min); if (c != 0) return c;
        c = a.Max.CompareTo(b.Max); if (c != 0) return c;
      }
      return 0;
    }

    /// <summary>No-op: a colour map holds no resources to release.</summary>
    public virtual void Dispose() { }

    public override string ToString()
    { return Name ?? string.Empty; }
  }
}
