/*
 * Dose-to-plan document parameters: the available comparer mappings with a selected index, colors,
 * the set of DoseToPlanComparisonDocumentImages to include, and a TextUserDef string array.
 */
using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  /// <summary>Container of documenting parameter.</summary>
  public interface IDoseToPlanComparisonDocumentorParameter : IDocumentorParameter, IChangeable, IModifiable
    {
    IBitmapComparerMapping[] BitmapComparerMappingsAvailable {get;set;}
    int BitmapComparerMappingIndexSelected {get;set;}
    ColorsRGB Colors {get;set;}
    EnumSet<DoseToPlanComparisonDocumentImages> DocumentImages {get;set;}
    string[] TextUserDef {get;set;}
    }
  }
