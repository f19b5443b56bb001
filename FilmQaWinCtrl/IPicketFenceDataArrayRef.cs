/*
 * Holds a PicketFenceData array and declares an event for its change.
 */
using System;
namespace FilmQaWinCtrl
  {
  public interface IPicketFenceDataArrayRef
    {
    PicketFenceData[] PicketFenceData {get;set;}
    event EventHandler PicketFenceDataChanged;
    }
  }
