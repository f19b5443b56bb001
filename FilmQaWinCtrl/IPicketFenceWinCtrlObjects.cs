/*
 * Read-write access to the four picket-fence window controls: the multi-profile, single-profile,
 * registration and leaf analysis data views.
 */
namespace FilmQaWinCtrl
  {
  public interface IPicketFenceWinCtrlObjects
    {
    PicketFenceMultiProfileWinCtrl PicketFenceMultiProfileWinCtrl {get;set;}
    PicketFenceSingleProfileWinCtrl PicketFenceSingleProfileWinCtrl {get;set;}
    BitmapPicketFenceRegistrationWinCtrl BitmapPicketFenceRegistrationWinCtrl {get;set;}
    PicketFenceLeafAnalysisDataWinCtrl PicketFenceLeafAnalysisDataWinCtrl {get;set;}
    }
  }
