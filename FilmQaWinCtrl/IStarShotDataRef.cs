/*
 * Holds a single StarShotData and declares an event for its change.
 */
using System;
namespace FilmQaWinCtrl
  {
  public interface IStarShotDataRef
    {
    StarShotData StarShotData {get;set;}
    event EventHandler StarShotDataChanged;
    }
  }
