/*
 * Delegate signature for handlers of ProgressEventArgs status and progress messages.
 */
namespace BasicsWinCtrl
{
    public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
}
