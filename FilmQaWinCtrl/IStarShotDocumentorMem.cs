/*
 * Three read-write byte arrays for the star-shot documentor, each named after one star-shot window
 * control.
 */
namespace FilmQaWinCtrl
  {
  /// <summary>Container of documenting parameter.</summary>
  public interface IStarShotDocumentorMem
    {
    byte[] StarShotAnalysisWinCtrlMem {get;set;}
    byte[] StarShotProfileWinCtrlMem {get;set;}
    byte[] BitmapStarShotRegistrationWinCtrlMem {get;set;}
    }
  }
