namespace BasicsWinCtrl
{
    /// <summary>
    /// Edge of a window at which a panel sits.
    /// </summary>
    public enum AlignmentDirection
    {
        Left = 0,
        Right = 1,
        Top = 2,
        Bottom = 3,
    }
}
