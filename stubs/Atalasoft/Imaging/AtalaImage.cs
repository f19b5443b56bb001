// Stand-in for Atalasoft.Imaging.AtalaImage (Atalasoft DotImage): an image of one of the pixel
// formats BitmapManagedAtala uses, its resolution, and reading/writing through the codecs.
using System;
using System.Drawing;
using System.IO;

using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.Memory;

namespace Atalasoft.Imaging
{
  public class AtalaImage : ICloneable, IDisposable
  {
    // pixels row by row; each pixel's channels in the order B, G, R (, A), or one grey value;
    // 8 bit formats hold 0..255, 16 bit formats 0..65535
    internal ushort[] Data;
    private Bitmap Shadow;      // the image drawn on through GetGraphics

    public int Width { get; private set; }
    public int Height { get; private set; }
    public PixelFormat PixelFormat { get; private set; }
    public Dpi Resolution { get; set; } = new Dpi(96, 96, ResolutionUnit.DotsPerInch);
    public Size Size => new Size(Width, Height);

    public AtalaImage(int Width, int Height, PixelFormat PixelFormat)
    {
      this.Width = Math.Max(0, Width); this.Height = Math.Max(0, Height); this.PixelFormat = PixelFormat;
      Data = new ushort[this.Width * this.Height * ChannelsOf(PixelFormat)];
      if (HasAlpha(PixelFormat))
        for (int i = 3; i < Data.Length; i += 4) Data[i] = MaxOf(PixelFormat);
    }

    /// <summary>Reads the image file with the first registered decoder that knows its format.</summary>
    public AtalaImage(string FileName) : this(File.ReadAllBytes(FileName), FileName) { }

    public AtalaImage(Stream Stream) : this(ReadAll(Stream), "stream") { }

    private AtalaImage(byte[] Bytes, string Source)
    {
      ImageDecoder D = RegisteredDecoders.Decoders.Find(dx => dx.IsValidFormat(Bytes));
      if (D == null) throw new ImageLoadException("No decoder for the image data of '" + Source + "'.");
      AtalaImage I = D.Read(Bytes);
      Width = I.Width; Height = I.Height; PixelFormat = I.PixelFormat; Data = I.Data; Resolution = I.Resolution;
    }

    private static byte[] ReadAll(Stream S)
    {
      using (MemoryStream M = new MemoryStream()) { S.CopyTo(M); return M.ToArray(); }
    }

    internal static int ChannelsOf(PixelFormat F)
    {
      switch (F)
      {
        case PixelFormat.Pixel24bppBgr:
        case PixelFormat.Pixel48bppBgr:  return 3;
        case PixelFormat.Pixel32bppBgr:
        case PixelFormat.Pixel32bppBgra:
        case PixelFormat.Pixel64bppBgra: return 4;
        default:                         return 1;
      }
    }

    internal static bool HasAlpha(PixelFormat F)
    { return F == PixelFormat.Pixel32bppBgra || F == PixelFormat.Pixel64bppBgra || F == PixelFormat.Pixel32bppBgr; }

    internal static ushort MaxOf(PixelFormat F)
    { return F == PixelFormat.Pixel48bppBgr || F == PixelFormat.Pixel64bppBgra || F == PixelFormat.Pixel16bppGrayscale ? ushort.MaxValue : F == PixelFormat.Pixel1bppIndexed ? (ushort)1 : (ushort)255; }

    internal int Channels => ChannelsOf(PixelFormat);

    /// <summary>Channel c (0 B, 1 G, 2 R, 3 A; grey images: the grey value) of the pixel on the 16 bit scale.</summary>
    internal ushort Get16(int x, int y, int c)
    {
      int n = Channels;
      if (n == 1) c = 0;
      else if (c >= n) return ushort.MaxValue;
      ushort v = Data[(y * Width + x) * n + c];
      ushort m = MaxOf(PixelFormat);
      return m == ushort.MaxValue ? v : (ushort)(v * (ushort.MaxValue / m));
    }

