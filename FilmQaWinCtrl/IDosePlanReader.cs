/*
 * Reads dose plans from a Stream as a BitmapManaged array.
 */
using System.IO;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  public interface IDosePlanReader
    {
    BitmapManaged[] Read(Stream Stream);
    }
  }
