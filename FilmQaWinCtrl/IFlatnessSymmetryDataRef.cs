/*
 * Holds a single FlatnessSymmetryData and declares an event for its change.
 */
using System;
namespace FilmQaWinCtrl
  {
  public interface IFlatnessSymmetryDataRef
    {
    FlatnessSymmetryData FlatnessSymmetryData {get;set;}
    event EventHandler FlatnessSymmetryDataChanged;
    }
  }