    /// <summary>The image of another pixel format: channels rescaled, grey repeated in B, G, R, colour averaged to grey.</summary>
    public AtalaImage GetChangedPixelFormat(PixelFormat PixelFormat)
    {
      SyncShadow();
      AtalaImage R = new AtalaImage(Width, Height, PixelFormat) { Resolution = Resolution };
      int n = R.Channels, m = MaxOf(PixelFormat);
      for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
          int o = (y * Width + x) * n;
          if (n == 1)
            R.Data[o] = (ushort)Math.Round((Get16(x, y, 0) + Get16(x, y, 1) + Get16(x, y, 2)) / 3.0 * m / ushort.MaxValue);
          else
            for (int c = 0; c < n; c++)
              R.Data[o + c] = (ushort)Math.Round(Get16(x, y, c) * (double)m / ushort.MaxValue);
        }
      return R;
    }

    /// <summary>The image as a System.Drawing bitmap: 24 bpp without, 32 bpp with alpha (upper 8 bits).</summary>
    public Bitmap ToBitmap()
    {
      SyncShadow();
      bool a = HasAlpha(PixelFormat);
      Bitmap B = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), a ? System.Drawing.Imaging.PixelFormat.Format32bppArgb : System.Drawing.Imaging.PixelFormat.Format24bppRgb);
      var L = B.LockBits(new Rectangle(0, 0, B.Width, B.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, B.PixelFormat);
      try
      {
        int bpp = a ? 4 : 3;
        byte[] Row = new byte[Math.Abs(L.Stride)];
        for (int y = 0; y < Height; y++)
        {
          for (int x = 0; x < Width; x++)
            for (int c = 0; c < bpp; c++) Row[x * bpp + c] = (byte)(Get16(x, y, c) >> 8);
          System.Runtime.InteropServices.Marshal.Copy(Row, 0, L.Scan0 + y * L.Stride, Row.Length);
        }
      }
      finally { B.UnlockBits(L); }
      Dpi d = Resolution.ToDotsPerInch();
      if (d.X > 0 && d.Y > 0) B.SetResolution((float)d.X, (float)d.Y);
      return B;
    }

    /// <summary>
    /// Drawing on the image: what is drawn is taken into the pixels (8 bit precision where it
    /// differs) when the pixels are used next.
    /// </summary>
    public Graphics GetGraphics()
    {
      SyncShadow();
      Shadow = ToBitmap().Clone(new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height)), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      return Graphics.FromImage(Shadow);
    }

    internal void SyncShadow()
    {
      if (Shadow == null) return;
      Bitmap S = Shadow;
      Shadow = null;
      int n = Channels, m = MaxOf(PixelFormat);
      for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
          Color c = S.GetPixel(x, y);
          int[] v = n == 1 ? new[] { (c.R + c.G + c.B) / 3 } : new int[] { c.B, c.G, c.R, c.A };
          for (int k = 0; k < n; k++)
            if (Get16(x, y, k) >> 8 != v[k])
              Data[(y * Width + x) * n + k] = (ushort)Math.Round(v[k] * 257.0 * m / ushort.MaxValue);
        }
      S.Dispose();
    }

    public PixelMemory PixelMemory { get { SyncShadow(); return new PixelMemory(this); } }

    /// <summary>Every channel as a grey image of the channel depth, in the order B, G, R (, A).</summary>
    public AtalaImage[] SplitChannels(ChannelFlags Channels)
    {
      SyncShadow();
      int n = this.Channels;
      PixelFormat G = MaxOf(PixelFormat) == ushort.MaxValue ? PixelFormat.Pixel16bppGrayscale : PixelFormat.Pixel8bppGrayscale;
      AtalaImage[] R = new AtalaImage[n];
      for (int c = 0; c < n; c++)
      {
        R[c] = new AtalaImage(Width, Height, G) { Resolution = Resolution };
        for (int i = 0; i < Width * Height; i++) R[c].Data[i] = Data[i * n + c];
      }
      return R;
    }

    public void Save(string FileName, ImageEncoder Encoder, ProgressEventHandler Progress)
    {
      using (FileStream F = File.Create(FileName)) Save(F, Encoder, Progress);
    }

    public void Save(Stream Stream, ImageEncoder Encoder, ProgressEventHandler Progress)
    {
      SyncShadow();
      Encoder.Save(Stream, this);
    }

    public object Clone()
    {
      SyncShadow();
      return new AtalaImage(Width, Height, PixelFormat) { Resolution = Resolution, Data = (ushort[])Data.Clone() };
    }

    public void Dispose()
    {
      if (Shadow != null) Shadow.Dispose();
      Shadow = null;
    }
  }
}
