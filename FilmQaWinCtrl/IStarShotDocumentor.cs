/*
 * Star-shot documentor contract over one bitmap and StarShotData, adding document generation,
 * serialization and a parameter panel.
 */
using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  public interface IStarShotDocumentor: IStarShotDocumentorMem, IDocumentGenerator, IRecurSerializable, IChangeable
    {
    BitmapManaged BitmapManaged {get;set;}
    StarShotData StarShotData {get;set;}
    BaseControl ParameterPanel {get;}
    }
  }
