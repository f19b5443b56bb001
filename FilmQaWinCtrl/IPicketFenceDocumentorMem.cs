/*
 * Four read-write byte arrays for the picket-fence documentor, each named after one picket-fence
 * window control.
 */
namespace FilmQaWinCtrl
  {
  /// <summary>Container of documenting parameter.</summary>
  public interface IPicketFenceDocumentorMem
    {
    byte[] PicketFenceMultiProfileWinCtrlMem {get;set;}
    byte[] PicketFenceSingleProfileWinCtrlMem {get;set;}
    byte[] BitmapPicketFenceRegistrationWinCtrlMem {get;set;}
    byte[] PicketFenceLeafAnalysisDataWinCtrlMem {get;set;}
    }
  }
