using System;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Rational function with quadratic numerator, f(x) = (P0 + P1 x + P2 x^2) / (x + C), whose
    /// inverse is the root of a quadratic equation. Of the two roots, the fit keeps the one that
    /// gives back the fitted points.
    /// </summary>
    public class DifferentiableScalarFunction_RationalFirstOrderQuadratic : DifferentiableScalarFunction_RationalFirstOrderInvertible
    {
        /// <summary>Sign before the square root of the root formula that inverts this function, +1 or -1.</summary>
        private int RootSign = 1;

        protected DifferentiableScalarFunction_RationalFirstOrderQuadratic() { }

        /// <summary>
        /// Weighted least squares fit to the points (x[i], y[i]), see
        /// <see cref="DifferentiableScalarFunction_RationalFirstOrder(double[], double[], double[], int)"/>;
        /// the root of the inverse is the one whose largest deviation from the x[i] is smaller.
        /// </summary>
        public DifferentiableScalarFunction_RationalFirstOrderQuadratic(double[] w, double[] x, double[] y) : base(w, x, y, 2)
        {
            double dPlus = 0, dMinus = 0;
            var plus = new DifferentiableScalarFunction_RationalQuadraticInverse(this, 1);
            var minus = new DifferentiableScalarFunction_RationalQuadraticInverse(this, -1);
            for (int i = 0; i < x.Length; i++)
            {
                double fx = Fct(x[i]);
                dPlus = Math.Max(dPlus, Math.Abs(plus.Fct(fx) - x[i]));
                dMinus = Math.Max(dMinus, Math.Abs(minus.Fct(fx) - x[i]));
            }
            // NaN deviations (no real root) count as worse than any number.
            RootSign = (dMinus < dPlus || double.IsNaN(dPlus)) && !double.IsNaN(dMinus) ? -1 : 1;
        }

        public DifferentiableScalarFunction_RationalFirstOrderQuadratic(DifferentiableScalarFunction_RationalFirstOrderQuadratic From) : base(From)
        {
            RootSign = From.RootSign;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), RootSign);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            RootSign = info.GetInt32(prefix + 1.ToString());
        }

        /// <summary>The assigned inverse, else the chosen root of the quadratic equation, valid on the image of this range.</summary>
        public override IDifferentiableScalarFunction Inverse
        {
            get { return base.Inverse ?? WithRange(new DifferentiableScalarFunction_RationalQuadraticInverse(this, RootSign), Fct); }
        }

        public override object Clone() { return new DifferentiableScalarFunction_RationalFirstOrderQuadratic(this); }
    }
}
