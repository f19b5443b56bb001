/*
 * Three read-write byte arrays, each named after one flatness-symmetry window control.
 */
namespace FilmQaWinCtrl
  {
  public interface IFlatnessSymmetryDocumentorMem
    {
    byte[] FlatnessSymmetryProfileWinCtrlMem {get;set;}
    byte[] BitmapFlatnessSymmetryRegistrationWinCtrlMem {get;set;}
    byte[] FlatnessSymmetrySurface3DWinCtrlMem {get;set;}
    }
  }
