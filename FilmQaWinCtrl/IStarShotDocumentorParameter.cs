/*
 * Star-shot document parameters: the set of StarShotDocumentImages to include, plus a TextUserDef
 * string array.
 */
using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  /// <summary>Container of documenting parameter.</summary>
  public interface IStarShotDocumentorParameter : IDocumentorParameter, IChangeable, IModifiable
    {
    EnumSet<StarShotDocumentImages> DocumentImages {get;set;}
    string[] TextUserDef {get;set;}
    }
  }
