/*
 * Holds a StarShotData array and declares an event for its change.
 */
using System;
namespace FilmQaWinCtrl
  {
  public interface IStarShotDataArrayRef
    {
    StarShotData[] StarShotData {get;set;}
    event EventHandler StarShotDataChanged;
    }
  }
