namespace Basics {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// A set of values of the enumeration <typeparamref name="T"/>, kept in the order they were added.
    /// </summary>
    public class EnumSet<T> : IEnumerable<T>, IRecurSerializable, ICloneable where T : struct {

        private List<T> Items_ = new List<T>();

        public EnumSet() {
        }

        public EnumSet(IEnumerable<T> Items) {
            if (Items != null)
                foreach (T t in Items)
                    Add(t);
        }

        /// <summary>
        /// Adds the value unless it is in the set already.
        /// </summary>
        public void Add(T Item) {
            if (!Items_.Contains(Item))
                Items_.Add(Item);
        }

        public void Remove(T Item) {
            Items_.Remove(Item);
        }

        public bool Contains(T Item) {
            return Items_.Contains(Item);
        }

        public int Length {
            get { return Items_.Count; }
        }

        public T[] ToArray() {
            return Items_.ToArray();
        }

        public EnumSet<T> Clone() {
            return new EnumSet<T>(Items_);
        }

        object ICloneable.Clone() {
            return Clone();
        }

        public IEnumerator<T> GetEnumerator() {
            return Items_.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return Items_.GetEnumerator();
        }

        #region IRecurSerializable Members

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            info.AddValue(prefix + "_0", ToArray());
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            Items_.Clear();
            T[] items = info.GetValue(prefix + "_0", typeof(T[])) as T[];
            if (items != null)
                foreach (T t in items)
                    Add(t);
        }

        #endregion
    }
}
