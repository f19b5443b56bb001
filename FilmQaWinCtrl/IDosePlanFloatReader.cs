/*
 * Reads an array of DosePlanFloat objects from a Stream.
 */
using System.IO;
namespace FilmQaWinCtrl
  {
  public interface IDosePlanFloatReader
    {
    DosePlanFloat[] Read(Stream Stream);
    }
  }
