namespace Basics {
    using System;

    /// <summary>
    /// A closed range of double values, with the ranges used as defaults throughout the program.
    /// </summary>
    public class RangeScalar : RangeScalar<double> {

        /// <summary>
        /// The range of no value: both ends NaN.
        /// </summary>
        public static RangeScalar Null {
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
    }
}
