namespace FilmQaWinCtrl
  {
  public enum DoseToPlanComparisonDocumentImages
    {
    /// <summary>
    /// Implicit values start at 0 in declaration order; inserting a member renumbers all later
    /// ones, so new members belong at the end.
    /// </summary>
    Histogram,        /// <summary>Histogram document image.</summary>
    IsoMap,           /// <summary>Map with isodoses lines document image.</summary>
    IsoLines,         /// <summary>Map with isodoses lines document image.</summary>
    ProfileIsoCenterHorizontal,///<summary> Comparison at X profile at isocenter.</summary>
    ProfileIsoCenterVertical,///<summary> Comparison at Y profile at isocenter.</summary>
    ProfileUserDefined,///<summary> Comparison at a user defined position.</summary>
    PlanDoseMapOverlayImage,  /// <summary>RGB plan dose map printout image.</summary>
    AreaHistogram,   /// <summary>Histogram of pixel value in the selected ROI.</summary>
    PassRateDependency, /// <summary> Dependency of the passing rate vs tolerance and threshold.</summary>
    };
  }
