/*
 * Gives read-write access to three flatness-symmetry window controls: the profile view, the
 * registration view and the 3D surface view.
 */
namespace FilmQaWinCtrl
  {
  public interface IFlatnessSymmetryWinCtrlObjects
    {
    FlatnessSymmetryProfileWinCtrl FlatnessSymmetryProfileWinCtrl {get;set;}
    BitmapFlatnessSymmetryRegistrationWinCtrl BitmapFlatnessSymmetryRegistrationWinCtrl {get;set;}
    FlatnessSymmetrySurface3DWinCtrl FlatnessSymmetrySurface3DWinCtrl {get;set;}
    }
  }
