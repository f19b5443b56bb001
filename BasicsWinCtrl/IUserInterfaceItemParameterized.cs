namespace BasicsWinCtrl
{
    /// <summary>
    /// A user interface item whose parameters can be edited in a panel of their own; null when
    /// it has none.
    /// </summary>
    public interface IUserInterfaceItemParameterized
    {
        BaseControl ParameterPanel { get; }
    }
}
