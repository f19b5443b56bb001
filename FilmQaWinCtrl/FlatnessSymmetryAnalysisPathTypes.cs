using Basics;
using System.Windows.Forms;
namespace FilmQaWinCtrl
  {
  public enum FlatnessSymmetryAnalysisPathTypes
    {
    /// <summary>
    /// All four paths cross the image centre: horizontal, vertical and the two diagonals.
    /// </summary>
    MiddleLeft2MiddleRight,  // left-center straight line to right-center straight line
    TopCenter2BottomCenter,  // top-center straight line to bottom-center straight line
    TopLeft2BottomRight,     // top-left straight line to bottom-right straight line
    TopRight2BottomLeft,     // top-right straight line to bottom-left straight line
    }
  }
