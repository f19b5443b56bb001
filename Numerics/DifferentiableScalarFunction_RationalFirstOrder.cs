using System;
using System.Linq;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Rational function with a polynomial numerator and a first order denominator,
    /// f(x) = (P_Coeff[0] + P_Coeff[1] x + ... + P_Coeff[n] x^n) / (x + C).
    /// </summary>
    public class DifferentiableScalarFunction_RationalFirstOrder : DifferentiableScalarFunction
    {
        private double[] P_Coeff_ = new double[0];

        /// <summary>Numerator coefficients in ascending powers of x.</summary>
        public double[] P_Coeff
        {
            get { return P_Coeff_; }
            set { P_Coeff_ = value == null ? new double[0] : (double[])value.Clone(); }
        }

        /// <summary>Offset of the denominator x + C.</summary>
        public double C { get; set; }

        protected DifferentiableScalarFunction_RationalFirstOrder() { }

        /// <summary>
        /// Weighted least squares fit of a numerator of the given order to the points (x[i], y[i]):
        /// minimises sum w[i] (y[i] - f(x[i]))^2; at least order + 2 points are needed.
        /// </summary>
        /// <param name="w">Weights, one per point; null for equal weights.</param>
        public DifferentiableScalarFunction_RationalFirstOrder(double[] w, double[] x, double[] y, int Order)
        {
            double[] q = Fit(w, x, y, Order);
            double[] coeff = new double[Order + 1];
            Array.Copy(q, coeff, Order + 1);
            P_Coeff_ = coeff;
            C = q[Order + 1];
        }

        /// <summary>
        /// Parameters P_Coeff[0..Order] and C of the weighted least squares fit. Levenberg-Marquardt
        /// starts from the linear form y x = P(x) - C y, and from the best C found by a search in which
        /// the numerator follows from a linear fit, with the pole -C left or right of all x; the
        /// lowest sum of squares wins.
        /// </summary>
        internal static double[] Fit(double[] w, double[] x, double[] y, int Order)
        {
            if (Order < 0) throw new ArgumentException("DifferentiableScalarFunction_RationalFirstOrder: Order must not be negative, order = " + Order + ".");
            LeastSquares.CheckData(x, y, w, Order + 2);
            int n = Order + 1;
            Func<double[], double, double> model = (pp, xx) =>
            {
                double s = 0;
                for (int k = n - 1; k >= 0; k--) s = s * xx + pp[k];
                return s / (xx + pp[n]);
            };
            var starts = new System.Collections.Generic.List<double[]>();
            try
            {
                double[,] M = new double[x.Length, n + 1];
                double[] b = new double[x.Length];
                for (int i = 0; i < x.Length; i++)
                {
                    double p = 1;
                    for (int k = 0; k < n; k++) { M[i, k] = p; p *= x[i]; }
                    M[i, n] = -y[i];
                    b[i] = y[i] * x[i];
                }
                starts.Add(LeastSquares.Solve(M, b, w));
            }
            catch (ArithmeticException) { }
            // For a fixed C the numerator is a linear fit with the columns x^k / (x + C).
            Func<double, double[]> numerator = (c) =>
            {
                double[,] M = new double[x.Length, n];
                for (int i = 0; i < x.Length; i++)
                {
                    double p = 1 / (x[i] + c);
                    for (int k = 0; k < n; k++) { M[i, k] = p; p *= x[i]; }
                }
                double[] pc = LeastSquares.Solve(M, y, w), result = new double[n + 1];
                Array.Copy(pc, result, n);
                result[n] = c;
                return result;
            };
            Func<double, double> S = (c) =>
            {
                try { double[] pc = numerator(c); return LeastSquares.SumOfSquares(xx => model(pc, xx), x, y, w); }
                catch (ArithmeticException) { return double.NaN; }
            };
            double xmin = x.Min(), xmax = x.Max(), span = Math.Max(xmax - xmin, 1e-12);
            foreach (int side in new[] { 1, -1 })
            {
                // Pole -C left of all x (C > -xmin) or right of all x (C < -xmax).
                double[] nodes = LeastSquares.LogNodes(1e-3 * span, 1e3 * span, 60, 1).Select(t => side > 0 ? -xmin + t : -xmax - t).OrderBy(t => t).ToArray();
                try { starts.Add(numerator(LeastSquares.Minimize1D(S, nodes))); }
                catch (ArithmeticException) { }
            }
            double[] best = null;
            double bestS = double.PositiveInfinity;
            foreach (double[] start in starts)
            {
                try
                {
                    double[] p = LeastSquares.LevenbergMarquardt(model, x, y, w, start);
                    double sp = LeastSquares.SumOfSquares(xx => model(p, xx), x, y, w);
                    if (sp < bestS) { bestS = sp; best = p; }
                }
                catch (ArithmeticException) { }
            }
            if (best == null) throw new ArithmeticException("DifferentiableScalarFunction_RationalFirstOrder: No fit to the points.");
            return best;
        }

        public DifferentiableScalarFunction_RationalFirstOrder(DifferentiableScalarFunction_RationalFirstOrder From) : base(From)
        {
            P_Coeff = From.P_Coeff_; C = From.C;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), P_Coeff_);
            info.AddValue(prefix + 2.ToString(), C);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            P_Coeff = info.GetValue(prefix + 1.ToString(), typeof(double[])) as double[];
            C = info.GetDouble(prefix + 2.ToString());
        }

        public override double Fct(double x)
        {
            double s = 0;
            for (int k = P_Coeff_.Length - 1; k >= 0; k--) s = s * x + P_Coeff_[k];
            return s / (x + C);
        }

        public override double[] Fcts(double x, int jMax)
        {
            // Leibniz rule for P(x) g(x) with g = 1 / (x + C), g^(k) = (-1)^k k! / (x + C)^(k + 1).
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            double[] P = new Polynomial(P_Coeff_).Fcts(x, jMax);
            double[] g = new double[jMax + 1];
            double u = 1.0 / (x + C);
            g[0] = u;
            for (int k = 1; k <= jMax; k++) g[k] = -k * u * g[k - 1];
            for (int j = 0; j <= jMax; j++)
            {
                double s = 0, binom = 1;
                for (int k = 0; k <= j; k++)
                {
                    s += binom * P[j - k] * g[k];
                    binom = binom * (j - k) / (k + 1);
                }
                f[j] = s;
            }
            return f;
        }

        public override int NumDiffMax { get { return int.MaxValue; } }

        public override object Clone() { return new DifferentiableScalarFunction_RationalFirstOrder(this); }
    }
}
