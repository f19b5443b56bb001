// Stand-in for Atalasoft.Imaging.Codec.PngDecoder (Atalasoft DotImage): reads PNG of 8 or 16 bit
// grey, grey-alpha, RGB and RGBA channels (other kinds through System.Drawing) with its resolution.
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;

namespace Atalasoft.Imaging.Codec
{
  public class PngDecoder : ImageDecoder
  {
    public override bool IsValidFormat(byte[] Data)
    { return Data.Length >= 8 && Data[0] == 137 && Data[1] == 80 && Data[2] == 78 && Data[3] == 71; }

    private static uint ReadUInt32BigEndian(byte[] Data, int o) { return (uint)(Data[o] << 24 | Data[o + 1] << 16 | Data[o + 2] << 8 | Data[o + 3]); }

    public override AtalaImage Read(byte[] Data)
    {
      int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
      double dpiX = 0, dpiY = 0;
      MemoryStream Idat = new MemoryStream();
      for (int p = 8; p + 8 <= Data.Length;)
      {
        int len = (int)ReadUInt32BigEndian(Data, p);
        string t = System.Text.Encoding.ASCII.GetString(Data, p + 4, 4);
        int o = p + 8;
        if (t == "IHDR") { w = (int)ReadUInt32BigEndian(Data, o); h = (int)ReadUInt32BigEndian(Data, o + 4); depth = Data[o + 8]; type = Data[o + 9]; interlace = Data[o + 12]; }
        else if (t == "pHYs" && Data[o + 8] == 1) { dpiX = ReadUInt32BigEndian(Data, o) * 0.0254; dpiY = ReadUInt32BigEndian(Data, o + 4) * 0.0254; }
        else if (t == "IDAT") Idat.Write(Data, o, len);
        else if (t == "IEND") break;
        p = o + len + 4;
      }
      // Palette, interlaced and 1, 2 or 4 bit PNGs go through System.Drawing here and come back as
      // 24 or 32 bpp colour, while DotImage keeps such images in its own indexed or low bit depth
      // pixel formats.
      if ((depth != 8 && depth != 16) || type == 3 || interlace != 0)
        using (MemoryStream M = new MemoryStream(Data))
        using (Bitmap B = new Bitmap(M))
          return FromBitmap(B);

      int spp = type == 0 ? 1 : type == 2 ? 3 : type == 4 ? 2 : 4, bpc = depth / 8, bpp = spp * bpc, stride = w * bpp;
      byte[] Z = Idat.ToArray(), Raw = new byte[(stride + 1) * h];
      using (DeflateStream S = new DeflateStream(new MemoryStream(Z, 2, Z.Length - 2), CompressionMode.Decompress))
        for (int r = 0, k; r < Raw.Length && (k = S.Read(Raw, r, Raw.Length - r)) > 0;) r += k;

      byte[] Prev = new byte[stride], Cur = new byte[stride];
      bool a = type == 4 || type == 6;
      PixelFormat F = spp <= 2 ? (depth == 16 ? (a ? PixelFormat.Pixel64bppBgra : PixelFormat.Pixel16bppGrayscale) : (a ? PixelFormat.Pixel32bppBgra : PixelFormat.Pixel8bppGrayscale))
                               : depth == 16 ? (a ? PixelFormat.Pixel64bppBgra : PixelFormat.Pixel48bppBgr) : (a ? PixelFormat.Pixel32bppBgra : PixelFormat.Pixel24bppBgr);
      AtalaImage I = new AtalaImage(w, h, F);
      int n = AtalaImage.ChannelsOf(F);
      for (int y = 0; y < h; y++)
      {
        int f = Raw[y * (stride + 1)];
        for (int i = 0; i < stride; i++)
        {
          int x = Raw[y * (stride + 1) + 1 + i], left = i >= bpp ? Cur[i - bpp] : 0, up = Prev[i], ul = i >= bpp ? Prev[i - bpp] : 0;
          switch (f)
          {
            case 1: x += left; break;
            case 2: x += up; break;
            case 3: x += (left + up) / 2; break;
            case 4:
              int pa = Math.Abs(up - ul), pb = Math.Abs(left - ul), pc = Math.Abs(left + up - 2 * ul);
              x += pa <= pb && pa <= pc ? left : pb <= pc ? up : ul; break;
          }
          Cur[i] = (byte)x;
        }
        for (int x = 0; x < w; x++)
        {
          Func<int, int> S = s => bpc == 2 ? Cur[(x * spp + s) * 2] << 8 | Cur[(x * spp + s) * 2 + 1] : Cur[x * spp + s];
          int o = (y * w + x) * n;
          if (n == 1) I.Data[o] = (ushort)S(0);
          else if (spp <= 2) { I.Data[o] = I.Data[o + 1] = I.Data[o + 2] = (ushort)S(0); I.Data[o + 3] = (ushort)S(1); }
          else { I.Data[o] = (ushort)S(2); I.Data[o + 1] = (ushort)S(1); I.Data[o + 2] = (ushort)S(0); if (n == 4) I.Data[o + 3] = (ushort)S(3); }
        }
        byte[] t2 = Prev; Prev = Cur; Cur = t2;
      }
      I.Resolution = dpiX > 0 ? new Dpi(dpiX, dpiY, ResolutionUnit.DotsPerInch) : new Dpi(0, 0, ResolutionUnit.Undefined);
      return I;
    }

    /// <summary>An 8 bit System.Drawing bitmap as a 24 bpp (32 bpp with alpha) image.</summary>
    internal static AtalaImage FromBitmap(Bitmap B)
    {
      bool a = Image.IsAlphaPixelFormat(B.PixelFormat);
      AtalaImage I = new AtalaImage(B.Width, B.Height, a ? PixelFormat.Pixel32bppBgra : PixelFormat.Pixel24bppBgr);
      int n = I.Channels;
      for (int y = 0; y < B.Height; y++)
        for (int x = 0; x < B.Width; x++)
        {
          Color c = B.GetPixel(x, y);
          int o = (y * B.Width + x) * n;
          I.Data[o] = c.B; I.Data[o + 1] = c.G; I.Data[o + 2] = c.R;
          if (a) I.Data[o + 3] = c.A;
        }
      I.Resolution = new Dpi(B.HorizontalResolution, B.VerticalResolution, ResolutionUnit.DotsPerInch);
      return I;
    }
  }
}
