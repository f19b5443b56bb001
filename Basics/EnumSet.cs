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

        public EnumSet(params T[] Items) {
            AddRange(Items);
        }

        /// <summary>
        /// Adds the values that are not in the set yet.
        /// </summary>
        public void AddRange(IEnumerable<T> Items) {
            if (Items != null)
                foreach (T t in Items)
                    Add(t);
        }

        public void AddRange(params T[] Items) {
            AddRange((IEnumerable<T>)Items);
        }

        /// <summary>
        /// Replaces the content by <paramref name="Items"/>; null empties the set.
        /// </summary>
        public void Assign(IEnumerable<T> Items) {
            Items_.Clear();
            AddRange(Items);
        }

        /// <summary>
        /// True if every one of <paramref name="Items"/> is in the set.
        /// </summary>
        public bool ContainsAll(params T[] Items) {
            if (Items != null)
                foreach (T t in Items)
                    if (!Contains(t))
                        return false;
            return true;
        }

        /// <summary>
        /// Removes each of <paramref name="Items"/> that is in the set and adds each that is not;
        /// without arguments, all values of the enumeration are inverted.
        /// </summary>
        public void Invert(params T[] Items) {
            if (Items == null || Items.Length == 0)
                Items = (T[])Enum.GetValues(typeof(T));
            foreach (T t in Items) {
                if (Contains(t))
                    Remove(t);
                else
                    Add(t);
            }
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

        public T[] ToArray() {
            return Items_.ToArray();
        }

        public EnumSet<T> Clone() {
            return new EnumSet<T>(Items_.ToArray());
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
