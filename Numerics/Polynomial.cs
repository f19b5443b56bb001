using System;
using Basics;

namespace Numerics
{
    /// <summary>Polynomial f(x) = Coeff[0] + Coeff[1] x + Coeff[2] x^2 + ...</summary>
    public class Polynomial : DifferentiableScalarFunction
    {
        private double[] Coeff_ = new double[0];

        /// <summary>Coefficients in ascending powers of x.</summary>
        public double[] Coeff
        {
            get { return Coeff_; }
            set { Coeff_ = value == null ? new double[0] : (double[])value.Clone(); }
        }

        protected Polynomial() { }

        /// <summary>Polynomial with the given coefficients in ascending powers of x.</summary>
        public Polynomial(double[] Coeff) { this.Coeff = Coeff; }

        /// <summary>
        /// Least squares polynomial of the given order through the points (x[i], y[i]); at least
        /// order + 1 different x are needed.
        /// </summary>
        public Polynomial(double[] x, double[] y, int Order)
        {
            if (Order < 0) throw new ArgumentException("Polynomial: Order must not be negative, order = " + Order + ".");
            LeastSquares.CheckData(x, y, null, Order + 1);
            double[,] M = new double[x.Length, Order + 1];
            for (int i = 0; i < x.Length; i++)
            {
                double p = 1;
                for (int k = 0; k <= Order; k++) { M[i, k] = p; p *= x[i]; }
            }
            Coeff_ = LeastSquares.Solve(M, y, null);
        }

        public Polynomial(Polynomial From) : base(From) { Coeff = From.Coeff_; }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), Coeff_);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            Coeff = info.GetValue(prefix + 1.ToString(), typeof(double[])) as double[];
        }

        public override double Fct(double x)
        {
            // Horner scheme.
            double f = 0;
            for (int k = Coeff_.Length - 1; k >= 0; k--) f = f * x + Coeff_[k];
            return f;
        }

        public override double[] Fcts(double x, int jMax)
        {
            double[] f = NewFcts(jMax);
            for (int j = 0; j <= jMax; j++)
            {
                // j-th derivative: sum over k >= j of Coeff[k] k! / (k - j)! x^(k - j), by Horner.
                double s = 0;
                for (int k = Coeff_.Length - 1; k >= j; k--)
                {
                    double factor = 1;
                    for (int l = k - j + 1; l <= k; l++) factor *= l;
                    s = s * x + Coeff_[k] * factor;
                }
                f[j] = s;
            }
            return f;
        }

        public override int NumDiffMax { get { return int.MaxValue; } }

        public override object Clone() { return new Polynomial(this); }
    }
}
