/*
 * Eleven read-write byte arrays that the dose-to-plan documentor carries. Each one is named after
 * a comparison control, the registration control or the path selector. At this level the byte
 * content is opaque, and each property is read and written as a whole array.
 */
namespace FilmQaWinCtrl
  {
  /// <summary>Container of documenting parameter.</summary>
  public interface IDoseToPlanComparisonDocumentorMem
    {
    byte[] BitmapManagedRegistrationWinCtrlMem {get;set;}
    byte[] BitmapManagedComparerPassingRateVsParameterWinCtrlMem {get;set;}
    byte[] BitmapManagedComparerSensitivityWinCtrlMem {get;set;}
    byte[] BitmapManagedComparerNoiseWinCtrlMem {get;set;}
    byte[] BitmapManagedComparerAreaHistogramWinCtrlMem {get;set;}
    byte[] BitmapManagedComparerHistogramWinCtrlMem {get;set;}
    byte[] BitmapManagedComparerIsoLinesWinCtrlMem {get;set;}
    byte[] BitmapManagedComparerIsoMapWinCtrlMem {get;set;}
    byte[] BitmapManagedComparerSurface3DWinCtrlMem {get;set;}
    byte[] BitmapManagedComparerProfileWinCtrlMem {get;set;}
    byte[] BitmapPathSelectorMem {get;set;}
    }
  }
