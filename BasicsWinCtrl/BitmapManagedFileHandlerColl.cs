using System;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Finds the file handler of an image file by its extension: first the handlers made known to
  /// FileHandlerColl (preferred formats are added first), else BitmapManagedAtala's formats
  /// (tif, png, bmp, dcm) through BitmapManagedFileHandlerAtala.
  /// </summary>
  public static class BitmapManagedFileHandlerColl
  {
    private static readonly BitmapManagedFileHandlerAtala Atala = new BitmapManagedFileHandlerAtala();

    /// <summary>
    /// The handler for the extension ("tif" or ".tif") that reads (Reader) and/or writes
    /// (Writer) images; null if there is none.
    /// </summary>
    public static IFileHandler<BitmapManaged> FileExtensionToFileHandler(string Extension, bool Reader, bool Writer)
    {
      IFileHandler<BitmapManaged>[] R = Reader ? FileHandlerColl.GetKnownReader<BitmapManaged>(Extension) : null;
      IFileHandler<BitmapManaged>[] W = Writer ? FileHandlerColl.GetKnownWriter<BitmapManaged>(Extension) : null;
      IFileHandler<BitmapManaged> H = null;
      if (Reader && Writer) H = Array.Find(R, rx => Array.IndexOf(W, rx) >= 0);
      else if (Reader)      H = R.Length > 0 ? R[0] : null;
      else if (Writer)      H = W.Length > 0 ? W[0] : null;
      if (H != null) return H;

      if (FileHandlerColl.HandlesExtension(typeof(BitmapManagedFileHandlerAtala), Extension)
          && (!Reader || Atala.CanReadExtension(Extension)) && (!Writer || Atala.CanWriteExtension(Extension)))
        return Atala;
      return null;
    }
  }
}
