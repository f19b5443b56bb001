namespace Basics {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// A read-only view of an array: its elements can be read but not replaced. It converts from
    /// and to an array by copying, and <c>~</c> also hands out a copy, which can be changed and
    /// converted back.
    /// </summary>
    /// <remarks>
    /// The serialization stores it as its array and hands it back as an array or as a read-only
    /// array, whichever the reader asks for.
    /// </remarks>
    public class ArrayReadOnlyScalar<T> : IReadOnlyList<T> {

        private readonly T[] Array_;

        public ArrayReadOnlyScalar(params T[] Array) {
            Array_ = Array == null ? new T[0] : Array.Clone() as T[];
        }

        public T this[int Index] {
            get { return Array_[Index]; }
        }

        public int Length {
            get { return Array_.Length; }
        }

        int IReadOnlyCollection<T>.Count {
            get { return Array_.Length; }
        }

        /// <summary>
        /// Gets a copy of the elements as an array.
        /// </summary>
        public static T[] operator ~(ArrayReadOnlyScalar<T> a) {
            return a == null ? null : a.Array_.Clone() as T[];
        }

        public static implicit operator ArrayReadOnlyScalar<T>(T[] Array) {
            return Array == null ? null : new ArrayReadOnlyScalar<T>(Array);
        }

        public static implicit operator T[](ArrayReadOnlyScalar<T> a) {
            return ~a;
        }

        public IEnumerator<T> GetEnumerator() {
            return ((IEnumerable<T>)Array_).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return Array_.GetEnumerator();
        }

    }
}
