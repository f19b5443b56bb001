/*
 * Reads an array of DosePlanFloat objects from a named file.
 */
namespace FilmQaWinCtrl
  {
  public interface IDosePlanFloatReaderFile
    {
    DosePlanFloat[] Read(string FileName);
    }
  }
