using System.Drawing;
using System.Windows.Forms;
namespace FilmQaWinCtrl
  {
  /// <summary>Page and image layout parameters shared by the report documentors.</summary>
  public interface IDocumentorParameter
    {
    /// <summary>
    /// Logo drawn at the top left of every page. Sizes are in hundredths of an inch.
    /// </summary>
    Bitmap CustomerLogo {get;set;}
    Size PageSize {get;set;}
    Padding PageMargin {get;set;}
    /// <summary>
    /// True puts the whole report on one page, shrinking tables and images to fit.
    /// </summary>
    bool PageForceSingle {get;set;}
    bool DocumentImageKeepAspectRatio {get;set;}
    /// <summary>
    /// Images per row (Width) and per page column (Height), at most DocumentImagesPerRowMax by
    /// DocumentImagesPerColumnMax.
    /// </summary>
    Size DocumentImageBlockSizePreferred {get;set;}
    /// <summary>
    /// Oversize factor at which images are drawn before they are scaled onto the page.
    /// </summary>
    float DocumentImageOriginFactor {get;set;}
    int DocumentImagesPerRowMax {get;}
    int DocumentImagesPerColumnMax {get;}
    }
  }
