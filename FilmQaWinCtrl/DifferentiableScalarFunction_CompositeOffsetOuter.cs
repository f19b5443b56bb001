/*
 * Models X(D) = A + x(D), a fixed function raised or lowered by a fitted offset A, the single
 * coefficient. There is no inner stage, so D goes straight into x and the domain of x is used
 * unchanged.
 */
using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Offset corrected function X(D) = A + x(D).</summary>
    public class DifferentiableScalarFunction_CompositeOffsetOuter : DifferentiableScalarFunction_CompositePolynomial
    {
        /// <summary>For deserialization and cloning.</summary>
        protected DifferentiableScalarFunction_CompositeOffsetOuter() { }

        /// <summary>Composite whose offset A is fitted so that X(D[i]) comes closest to X[i].</summary>
        public DifferentiableScalarFunction_CompositeOffsetOuter(IInvertibleScalarFunction FctInner, double[] D, double[] X)
            : base(null, FctInner as IDifferentiableScalarFunction, 0)
        {
            // Starts from A = 0, where X equals x, and keeps the result inside DoubleRange.
            AssignLeastSquareCoeff(D, X);
        }

        public DifferentiableScalarFunction_CompositeOffsetOuter(DifferentiableScalarFunction_CompositeOffsetOuter From) : base(From) { }

        public double A { get { return Coeff[0]; } }

        protected override double[] CoeffIdentity(double[] X) { return new double[] { 0 }; }

        /// <summary>A + y.</summary>
        protected override double[] StageOuterFcts(double y, double[] c, int jMax)
        {
            double[] d = new double[jMax + 1];
            d[0] = c[0] + y;
            // Adding a constant keeps the slope of x, so this stage's own derivative is 1; the
            // base chains it with the derivatives of x.
            if (jMax >= 1) d[1] = 1;
            return d;
        }

        /// <summary>
        /// For example A = 3 and X = 10 give y = 7, which the base then inverts through x.
        /// </summary>
        protected override double StageOuterInverse(double z, double[] c) { return z - c[0]; }

        public override object Clone() { return new DifferentiableScalarFunction_CompositeOffsetOuter(this); }
    }
}
