/*
 * Reads and writes FITS files. Reader parses the 80-character header cards up to END into a
 * key–value map, skips to the next 2880-byte block, decodes the big-endian pixels with BZERO and
 * BSCALE, then maps them to 16 bit channels, flipping the rows and using planes 2 and 3 as G and B
 * when present. Writer emits a fixed header padded to a block, then the R, G and B planes as
 * offset 16 bit integers, padded with zeros to a block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// FITS image files: reads 2D (grey) and 3D (three planes R, G, B) images of 8, 16, 32 bit
  /// integer or 32/64 bit float pixels; writes 16 bit RGB (BZERO 32768). FITS rows run bottom up;
  /// the resolution is kept as the pixel size in µm (XPIXSZ, YPIXSZ).
  /// </summary>
  [FileExtension("fits", "fit", "fts")]
  public class BitmapManagedFileHandlerFits : IFileHandler<BitmapManaged>
  {
    private const int Block = 2880;

    public bool CanRead  => true;
    public bool CanWrite => true;

    public BitmapManaged Reader(string FileName)
    {
      byte[] D = File.ReadAllBytes(FileName);
      Dictionary<string, string> H = new Dictionary<string, string>();
      int pos = 0;
      // The increment still runs after the END card, so pos ends just past it.
      for (bool end = false; !end && pos + 80 <= D.Length; pos += 80)
      {
        string card = Encoding.ASCII.GetString(D, pos, 80);
        string key = card.Substring(0, 8).Trim();
        if (key == "END") end = true;
        else if (card.Length > 9 && card[8] == '=')
        {
          string v = card.Substring(10);
          int slash = v.IndexOf('/');
          // A slash starts a comment unless the value is a quoted string.
          if (slash >= 0 && !v.TrimStart().StartsWith("'")) v = v.Substring(0, slash);
          H[key] = v.Trim().Trim('\'').Trim();
        }
      }
      // Rounds up to the next multiple of 2880; e.g. seven cards end at byte 560, so data starts
      // at 2880.
      pos = (pos + Block - 1) / Block * Block;
      // A missing key gives the default; a present value that is not a number throws.
      Func<string, double, double> Num = (k, d) => H.ContainsKey(k) ? double.Parse(H[k], CultureInfo.InvariantCulture) : d;
      int bitpix = (int)Num("BITPIX", 16), naxis = (int)Num("NAXIS", 0);
      int w = (int)Num("NAXIS1", 0), h = (int)Num("NAXIS2", 0), planes = naxis >= 3 ? (int)Num("NAXIS3", 1) : 1;
      double bzero = Num("BZERO", 0), bscale = Num("BSCALE", 1);
      if (naxis < 2 || w <= 0 || h <= 0) throw new InvalidDataException("FITS file '" + FileName + "' holds no 2D image.");
      // BITPIX −32 and −64 give 4 and 8 bytes per pixel.
      int bytes = Math.Abs(bitpix) / 8;
      double[] V = new double[w * h * planes];
      double min = double.MaxValue, max = double.MinValue;
      for (int i = 0; i < V.Length; i++)
      {
        int o = pos + i * bytes;
        byte[] b = new byte[bytes];
        Array.Copy(D, o, b, 0, bytes);
        // FITS data is big-endian, so the bytes are reversed on little-endian machines before
        // BitConverter reads them.
        if (BitConverter.IsLittleEndian) Array.Reverse(b);
        double raw;
        switch (bitpix)
        {
          case 8:   raw = b[0]; break;
          case 16:  raw = BitConverter.ToInt16(b, 0); break;
          case 32:  raw = BitConverter.ToInt32(b, 0); break;
          case -32: raw = BitConverter.ToSingle(b, 0); break;
          case -64: raw = BitConverter.ToDouble(b, 0); break;
          default:  throw new InvalidDataException("FITS BITPIX " + bitpix + " not supported.");
        }
        V[i] = bzero + bscale * raw;
        if (V[i] < min) min = V[i];
        if (V[i] > max) max = V[i];
      }
      // integer data that fits the 16 bit range is taken as is, other data is scaled to it
      bool asIs = bitpix > 0 && min >= 0 && max <= Color64.ColorChannelMax;
      // Any other data is stretched linearly from min..max to 0..ColorChannelMax, and a constant
      // image becomes 0.
      Func<double, int> Q = v => (int)Math.Round(asIs ? v : max > min ? (v - min) / (max - min) * Color64.ColorChannelMax : 0);
      double px = Num("XPIXSZ", 0), py = Num("YPIXSZ", px);
      // The pixel size is in µm, and 25400 µm per inch gives dpi, e.g. 50 µm becomes 508 dpi;
      // YPIXSZ defaults to XPIXSZ.
      Bitmap48bppRGB B = new Bitmap48bppRGB(new System.Drawing.Size(w, h), px > 0 && py > 0 ? new System.Drawing.PointF((float)(25400 / px), (float)(25400 / py)) : BitmapManaged.ResolutionDpiDefault);
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
          // The first stored row is the bottom one, hence h−1−y.
          int i = (h - 1 - y) * w + x;
          // A grey image copies its one plane to all three channels.
          int r = Q(V[i]), g = planes >= 3 ? Q(V[w * h + i]) : r, bl = planes >= 3 ? Q(V[2 * w * h + i]) : r;
          B[x, y] = Color64.FromArgb(r, g, bl);
        }
      BitmapManaged M = new BitmapManaged(H.ContainsKey("OBJECT") ? H["OBJECT"] : Path.GetFileNameWithoutExtension(FileName));
      M.Bitmap64 = B;
      return M;
    }

    public void Writer(BitmapManaged Obj, string FileName)
    {
      IBitmap64 B = Obj.Bitmap64;
      if (B == null) throw new InvalidOperationException("Unable to save empty image '" + Obj.Name + "'.");
      int w = B.Size.Width, h = B.Size.Height;
      StringBuilder S = new StringBuilder();
      // Each card is the keyword padded to 8, then "= " and the value right-aligned to 20, padded
      // to 80 characters; END has no value.
      Action<string, string> Card = (k, v) => S.Append((k.PadRight(8) + (v == null ? "" : "= " + v.PadLeft(20))).PadRight(80));
      Card("SIMPLE", "T"); Card("BITPIX", "16"); Card("NAXIS", "3");
      Card("NAXIS1", w.ToString()); Card("NAXIS2", h.ToString()); Card("NAXIS3", "3");
      Card("BZERO", "32768"); Card("BSCALE", "1");
      Card("XPIXSZ", (25400.0 / Obj.Resolution.X).ToString("R", CultureInfo.InvariantCulture)); Card("YPIXSZ", (25400.0 / Obj.Resolution.Y).ToString("R", CultureInfo.InvariantCulture));
      Card("OBJECT", "'" + (Obj.Name ?? "").Replace("'", "") + "'");
      Card("END", null);
      while (S.Length % Block != 0) S.Append(' ');
      using (FileStream F = File.Create(FileName))
      {
        byte[] hdr = Encoding.ASCII.GetBytes(S.ToString());
        F.Write(hdr, 0, hdr.Length);
        long n = 0;
        foreach (ColorChannel c in new[] { ColorChannel.R, ColorChannel.G, ColorChannel.B })
          for (int y = h - 1; y >= 0; y--)
            for (int x = 0; x < w; x++)
            {
              // Subtracting the BZERO of 32768 maps 0..65535 onto the signed 16 bit range, e.g.
              // 65535 → 32767 and 0 → −32768; a reader adding BZERO gets the values back.
              short v = (short)(B[x, y][c] - 32768);
              // The high byte is written first, big-endian as FITS requires.
              F.WriteByte((byte)(v >> 8)); F.WriteByte((byte)(v & 0xff));
              n += 2;
            }
        // The data is padded with zero bytes to a whole 2880-byte block.
        for (; n % Block != 0; n++) F.WriteByte(0);
      }
    }
  }
}
