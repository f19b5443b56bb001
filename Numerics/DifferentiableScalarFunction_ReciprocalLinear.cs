using System;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Reciprocal linear function f(x) = A + B / (x - C). Its inverse x = C + B / (y - A) is of
    /// the same kind.
    /// </summary>
    public class DifferentiableScalarFunction_ReciprocalLinear : DifferentiableScalarFunction, IInvertibleScalarFunction
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }

        public DifferentiableScalarFunction_ReciprocalLinear() { }

        /// <summary>
        /// Weighted least squares fit to the points (x[i], y[i]): minimises sum w[i] (y[i] - f(x[i]))^2.
        /// </summary>
        /// <param name="w">Weights, one per point; null for equal weights.</param>
        public DifferentiableScalarFunction_ReciprocalLinear(double[] w, double[] x, double[] y)
        {
            Fit(w, x, y);
        }

        /// <summary>Fit as above, where point i has the samples X[i], each paired with y[i]; the weight of a point is shared by its samples.</summary>
        public DifferentiableScalarFunction_ReciprocalLinear(double[] w, double[][] X, double[] y)
        {
            double[] xe, ye, we;
            LeastSquares.Expand(w, X, y, out xe, out ye, out we);
            Fit(we, xe, ye);
        }

        public DifferentiableScalarFunction_ReciprocalLinear(DifferentiableScalarFunction_ReciprocalLinear From) : base(From)
        {
            A = From.A; B = From.B; C = From.C;
        }

        /// <summary>
        /// A + B / (x - C) equals (B - A C + A x) / (x - C), a rational function with linear
        /// numerator; its least squares fit gives the three parameters.
        /// </summary>
        private void Fit(double[] w, double[] x, double[] y)
        {
            double[] p = DifferentiableScalarFunction_RationalFirstOrder.Fit(w, x, y, 1);
            C = -p[2]; A = p[1]; B = p[0] + A * C;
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

        public override double Fct(double x) { return A + B / (x - C); }

        public override double[] Fcts(double x, int jMax)
        {
            // f^(j) = B (-1)^j j! / (x - C)^(j + 1) for j >= 1.
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            f[0] = Fct(x);
            double u = 1.0 / (x - C), d = B * u;
            for (int j = 1; j <= jMax; j++) { d *= -j * u; f[j] = d; }
            return f;
        }

        public override int NumDiffMax { get { return int.MaxValue; } }

        /// <summary>The inverse x = C + B / (y - A), valid on the image of this range.</summary>
        public IDifferentiableScalarFunction Inverse
        {
            get { return WithRange(new DifferentiableScalarFunction_ReciprocalLinear() { A = C, B = B, C = A }, Fct); }
        }

        public override object Clone() { return new DifferentiableScalarFunction_ReciprocalLinear(this); }
    }
}
