using System;
using System.Collections.Generic;
using System.Linq;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Statistics of an array of values: number, minimum, maximum, mean, mean of absolute values
    /// and standard deviation. NaN values take part like any other, so one NaN makes the mean, minimum and maximum NaN.
    /// </summary>
    public class ArrayStatistics : IRecurSerializable, ICloneable
    {
        private const int ClassVersion = 0;

        /// <summary>Number of values.</summary>
        public int Length { get; private set; }

        /// <summary>Sum of the values.</summary>
        public double Sum { get; private set; }

        /// <summary>Smallest value; NaN for no values.</summary>
        public double Min { get; private set; }

        /// <summary>Largest value; NaN for no values.</summary>
        public double Max { get; private set; }

        /// <summary>Arithmetic mean; NaN for no values. Settable for means corrected afterwards, for example by a scan correction factor.</summary>
        public double Ave { get; set; }

        /// <summary>Mean of the absolute values; NaN for no values.</summary>
        public double AbsAve { get; private set; }

        /// <summary>Sample standard deviation (n - 1 in the denominator); 0 for one value, NaN for none.</summary>
        public double StdDev { get; private set; }

        /// <summary>Range from <see cref="Min"/> to <see cref="Max"/>.</summary>
        public RangeScalar Range { get { return new RangeScalar(Min, Max); } }

        /// <summary>Statistics of no values; used when reading serialized data.</summary>
        public ArrayStatistics() : this(new double[0]) { }

        /// <summary>Statistics of the given values; null counts as no values.</summary>
        public ArrayStatistics(IEnumerable<double> Values)
        {
            int n = 0;
            double sum = 0, abssum = 0, min = double.PositiveInfinity, max = double.NegativeInfinity;
            var values = new List<double>();
            if (Values != null)
                foreach (double v in Values)
                {
                    values.Add(v);
                    sum += v; abssum += Math.Abs(v);
                    min = Math.Min(min, v); max = Math.Max(max, v);
                    n++;
                }
            Length = n;
            Sum = sum;
            Min = n > 0 ? min : double.NaN;
            Max = n > 0 ? max : double.NaN;
            Ave = n > 0 ? sum / n : double.NaN;
            AbsAve = n > 0 ? abssum / n : double.NaN;
            if (n == 0) StdDev = double.NaN;
            else if (n == 1) StdDev = 0;
            else
            {
                // Two pass form: squared deviations from the mean, without the cancellation of sum(v^2) - n ave^2.
                double ss = 0;
                foreach (double v in values) ss += (v - Ave) * (v - Ave);
                StdDev = Math.Sqrt(ss / (n - 1));
            }
        }

        /// <summary>
        /// Pooled statistics of several sets of values, as if all values formed one set. The
        /// spread combines the spread within each set and that of the set means around the pooled
        /// mean.
        /// </summary>
        internal static ArrayStatistics Pool(ArrayStatistics[] Parts)
        {
            var result = new ArrayStatistics();
            var parts = (Parts ?? new ArrayStatistics[0]).Where(px => px != null && px.Length > 0).ToArray();
            int n = parts.Sum(px => px.Length);
            if (n == 0) return result;
            result.Length = n;
            result.Sum = parts.Sum(px => px.Ave * px.Length);
            result.Ave = result.Sum / n;
            result.AbsAve = parts.Sum(px => px.AbsAve * px.Length) / n;
            result.Min = parts.Min(px => px.Min);
            result.Max = parts.Max(px => px.Max);
            double ss = parts.Sum(px => (px.Length - 1) * px.StdDev * px.StdDev + px.Length * (px.Ave - result.Ave) * (px.Ave - result.Ave));
            result.StdDev = n > 1 ? Math.Sqrt(ss / (n - 1)) : 0;
            return result;
        }

        public ArrayStatistics(ArrayStatistics From)
        {
            Length = From.Length; Sum = From.Sum; Min = From.Min; Max = From.Max;
            Ave = From.Ave; AbsAve = From.AbsAve; StdDev = From.StdDev;
        }

        #region IRecurSerializable interface

        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            info.AddValue(prefix + 0.ToString(), ClassVersion);
            info.AddValue(prefix + 1.ToString(), Length);
            info.AddValue(prefix + 2.ToString(), Sum);
            info.AddValue(prefix + 3.ToString(), Min);
            info.AddValue(prefix + 4.ToString(), Max);
            info.AddValue(prefix + 5.ToString(), Ave);
            info.AddValue(prefix + 6.ToString(), AbsAve);
            info.AddValue(prefix + 7.ToString(), StdDev);
        }

        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            Length = info.GetInt32(prefix + 1.ToString());
            Sum = info.GetDouble(prefix + 2.ToString());
            Min = info.GetDouble(prefix + 3.ToString());
            Max = info.GetDouble(prefix + 4.ToString());
            Ave = info.GetDouble(prefix + 5.ToString());
            AbsAve = info.GetDouble(prefix + 6.ToString());
            StdDev = info.GetDouble(prefix + 7.ToString());
        }

        #endregion IRecurSerializable interface

        public object Clone() { return new ArrayStatistics(this); }
    }
}
