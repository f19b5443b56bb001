namespace Basics {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// An ordered array of objects of type <typeparamref name="V"/>, each reached through its index of
    /// type <typeparamref name="K"/> (for example one range per color channel). Each index appears once;
    /// setting the object of an index that is not yet present appends it.
    /// </summary>
    public class ArrayOfAnyType<K, V> : IRecurSerializable, ICloneable {

        private List<K> Index_ = new List<K>();
        private List<V> Objects_ = new List<V>();

        public ArrayOfAnyType() {
        }

        /// <summary>
        /// Pairs each index with the object at the same position; the arrays must have equal length.
        /// </summary>
        public ArrayOfAnyType(K[] Index, V[] Objects) {
            Assign(Index, Objects);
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
            Index_.Clear();
            Objects_.Clear();
            for (int i = 0; i < Index.Length; i++)
                this[Index[i]] = Objects[i];
        }

        /// <summary>
        /// Gets the number of indices.
        /// </summary>
        public int Length {
            get { return Index_.Count; }
        }

        /// <summary>
        /// Gets the position of <paramref name="Index"/>, or -1.
        /// </summary>
        public int IndexOf(K Index) {
            return Index_.IndexOf(Index);
        }

        public bool Contains(K Index) {
            return Index_.IndexOf(Index) >= 0;
        }

        /// <summary>
        /// Gets the object of an index (the default value if the index is not present) or sets it,
        /// appending the index if it is not present.
        /// </summary>
        public V this[K Index] {
            get {
                int i = Index_.IndexOf(Index);
                return i < 0 ? default(V) : Objects_[i];
            }
            set {
                int i = Index_.IndexOf(Index);
                if (i < 0) {
                    Index_.Add(Index);
                    Objects_.Add(value);
                } else
                    Objects_[i] = value;
            }
        }

        public K[] ToIndexArray() {
            return Index_.ToArray();
        }

        public V[] ToObjectArray() {
            return Objects_.ToArray();
        }

        /// <summary>
        /// A copy holding the same indices and objects (the objects themselves are not copied).
        /// </summary>
        public virtual object Clone() {
            return new ArrayOfAnyType<K, V>(ToIndexArray(), ToObjectArray());
        }

        #region IRecurSerializable Members

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            info.AddValue(prefix + "0", ToIndexArray());
            info.AddValue(prefix + "1", ToObjectArray());
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            Assign(info.GetValue(prefix + "0", typeof(K[])) as K[], info.GetValue(prefix + "1", typeof(V[])) as V[]);
        }

        #endregion
    }
}
