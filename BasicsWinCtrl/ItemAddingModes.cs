namespace BasicsWinCtrl
{
    /// <summary>
    /// What happens with a new item (e.g. an unknown calibration type met in a file): ask the
    /// user, always add it, or always ignore it. add and ignore are the other callers' names of
    /// AlwaysAdd and AlwaysIgnore.
    /// </summary>
    public enum ItemAddingModes
    {
        Ask = 0,
        AlwaysAdd = 1,
        AlwaysIgnore = 2,
        add = AlwaysAdd,
        ignore = AlwaysIgnore,
    }
}
