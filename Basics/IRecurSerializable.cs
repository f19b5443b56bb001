namespace Basics {

    /// <summary>
    /// An object that writes its state into an <see cref="ISerializationInfo"/> under keys that
    /// begin with a prefix, and reads it back from there. Nested objects and arrays are written
    /// into the same info under longer prefixes, so a whole object tree ends up in one flat store.
    /// </summary>
    public interface IRecurSerializable {

        /// <summary>
        /// Adds the state of this object to <paramref name="info"/>; every key begins with <paramref name="prefix"/>.
        /// </summary>
        void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context);

        /// <summary>
        /// Restores the state written by <see cref="GetObjectData"/> under the same <paramref name="prefix"/>.
        /// </summary>
        void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context);
    }
}
