/*
 * Reads and writes .ico files as System.Drawing bitmaps.
 */
using System.Drawing;
using System.IO;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Icon files as bitmaps (e.g. a customer logo).</summary>
  [FileExtension("ico")]
  public class BitmapFileHandlerIcon : IFileHandler<Bitmap>
  {
    public bool CanRead  => true;
    public bool CanWrite => true;

    public Bitmap Reader(string FileName)
    {
      using (Icon I = new Icon(FileName))
        return I.ToBitmap();
    }

    public void Writer(Bitmap Obj, string FileName)
    {
      // The bitmap is turned into an icon through a handle and saved to a newly created or
      // overwritten file.
      using (Icon I = Icon.FromHandle(Obj.GetHicon()))
      using (FileStream F = File.Create(FileName))
        I.Save(F);
    }
  }
}
