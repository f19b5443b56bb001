/*
 * Holds a single MlcData and declares an event for its change.
 */
using System;
namespace FilmQaWinCtrl
  {
  public interface IMlcDataRef
    {
    MlcData MlcData {get;set;}
    event EventHandler MlcDataChanged;
    }
  }
