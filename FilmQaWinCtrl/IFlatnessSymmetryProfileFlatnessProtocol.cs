/*
 * Three read-only result contracts, each built over a settable FlatnessSymmetryProfile. The first
 * gives a flatness value with its X range, and the second a symmetry value with its X range. The
 * third gives penumbra ranges on the left and right sides, in both X and Y.
 */
using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  public interface IFlatnessSymmetryProfileFlatnessProtocol
    {
    FlatnessSymmetryProfile Profile {get;set;}
    double Flatness {get;}
    IRangeScalar RangeX {get;}
    }
  public interface IFlatnessSymmetryProfileSymmetryProtocol
    {
    FlatnessSymmetryProfile Profile {get;set;}
    double Symmetry {get;}
    IRangeScalar RangeX {get;}
    }
  public interface IFlatnessSymmetryProfilePenumbraProtocol
    {
    FlatnessSymmetryProfile Profile {get;set;}
    IRangeScalar RangeLeftX {get;}
    IRangeScalar RangeRightX {get;}
    IRangeScalar RangeLeftY {get;}
    IRangeScalar RangeRightY {get;}
    }
  }
