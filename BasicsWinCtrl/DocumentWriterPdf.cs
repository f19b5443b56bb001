/*
 * Builds the whole PDF in a memory stream, noting each object's byte offset where it starts, then
 * writes the cross-reference table from those offsets and copies everything to the target stream.
 * Each page gets three objects: a page dictionary, a content stream that scales the image to the
 * page, and the image itself, made by Rgb and compressed by Flate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Writes the pages as a plain PDF: one page per page image, sized by the image's resolution,
  /// each image a Flate compressed RGB picture filling its page.
  /// </summary>
  [FileExtension("pdf")]
  public class DocumentWriterPdf : DocumentWriter
  {
    public override void Write(Stream Stream)
    {
      Bitmap[] PageImages = ~Pages;
      if (PageImages.Length == 0) throw new InvalidOperationException("The document has no pages.");
      MemoryStream M = new MemoryStream();
      List<long> Offsets = new List<long>();
      Action<string> WriteText = s => { byte[] b = Encoding.GetEncoding("ISO-8859-1").GetBytes(s); M.Write(b, 0, b.Length); };
      // Object n is stored at Offsets[n - 1], and the list grows as needed; positions are byte
      // offsets because every text goes through a one byte per char encoding.
      Action<int> BeginObject = n => { while (Offsets.Count < n) Offsets.Add(0); Offsets[n - 1] = M.Position; WriteText(n + " 0 obj\n"); };
      Func<double, string> Number = v => v.ToString("0.###", CultureInfo.InvariantCulture);

      WriteText("%PDF-1.4\n%\xE2\xE3\xCF\xD3\n");
      int n = PageImages.Length;
      // objects: 1 catalog, 2 pages, then per page i: page 3+3i, content 4+3i, image 5+3i
      StringBuilder Kids = new StringBuilder();
      for (int i = 0; i < n; i++) Kids.Append((3 + 3 * i) + " 0 R ");
      BeginObject(1); WriteText("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
      BeginObject(2); WriteText("<< /Type /Pages /Kids [" + Kids + "] /Count " + n + " >>\nendobj\n");
      for (int i = 0; i < n; i++)
      {
        Bitmap B = PageImages[i];
        // Pixels become points at 72 per inch, e.g. 2480 pixels at 300 dpi give 595.2; a
        // resolution of zero or less counts as 72.
        double w = B.Width * 72.0 / (B.HorizontalResolution > 0 ? B.HorizontalResolution : 72), h = B.Height * 72.0 / (B.VerticalResolution > 0 ? B.VerticalResolution : 72);
        BeginObject(3 + 3 * i);
        WriteText("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Number(w) + " " + Number(h) + "] /Resources << /XObject << /Im" + i + " " + (5 + 3 * i) + " 0 R >> >> /Contents " + (4 + 3 * i) + " 0 R >>\nendobj\n");
        // The matrix maps the image's unit square onto the whole page.
        string C = "q " + Number(w) + " 0 0 " + Number(h) + " 0 0 cm /Im" + i + " Do Q\n";
        // Length counts chars, which equals bytes since the content is plain ASCII.
        BeginObject(4 + 3 * i); WriteText("<< /Length " + C.Length + " >>\nstream\n" + C + "endstream\nendobj\n");
        byte[] Z = Flate(Rgb(B));
        BeginObject(5 + 3 * i);
        WriteText("<< /Type /XObject /Subtype /Image /Width " + B.Width + " /Height " + B.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length " + Z.Length + " >>\nstream\n");
        M.Write(Z, 0, Z.Length);
        WriteText("\nendstream\nendobj\n");
      }
      long xref = M.Position;
      // Entry 0 is the head of the free list; each offset is padded to ten digits so every entry
      // has the same length.
      WriteText("xref\n0 " + (Offsets.Count + 1) + "\n0000000000 65535 f \n");
      foreach (long o in Offsets) WriteText(o.ToString("D10") + " 00000 n \n");
      WriteText("trailer\n<< /Size " + (Offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
      // Rewound because CopyTo reads from the current position, which is the end after writing.
      M.Position = 0;
      M.CopyTo(Stream);
    }

    /// <summary>The page's pixels as rows of R, G, B bytes, top row first.</summary>
    private static byte[] Rgb(Bitmap B)
    {
      byte[] D = new byte[B.Width * B.Height * 3];
      using (Bitmap C = B.Clone(new Rectangle(0, 0, B.Width, B.Height), PixelFormat.Format24bppRgb))
      {
        BitmapData L = C.LockBits(new Rectangle(0, 0, C.Width, C.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
          byte[] Row = new byte[C.Width * 3];
          for (int y = 0; y < C.Height; y++)
          {
            // Rows are copied one at a time by Stride, which skips the padding GDI+ adds at the
            // end of each row.
            System.Runtime.InteropServices.Marshal.Copy(L.Scan0 + y * L.Stride, Row, 0, Row.Length);
            for (int x = 0; x < C.Width; x++)
            {
              int o = (y * C.Width + x) * 3;
              // GDI+ stores 24-bit pixels as blue, green, red, so the bytes are swapped into the
              // R, G, B order the PDF image declares.
              D[o] = Row[3 * x + 2]; D[o + 1] = Row[3 * x + 1]; D[o + 2] = Row[3 * x];
            }
          }
        }
        finally { C.UnlockBits(L); }
      }
      return D;
    }

    /// <summary>zlib stream (header, deflate data, Adler-32) of the data.</summary>
    private static byte[] Flate(byte[] Data)
    {
      MemoryStream Z = new MemoryStream();
      // Two zlib header bytes go before the raw deflate data that DeflateStream writes.
      Z.WriteByte(0x78); Z.WriteByte(0x9C);
      // leaveOpen keeps Z usable after disposing the DeflateStream flushes the last block.
      using (DeflateStream D = new DeflateStream(Z, CompressionLevel.Optimal, true)) D.Write(Data, 0, Data.Length);
      uint a = 1, b = 0;
      // Adler-32 over the uncompressed data, appended big endian.
      foreach (byte x in Data) { a = (a + x) % 65521; b = (b + a) % 65521; }
      uint s = (b << 16) | a;
      Z.WriteByte((byte)(s >> 24)); Z.WriteByte((byte)(s >> 16)); Z.WriteByte((byte)(s >> 8)); Z.WriteByte((byte)s);
      return Z.ToArray();
    }
  }
}
