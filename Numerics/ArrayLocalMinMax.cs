using System;
using System.Collections.Generic;
using System.Linq;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Local minima and maxima of a sampled profile y(x), such as the dark beam lines of a picket
    /// fence film or the beams of a star shot. A sample is a local extremum when it is the
    /// smallest (largest) value within RegressionPointsLeft samples to its left and
    /// RegressionPointsRight samples to its right; its position is refined by a parabola fitted
    /// to that window. Extrema whose prominence is below MinMaxHeightCutoffRelative of the
    /// profile's value range are dropped.
    /// </summary>
    public class ArrayLocalMinMax : IRecurSerializable, ICloneable
    {
        private const int ClassVersion = 0;

        /// <summary>How detected extrema are consolidated.</summary>
        public enum ConsolidationModes
        {
            /// <summary>Only the prominence cutoff removes extrema.</summary>
            CutoffOnly = 0,
        }

        /// <summary>Position and value of one extremum.</summary>
        public class MinMaxData
        {
            /// <summary>Refined position of the extremum.</summary>
            public double x;

            /// <summary>Value at the refined position.</summary>
            public double y;

            /// <summary>Index of the sample at which the extremum was found.</summary>
            public int Index;

            public MinMaxData() { }

            public MinMaxData(double x, double y, int Index) { this.x = x; this.y = y; this.Index = Index; }
        }

        /// <summary>Positions of the samples.</summary>
        public double[] x { get; private set; }

        /// <summary>Values of the samples; NaN marks a missing sample.</summary>
        public double[] y { get; private set; }

        /// <summary>Samples left of an extremum that it must not exceed, and that the position fit uses.</summary>
        public int RegressionPointsLeft { get; private set; }

        /// <summary>Samples right of an extremum that it must not exceed, and that the position fit uses.</summary>
        public int RegressionPointsRight { get; private set; }

        public ConsolidationModes ConsolidationMode { get; private set; }

        /// <summary>Period of x for closed profiles (a circle around a star shot); null for open profiles.</summary>
        public IRangeScalar Period { get; private set; }

        /// <summary>Smallest prominence of a kept extremum, relative to the profile's value range.</summary>
        public double MinMaxHeightCutoffRelative { get; private set; }

        /// <summary>Local minima in ascending order of position.</summary>
        public MinMaxData[] MinData { get; private set; }

        /// <summary>Local maxima in ascending order of position.</summary>
        public MinMaxData[] MaxData { get; private set; }

        protected ArrayLocalMinMax()
        {
            x = new double[0]; y = new double[0]; MinData = new MinMaxData[0]; MaxData = new MinMaxData[0];
        }

        /// <summary>Finds the local minima and maxima of the profile y(x).</summary>
        /// <param name="x">Sample positions, ascending.</param>
        /// <param name="y">Sample values, as many as x; NaN values are never extrema.</param>
        /// <param name="RegressionPointsLeft">Window to the left of an extremum, at least 1.</param>
        /// <param name="RegressionPointsRight">Window to the right of an extremum, at least 1.</param>
        /// <param name="ConsolidationMode">How extrema are consolidated.</param>
        /// <param name="Period">Period of x for closed profiles, whose windows wrap around; null for open profiles, where no extremum lies closer to an end than its window.</param>
        /// <param name="MinMaxHeightCutoffRelative">Smallest prominence of a kept extremum relative to the value range, for example 0.2.</param>
        public ArrayLocalMinMax(double[] x, double[] y, int RegressionPointsLeft, int RegressionPointsRight, ConsolidationModes ConsolidationMode, IRangeScalar Period, double MinMaxHeightCutoffRelative)
        {
            if (x == null || y == null) throw new ArgumentNullException(x == null ? "x" : "y");
            if (x.Length != y.Length) throw new ArgumentException(GetType().Name + ".ctor: Array length mismatch, x.Length = " + x.Length + ", y.Length = " + y.Length + ".");
            this.x = (double[])x.Clone();
            this.y = (double[])y.Clone();
            this.RegressionPointsLeft = Math.Max(1, RegressionPointsLeft);
            this.RegressionPointsRight = Math.Max(1, RegressionPointsRight);
            this.ConsolidationMode = ConsolidationMode;
            this.Period = Period;
            this.MinMaxHeightCutoffRelative = MinMaxHeightCutoffRelative;
            MinData = Detect(-1);
            MaxData = Detect(1);
        }

        public ArrayLocalMinMax(ArrayLocalMinMax From)
        {
            x = (double[])From.x.Clone(); y = (double[])From.y.Clone();
            RegressionPointsLeft = From.RegressionPointsLeft; RegressionPointsRight = From.RegressionPointsRight;
            ConsolidationMode = From.ConsolidationMode;
            Period = From.Period == null ? null : new RangeScalar(From.Period.Min, From.Period.Max);
            MinMaxHeightCutoffRelative = From.MinMaxHeightCutoffRelative;
            MinData = From.MinData.Select(mx => new MinMaxData(mx.x, mx.y, mx.Index)).ToArray();
            MaxData = From.MaxData.Select(mx => new MinMaxData(mx.x, mx.y, mx.Index)).ToArray();
        }

        #region Detection

        private bool Periodic { get { return Period != null && Period.Max > Period.Min && !double.IsInfinity(Period.Max - Period.Min); } }

        /// <summary>Sample index i + k, wrapped for closed profiles; -1 outside an open profile.</summary>
        private int IndexAt(int i, int k)
        {
            int n = y.Length, j = i + k;
            if (Periodic) return ((j % n) + n) % n;
            return (j < 0 || j >= n) ? -1 : j;
        }

        /// <summary>Position of sample i + k, unwrapped by whole periods so that it continues the positions around sample i.</summary>
        private double PositionAt(int i, int k)
        {
            int j = IndexAt(i, k);
            if (!Periodic) return x[j];
            double period = Period.Max - Period.Min;
            return x[j] + Math.Floor((i + k) / (double)y.Length) * period;
        }

        /// <summary>Extrema of the sign s (-1 minima, +1 maxima): window test, prominence cutoff, parabola refinement.</summary>
        private MinMaxData[] Detect(int s)
        {
            int n = y.Length, L = RegressionPointsLeft, R = RegressionPointsRight;
            var result = new List<MinMaxData>();
            if (n < 3 || (!Periodic && n < L + R + 1)) return result.ToArray();
            double[] valid = y.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
            if (valid.Length == 0) return result.ToArray();
            double height = valid.Max() - valid.Min();
            int first = Periodic ? 0 : L, last = Periodic ? n - 1 : n - 1 - R;
            for (int i = first; i <= last; i++)
            {
                double yi = s * y[i];
                if (double.IsNaN(yi) || double.IsInfinity(yi)) continue;
                bool isExtremum = true;
                // Strict on the left, not strict on the right: of equal neighbours only the first is taken.
                for (int k = -L; k <= R && isExtremum; k++)
                {
                    if (k == 0) continue;
                    int j = IndexAt(i, k);
                    if (j < 0 || j == i) continue;
                    double yj = s * y[j];
                    if (double.IsNaN(yj)) continue;
                    if (k < 0 ? yj >= yi : yj > yi) isExtremum = false;
                }
                if (!isExtremum) continue;
                if (Prominence(i, s) < MinMaxHeightCutoffRelative * height) continue;
                result.Add(Refine(i, s));
            }
            return result.OrderBy(mx => mx.x).ToArray();
        }

        /// <summary>
        /// Prominence of the extremum at i: the smaller of the two rises (for a minimum) that must
        /// be crossed on the way to a more extreme sample, or to the end of an open profile.
        /// </summary>
        private double Prominence(int i, int s)
        {
            int n = y.Length;
            double yi = s * y[i];
            double[] rise = new double[2];
            for (int side = 0; side < 2; side++)
            {
                int step = side == 0 ? -1 : 1;
                double lowest = yi;
                for (int k = 1; k < n; k++)
                {
                    int j = IndexAt(i, step * k);
                    if (j < 0 || j == i) break;
                    double yj = s * y[j];
                    if (double.IsNaN(yj)) continue;
                    if (yj > yi) break;
                    lowest = Math.Min(lowest, yj);
                }
                rise[side] = yi - lowest;
            }
            return Math.Min(rise[0], rise[1]);
        }

        /// <summary>
        /// Extremum position from the vertex of a least squares parabola through the window around
        /// i, and the profile value there; the sample itself when the parabola has no vertex of the
        /// right kind inside the window.
        /// </summary>
        private MinMaxData Refine(int i, int s)
        {
            var px = new List<double>();
            var py = new List<double>();
            double xi = x[i];
            for (int k = -RegressionPointsLeft; k <= RegressionPointsRight; k++)
            {
                int j = IndexAt(i, k);
                if (j < 0 || double.IsNaN(y[j]) || double.IsInfinity(y[j])) continue;
                px.Add(PositionAt(i, k) - xi);
                py.Add(y[j]);
            }
            double xr = xi, yr = y[i];
            if (px.Count >= 3)
            {
                try
                {
                    double[] c = new Polynomial(px.ToArray(), py.ToArray(), 2).Coeff;
                    // A minimum needs a parabola open upwards (s = -1, c2 > 0), a maximum one open downwards.
                    if (-s * c[2] > 0)
                    {
                        double xv = -c[1] / (2 * c[2]);
                        if (xv >= px.Min() && xv <= px.Max())
                        {
                            xr = xi + xv;
                            // The value is the profile's own, interpolated linearly at the new position:
                            // over a wide window the parabola's vertex misses the depth of a narrow dip.
                            int k = xv >= 0 ? 1 : -1;
                            int j = IndexAt(i, k);
                            double dk = j < 0 ? 0 : PositionAt(i, k) - xi;
                            if (j >= 0 && dk != 0 && !double.IsNaN(y[j])) yr = y[i] + (y[j] - y[i]) * xv / dk;
                        }
                    }
                }
                catch (ArithmeticException) { }
            }
            if (Periodic)
            {
                double period = Period.Max - Period.Min;
                xr = Period.Min + (((xr - Period.Min) % period) + period) % period;
            }
            return new MinMaxData(xr, yr, i);
        }

        #endregion Detection

        #region Normalized profiles

        /// <summary>Value range of the samples, NaN left out.</summary>
        private void ValueRange(out double min, out double max)
        {
            double[] valid = y.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
            min = valid.Length > 0 ? valid.Min() : double.NaN;
            max = valid.Length > 0 ? valid.Max() : double.NaN;
        }

        /// <summary>The profile scaled to 0 at its smallest and 1 at its largest value.</summary>
        public double[] y_normalized
        {
            get
            {
                double min, max;
                ValueRange(out min, out max);
                return y.Select(v => (v - min) / (max - min)).ToArray();
            }
        }

        /// <summary>
        /// The profile scaled to 0 at the mean of its minima and 1 at the mean of its maxima, and
        /// cut to 0 to 1; without minima (maxima) the smallest (largest) value takes their place.
        /// </summary>
        public double[] y_truncated
        {
            get
            {
                double min, max;
                ValueRange(out min, out max);
                double lo = MinData.Length > 0 ? MinData.Average(mx => mx.y) : min;
                double hi = MaxData.Length > 0 ? MaxData.Average(mx => mx.y) : max;
                return y.Select(v => Math.Max(0, Math.Min(1, (v - lo) / (hi - lo)))).ToArray();
            }
        }

        /// <summary>
        /// The profile scaled between its lower envelope, interpolated linearly through the minima,
        /// and its upper envelope through the maxima, and cut to 0 to 1: every minimum lies at 0
        /// and every maximum at 1.
        /// </summary>
        public double[] y_equalized
        {
            get
            {
                double min, max;
                ValueRange(out min, out max);
                double[] result = new double[y.Length];
                for (int i = 0; i < y.Length; i++)
                {
                    double lo = Envelope(MinData, x[i], min), hi = Envelope(MaxData, x[i], max);
                    result[i] = Math.Max(0, Math.Min(1, (y[i] - lo) / (hi - lo)));
                    if (double.IsNaN(y[i])) result[i] = double.NaN;
                }
                return result;
            }
        }

        /// <summary>Linear interpolation through the extrema at position xp, constant beyond the first and last; Default without extrema.</summary>
        private static double Envelope(MinMaxData[] Data, double xp, double Default)
        {
            if (Data.Length == 0) return Default;
            if (xp <= Data[0].x) return Data[0].y;
            for (int k = 1; k < Data.Length; k++)
                if (xp <= Data[k].x)
                    return Data[k - 1].y + (Data[k].y - Data[k - 1].y) * (xp - Data[k - 1].x) / (Data[k].x - Data[k - 1].x);
            return Data[Data.Length - 1].y;
        }

        #endregion Normalized profiles

        #region IRecurSerializable interface

        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            info.AddValue(prefix + 0.ToString(), ClassVersion);
            info.AddValue(prefix + 1.ToString(), x);
            info.AddValue(prefix + 2.ToString(), y);
            info.AddValue(prefix + 3.ToString(), RegressionPointsLeft);
            info.AddValue(prefix + 4.ToString(), RegressionPointsRight);
            info.AddValue(prefix + 5.ToString(), (int)ConsolidationMode);
            info.AddValue(prefix + 6.ToString(), Period);
            info.AddValue(prefix + 7.ToString(), MinMaxHeightCutoffRelative);
            // The extrema are stored as plain arrays of positions, values and sample indices.
            info.AddValue(prefix + 8.ToString(), MinData.Select(mx => mx.x).ToArray());
            info.AddValue(prefix + 9.ToString(), MinData.Select(mx => mx.y).ToArray());
            info.AddValue(prefix + 10.ToString(), MinData.Select(mx => mx.Index).ToArray());
            info.AddValue(prefix + 11.ToString(), MaxData.Select(mx => mx.x).ToArray());
            info.AddValue(prefix + 12.ToString(), MaxData.Select(mx => mx.y).ToArray());
            info.AddValue(prefix + 13.ToString(), MaxData.Select(mx => mx.Index).ToArray());
        }

        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            x = info.GetValue(prefix + 1.ToString(), typeof(double[])) as double[] ?? new double[0];
            y = info.GetValue(prefix + 2.ToString(), typeof(double[])) as double[] ?? new double[0];
            RegressionPointsLeft = info.GetInt32(prefix + 3.ToString());
            RegressionPointsRight = info.GetInt32(prefix + 4.ToString());
            ConsolidationMode = (ConsolidationModes)info.GetInt32(prefix + 5.ToString());
            Period = info.GetValue(prefix + 6.ToString(), typeof(IRangeScalar)) as IRangeScalar;
            MinMaxHeightCutoffRelative = info.GetDouble(prefix + 7.ToString());
            MinData = ReadMinMaxData(info, prefix, 8);
            MaxData = ReadMinMaxData(info, prefix, 11);
        }

        private static MinMaxData[] ReadMinMaxData(ISerializationInfo info, string prefix, int key)
        {
            double[] dx = info.GetValue(prefix + key.ToString(), typeof(double[])) as double[] ?? new double[0];
            double[] dy = info.GetValue(prefix + (key + 1).ToString(), typeof(double[])) as double[] ?? new double[0];
            int[] ix = info.GetValue(prefix + (key + 2).ToString(), typeof(int[])) as int[] ?? new int[0];
            int n = Math.Min(dx.Length, Math.Min(dy.Length, ix.Length));
            MinMaxData[] result = new MinMaxData[n];
            for (int i = 0; i < n; i++) result[i] = new MinMaxData(dx[i], dy[i], ix[i]);
            return result;
        }

        #endregion IRecurSerializable interface

        public object Clone() { return new ArrayLocalMinMax(this); }
    }
}
