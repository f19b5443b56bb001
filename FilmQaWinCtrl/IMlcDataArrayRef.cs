/*
 * Holds an MlcData array and declares an event for its change.
 */
using System;
namespace FilmQaWinCtrl
  {
  public interface IMlcDataArrayRef
    {
    MlcData[] MlcData {get;set;}
    event EventHandler MlcDataChanged;
    }
  }
