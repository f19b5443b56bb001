/*
 * Models X(D) = A x(B D), two multiplicative coefficients around a fixed function x. A is in
 * Coeff[0] and B in Coeff[1], even though B acts first, on the argument. Construction fits both
 * from calibration pairs through the inherited least square fit.
 */
using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Doubly stretched function X(D) = A x(B D).</summary>
    public class DifferentiableScalarFunction_CompositeFactorInnerOuter : DifferentiableScalarFunction_CompositePolynomial
    {
        /// <summary>For deserialization and cloning.</summary>
        protected DifferentiableScalarFunction_CompositeFactorInnerOuter() { }

        /// <summary>Composite whose factors A and B are fitted so that X(D[i]) comes closest to X[i].</summary>
        public DifferentiableScalarFunction_CompositeFactorInnerOuter(IInvertibleScalarFunction FctInner, double[] D, double[] X)
            : base(null, FctInner as IDifferentiableScalarFunction, 1, 1)
        {
            // The fit starts from 1, 1, where X equals x. If FctInner is not differentiable, the
            // cast yields null and the base constructor throws before this runs.
            AssignLeastSquareCoeff(D, X);
        }

        public DifferentiableScalarFunction_CompositeFactorInnerOuter(DifferentiableScalarFunction_CompositeFactorInnerOuter From) : base(From) { }

        public double A { get { return Coeff[0]; } }
        public double B { get { return Coeff[1]; } }

        /// <summary>
        /// Ignores X, because factors of 1 make both stages identities.
        /// </summary>
        protected override double[] CoeffIdentity(double[] X) { return new double[] { 1, 1 }; }

        protected override bool HasStageInner { get { return true; } }

        /// <summary>B D.</summary>
        protected override double[] StageInnerFcts(double x, double[] c, int jMax)
        {
            double[] d = new double[jMax + 1];
            // For example B = 0.5 and D = 4 give u = 2 with slope 0.5; the zero higher derivatives
            // are exact because the stage is linear.
            d[0] = c[1] * x;
            if (jMax >= 1) d[1] = c[1];
            return d;
        }

        /// <summary>
        /// With HasStageInner true, this also maps the domain of x back to D: x on [0, 8] with B =
        /// 2 gives D on [0, 4]. A negative B swaps the ends, which the base reorders with Min and
        /// Max.
        /// </summary>
        protected override double StageInnerInverse(double u, double[] c) { return u / c[1]; }

        /// <summary>A y.</summary>
        protected override double[] StageOuterFcts(double y, double[] c, int jMax)
        {
            double[] d = new double[jMax + 1];
            d[0] = c[0] * y;
            if (jMax >= 1) d[1] = c[0];
            return d;
        }

        protected override double StageOuterInverse(double z, double[] c) { return z / c[0]; }

        public override object Clone() { return new DifferentiableScalarFunction_CompositeFactorInnerOuter(this); }
    }
}
