namespace Basics {
    using System;

    /// <summary>
    /// A closed range of double values, with the ranges used as defaults throughout the program.
    /// </summary>
    public class RangeScalar : RangeScalar<double> {

        /// <summary>
        /// No range (null), for parameters that take an optional range.
        /// </summary>
        public static RangeScalar Null {
            get { return null; }
        }

        /// <summary>
        /// The range of no values: both ends NaN.
        /// </summary>
        public static RangeScalar NullValues {
            get { return new RangeScalar(double.NaN, double.NaN); }
        }

        public static RangeScalar Zero2Zero {
            get { return new RangeScalar(0.0, 0.0); }
        }

        public static RangeScalar Zero2One {
            get { return new RangeScalar(0.0, 1.0); }
        }

        public static RangeScalar Zero2PosInf {
            get { return new RangeScalar(0.0, double.PositiveInfinity); }
        }

        public static RangeScalar One2PosInf {
            get { return new RangeScalar(1.0, double.PositiveInfinity); }
        }

        public static RangeScalar NegInf2PosInf {
            get { return new RangeScalar(double.NegativeInfinity, double.PositiveInfinity); }
        }

        protected RangeScalar() {
        }

        public RangeScalar(double Min, double Max)
            : base(Min, Max) {
        }

        public RangeScalar(IRangeScalar From)
            : base(From.Min, From.Max) {
        }

        public override object Clone() {
            return new RangeScalar(Min, Max);
        }

        /// <summary>
        /// "min - max" in <paramref name="UnitCast"/>, each value in the cast's format and followed
        /// by its short name, for example "0.0 - 2.5 Gy"; "N/A" for no range.
        /// </summary>
        public static string ToStringConverter(IRangeScalar Range, IUnitCast UnitCast) {
            if (Range == null)
                return "N/A";
            if (UnitCast == null)
                return Range.Min.ToString("G4") + " - " + Range.Max.ToString("G4");
            return UnitCast.FromSI(Range.Min).ToString(UnitCast.Format) + " - " + UnitCast.FromSI(Range.Max).ToString(UnitCast.Format) + " " + UnitCast.ShortName;
        }
    }
}
