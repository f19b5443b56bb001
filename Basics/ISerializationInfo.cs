namespace Basics {
    using System;

    /// <summary>
    /// Flat store of named values that <see cref="IRecurSerializable"/> objects write to and read
    /// from. A value that is itself <see cref="IRecurSerializable"/>, an array holding such values,
    /// or a <see cref="Type"/> is written recursively and comes back as a new object of its type.
    /// </summary>
    public interface ISerializationInfo {

        /// <summary>
        /// Stores <paramref name="value"/> under <paramref name="name"/>, replacing an earlier value.
        /// </summary>
        void AddValue(string name, object value);

        /// <summary>
        /// Gets the value stored under <paramref name="name"/>, converted to <paramref name="type"/>
        /// where a conversion exists; null if nothing is stored under that name.
        /// </summary>
        object GetValue(string name, Type type);

        /// <summary>
        /// Gets the value stored under <paramref name="name"/> as a <typeparamref name="T"/>; the
        /// default of T if nothing or a value of another type is stored there.
        /// </summary>
        T GetValue<T>(string name);

        // The typed getters throw a SerializationException when nothing is stored under the name.
        bool GetBoolean(string name);
        int GetInt32(string name);
        long GetInt64(string name);
        float GetSingle(string name);
        double GetDouble(string name);
        string GetString(string name);
    }
}
