using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Collects the pages of a report (bitmaps laid out by a document generator; their resolution
  /// gives their physical size) and writes them as a document of its format.
  /// </summary>
  public abstract class DocumentWriter : IDisposable
  {
    private readonly List<Bitmap> Pages_ = new List<Bitmap>();

    public ArrayReadOnlyScalar<Bitmap> Pages => new ArrayReadOnlyScalar<Bitmap>(Pages_.ToArray());

    public int PageNumber => Pages_.Count;

    /// <summary>Size (pixels) of the pages held, Size.Empty while there are none.</summary>
    public Size PageSize => Pages_.Count > 0 ? Pages_[0].Size : Size.Empty;

    public void PageAdd(Bitmap Page)
    {
      if (Page == null) throw new ArgumentNullException(nameof(Page));
      Pages_.Add(Page);
    }

    public void Clear() { Pages_.Clear(); }

    public abstract void Write(Stream Stream);

    /// <summary>Drops the pages; their bitmaps belong to the generator that made them.</summary>
    public void Dispose() { Clear(); }
  }
}
