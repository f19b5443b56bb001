/*
 * Shows a quantity as the natural logarithm of its SI value, and back through the exponential.
 */
namespace Basics {
    using System;

    /// <summary>
    /// Natural logarithmic cast: value = ln(SI).
    /// </summary>
    public class UnitTransformationCast_Ln : UnitCast {

        protected UnitTransformationCast_Ln() {
        }

        public UnitTransformationCast_Ln(IUnitCast SI)
            : base(SI.Id, "natural logarithm", SI.ShortName.Length == 0 ? "ln" : "ln(" + SI.ShortName + ")") {
        }

        public override double FromSI(double SI) {
            // SI zero gives negative infinity, and a negative SI gives NaN.
            return Math.Log(SI);
        }

        public override double ToSI(double Value) {
            return Math.Exp(Value);
        }
    }
}
