namespace Basics {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// An ordered array of objects of type <typeparamref name="V"/>, each reached through its index of
    /// type <typeparamref name="K"/> (for example one range per color channel). Each index appears once;
    /// setting the object of an index that is not present appends it, and reading an index that is
    /// not present gives <see cref="Null"/>.
    /// </summary>
    public class ArrayOfAnyType<K, V> : IEnumerable<KeyValuePair<K, V>>, IRecurSerializable, ICloneable, IDisposable {

        private readonly List<K> Index_ = new List<K>();
        private readonly List<V> Objects_ = new List<V>();

        public ArrayOfAnyType() {
        }

        /// <summary>
        /// Pairs each index with the object at the same position; the arrays must have equal length.
        /// </summary>
        public ArrayOfAnyType(K[] Index, V[] Objects) {
            Assign(Index, Objects);
        }

        /// <summary>
        /// Gives every index the same object.
        /// </summary>
        public ArrayOfAnyType(K[] Index, V Obj) {
            if (Index != null)
                for (int i = 0; i < Index.Length; i++)
                    this[Index[i]] = Obj;
        }

        /// <summary>
        /// Takes alternating indices and objects: index, object, index, object, ...
        /// </summary>
        public ArrayOfAnyType(params object[] IndexObjectPairs) {
            if (IndexObjectPairs == null)
                return;
            if (IndexObjectPairs.Length % 2 != 0)
                throw new ArgumentException("ArrayOfAnyType: Index and object arguments must come in pairs, " + IndexObjectPairs.Length + " arguments given.");
            for (int i = 0; i < IndexObjectPairs.Length; i += 2)
                this[(K)IndexObjectPairs[i]] = (V)IndexObjectPairs[i + 1];
        }

        /// <summary>
        /// Gets or sets the object given for indices that are not present; default(V) until set.
        /// </summary>
        public V Null { get; set; }

        /// <summary>
        /// Gets or sets whether the content is fixed; changing a fixed array throws.
        /// </summary>
        public bool ReadOnly { get; set; }

        private void CheckWritable() {
            if (ReadOnly)
                throw new InvalidOperationException("ArrayOfAnyType: The array is read only.");
        }

        /// <summary>
        /// Replaces the content by the pairs of <paramref name="Index"/> and <paramref name="Objects"/>;
        /// a repeated index keeps its last object.
        /// </summary>
        public void Assign(K[] Index, V[] Objects) {
            if (Index == null)
                Index = new K[0];
            if (Objects == null)
                Objects = new V[0];
            if (Index.Length != Objects.Length)
                throw new ArgumentException("ArrayOfAnyType.Assign: Array size mismatch, index length = " + Index.Length + ", objects length = " + Objects.Length + ".");
            Clear();
            for (int i = 0; i < Index.Length; i++)
                this[Index[i]] = Objects[i];
        }

        /// <summary>
        /// Replaces the content by that of <paramref name="From"/> (the objects are shared); null empties it.
        /// </summary>
        public void Assign(ArrayOfAnyType<K, V> From) {
            if (From == null)
                Clear();
            else
                Assign(From.ToIndexArray(), From.ToObjectArray());
        }

        public void Clear() {
            CheckWritable();
            Index_.Clear();
            Objects_.Clear();
        }

        /// <summary>
        /// Gets the number of indices.
        /// </summary>
        public int Length {
            get { return Index_.Count; }
        }

        public bool Contains(K Index) {
            return Index_.IndexOf(Index) >= 0;
        }

        /// <summary>
        /// Gets the object of an index (<see cref="Null"/> if the index is not present) or sets it,
        /// appending the index if it is not present.
        /// </summary>
        public V this[K Index] {
            get {
                int i = Index_.IndexOf(Index);
                return i < 0 ? Null : Objects_[i];
            }
            set {
                CheckWritable();
                int i = Index_.IndexOf(Index);
                if (i < 0) {
                    Index_.Add(Index);
                    Objects_.Add(value);
                } else
                    Objects_[i] = value;
            }
        }

        /// <summary>
        /// Takes over the indices and objects of <paramref name="From"/> (see <see cref="Assign(ArrayOfAnyType{K, V})"/>).
        /// </summary>
        public void CopyFrom(ArrayOfAnyType<K, V> From) {
            Assign(From);
        }

        public K[] ToIndexArray() {
            return Index_.ToArray();
        }

        public V[] ToObjectArray() {
            return Objects_.ToArray();
        }

        /// <summary>
        /// Gets the objects of those of <paramref name="Index"/> that are present, in the order of
        /// <paramref name="Index"/>.
        /// </summary>
        public V[] ToObjectArray(K[] Index) {
            List<V> r = new List<V>();
            if (Index != null)
                foreach (K k in Index) {
                    int i = Index_.IndexOf(k);
                    if (i >= 0)
                        r.Add(Objects_[i]);
                }
            return r.ToArray();
        }

        /// <summary>
        /// A copy holding the same indices and objects (the objects themselves are not copied).
        /// </summary>
        public virtual object Clone() {
            ArrayOfAnyType<K, V> a = new ArrayOfAnyType<K, V>(ToIndexArray(), ToObjectArray());
            a.Null = Null;
            return a;
        }

        /// <summary>
        /// Disposes the objects that are disposable and empties the array.
        /// </summary>
        public void Dispose() {
            foreach (V v in Objects_)
                if (v is IDisposable)
                    (v as IDisposable).Dispose();
            Clear();
        }

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator() {
            for (int i = 0; i < Index_.Count; i++)
                yield return new KeyValuePair<K, V>(Index_[i], Objects_[i]);
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        #region IRecurSerializable Members

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            info.AddValue(prefix + "0", ToIndexArray());
            info.AddValue(prefix + "1", ToObjectArray());
            info.AddValue(prefix + "2", Null);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            Assign(info.GetValue(prefix + "0", typeof(K[])) as K[], info.GetValue(prefix + "1", typeof(V[])) as V[]);
            object n = info.GetValue(prefix + "2", typeof(V));
            Null = n is V ? (V)n : default(V);
        }

        #endregion
    }
}
