/*
 * Holds one PicketFenceLeafAnalysisData and declares an event for its change.
 */
using System;
namespace FilmQaWinCtrl
  {
  public interface IPicketFenceLeafAnalysisDataRef
    {
    PicketFenceLeafAnalysisData PicketFenceLeafAnalysisData {get;set;}
    event EventHandler PicketFenceLeafAnalysisDataChanged;
    }
  }
