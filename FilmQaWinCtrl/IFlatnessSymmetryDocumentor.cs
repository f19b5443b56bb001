/*
 * Documentor contract taking a bitmap and FlatnessSymmetryData, and exposing a parameter panel.
 */
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  public interface IFlatnessSymmetryDocumentor
    {
    BitmapManaged BitmapManaged {get;set;}
    FlatnessSymmetryData FlatnessSymmetryData {get;set;}
    BaseControl ParameterPanel {get;}
    }
  }
