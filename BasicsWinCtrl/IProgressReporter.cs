namespace BasicsWinCtrl
{
    /// <summary>
    /// Takes progress and status messages; BaseControl passes them up to the host form, whose
    /// status strip shows them.
    /// </summary>
    public interface IProgressReporter
    {
        void ProgressStatusRequest(string Message);
        void ProgressStatusRequest(ProgressEventArgs e);
        event ProgressEventHandler ProgressStatusRequested;
    }
}
