/*
 * Holds a single PicketFenceData and declares an event for its change.
 */
using System;
namespace FilmQaWinCtrl
  {
  public interface IPicketFenceDataRef
    {
    PicketFenceData PicketFenceData {get;set;}
    event EventHandler PicketFenceDataChanged;
    }
  }
