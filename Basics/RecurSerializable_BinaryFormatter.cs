namespace Basics {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The store behind <see cref="RecurSerializable"/>: a flat table of named values that is written
    /// to and read from a stream with the .NET binary formatter. It is also the context handed
    /// through one serialization run.
    /// </summary>
    /// <remarks>
    /// <para>Values of framework types (numbers, strings, enumerations, arrays of them and other
    /// serializable types) are stored as they are. An <see cref="IRecurSerializable"/> value is
    /// stored as a mark with its type under its name, and writes its own values under the name
    /// followed by <see cref="Separator"/>. An array that may hold such values is stored as a mark
    /// with element type and length, and each element under the name, the separator and its
    /// index. A <see cref="Type"/> is stored as a <see cref="RecurType"/>.</para>
    /// <para>Type names are resolved through the type conversion table, so data written under a
    /// retired type name are read back as the type that replaces it. Where the retired type still
    /// exists and its successor implements <see cref="ITypeConversion{T}"/> for it, the data are
    /// read as the retired type and then copied into a new instance of the successor.</para>
    /// </remarks>
    public class RecurSerializable_BinaryFormatter : ISerializationInfo, IStreamingContext {

        /// <summary>
        /// Separates an object's name from the names of the values the object writes itself.
        /// </summary>
        public const string Separator = "#";

        /// <summary>
        /// Marks the beginning of every stream written by this formatter.
        /// </summary>
        private const string Signature = "Basics.RecurSerializable";

        private static readonly Dictionary<string, string> TypeConversionTable_ = new Dictionary<string, string>();

        private Dictionary<string, object> Values_ = new Dictionary<string, object>();

        /// <summary>
        /// The name under which each object was written, so an object written again is stored as a
        /// reference to the first place.
        /// </summary>
        private readonly Dictionary<object, string> Written_ = new Dictionary<object, string>(new ReferenceComparer());

        /// <summary>
        /// The objects read back so far, by name, so every reference to one place gives one instance.
        /// </summary>
        private readonly Dictionary<string, object> Restored_ = new Dictionary<string, object>();

        private sealed class ReferenceComparer : IEqualityComparer<object> {
            bool IEqualityComparer<object>.Equals(object x, object y) {
                return ReferenceEquals(x, y);
            }
            int IEqualityComparer<object>.GetHashCode(object obj) {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }

        #region marks

        [Serializable]
        private sealed class ObjectMark {
            public string TypeName;
        }

        [Serializable]
        private sealed class ReferenceMark {
            public string Name;
        }

        [Serializable]
        private sealed class ArrayMark {
            public string ElementTypeName;
            public int Length;
        }

        #endregion

        #region type conversion table

        /// <summary>
        /// Registers that data written under the type <paramref name="AssemblyQualifiedNameOld"/>
        /// are read back as the type <paramref name="AssemblyQualifiedNameNew"/>. Assembly versions
        /// are ignored on both sides.
        /// </summary>
        public static void TypeConversionTable_Add(string AssemblyQualifiedNameOld, string AssemblyQualifiedNameNew) {
            lock (TypeConversionTable_)
                TypeConversionTable_[WithoutVersion(AssemblyQualifiedNameOld)] = AssemblyQualifiedNameNew;
        }

        private static string WithoutVersion(string TypeName) {
            return Regex.Replace(TypeName, @",\s*(Version|Culture|PublicKeyToken)=[^,\]]*", string.Empty);
        }

        private static string Converted(string TypeName) {
            string tnNew;
            lock (TypeConversionTable_)
                return TypeConversionTable_.TryGetValue(WithoutVersion(TypeName), out tnNew) ? tnNew : null;
        }

        /// <summary>
        /// Gets the type of an assembly-qualified name, its successor where the name is retired;
        /// null if no loaded or loadable assembly holds it.
        /// </summary>
        internal static Type ResolveType(string TypeName) {
            if (TypeName == null)
                return null;
            return ResolveTypeAsWritten(Converted(TypeName) ?? TypeName);
        }

        /// <summary>
        /// Gets the type of an assembly-qualified name without regard to versions; the conversion
        /// table is not applied.
        /// </summary>
        private static Type ResolveTypeAsWritten(string TypeName) {
            try {
                return Type.GetType(TypeName, AssemblyResolve, TypeResolve, false);
            } catch (Exception) {
                return null;
            }
        }

        private static Assembly AssemblyResolve(AssemblyName an) {
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(ax => ax.GetName().Name == an.Name);
            if (asm != null)
                return asm;
            try {
                return Assembly.Load(an.Name);
            } catch (Exception) {
                return null;
            }
        }

        private static Type TypeResolve(Assembly asm, string TypeName, bool IgnoreCase) {
            if (asm != null)
                return asm.GetType(TypeName, false, IgnoreCase);
            Type t = Type.GetType(TypeName, false, IgnoreCase);
            if (t != null)
                return t;
            foreach (Assembly ax in AppDomain.CurrentDomain.GetAssemblies()) {
                t = ax.GetType(TypeName, false, IgnoreCase);
                if (t != null)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Lets the binary formatter read framework-serialized values through the conversion table
        /// and without regard to assembly versions.
        /// </summary>
        private sealed class ConversionBinder : SerializationBinder {
            public override Type BindToType(string assemblyName, string typeName) {
                return ResolveType(typeName + ", " + assemblyName);
            }
        }

        #endregion

        #region stream

        private static BinaryFormatter Formatter() {
            BinaryFormatter bf = new BinaryFormatter();
            bf.AssemblyFormat = FormatterAssemblyStyle.Simple;
            bf.Binder = new ConversionBinder();
            return bf;
        }

        /// <summary>
        /// Writes the signature, the key and the table of values.
        /// </summary>
        internal void Write(Stream Stream, Guid Key) {
            using (BinaryWriter bw = new BinaryWriter(Stream, Encoding.UTF8, true)) {
                bw.Write(Signature);
                bw.Write(Key.ToByteArray());
            }
            Formatter().Serialize(Stream, Values_);
        }

        /// <summary>
        /// Reads a table of values written by <see cref="Write"/> with the same key; a stream of
        /// another kind or key is refused with a <see cref="SerializationException"/>.
        /// </summary>
        internal void Read(Stream Stream, Guid Key) {
            using (BinaryReader br = new BinaryReader(Stream, Encoding.UTF8, true)) {
                string sig;
                try {
                    sig = br.ReadString();
                } catch (Exception ex) {
                    throw new SerializationException("RecurSerializable_BinaryFormatter.Read: Stream holds no serialized data.", ex);
                }
                if (sig != Signature)
                    throw new SerializationException("RecurSerializable_BinaryFormatter.Read: Stream holds no serialized data.");
                if (new Guid(br.ReadBytes(16)) != Key)
                    throw new SerializationException("RecurSerializable_BinaryFormatter.Read: Data were written with another key.");
            }
            Values_ = Formatter().Deserialize(Stream) as Dictionary<string, object>;
            if (Values_ == null)
                throw new SerializationException("RecurSerializable_BinaryFormatter.Read: Stream holds no table of values.");
        }

        #endregion

        #region ISerializationInfo Members

        public void AddValue(string name, object value) {
            Values_[name] = Store(name, value);
        }

        public object GetValue(string name, Type type) {
            object v;
            if (!Values_.TryGetValue(name, out v))
                return null;
            return Restore(name, v, type);
        }

        public T GetValue<T>(string name) {
            object v = GetValue(name, typeof(T));
            return v is T ? (T)v : default(T);
        }

        public bool GetBoolean(string name) {
            return (bool)GetRequired(name, typeof(bool));
        }

        public int GetInt32(string name) {
            return (int)GetRequired(name, typeof(int));
        }

        public long GetInt64(string name) {
            return (long)GetRequired(name, typeof(long));
        }

        public float GetSingle(string name) {
            return (float)GetRequired(name, typeof(float));
        }

        public double GetDouble(string name) {
            return (double)GetRequired(name, typeof(double));
        }

        public string GetString(string name) {
            return (string)GetRequired(name, typeof(string));
        }

        private object GetRequired(string name, Type type) {
            object v;
            if (!Values_.TryGetValue(name, out v))
                throw new SerializationException("RecurSerializable_BinaryFormatter: No value stored under '" + name + "'.");
            object r = Restore(name, v, type);
            if (r == null && type.IsValueType)
                throw new SerializationException("RecurSerializable_BinaryFormatter: Value stored under '" + name + "' is null, " + type.Name + " expected.");
            if (r != null && !type.IsInstanceOfType(r))
                throw new SerializationException("RecurSerializable_BinaryFormatter: Value stored under '" + name + "' is a " + r.GetType().Name + ", " + type.Name + " expected.");
            return r;
        }

        #endregion

        #region store and restore

        /// <summary>
        /// True for values the binary formatter stores as they are, arrays of such values included.
        /// </summary>
        private static bool IsPlain(Type t) {
            if (t.IsArray)
                return IsPlain(t.GetElementType());
            if (t == typeof(object) || typeof(Type).IsAssignableFrom(t) || typeof(IRecurSerializable).IsAssignableFrom(t))
                return false;
            if (t.IsInterface || t.IsAbstract)
                return false;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsSerializable;
        }

        private object Store(string name, object value) {
            if (value == null)
                return null;
            Type t = value.GetType();
            if (value is Type)
                return new RecurType(value as Type);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ArrayReadOnlyScalar<>)) {
                // A read-only array is stored as its array.
                List<object> l = new List<object>();
                foreach (object o in (value as System.Collections.IEnumerable))
                    l.Add(o);
                Array a = Array.CreateInstance(t.GetGenericArguments()[0], l.Count);
                for (int i = 0; i < l.Count; i++)
                    a.SetValue(l[i], i);
                return Store(name, a);
            }
            if (value is IRecurSerializable) {
                string first;
                if (Written_.TryGetValue(value, out first)) {
                    ReferenceMark rm = new ReferenceMark();
                    rm.Name = first;
                    return rm;
                }
                Written_[value] = name;
                ObjectMark om = new ObjectMark();
                om.TypeName = t.AssemblyQualifiedName;
                (value as IRecurSerializable).GetObjectData(name + Separator, this, this);
                return om;
            }
            if (t.IsArray && !IsPlain(t)) {
                Array a = value as Array;
                if (a.Rank != 1)
                    throw new SerializationException("RecurSerializable_BinaryFormatter.AddValue: '" + name + "' is a multi-dimensional array of " + t.GetElementType().Name + ", which cannot be serialized.");
                ArrayMark am = new ArrayMark();
                am.ElementTypeName = t.GetElementType().AssemblyQualifiedName;
                am.Length = a.Length;
                for (int i = 0; i < a.Length; i++)
                    AddValue(name + Separator + i.ToString(CultureInfo.InvariantCulture), a.GetValue(i));
                return am;
            }
            if (IsPlain(t))
                return value;
            throw new SerializationException("RecurSerializable_BinaryFormatter.AddValue: '" + name + "' is a " + t.FullName + ", which is neither IRecurSerializable nor serializable.");
        }

        private object Restore(string name, object v, Type type) {
            if (v is ObjectMark)
                return ConvertTo(RestoreObject(name, (v as ObjectMark).TypeName), type);
            if (v is ReferenceMark)
                return GetValue((v as ReferenceMark).Name, type);
            if (v is ArrayMark) {
                ArrayMark am = v as ArrayMark;
                Type tElem = ResolveType(am.ElementTypeName);
                if (type != null && type.IsArray && (tElem == null || !type.GetElementType().IsAssignableFrom(tElem)))
                    tElem = type.GetElementType();
                if (tElem == null)
                    tElem = typeof(object);
                Array a = Array.CreateInstance(tElem, am.Length);
                for (int i = 0; i < am.Length; i++) {
                    object e = GetValue(name + Separator + i.ToString(CultureInfo.InvariantCulture), tElem);
                    if (e == null || tElem.IsInstanceOfType(e))
                        a.SetValue(e, i);
                }
                return ConvertTo(a, type);
            }
            if (v is RecurType)
                return ConvertTo((v as RecurType).Type, type);
            return ConvertTo(v, type);
        }

        /// <summary>
        /// Makes the object of a mark and lets it read its values. A retired type name gives an
        /// object of the successor: read as the retired type and copied over where the successor
        /// converts from it, read directly as the successor otherwise.
        /// </summary>
        private object RestoreObject(string name, string TypeName) {
            object done;
            if (Restored_.TryGetValue(name, out done))
                return done;
            string prefix = name + Separator;
            Type tWritten = ResolveTypeAsWritten(TypeName);
            string tnNew = Converted(TypeName);
            Type tNew = tnNew == null ? null : ResolveTypeAsWritten(tnNew);
            if (tNew != null && tNew != tWritten) {
                Type tConversion = tWritten == null ? null : typeof(ITypeConversion<>).MakeGenericType(tWritten);
                if (tConversion != null && tConversion.IsAssignableFrom(tNew)) {
                    object oldObj = RecurType.Instantiate(tWritten);
                    Restored_[name] = oldObj;
                    (oldObj as IRecurSerializable).SetObjectData(prefix, this, this);
                    object newObj = RecurType.Instantiate(tNew);
                    tConversion.GetMethod("CopyFrom").Invoke(newObj, new object[] { oldObj });
                    Restored_[name] = newObj;
                    return newObj;
                }
                tWritten = tNew;
            }
            if (tWritten == null)
                throw new SerializationException("RecurSerializable_BinaryFormatter.GetValue: Type '" + TypeName + "' of '" + name + "' is unknown.");
            object obj = RecurType.Instantiate(tWritten);
            IRecurSerializable rs = obj as IRecurSerializable;
            if (rs == null)
                throw new SerializationException("RecurSerializable_BinaryFormatter.GetValue: Type '" + tWritten.FullName + "' of '" + name + "' is not IRecurSerializable.");
            Restored_[name] = obj;
            rs.SetObjectData(prefix, this, this);
            return obj;
        }

        /// <summary>
        /// Converts a stored value to the requested type where a conversion exists (numbers,
        /// enumerations, strings and arrays of them); otherwise the value is returned as it is.
        /// </summary>
        private static object ConvertTo(object v, Type type) {
            if (v == null || type == null || type.IsInstanceOfType(v))
                return v;
            Type tu = Nullable.GetUnderlyingType(type) ?? type;
            try {
                if (tu.IsEnum) {
                    if (v is string)
                        return Enum.Parse(tu, v as string);
                    if (v is IConvertible)
                        return Enum.ToObject(tu, System.Convert.ChangeType(v, Enum.GetUnderlyingType(tu), CultureInfo.InvariantCulture));
                }
                if ((tu.IsPrimitive || tu == typeof(string) || tu == typeof(decimal)) && (v is IConvertible))
                    return System.Convert.ChangeType(v, tu, CultureInfo.InvariantCulture);
                if (tu.IsGenericType && tu.GetGenericTypeDefinition() == typeof(ArrayReadOnlyScalar<>) && (v is Array)) {
                    object a = ConvertTo(v, tu.GetGenericArguments()[0].MakeArrayType());
                    return a is Array ? Activator.CreateInstance(tu, new object[] { a }) : v;
                }
                if (tu.IsArray && !(v is Array) && (v is System.Collections.IEnumerable) && !(v is string)) {
                    List<object> l = new List<object>();
                    foreach (object o in (v as System.Collections.IEnumerable))
                        l.Add(o);
                    return ConvertTo(l.ToArray(), tu);
                }
                if (tu.IsArray && (v is Array) && (v as Array).Rank == 1) {
                    Array va = v as Array;
                    Type te = tu.GetElementType();
                    Array a = Array.CreateInstance(te, va.Length);
                    for (int i = 0; i < va.Length; i++) {
                        object e = ConvertTo(va.GetValue(i), te);
                        if (e == null || te.IsInstanceOfType(e))
                            a.SetValue(e, i);
                        else
                            return v;
                    }
                    return a;
                }
            } catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException || ex is ArgumentException) {
                return v;
            }
            return v;
        }

        #endregion
    }
}
