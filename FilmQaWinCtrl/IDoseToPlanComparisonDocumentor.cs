/*
 * Dose-to-plan comparison documentor contract that adds document generation, recursive
 * serialization and change notification to the stored byte arrays. Plan and both dose maps are
 * read-only here, so Assign sets them together with the coordinate system.
 */
using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  public interface IDoseToPlanComparisonDocumentor: IDoseToPlanComparisonDocumentorMem, IDocumentGenerator, IBitmapComparerMappingRef, IRecurSerializable, IChangeable
    {
    BitmapManaged Plan {get;}
    BitmapManaged DoseMapRegistered {get;}
    BitmapManaged DoseMapUnregistered {get;}
    CoordinateSystemF CoordinateSystem {get;}
    void Assign(BitmapManaged Plan, BitmapManaged DoseMapRegistered, BitmapManaged DoseMapUnregistered, CoordinateSystemF CoordinateSystem);

    ITreatmentCase TreatmentCase {get;set;}
    IBitmapComparerMapping[] BitmapComparerMappingsAvailable {get;set;}


    ColorsRGB Colors {get;set;}
    BaseControl ParameterPanel {get;}
    }
  }
