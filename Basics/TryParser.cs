namespace Basics {

    /// <summary>
    /// Reads a value from text, as the framework's TryParse methods do; false if the text holds none.
    /// </summary>
    public delegate bool TryParser<T>(string s, out T result);
}
