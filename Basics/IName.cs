namespace Basics {

    /// <summary>
    /// An object with a name the user sees.
    /// </summary>
    public interface IName {

        string Name { get; }
    }
}
