namespace BasicsWinCtrl
{
    /// <summary>
    /// The coordinate of a point slider that the user changed.
    /// </summary>
    public enum CoordinateTypes
    {
        ContentX = 0,
        ContentY = 1,
    }
}
