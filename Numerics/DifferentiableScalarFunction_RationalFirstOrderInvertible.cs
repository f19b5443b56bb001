using System;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Rational function P(x) / (x + C) that carries its inverse function. The inverse can be
    /// assigned (for a cubic numerator, whose inverse needs a choice among three roots); with a
    /// linear numerator it is computed.
    /// </summary>
    public class DifferentiableScalarFunction_RationalFirstOrderInvertible : DifferentiableScalarFunction_RationalFirstOrder, IInvertibleScalarFunction
    {
        /// <summary>Assigned inverse; not serialized, because an inverse usually refers back to this function.</summary>
        private IDifferentiableScalarFunction Inverse_ = null;

        protected DifferentiableScalarFunction_RationalFirstOrderInvertible() { }

        /// <summary>Weighted least squares fit, see <see cref="DifferentiableScalarFunction_RationalFirstOrder(double[], double[], double[], int)"/>.</summary>
        public DifferentiableScalarFunction_RationalFirstOrderInvertible(double[] w, double[] x, double[] y, int Order) : base(w, x, y, Order) { }

        /// <summary>Invertible function with the coefficients and range of a plain rational function, as read from older data.</summary>
        public DifferentiableScalarFunction_RationalFirstOrderInvertible(DifferentiableScalarFunction_RationalFirstOrder From) : base(From) { }

        /// <summary>
        /// The inverse function: the assigned one, else for a linear numerator the rational linear
        /// inverse; null when neither exists.
        /// </summary>
        public virtual IDifferentiableScalarFunction Inverse
        {
            get
            {
                if (Inverse_ != null) return Inverse_;
                if (P_Coeff.Length == 2)
                    return new DifferentiableScalarFunction_RationalLinear() { A = P_Coeff[0], B = P_Coeff[1], C = C, Range = Range }.Inverse;
                return null;
            }
            set { Inverse_ = value; }
        }

        public override object Clone() { return new DifferentiableScalarFunction_RationalFirstOrderInvertible(this); }
    }
}
