/*
 * Reads an image file through System.Drawing into a 48 bpp RGB bitmap, scaling each 8 bit value to
 * 16 bits, and writes an image by saving its System.Drawing bitmap in the derived class's Format.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Base of the handlers of the 8 bit formats System.Drawing reads and writes: read images become
  /// 48 bpp RGB (each 8 bit value v as 257·v), written images are the 24 bpp bitmap.
  /// </summary>
  public abstract class BitmapManagedFileHandlerDrawing : IFileHandler<BitmapManaged>
  {
    protected abstract ImageFormat Format { get; }

    public bool CanRead  => true;
    public bool CanWrite => true;

    public BitmapManaged Reader(string FileName)
    {
      using (Bitmap B = new Bitmap(FileName))
      {
        // A file without a positive horizontal resolution gets the default resolution.
        PointF Res = B.HorizontalResolution > 0 ? new PointF(B.HorizontalResolution, B.VerticalResolution) : BitmapManaged.ResolutionDpiDefault;
        Bitmap48bppRGB D = new Bitmap48bppRGB(B.Size, Res);
        // Converting to 32bppArgb gives every source format the same 4-byte B, G, R, A layout that
        // is read below; alpha is dropped.
        using (Bitmap C = B.Clone(new Rectangle(Point.Empty, B.Size), PixelFormat.Format32bppArgb))
        {
          BitmapData L = C.LockBits(new Rectangle(Point.Empty, C.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
          try
          {
            byte[] Row = new byte[C.Width * 4];
            for (int y = 0; y < C.Height; y++)
            {
              // Each row starts at Scan0 + y·Stride, since Stride may include padding beyond
              // Width·4 bytes.
              System.Runtime.InteropServices.Marshal.Copy(L.Scan0 + y * L.Stride, Row, 0, Row.Length);
              // Multiplying by 257 maps 0..255 onto 0..65535, e.g. 255 → 65535 and 128 → 32896.
              for (int x = 0; x < C.Width; x++)
                D[x, y] = Color64.FromArgb(Row[4 * x + 2] * 257, Row[4 * x + 1] * 257, Row[4 * x] * 257);
            }
          }
          finally { C.UnlockBits(L); }
        }
        BitmapManaged M = new BitmapManaged(Path.GetFileNameWithoutExtension(FileName));
        M.Bitmap64 = D;
        M.Uri = new Uri(Path.GetFullPath(FileName));
        return M;
      }
    }

    public void Writer(BitmapManaged Obj, string FileName)
    {
      Bitmap B = Obj.Bitmap;
      // An image without a System.Drawing bitmap cannot be saved and throws.
      if (B == null) throw new InvalidOperationException("Unable to save empty image '" + Obj.Name + "'.");
      B.Save(FileName, Format);
    }
  }
}
