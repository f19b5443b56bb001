using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Function of a reciprocally rescaled argument, X(D) = x(A + B / (D + C)).</summary>
    public class DifferentiableScalarFunction_CompositeReciprocalLinearInner : DifferentiableScalarFunction_CompositePolynomial
    {
        /// <summary>For deserialization and cloning.</summary>
        protected DifferentiableScalarFunction_CompositeReciprocalLinearInner() { }

        /// <summary>Composite whose A, B and C are fitted so that X(D[i]) comes closest to X[i].</summary>
        public DifferentiableScalarFunction_CompositeReciprocalLinearInner(IInvertibleScalarFunction FctOuter, double[] D, double[] X)
            : base(FctOuter as IDifferentiableScalarFunction, null, 0, 0, 1)
        {
            AssignLeastSquareCoeff(D, X);
        }

        public DifferentiableScalarFunction_CompositeReciprocalLinearInner(DifferentiableScalarFunction_CompositeReciprocalLinearInner From) : base(From) { }

        /// <summary>
        /// No coefficients give x exactly; with C far beyond the doses, A = C and B = -C^2 give
        /// A + B / (D + C) = D / (1 + D / C), close to D.
        /// </summary>
        public double A { get { return Coeff[0]; } }
        public double B { get { return Coeff[1]; } }
        public double C { get { return Coeff[2]; } }

        protected override double[] CoeffIdentity(double[] X)
        {
            double DMax = 0;
            foreach (double x in X) DMax = Math.Max(DMax, Math.Abs(x));
            double C = 10 * (DMax + 1);
            return new double[] { C, -C * C, C };
        }

        protected override bool HasStageInner { get { return true; } }

        /// <summary>A + B / (D + C).</summary>
        protected override double[] StageInnerFcts(double x, double[] c, int jMax)
        {
            double[] d = PowerFcts(c[1], x + c[2], 1, -1, jMax);
            d[0] += c[0];
            return d;
        }

        protected override double StageInnerInverse(double u, double[] c) { return c[1] / (u - c[0]) - c[2]; }

        public override object Clone() { return new DifferentiableScalarFunction_CompositeReciprocalLinearInner(this); }
    }
}
