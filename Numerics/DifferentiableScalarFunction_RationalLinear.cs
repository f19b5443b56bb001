using System;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Rational function with linear numerator and denominator, f(x) = (A + B x) / (x + C). Its
    /// inverse is of the same kind, so the function maps one-to-one between x and y.
    /// </summary>
    public class DifferentiableScalarFunction_RationalLinear : DifferentiableScalarFunction, IInvertibleScalarFunction
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }

        public DifferentiableScalarFunction_RationalLinear() { }

        /// <summary>
        /// Weighted least squares fit to the points (x[i], y[i]): minimises sum w[i] (y[i] - f(x[i]))^2.
        /// </summary>
        /// <param name="w">Weights, one per point; null for equal weights.</param>
        public DifferentiableScalarFunction_RationalLinear(double[] w, double[] x, double[] y)
        {
            Fit(w, x, y);
        }

        /// <summary>Fit as above, where point i has the samples X[i], each paired with y[i]; the weight of a point is shared by its samples.</summary>
        public DifferentiableScalarFunction_RationalLinear(double[] w, double[][] X, double[] y)
        {
            double[] xe, ye, we;
            LeastSquares.Expand(w, X, y, out xe, out ye, out we);
            Fit(we, xe, ye);
        }

        public DifferentiableScalarFunction_RationalLinear(DifferentiableScalarFunction_RationalLinear From) : base(From)
        {
            A = From.A; B = From.B; C = From.C;
        }

        /// <summary>Least squares fit as for a rational function P(x) / (x + C) with linear numerator.</summary>
        private void Fit(double[] w, double[] x, double[] y)
        {
            double[] p = DifferentiableScalarFunction_RationalFirstOrder.Fit(w, x, y, 1);
            A = p[0]; B = p[1]; C = p[2];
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

        public override double Fct(double x) { return (A + B * x) / (x + C); }

        public override double[] Fcts(double x, int jMax)
        {
            // f = B + (A - B C) / (x + C), so f^(j) = (A - B C) (-1)^j j! / (x + C)^(j + 1) for j >= 1.
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            f[0] = Fct(x);
            double u = 1.0 / (x + C), d = (A - B * C) * u;
            for (int j = 1; j <= jMax; j++) { d *= -j * u; f[j] = d; }
            return f;
        }

        public override int NumDiffMax { get { return int.MaxValue; } }

        /// <summary>The inverse x = (A - C y) / (y - B), again of the form (A' + B' y) / (y + C'), valid on the image of this range.</summary>
        public IDifferentiableScalarFunction Inverse
        {
            get { return WithRange(new DifferentiableScalarFunction_RationalLinear() { A = A, B = -C, C = -B }, Fct); }
        }

        public override object Clone() { return new DifferentiableScalarFunction_RationalLinear(this); }
    }
}
