using System;
using System.Linq;
using Basics;

namespace Numerics
{
    /// <summary>Exponential function f(x) = A + B exp(C x).</summary>
    public class DifferentiableScalarFunction_Exp : DifferentiableScalarFunction, IInvertibleScalarFunction
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }

        public DifferentiableScalarFunction_Exp() { }

        /// <summary>
        /// Least squares fit to the points (x[i], y[i]): for each rate C the best A and B follow
        /// from a linear fit, the rate with the smallest sum of squares is searched, and the three
        /// parameters are refined together. At least three points are needed.
        /// </summary>
        public DifferentiableScalarFunction_Exp(double[] x, double[] y)
        {
            LeastSquares.CheckData(x, y, null, 3);
            double xs = x.Max(dx => Math.Abs(dx));
            if (!(xs > 0)) throw new ArgumentException(GetType().Name + ": All x are zero.");
            Func<double, double[]> linear = (c) =>
            {
                double[,] M = new double[x.Length, 2];
                for (int i = 0; i < x.Length; i++) { M[i, 0] = 1; M[i, 1] = Math.Exp(c * x[i]); }
                return LeastSquares.Solve(M, y, null);
            };
            Func<double, double> S = (c) =>
            {
                try { double[] ab = linear(c); return LeastSquares.SumOfSquares(dx => ab[0] + ab[1] * Math.Exp(c * dx), x, y, null); }
                catch (ArithmeticException) { return double.NaN; }
            };
            double[] nodes = LeastSquares.LogNodes(1e-3 / xs, 30 / xs, 40, -1).Concat(LeastSquares.LogNodes(1e-3 / xs, 30 / xs, 40, 1)).ToArray();
            double cBest = LeastSquares.Minimize1D(S, nodes);
            double[] abBest = linear(cBest);
            double[] p = LeastSquares.LevenbergMarquardt((pp, xx) => pp[0] + pp[1] * Math.Exp(pp[2] * xx), x, y, null, new double[] { abBest[0], abBest[1], cBest });
            A = p[0]; B = p[1]; C = p[2];
        }

        public DifferentiableScalarFunction_Exp(DifferentiableScalarFunction_Exp From) : base(From)
        {
            A = From.A; B = From.B; C = From.C;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            CoefficientsGetObjectData(prefix, info, context, A, B, C);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            double[] p = CoefficientsSetObjectData(prefix, info, context, 3);
            A = p[0]; B = p[1]; C = p[2];
        }

        public override double Fct(double x) { return A + B * Math.Exp(C * x); }

        public override double[] Fcts(double x, int jMax)
        {
            // f^(j) = B C^j exp(C x) for j >= 1.
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            double e = B * Math.Exp(C * x);
            f[0] = A + e;
            for (int j = 1; j <= jMax; j++) { e *= C; f[j] = e; }
            return f;
        }

        public override int NumDiffMax { get { return int.MaxValue; } }

        /// <summary>The inverse x = ln(y / B - A / B) / C as a logarithm function, valid on the image of this range.</summary>
        public IDifferentiableScalarFunction Inverse
        {
            get { return WithRange(new DifferentiableScalarFunction_Ln() { A = 0, B = 1.0 / C, C = 1.0 / B, D = -A / B }, Fct); }
        }

        public override object Clone() { return new DifferentiableScalarFunction_Exp(this); }
    }
}
