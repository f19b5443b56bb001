using System;
using System.Linq;
using Basics;

namespace Numerics
{
    /// <summary>Numeric extensions of arrays and numbers: statistics, sums, element-wise arithmetic and rounding.</summary>
    public static class ClassExtensions
    {
        #region Statistics

        /// <summary>Statistics of the values; null counts as no values.</summary>
        public static ArrayStatistics Statistics(this double[] a)
        {
            return new ArrayStatistics(a);
        }

        /// <summary>Statistics of the values that Selector takes from the elements; null counts as no elements.</summary>
        public static ArrayStatistics Statistics<T>(this T[] a, Func<T, double> Selector)
        {
            return new ArrayStatistics(a == null ? new double[0] : a.Select(Selector));
        }

        /// <summary>Statistics of each array, under the same keys.</summary>
        public static ArrayOfAnyType<K, ArrayStatistics> Statistics<K>(this ArrayOfAnyType<K, double[]> a)
        {
            if (a == null) return new ArrayOfAnyType<K, ArrayStatistics>();
            return new ArrayOfAnyType<K, ArrayStatistics>(a.ToIndexArray(), a.ToObjectArray().Select(dax => new ArrayStatistics(dax)).ToArray());
        }

        /// <summary>Pooled statistics of all the values behind the given statistics, see <see cref="ArrayStatistics.Pool"/>.</summary>
        public static ArrayStatistics Merge(this ArrayStatistics[] a)
        {
            return ArrayStatistics.Pool(a);
        }

        /// <summary>Arithmetic mean; NaN for no values.</summary>
        public static double Average(this double[] a)
        {
            return a.LengthSafe() > 0 ? a.Sum() / a.Length : double.NaN;
        }

        /// <summary>
        /// Mean of the values from Index - Left to Index + Right, the part of that window inside the
        /// array; NaN when no value of the window lies inside.
        /// </summary>
        public static double Average(this double[] a, int Index, int Left, int Right)
        {
            int first = Math.Max(0, Index - Left), last = Math.Min(a.LengthSafe() - 1, Index + Right);
            if (last < first) return double.NaN;
            double sum = 0;
            for (int i = first; i <= last; i++) sum += a[i];
            return sum / (last - first + 1);
        }

        /// <summary>Sum of the values; 0 for no values.</summary>
        public static double ToSum(this double[] a)
        {
            return a == null ? 0 : a.Sum();
        }

        /// <summary>Euclidean norm, the square root of the sum of squares.</summary>
        public static double NormSqrt(this double[] a)
        {
            return a == null ? 0 : Math.Sqrt(a.Sum(dx => dx * dx));
        }

        #endregion Statistics

        #region Element-wise arithmetic

        /// <summary>New array of the values times Factor.</summary>
        public static double[] Scale(this double[] a, double Factor)
        {
            return a == null ? null : a.Select(dx => dx * Factor).ToArray();
        }

        /// <summary>New array of the element-wise sums; a null array counts as zeros of the other's length.</summary>
        public static double[] Add(this double[] a, double[] b)
        {
            if (a == null) return b == null ? null : (double[])b.Clone();
            if (b == null) return (double[])a.Clone();
            if (a.Length != b.Length) throw new ArgumentException("ClassExtensions.Add: Array length mismatch, " + a.Length + " and " + b.Length + ".");
            return a.Select((dx, ix) => dx + b[ix]).ToArray();
        }

        /// <summary>New array of the element-wise differences a - b.</summary>
        public static double[] Subtract(this double[] a, double[] b)
        {
            if (a == null || b == null) throw new ArgumentNullException(a == null ? "a" : "b");
            if (a.Length != b.Length) throw new ArgumentException("ClassExtensions.Subtract: Array length mismatch, " + a.Length + " and " + b.Length + ".");
            return a.Select((dx, ix) => dx - b[ix]).ToArray();
        }

        #endregion Element-wise arithmetic

        #region Numbers

        /// <summary>Smallest and largest value; int.MaxValue and int.MinValue for no values.</summary>
        public static void MinMax(this int[] a, out int Min, out int Max)
        {
            Min = int.MaxValue; Max = int.MinValue;
            if (a == null) return;
            foreach (int ix in a) { Min = Math.Min(Min, ix); Max = Math.Max(Max, ix); }
        }

        /// <summary>
        /// The value rounded to a "round" number: of the steps times the value's power of ten, the
        /// one nearest to the value. For example with the steps 1, 2, 5, 10: 0.037 gives 0.05 and
        /// 1340 gives 1000. Zero, NaN and infinity stay as they are.
        /// </summary>
        /// <param name="Steps">Mantissas between 0 and 10 that a rounded value may have, for example 0, 0.2, 0.5, 1, 1.5, 2, 3, 5, 7.</param>
        public static double RoundSmart(this double Value, params double[] Steps)
        {
            if (Value == 0 || double.IsNaN(Value) || double.IsInfinity(Value) || Steps.LengthSafe() == 0) return Value;
            double abs = Math.Abs(Value);
            double decade = Math.Pow(10, Math.Floor(Math.Log10(abs)));
            double best = double.NaN, dist = double.PositiveInfinity;
            // The steps are tried in this decade and the next, so that 9.6 can round up to 10.
            foreach (double factor in new[] { decade, 10 * decade })
                foreach (double step in Steps)
                {
                    double candidate = step * factor;
                    if (candidate <= 0) continue;
                    double d = Math.Abs(candidate - abs);
                    if (d < dist) { dist = d; best = candidate; }
                }
            return double.IsNaN(best) ? Value : Math.Sign(Value) * best;
        }

        #endregion Numbers

        #region Functions

        /// <summary>Texts "name = value" of the function's parameters; empty when the function has no parameter list.</summary>
        public static string[] ToDoubleUnitString(this IDifferentiableScalarFunction Function)
        {
            IParameterizedObject parameterized = Function as IParameterizedObject;
            return parameterized == null ? new string[0] : parameterized.ToDoubleUnitString(true, true);
        }

        #endregion Functions
    }
}
