namespace Basics {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A most-recently-used list: the object added last comes first, an object that is already
    /// present (see <see cref="IsSameObject"/>) moves to the front instead of appearing twice, and
    /// objects beyond <see cref="LengthMax"/> drop off the end.
    /// </summary>
    public class HistoryBuffer<T> {

        private readonly List<T> Objects_ = new List<T>();
        private int LengthMax_ = 16;

        /// <summary>
        /// Decides whether two objects are the same entry; by default Equals.
        /// </summary>
        public Func<T, T, bool> IsSameObject { get; set; }

        public HistoryBuffer() {
            IsSameObject = (o1, o2) => EqualityComparer<T>.Default.Equals(o1, o2);
        }

        /// <summary>
        /// Gets or sets the largest number of objects kept (at least 1); lowering it drops the
        /// oldest objects.
        /// </summary>
        public int LengthMax {
            get { return LengthMax_; }
            set {
                LengthMax_ = Math.Max(1, value);
                EnforceLengthMax();
            }
        }

        public int Length {
            get { return Objects_.Count; }
        }

        /// <summary>
        /// Gets the objects, newest first, or replaces them all (null empties the buffer; repeated
        /// objects and objects beyond LengthMax are dropped).
        /// </summary>
        public T[] Objects {
            get { return Objects_.ToArray(); }
            set {
                Objects_.Clear();
                if (value != null)
                    for (int i = 0; i < value.Length; i++)
                        if (IndexOf(value[i]) < 0)
                            Objects_.Add(value[i]);
                EnforceLengthMax();
            }
        }

        private int IndexOf(T Obj) {
            for (int i = 0; i < Objects_.Count; i++)
                if (IsSameObject(Objects_[i], Obj))
                    return i;
            return -1;
        }

        public bool Contains(T Obj) {
            return IndexOf(Obj) >= 0;
        }

        /// <summary>
        /// Puts <paramref name="Obj"/> in front; an earlier entry of the same object is removed.
        /// </summary>
        public void Add(T Obj) {
            int i = IndexOf(Obj);
            if (i >= 0)
                Objects_.RemoveAt(i);
            Objects_.Insert(0, Obj);
            EnforceLengthMax();
        }

        public void Clear() {
            Objects_.Clear();
        }

        private void EnforceLengthMax() {
            if (Objects_.Count > LengthMax_)
                Objects_.RemoveRange(LengthMax_, Objects_.Count - LengthMax_);
        }
    }
}
