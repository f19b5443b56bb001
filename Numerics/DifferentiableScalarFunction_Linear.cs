using System;
using Basics;

namespace Numerics
{
    /// <summary>Straight line f(x) = A + B x.</summary>
    public class DifferentiableScalarFunction_Linear : DifferentiableScalarFunction, IInvertibleScalarFunction
    {
        /// <summary>Value at x = 0.</summary>
        public double A { get; set; }

        /// <summary>Slope.</summary>
        public double B { get; set; }

        public DifferentiableScalarFunction_Linear() { }

        /// <summary>Least squares line through the points (x[i], y[i]); at least two different x are needed.</summary>
        public DifferentiableScalarFunction_Linear(double[] x, double[] y)
        {
            LeastSquares.CheckData(x, y, null, 2);
            double[,] M = new double[x.Length, 2];
            for (int i = 0; i < x.Length; i++) { M[i, 0] = 1; M[i, 1] = x[i]; }
            double[] c = LeastSquares.Solve(M, y, null);
            A = c[0]; B = c[1];
        }

        public DifferentiableScalarFunction_Linear(DifferentiableScalarFunction_Linear From) : base(From)
        {
            A = From.A; B = From.B;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            CoefficientsGetObjectData(prefix, info, context, A, B);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            double[] p = CoefficientsSetObjectData(prefix, info, context, 2);
            A = p[0]; B = p[1];
        }

        public override double Fct(double x) { return A + B * x; }

        public override double[] Fcts(double x, int jMax)
        {
            double[] f = NewFcts(jMax);
            for (int j = 0; j <= jMax; j++) f[j] = j == 0 ? A + B * x : (j == 1 ? B : 0.0);
            return f;
        }

        public override int NumDiffMax { get { return int.MaxValue; } }

        /// <summary>The inverse line x = -A / B + y / B, valid on the image of this range; B = 0 gives infinite coefficients.</summary>
        public IDifferentiableScalarFunction Inverse
        {
            get { return WithRange(new DifferentiableScalarFunction_Linear() { A = -A / B, B = 1.0 / B }, Fct); }
        }

        public override object Clone() { return new DifferentiableScalarFunction_Linear(this); }
    }
}
