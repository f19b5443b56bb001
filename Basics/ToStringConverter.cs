namespace Basics {

    /// <summary>
    /// Gives the text that shows <paramref name="Obj"/> to the user.
    /// </summary>
    public delegate string ToStringConverter<T>(T Obj);
}
