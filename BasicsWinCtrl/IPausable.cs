namespace BasicsWinCtrl
{
    /// <summary>
    /// A control whose updates can be suspended while it is not shown; setting Pause to false
    /// again brings it up to date.
    /// </summary>
    public interface IPausable
    {
        bool Pause { get; set; }
    }
}
