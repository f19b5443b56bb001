using System;
using System.Linq;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Fractions of a set of ranges that pass thresholds: lower end not below ThresholdLow, upper
    /// end not above ThresholdHigh, centre closer to 0 than ThresholdCenter and width below
    /// ThresholdWidth. A missing range or a NaN end fails every test.
    /// </summary>
    public class RangeScalarThresholdStatistics
    {
        /// <summary>Fraction of ranges with Min &gt;= ThresholdLow; NaN for no ranges.</summary>
        public double PassingRateMin { get; private set; }

        /// <summary>Fraction of ranges with Max &lt;= ThresholdHigh; NaN for no ranges.</summary>
        public double PassingRateMax { get; private set; }

        /// <summary>Fraction of ranges with |(Min + Max) / 2| &lt; ThresholdCenter; NaN for no ranges.</summary>
        public double PassingRateCenter { get; private set; }

        /// <summary>Fraction of ranges with Max - Min &lt; ThresholdWidth; NaN for no ranges.</summary>
        public double PassingRateWidth { get; private set; }

        public RangeScalarThresholdStatistics(double ThresholdLow, double ThresholdHigh, double ThresholdCenter, double ThresholdWidth, IRangeScalar[] Ranges)
        {
            IRangeScalar[] ranges = Ranges ?? new IRangeScalar[0];
            int n = ranges.Length;
            Func<Func<IRangeScalar, bool>, double> rate = (pass) => n > 0 ? ranges.Count(rx => rx != null && pass(rx)) / (double)n : double.NaN;
            PassingRateMin = rate(rx => rx.Min >= ThresholdLow);
            PassingRateMax = rate(rx => rx.Max <= ThresholdHigh);
            PassingRateCenter = rate(rx => Math.Abs(0.5 * (rx.Min + rx.Max)) < ThresholdCenter);
            PassingRateWidth = rate(rx => rx.Max - rx.Min < ThresholdWidth);
        }
    }
}
