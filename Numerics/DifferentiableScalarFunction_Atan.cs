using System;
using System.Linq;
using Basics;

namespace Numerics
{
    /// <summary>Arc tangent function f(x) = A + B arctan(C x).</summary>
    public class DifferentiableScalarFunction_Atan : DifferentiableScalarFunction, IInvertibleScalarFunction
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }

        public DifferentiableScalarFunction_Atan() { }

        /// <summary>
        /// Least squares fit to the points (x[i], y[i]): for each scale C &gt; 0 the best A and B
        /// follow from a linear fit, the scale with the smallest sum of squares is searched, and
        /// the three parameters are refined together. At least three points are needed.
        /// </summary>
        public DifferentiableScalarFunction_Atan(double[] x, double[] y)
        {
            LeastSquares.CheckData(x, y, null, 3);
            double xs = x.Max(dx => Math.Abs(dx));
            if (!(xs > 0)) throw new ArgumentException(GetType().Name + ": All x are zero.");
            Func<double, double[]> linear = (c) =>
            {
                double[,] M = new double[x.Length, 2];
                for (int i = 0; i < x.Length; i++) { M[i, 0] = 1; M[i, 1] = Math.Atan(c * x[i]); }
                return LeastSquares.Solve(M, y, null);
            };
            Func<double, double> S = (c) =>
            {
                try { double[] ab = linear(c); return LeastSquares.SumOfSquares(dx => ab[0] + ab[1] * Math.Atan(c * dx), x, y, null); }
                catch (ArithmeticException) { return double.NaN; }
            };
            double cBest = LeastSquares.Minimize1D(S, LeastSquares.LogNodes(1e-3 / xs, 1e3 / xs, 60, 1));
            double[] abBest = linear(cBest);
            double[] p = LeastSquares.LevenbergMarquardt((pp, xx) => pp[0] + pp[1] * Math.Atan(pp[2] * xx), x, y, null, new double[] { abBest[0], abBest[1], cBest });
            A = p[0]; B = p[1]; C = p[2];
        }

        public DifferentiableScalarFunction_Atan(DifferentiableScalarFunction_Atan From) : base(From)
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

        public override double Fct(double x) { return A + B * Math.Atan(C * x); }

        public override double[] Fcts(double x, int jMax)
        {
            // With u = C x: f' = B C / (1 + u^2), f'' = -2 B C^2 u / (1 + u^2)^2,
            // f''' = B C^3 (6 u^2 - 2) / (1 + u^2)^3.
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            double u = C * x, v = 1.0 / (1 + u * u);
            f[0] = A + B * Math.Atan(u);
            if (jMax >= 1) f[1] = B * C * v;
            if (jMax >= 2) f[2] = -2 * B * C * C * u * v * v;
            if (jMax >= 3) f[3] = B * C * C * C * (6 * u * u - 2) * v * v * v;
            return f;
        }

        public override int NumDiffMax { get { return 3; } }

        /// <summary>The inverse x = tan(y / B - A / B) / C as a tangent function, valid on the image of this range.</summary>
        public IDifferentiableScalarFunction Inverse
        {
            get { return WithRange(new DifferentiableScalarFunction_Tan() { A = 0, B = 1.0 / C, C = 1.0 / B, D = -A / B }, Fct); }
        }

        public override object Clone() { return new DifferentiableScalarFunction_Atan(this); }
    }
}
