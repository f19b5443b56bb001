/*
 * A closed numeric range keeps its two ends in the type given and hands them out either as T or,
 * through the IRangeScalar members, as doubles converted with the invariant culture. Width,
 * ordering and the double copy all work on those doubles, so ranges of different element types can
 * be compared. Serialization writes the two ends under the prefix with "_0" and "_1" appended, and
 * reading fills the same fields back in.
 */
namespace Basics {
    using System;

    /// <summary>
    /// A closed range [Min, Max] of values of a numeric type (int, float, double).
    /// </summary>
    public class RangeScalar<T> : IRangeScalar, IRecurSerializable, ICloneable, IComparable where T : struct, IComparable, IConvertible {

        private T Min_;
        private T Max_;

        protected RangeScalar() {
        }

        public RangeScalar(T Min, T Max) {
            Min_ = Min;
            Max_ = Max;
        }

        public T Min {
            get { return Min_; }
        }

        public T Max {
            get { return Max_; }
        }

        private static double ToDouble(T Value) {
            return Value.ToDouble(System.Globalization.CultureInfo.InvariantCulture);
        }

        double IRangeScalar.Min {
            get { return ToDouble(Min_); }
        }

        double IRangeScalar.Max {
            get { return ToDouble(Max_); }
        }

        /// <summary>
        /// For an int range [2, 5] this gives 3.0.
        /// </summary>
        public double Width {
            get { return ToDouble(Max_) - ToDouble(Min_); }
        }

        /// <summary>
        /// True if Min equals Max.
        /// </summary>
        public bool IsSinglePoint {
            // Double.CompareTo treats two NaN values as equal, so the all-NaN range counts as a
            // single point.
            get { return Min_.CompareTo(Max_) == 0; }
        }

        /// <summary>
        /// Gets the same range as a double range.
        /// </summary>
        public RangeScalar ToRangeScalar() {
            return new RangeScalar(ToDouble(Min_), ToDouble(Max_));
        }

        public virtual object Clone() {
            return new RangeScalar<T>(Min_, Max_);
        }

        /// <summary>
        /// Orders ranges by their lower end, then by their upper end; null sorts first.
        /// </summary>
        public int CompareTo(object Obj) {
            if (Obj == null)
                return 1;
            IRangeScalar r = Obj as IRangeScalar;
            if (r == null)
                throw new ArgumentException("RangeScalar.CompareTo: " + Obj.GetType().Name + " is not a range.");
            // Going through the interface compares as doubles, so an int range [0, 1] sorts before
            // a double range [0, 2].
            IRangeScalar t = this;
            int c = t.Min.CompareTo(r.Min);
            return c != 0 ? c : t.Max.CompareTo(r.Max);
        }

        public override string ToString() {
            return "[" + Min_.ToString() + ", " + Max_.ToString() + "]";
        }

        #region IRecurSerializable Members

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            info.AddValue(prefix + "0", Min_);
            info.AddValue(prefix + "1", Max_);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            // The formatter's GetValue converts stored numbers to the requested type, so ends
            // written as int can be read into a double range.
            Min_ = (T)info.GetValue(prefix + "0", typeof(T));
            Max_ = (T)info.GetValue(prefix + "1", typeof(T));
        }

        #endregion
    }
}
