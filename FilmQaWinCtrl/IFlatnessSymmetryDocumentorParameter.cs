/*
 * Flatness-symmetry document parameters: which FlatnessSymmetryDocumentImages to include, plus a
 * TextUserDef string array.
 */
using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  public interface IFlatnessSymmetryDocumentorParameter : IDocumentorParameter, IChangeable, IModifiable
    {
    EnumSet<FlatnessSymmetryDocumentImages> DocumentImages {get;set;}
    string[] TextUserDef {get;set;}
    }
  }
