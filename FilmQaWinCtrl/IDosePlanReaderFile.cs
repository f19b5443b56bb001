/*
 * Reads dose plans from a named file as a BitmapManaged array.
 */
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  public interface IDosePlanReaderFile
    {
    BitmapManaged[] Read(string FileName);
    }
  }
