/*
 * Stacks all pages into one white 24-bit bitmap as wide as the widest page and as tall as all
 * pages together, e.g. pages of 100×50 and 80×40 give 100×90, with white right of the narrower
 * page.
 */
using System;
using System.Drawing;
using System.IO;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Writes the pages as one BMP image, the pages stacked top to bottom.</summary>
  [FileExtension("bmp")]
  public class DocumentWriterBmp : DocumentWriter
  {
    public override void Write(Stream Stream)
    {
      Bitmap[] P = ~Pages;
      if (P.Length == 0) throw new InvalidOperationException("The document has no pages.");
      int w = 0, h = 0;
      foreach (Bitmap b in P) { w = Math.Max(w, b.Width); h += b.Height; }
      using (Bitmap D = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
      {
        // The whole image takes the first page's resolution.
        D.SetResolution(P[0].HorizontalResolution, P[0].VerticalResolution);
        using (Graphics G = Graphics.FromImage(D))
        {
          G.Clear(Color.White);
          int y = 0;
          foreach (Bitmap b in P) { G.DrawImage(b, new Rectangle(0, y, b.Width, b.Height)); y += b.Height; }
        }
        D.Save(Stream, System.Drawing.Imaging.ImageFormat.Bmp);
      }
    }
  }
}
