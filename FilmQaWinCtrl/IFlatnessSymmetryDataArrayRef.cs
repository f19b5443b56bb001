/*
 * Holds a FlatnessSymmetryData array and declares an event for its change.
 */
using System;
namespace FilmQaWinCtrl
  {
  public interface IFlatnessSymmetryDataArrayRef
    {
    FlatnessSymmetryData[] FlatnessSymmetryData {get;set;}
    event EventHandler FlatnessSymmetryDataChanged;
    }
  }
