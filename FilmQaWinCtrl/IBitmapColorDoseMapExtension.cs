/*
 * Lets an object get or set its calibration reference ColorChannel.
 */
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  public interface IBitmapColorDoseMapExtension
    {
    ColorChannel ColorChannel_CalibrationReference {get;set;}
    }
  }
