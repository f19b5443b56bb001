namespace BasicsWinCtrl
{
    /// <summary>
    /// A UserInterfaceItem that carries a piece of data, e.g. a predefined data set offered in a
    /// menu by name, icon and description.
    /// </summary>
    public class UserInterfaceItem<T> : UserInterfaceItem
    {
        public UserInterfaceItem() { }
        public UserInterfaceItem(UserInterfaceItem<T> From)
            : base(From)
        {
            if (From != null) Data = From.Data;
        }
        public T Data { get; set; }
        public override object Clone() => new UserInterfaceItem<T>(this);
    }
}
