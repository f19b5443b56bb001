namespace FilmQaWinCtrl
  {
  public enum FlatnessSymmetryDocumentImages
    {
    /// <summary>
    /// Declaration order fixes the implicit values 0 to 4; reordering changes them.
    /// </summary>
    ProfileAllPath,           // image with all FlatnessSymmetryProfile for visual evaluation
    ProfileSinglePath,           // image with single FlatnessSymmetryProfile for numerical evaluation
    FlatnessSymmetryImage, //image with profile path
    AnalysisTable, //text with numerical analysis result
    FlatnessSymmetrySurface3D, //X-ray image used for analysis
    }
  }
