namespace Basics {

    /// <summary>
    /// A type that replaces the retired type <typeparamref name="T"/> and takes over its data. The
    /// serialization uses it for data written under a retired type name that the type conversion
    /// table of <see cref="RecurSerializable_BinaryFormatter"/> maps to this type.
    /// </summary>
    public interface ITypeConversion<T> {

        /// <summary>
        /// Takes over the state of <paramref name="From"/>.
        /// </summary>
        void CopyFrom(T From);
    }
}
