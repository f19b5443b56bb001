namespace Basics {

    /// <summary>
    /// A range whose values span decades, to be shown on a logarithmic scale (for example a dose
    /// range of 0 to 22 Gy). As a range it behaves like <see cref="RangeScalar"/>.
    /// </summary>
    public class RangeScalarLog : RangeScalar {

        protected RangeScalarLog() {
        }

        public RangeScalarLog(double Min, double Max)
            : base(Min, Max) {
        }

        public override object Clone() {
            return new RangeScalarLog(Min, Max);
        }
    }
}
