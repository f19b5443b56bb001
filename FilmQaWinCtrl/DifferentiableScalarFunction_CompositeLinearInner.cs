using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Function of a linearly rescaled argument, X(D) = x(A + B D).</summary>
    public class DifferentiableScalarFunction_CompositeLinearInner : DifferentiableScalarFunction_CompositePolynomial
    {
        /// <summary>For deserialization and cloning.</summary>
        protected DifferentiableScalarFunction_CompositeLinearInner() { }

        /// <summary>Composite whose A and B are fitted so that X(D[i]) comes closest to X[i].</summary>
        public DifferentiableScalarFunction_CompositeLinearInner(IDifferentiableScalarFunction FctOuter, double[] D, double[] X) : base(FctOuter, null, 0, 1)
        {
            AssignLeastSquareCoeff(D, X);
        }

        public DifferentiableScalarFunction_CompositeLinearInner(DifferentiableScalarFunction_CompositeLinearInner From) : base(From) { }

        public double A { get { return Coeff[0]; } }
        public double B { get { return Coeff[1]; } }

        protected override double[] CoeffIdentity(double[] X) { return new double[] { 0, 1 }; }

        protected override bool HasStageInner { get { return true; } }

        /// <summary>A + B D.</summary>
        protected override double[] StageInnerFcts(double x, double[] c, int jMax)
        {
            double[] d = new double[jMax + 1];
            d[0] = c[0] + c[1] * x;
            if (jMax >= 1) d[1] = c[1];
            return d;
        }

        protected override double StageInnerInverse(double u, double[] c) { return (u - c[0]) / c[1]; }

        public override object Clone() { return new DifferentiableScalarFunction_CompositeLinearInner(this); }
    }
}
