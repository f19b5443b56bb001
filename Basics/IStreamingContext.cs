namespace Basics {

    /// <summary>
    /// The context of one serialization run, handed through every GetObjectData and SetObjectData
    /// call of an object tree. The callers only pass it on; it carries no members of its own.
    /// </summary>
    public interface IStreamingContext {
    }
}
