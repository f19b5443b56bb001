/*
 * Models X(D) = x(A + D), a fixed function shifted along its argument by a fitted offset A, the
 * single coefficient. Values pass D through StageInnerFcts before x, and the inverse subtracts A
 * after inverting x.
 */
using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Function of an offset corrected argument, X(D) = x(A + D).</summary>
    public class DifferentiableScalarFunction_CompositeOffsetInner : DifferentiableScalarFunction_CompositePolynomial
    {
        /// <summary>For deserialization and cloning.</summary>
        protected DifferentiableScalarFunction_CompositeOffsetInner() { }

        /// <summary>Composite whose dose offset A is fitted so that X(D[i]) comes closest to X[i].</summary>
        public DifferentiableScalarFunction_CompositeOffsetInner(IInvertibleScalarFunction FctOuter, double[] D, double[] X)
            : base(FctOuter as IDifferentiableScalarFunction, null, 0)
        {
            // x goes in the FctOuter slot because the stage acts on its argument. If the cast
            // there yields null, the base constructor throws.
            AssignLeastSquareCoeff(D, X);
        }

        public DifferentiableScalarFunction_CompositeOffsetInner(DifferentiableScalarFunction_CompositeOffsetInner From) : base(From) { }

        public double A { get { return Coeff[0]; } }

        protected override double[] CoeffIdentity(double[] X) { return new double[] { 0 }; }

        protected override bool HasStageInner { get { return true; } }

        /// <summary>A + D.</summary>
        protected override double[] StageInnerFcts(double x, double[] c, int jMax)
        {
            double[] d = new double[jMax + 1];
            d[0] = c[0] + x;
            // A shift does not change the slope, so the first derivative is 1 and the rest are 0.
            if (jMax >= 1) d[1] = 1;
            return d;
        }

        /// <summary>
        /// This also shifts the domain of x back: x on [1, 5] with A = 1 gives D on [0, 4].
        /// </summary>
        protected override double StageInnerInverse(double u, double[] c) { return u - c[0]; }

        public override object Clone() { return new DifferentiableScalarFunction_CompositeOffsetInner(this); }
    }
}
