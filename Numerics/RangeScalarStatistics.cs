using System;
using System.Linq;
using Basics;

namespace Numerics
{
    /// <summary>Statistics of a set of ranges: of their lower ends, upper ends, centres and widths.</summary>
    public class RangeScalarStatistics
    {
        /// <summary>Statistics of the lower ends.</summary>
        public ArrayStatistics Min { get; private set; }

        /// <summary>Statistics of the upper ends.</summary>
        public ArrayStatistics Max { get; private set; }

        /// <summary>Statistics of the centres (Min + Max) / 2.</summary>
        public ArrayStatistics Center { get; private set; }

        /// <summary>Statistics of the widths Max - Min.</summary>
        public ArrayStatistics Width { get; private set; }

        /// <summary>Statistics of the given ranges; null ranges are left out.</summary>
        public RangeScalarStatistics(IRangeScalar[] Ranges)
        {
            IRangeScalar[] ranges = (Ranges ?? new IRangeScalar[0]).Where(rx => rx != null).ToArray();
            Min = new ArrayStatistics(ranges.Select(rx => rx.Min));
            Max = new ArrayStatistics(ranges.Select(rx => rx.Max));
            Center = new ArrayStatistics(ranges.Select(rx => 0.5 * (rx.Min + rx.Max)));
            Width = new ArrayStatistics(ranges.Select(rx => rx.Max - rx.Min));
        }
    }
}
