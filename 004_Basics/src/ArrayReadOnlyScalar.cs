namespace Basics {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// A read-only view of an array: its elements can be read but not replaced. The array is copied
    /// on construction, and <c>~</c> hands out a new copy, which can be changed and converted back.
    /// </summary>
    public class ArrayReadOnlyScalar<T> : IEnumerable<T> {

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

        /// <summary>
        /// Gets a copy of the elements as an array.
        /// </summary>
        public static T[] operator ~(ArrayReadOnlyScalar<T> a) {
            return a == null ? null : a.Array_.Clone() as T[];
        }

        public static explicit operator ArrayReadOnlyScalar<T>(T[] Array) {
            return Array == null ? null : new ArrayReadOnlyScalar<T>(Array);
        }

        public IEnumerator<T> GetEnumerator() {
            return ((IEnumerable<T>)Array_).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return Array_.GetEnumerator();
        }
    }
}
