using System;
using System.Drawing;
using System.IO;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Reads and writes images through BitmapManagedAtala: TIFF (16 bit per channel scans with their
  /// resolution and tags), PNG, BMP (write) and DICOM (read). BitmapManagedAtala's licence check
  /// applies to every file read or written this way.
  /// </summary>
  [FileExtension("tif", "tiff", "png", "bmp", "dcm")]
  public class BitmapManagedFileHandlerAtala : IFileHandler<BitmapManaged>
  {
    public bool CanRead  => true;
    public bool CanWrite => true;

    public bool CanReadExtension(string Extension)
    { return Array.IndexOf(new[] { "tif", "tiff", "png", "dcm" }, (Extension ?? "").TrimStart('.').ToLower()) >= 0; }

    public bool CanWriteExtension(string Extension)
    { return Array.IndexOf(new[] { "tif", "tiff", "png", "bmp" }, (Extension ?? "").TrimStart('.').ToLower()) >= 0; }

    public BitmapManaged Reader(string FileName)
    { return new BitmapManagedAtala(FileName, Path.GetFileNameWithoutExtension(FileName)); }

    public void Writer(BitmapManaged Obj, string FileName)
    {
      BitmapManagedAtala A = Obj as BitmapManagedAtala;
      if (A == null)
      {
        IBitmap64 B = Obj.Bitmap64;
        ImageContext C = Obj.ImageContext != null ? (ImageContext)Obj.ImageContext.Clone() : new ImageContext();
        if (C.ImageInfo == null) C.ImageInfo = new ImageInfo();
        C.ImageInfo.Resolution = B.Resolution;
        C.ImageInfo.Frame = new Rectangle(C.ImageInfo.Frame.Location, B.Size);
        A = new BitmapManagedAtala(B, C) { Name = Obj.Name, Origin = Obj.Origin };
      }
      A.BitmapToFile(FileName);
      if (!ReferenceEquals(A, Obj)) A.Dispose();
    }
  }
}
