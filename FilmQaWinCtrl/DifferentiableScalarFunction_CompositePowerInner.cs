/*
 * Evaluates an outer function x at a power-rescaled dose, X(D) = x(A + B D^C), with A, B and C
 * kept in Coeff in that order. The base gets x and no inner function. HasStageInner makes it run
 * StageInnerFcts on the dose before x, and StageInnerInverse reverses that stage.
 */
using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Function of an exponentially rescaled argument, X(D) = x(A + B D^C).</summary>
    public class DifferentiableScalarFunction_CompositePowerInner : DifferentiableScalarFunction_CompositePolynomial
    {
        /// <summary>For deserialization and cloning.</summary>
        protected DifferentiableScalarFunction_CompositePowerInner() { }

        /// <summary>Composite with the coefficients A, B and C; 0, 1, 1 leaves x unchanged.</summary>
        public DifferentiableScalarFunction_CompositePowerInner(IInvertibleScalarFunction FctOuter, double A, double B, double C)
            : base(FctOuter as IDifferentiableScalarFunction, null, A, B, C) { }

        public DifferentiableScalarFunction_CompositePowerInner(DifferentiableScalarFunction_CompositePowerInner From) : base(From) { }

        public double A { get { return Coeff[0]; } }
        public double B { get { return Coeff[1]; } }
        public double C { get { return Coeff[2]; } }

        protected override double[] CoeffIdentity(double[] X) { return new double[] { 0, 1, 1 }; }

        protected override bool HasStageInner { get { return true; } }

        /// <summary>A + B D^C.</summary>
        protected override double[] StageInnerFcts(double x, double[] c, int jMax)
        {
            double[] d = PowerFcts(c[1], x, 1, c[2], jMax);
            // A is a constant offset, so only the first entry, the value, takes it.
            d[0] += c[0];
            return d;
        }

        /// <summary>
        /// Solves u = A + B D^C for D, which needs B and C nonzero; with A = 1, B = 2, C = 2, u =
        /// 19 gives (18 / 2)^0.5 = 3.
        /// </summary>
        protected override double StageInnerInverse(double u, double[] c) { return Math.Pow((u - c[0]) / c[1], 1 / c[2]); }

        public override object Clone() { return new DifferentiableScalarFunction_CompositePowerInner(this); }
    }
}
