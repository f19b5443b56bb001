namespace BasicsWinCtrl
{
    /// <summary>
    /// Flavour of the program picked at start through BaseControl.StartupMode. The *AtLoad values
    /// name the treatment object a new case starts with; TreatmentCaseAtLoad opens a case file.
    /// The other values change the menus and trees of the controls that read them.
    /// </summary>
    public enum StartupMode
    {
        None = 0,
        TreatmentCaseAtLoad = 1,
        DoseToPlanComparisonAtLoad = 2,
        StarShotAtLoad = 3,
        PicketFenceAtLoad = 4,
        FlatSymAtLoad = 5,
        MethodDemo = 6,
        ImageOnlyAtLoad = 7,
        LateralCorrectionAtLoad = 8,
        Management = 9,
        BasicTreatment = 10,
        LateralCorrection = LateralCorrectionAtLoad,   // one mode: the strips and "Create Lateral Correction"
        DoseMap = 12,
        Basic = 13,
        BasicOperation = 14,
        BasicUserInterface = 15,
        ClinicalOffline = 16,
        StartingEasy = 17,
        Run = 18,
        Form = 19,
        ToolBar = 20,
        Bar = 21,
        ToolTip = 22,
    }
}
