// Stand-in for Atalasoft.Imaging.Codec.PngEncoder (Atalasoft DotImage): writes PNG of 8 or 16 bit
// channels as the image holds them, its resolution (pHYs) and text chunks (tEXt) of ComText.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

using Atalasoft.Imaging.Metadata;

namespace Atalasoft.Imaging.Codec
{
  public class PngEncoder : ImageEncoder
  {
    public ComTextCollection ComText { get; set; }

    private static readonly uint[] Crc = MakeCrc();

    private static uint[] MakeCrc()
    {
      uint[] T = new uint[256];
      for (uint n = 0; n < 256; n++)
      {
        uint c = n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        T[n] = c;
      }
      return T;
    }

    private static void WriteUInt32BigEndian(Stream S, uint v) { S.WriteByte((byte)(v >> 24)); S.WriteByte((byte)(v >> 16)); S.WriteByte((byte)(v >> 8)); S.WriteByte((byte)v); }

    private static void Chunk(Stream S, string Type, byte[] Data)
    {
      WriteUInt32BigEndian(S, (uint)Data.Length);
      byte[] t = Encoding.ASCII.GetBytes(Type);
      S.Write(t, 0, 4);
      S.Write(Data, 0, Data.Length);
      uint c = 0xFFFFFFFFu;
      foreach (byte b in t) c = Crc[(c ^ b) & 0xff] ^ (c >> 8);
      foreach (byte b in Data) c = Crc[(c ^ b) & 0xff] ^ (c >> 8);
      WriteUInt32BigEndian(S, c ^ 0xFFFFFFFFu);
    }

    public override void Save(Stream Stream, AtalaImage Image)
    {
      int n = Image.Channels, max = AtalaImage.MaxOf(Image.PixelFormat);
      bool alpha = AtalaImage.HasAlpha(Image.PixelFormat), b16 = max == ushort.MaxValue;
      int spp = n == 1 ? 1 : alpha ? 4 : 3, bpc = b16 ? 2 : 1;
      Stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
      MemoryStream H = new MemoryStream();
      WriteUInt32BigEndian(H, (uint)Image.Width); WriteUInt32BigEndian(H, (uint)Image.Height);
      H.WriteByte((byte)(b16 ? 16 : 8)); H.WriteByte((byte)(spp == 1 ? 0 : alpha ? 6 : 2)); H.WriteByte(0); H.WriteByte(0); H.WriteByte(0);
      Chunk(Stream, "IHDR", H.ToArray());
      Dpi d = Image.Resolution.ToDotsPerInch();
      if (d.X > 0 && d.Y > 0)
      {
        MemoryStream P = new MemoryStream();
        WriteUInt32BigEndian(P, (uint)Math.Round(d.X / 0.0254)); WriteUInt32BigEndian(P, (uint)Math.Round(d.Y / 0.0254)); P.WriteByte(1);
        Chunk(Stream, "pHYs", P.ToArray());
      }
      if (ComText != null)
        for (int i = 0; i < ComText.Count; i++)
        {
          byte[] k = Encoding.GetEncoding("ISO-8859-1").GetBytes(ComText[i].Key ?? string.Empty), v = Encoding.GetEncoding("ISO-8859-1").GetBytes(ComText[i].Text ?? string.Empty);
          byte[] c = new byte[k.Length + 1 + v.Length];
          Array.Copy(k, c, k.Length); Array.Copy(v, 0, c, k.Length + 1, v.Length);
          Chunk(Stream, "tEXt", c);
        }
      // image data: rows with filter type 0, zlib stream (deflate with header and Adler-32)
      MemoryStream Raw = new MemoryStream();
      byte[] Row = new byte[1 + Image.Width * spp * bpc];
      for (int y = 0; y < Image.Height; y++)
      {
        int k = 1;
        for (int x = 0; x < Image.Width; x++)
        {
          int o = (y * Image.Width + x) * n;
          int[] order = n == 1 ? new[] { 0 } : alpha ? new[] { 2, 1, 0, 3 } : new[] { 2, 1, 0 };
          foreach (int c in order)
          {
            int v = Image.Data[o + c];
            if (b16) { Row[k++] = (byte)(v >> 8); Row[k++] = (byte)v; } else Row[k++] = (byte)v;
          }
        }
        Raw.Write(Row, 0, Row.Length);
      }
      byte[] R = Raw.ToArray();
      MemoryStream Z = new MemoryStream();
      Z.WriteByte(0x78); Z.WriteByte(0x9C);
      using (DeflateStream D = new DeflateStream(Z, CompressionLevel.Optimal, true)) D.Write(R, 0, R.Length);
      uint a = 1, b = 0;
      foreach (byte x in R) { a = (a + x) % 65521; b = (b + a) % 65521; }
      WriteUInt32BigEndian(Z, (b << 16) | a);
      Chunk(Stream, "IDAT", Z.ToArray());
      Chunk(Stream, "IEND", new byte[0]);
    }
  }
}
