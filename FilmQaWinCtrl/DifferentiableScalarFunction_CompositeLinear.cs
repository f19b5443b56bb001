using System;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>Linearly rescaled function X(D) = A + B x(D); the shape of x is preserved.</summary>
    public class DifferentiableScalarFunction_CompositeLinear : DifferentiableScalarFunction_CompositePolynomial
    {
        /// <summary>For deserialization and cloning.</summary>
        protected DifferentiableScalarFunction_CompositeLinear() { }

        /// <summary>Unscaled composite, A = 0 and B = 1, so X(D) = x(D).</summary>
        public DifferentiableScalarFunction_CompositeLinear(IDifferentiableScalarFunction FctInner) : base(null, FctInner, 0, 1) { }

        /// <summary>Composite whose A and B are fitted so that X(D[i]) comes closest to X[i].</summary>
        public DifferentiableScalarFunction_CompositeLinear(IDifferentiableScalarFunction FctInner, double[] D, double[] X) : this(FctInner)
        {
            AssignLeastSquareCoeff(D, X);
        }

        public DifferentiableScalarFunction_CompositeLinear(DifferentiableScalarFunction_CompositeLinear From) : base(From) { }

        public double A { get { return Coeff[0]; } }
        public double B { get { return Coeff[1]; } }

        protected override double[] CoeffIdentity(double[] X) { return new double[] { 0, 1 }; }

        /// <summary>A + B y.</summary>
        protected override double[] StageOuterFcts(double y, double[] c, int jMax)
        {
            double[] d = new double[jMax + 1];
            d[0] = c[0] + c[1] * y;
            if (jMax >= 1) d[1] = c[1];
            return d;
        }

        protected override double StageOuterInverse(double z, double[] c) { return (z - c[0]) / c[1]; }

        public override object Clone() { return new DifferentiableScalarFunction_CompositeLinear(this); }
    }
}
