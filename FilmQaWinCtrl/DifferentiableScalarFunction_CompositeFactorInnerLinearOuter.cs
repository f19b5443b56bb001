/*
 * Models X(D) = A + B x(C D) around a fixed function x, with A, B and C held in Coeff in that
 * order and fitted at construction by the inherited least square fit. The base evaluates a value
 * by passing D through StageInnerFcts, then x, then StageOuterFcts, chaining derivatives at each
 * step. It inverts in reverse order: StageOuterInverse, then the inverse of x, then
 * StageInnerInverse.
 */
using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Linearly rescaled function of a stretched argument, X(D) = A + B x(C D).</summary>
    public class DifferentiableScalarFunction_CompositeFactorInnerLinearOuter : DifferentiableScalarFunction_CompositePolynomial
    {
        /// <summary>For deserialization and cloning.</summary>
        protected DifferentiableScalarFunction_CompositeFactorInnerLinearOuter() { }

        /// <summary>Composite whose A, B and C are fitted so that X(D[i]) comes closest to X[i].</summary>
        public DifferentiableScalarFunction_CompositeFactorInnerLinearOuter(IInvertibleScalarFunction FctInner, double[] D, double[] X)
            : base(null, FctInner as IDifferentiableScalarFunction, 0, 1, 1)
        {
            // The fit starts from 0, 1, 1, where X equals x. If FctInner is not an
            // IDifferentiableScalarFunction, the cast yields null and the base constructor throws
            // ArgumentNullException before this runs.
            AssignLeastSquareCoeff(D, X);
        }

        public DifferentiableScalarFunction_CompositeFactorInnerLinearOuter(DifferentiableScalarFunction_CompositeFactorInnerLinearOuter From) : base(From) { }

        public double A { get { return Coeff[0]; } }
        public double B { get { return Coeff[1]; } }
        public double C { get { return Coeff[2]; } }

        protected override double[] CoeffIdentity(double[] X) { return new double[] { 0, 1, 1 }; }

        protected override bool HasStageInner { get { return true; } }

        /// <summary>C D.</summary>
        protected override double[] StageInnerFcts(double x, double[] c, int jMax)
        {
            double[] d = new double[jMax + 1];
            // The stage is linear in D, so only the value and the first derivative are set and
            // higher entries stay 0; for example C = 2 and D = 3 give u = 6 with slope 2.
            d[0] = c[2] * x;
            if (jMax >= 1) d[1] = c[2];
            return d;
        }

        protected override double StageInnerInverse(double u, double[] c) { return u / c[2]; }

        /// <summary>A + B y.</summary>
        protected override double[] StageOuterFcts(double y, double[] c, int jMax)
        {
            double[] d = new double[jMax + 1];
            d[0] = c[0] + c[1] * y;
            if (jMax >= 1) d[1] = c[1];
            return d;
        }

        /// <summary>
        /// Used by the inverse: A = 1, B = 2 and X = 5 give y = 2, whose preimage under x is then
        /// divided by C.
        /// </summary>
        protected override double StageOuterInverse(double z, double[] c) { return (z - c[0]) / c[1]; }

        public override object Clone() { return new DifferentiableScalarFunction_CompositeFactorInnerLinearOuter(this); }
    }
}
