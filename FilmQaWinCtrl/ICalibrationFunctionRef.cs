/*
 * Holds a settable CalibrationFunction and declares an event for its change.
 */
using System;
namespace FilmQaWinCtrl
  {
  public interface ICalibrationFunctionRef
    {
    CalibrationFunction CalibrationFunction {get;set;}
    event EventHandler CalibrationFunctionChange;
    }
  }
