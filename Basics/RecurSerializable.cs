namespace Basics {
    using System;
    using System.IO;

    /// <summary>
    /// Writes <see cref="IRecurSerializable"/> objects, or the values a method writes ("flat"), to
    /// files, byte arrays and Base64 text, and reads them back.
    /// </summary>
    /// <remarks>
    /// An object is written with its type and comes back as a new object of that type (or of its
    /// successor, see <see cref="RecurSerializable_BinaryFormatter.TypeConversionTable_Add"/>). Flat
    /// data are handed back to a method that reads them into existing state.
    /// </remarks>
    public static class RecurSerializable {

        /// <summary>
        /// A method that writes values under <paramref name="prefix"/>, as <see cref="IRecurSerializable.GetObjectData"/>.
        /// </summary>
        public delegate void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context);

        /// <summary>
        /// A method that reads the values written under <paramref name="prefix"/>, as <see cref="IRecurSerializable.SetObjectData"/>.
        /// </summary>
        public delegate void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context);

        /// <summary>
        /// Name of the root object of object data, and prefix handed to the methods of flat data.
        /// </summary>
        private const string Root = "";

        /// <summary>
        /// Name under which flat data written by an object's own GetObjectData hold its type, so
        /// that <see cref="DeserializeFromFile"/> can make the object again.
        /// </summary>
        private const string RootType = "RecurSerializable.RootType";

        #region flat

        private static RecurSerializable_BinaryFormatter Flat(GetObjectData GetObjectData) {
            RecurSerializable_BinaryFormatter bf = new RecurSerializable_BinaryFormatter();
            GetObjectData(Root, bf, bf);
            if (GetObjectData.Target is IRecurSerializable)
                bf.AddValue(RootType, GetObjectData.Target.GetType());
            return bf;
        }

        public static void SerializeFlatToFile(string FileName, GetObjectData GetObjectData) {
            SerializeFlatToFile(FileName, GetObjectData, Guid.Empty);
        }

        /// <summary>
        /// Writes the values of <paramref name="GetObjectData"/> to a file; <paramref name="Key"/>
        /// must be given again to read the file.
        /// </summary>
        public static void SerializeFlatToFile(string FileName, GetObjectData GetObjectData, Guid Key) {
            RecurSerializable_BinaryFormatter bf = Flat(GetObjectData);
            using (FileStream fs = File.Create(FileName))
                bf.Write(fs, Key);
        }

        public static void DeserializeFlatFromFile(string FileName, SetObjectData SetObjectData) {
            DeserializeFlatFromFile(FileName, SetObjectData, Guid.Empty);
        }

        public static void DeserializeFlatFromFile(string FileName, SetObjectData SetObjectData, Guid Key) {
            RecurSerializable_BinaryFormatter bf = new RecurSerializable_BinaryFormatter();
            using (FileStream fs = File.OpenRead(FileName))
                bf.Read(fs, Key);
            SetObjectData(Root, bf, bf);
        }

        public static byte[] SerializeFlatToMem(GetObjectData GetObjectData) {
            RecurSerializable_BinaryFormatter bf = Flat(GetObjectData);
            using (MemoryStream ms = new MemoryStream()) {
                bf.Write(ms, Guid.Empty);
                return ms.ToArray();
            }
        }

        public static void DeserializeFlatFromMem(byte[] Data, SetObjectData SetObjectData) {
            RecurSerializable_BinaryFormatter bf = new RecurSerializable_BinaryFormatter();
            using (MemoryStream ms = new MemoryStream(Data))
                bf.Read(ms, Guid.Empty);
            SetObjectData(Root, bf, bf);
        }

        public static void DeserializeFlatFromBase64(string Data, SetObjectData SetObjectData) {
            DeserializeFlatFromMem(Convert.FromBase64String(Data), SetObjectData);
        }

        #endregion

        #region objects

        public static void SerializeToFile(string FileName, object Obj) {
            SerializeFlatToFile(FileName, (prefix, info, context) => info.AddValue(prefix, Obj));
        }

        /// <summary>
        /// Reads the object written by <see cref="SerializeToFile"/>, or by
        /// <see cref="SerializeFlatToFile(string, GetObjectData)"/> of an object's GetObjectData;
        /// null if the file holds none.
        /// </summary>
        public static object DeserializeFromFile(string FileName) {
            object obj = null;
            DeserializeFlatFromFile(FileName, (prefix, info, context) => {
                obj = info.GetValue(prefix, typeof(object));
                Type t = obj == null ? info.GetValue<Type>(RootType) : null;
                if (t != null) {
                    obj = RecurType.Instantiate(t);
                    ((IRecurSerializable)obj).SetObjectData(prefix, info, context);
                }
            });
            return obj;
        }

        public static byte[] SerializeToMem(object Obj) {
            return SerializeFlatToMem((prefix, info, context) => info.AddValue(prefix, Obj));
        }

        public static object DeserializeFromMem(byte[] Data) {
            object obj = null;
            DeserializeFlatFromMem(Data, (prefix, info, context) => { obj = info.GetValue(prefix, typeof(object)); });
            return obj;
        }

        public static string SerializeToBase64(object Obj) {
            return Convert.ToBase64String(SerializeToMem(Obj));
        }

        public static object DeserializeFromBase64(string Data) {
            return DeserializeFromMem(Convert.FromBase64String(Data));
        }

        /// <summary>
        /// Copies the state of <paramref name="From"/> into <paramref name="To"/> through a written
        /// copy, so the two share no arrays or nested objects afterwards.
        /// </summary>
        public static void Copy(IRecurSerializable From, IRecurSerializable To) {
            DeserializeFlatFromMem(SerializeFlatToMem(From.GetObjectData), To.SetObjectData);
        }

        #endregion
    }
}
