/*
 * Raises the result of an inner function x to a power after a linear rescaling, X(D) = (A + B
 * x(D))^C, with A, B and C kept in Coeff. The base gets x as its inner function and no outer one;
 * StageOuterFcts maps the inner result and StageOuterInverse reverses it.
 */
using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Exponentially rescaled function X(D) = (A + B x(D))^C.</summary>
    public class DifferentiableScalarFunction_CompositePowerOuter : DifferentiableScalarFunction_CompositePolynomial
    {
        /// <summary>For deserialization and cloning.</summary>
        protected DifferentiableScalarFunction_CompositePowerOuter() { }

        /// <summary>Composite with the coefficients A, B and C; 0, 1, 1 leaves x unchanged.</summary>
        public DifferentiableScalarFunction_CompositePowerOuter(IInvertibleScalarFunction FctInner, double A, double B, double C)
            : base(null, FctInner as IDifferentiableScalarFunction, A, B, C) { }

        public DifferentiableScalarFunction_CompositePowerOuter(DifferentiableScalarFunction_CompositePowerOuter From) : base(From) { }

        public double A { get { return Coeff[0]; } }
        public double B { get { return Coeff[1]; } }
        public double C { get { return Coeff[2]; } }

        protected override double[] CoeffIdentity(double[] X) { return new double[] { 0, 1, 1 }; }

        /// <summary>(A + B y)^C.</summary>
        protected override double[] StageOuterFcts(double y, double[] c, int jMax)
        {
            // B is passed beside the base A + B y as its slope in y, so the derivatives carry the
            // chain-rule factor.
            return PowerFcts(1, c[0] + c[1] * y, c[1], c[2], jMax);
        }

        /// <summary>
        /// With A = 1, B = 2, C = 2, z = 49 gives (7 - 1) / 2 = 3, and (1 + 2 * 3)^2 = 49.
        /// </summary>
        protected override double StageOuterInverse(double z, double[] c) { return (Math.Pow(z, 1 / c[2]) - c[0]) / c[1]; }

        public override object Clone() { return new DifferentiableScalarFunction_CompositePowerOuter(this); }
    }
}
