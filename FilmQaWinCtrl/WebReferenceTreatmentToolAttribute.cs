/*
 * Builds the description Uri and the movie Uri by resolving each relative path against its fixed
 * root constant. Both results are passed to the WebReferenceAttribute constructor.
 */
using BasicsWinCtrl;
using System;

namespace FilmQaWinCtrl
  {
  /// <summary>Associates a control class with its web display. </summary>
  public class WebReferenceTreatmentToolAttribute : WebReferenceAttribute
    {
    public const string RootDescription = "http://www.product-docs.example/";
    public const string RootMovie = "http://www.product-docs.example/Videos/";
    public WebReferenceTreatmentToolAttribute(string LocalPathDescription, string LocalPathMovie) : base(new Uri(new Uri(RootDescription), LocalPathDescription), new Uri(new Uri(RootMovie), LocalPathMovie))
      {}
    }
  }
