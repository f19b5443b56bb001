namespace BasicsWinCtrl
{
    /// <summary>
    /// Option flags of ControlToFloatDialog.
    /// </summary>
    public static class ControlToFloatDialogOption
    {
        /// <summary>
        /// A click on the floated control closes the dialog, and the control stays visible in its
        /// parent afterwards.
        /// </summary>
        public const int CloseAndVisibleAfterClosing = 1;
        /// <summary>
        /// The dialog stays open until the user closes it (no closing on click or deactivation).
        /// </summary>
        public const int NoAutoCancelAll = 2;
    }
}
