/*
 * Picket-fence document parameters: the set of PicketFenceDocumentImages to include, plus a
 * TextUserDef string array.
 */
using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  /// <summary>Container of documenting parameter.</summary>
  public interface IPicketFenceDocumentorParameter : IDocumentorParameter, IChangeable, IModifiable
    {
    EnumSet<PicketFenceDocumentImages> DocumentImages {get;set;}
    string[] TextUserDef {get;set;}
    }
  }
