/*
 * Picket-fence documentor contract over arrays of bitmaps and PicketFenceData, adding document
 * generation, serialization and a parameter panel.
 */
using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  public interface IPicketFenceDocumentor: IPicketFenceDocumentorMem, IDocumentGenerator, IRecurSerializable, IChangeable
    {
    BitmapManaged[] BitmapManaged {get;set;}
    PicketFenceData[] PicketFenceData {get;set;}
    BaseControl ParameterPanel {get;}
    }
  }
