using System;

namespace Numerics
{
    /// <summary>
    /// Weighted least squares: linear problems solved by Householder QR, nonlinear models
    /// minimised by Levenberg-Marquardt. The fitted functions of this namespace use it.
    /// </summary>
    public static class LeastSquares
    {
        /// <summary>Weights for n points: a copy of w, or all 1 when w is null or of another length.</summary>
        public static double[] Weights(double[] w, int n)
        {
            double[] result = new double[n];
            for (int i = 0; i < n; i++) result[i] = (w != null && w.Length == n) ? w[i] : 1.0;
            return result;
        }

        /// <summary>
        /// Pairs every sample of X[i] with y[i]. The weight w[i] of a point is shared by its
        /// samples, so a point with many samples counts as much as one with few.
        /// </summary>
        public static void Expand(double[] w, double[][] X, double[] y, out double[] xe, out double[] ye, out double[] we)
        {
            if (X == null || y == null) throw new ArgumentNullException(X == null ? "X" : "y");
            if (X.Length != y.Length) throw new ArgumentException("LeastSquares: Array length mismatch, X.Length = " + X.Length + ", y.Length = " + y.Length + ".");
            double[] wx = Weights(w, y.Length);
            var lx = new System.Collections.Generic.List<double>();
            var ly = new System.Collections.Generic.List<double>();
            var lw = new System.Collections.Generic.List<double>();
            for (int i = 0; i < y.Length; i++)
            {
                int n = X[i] == null ? 0 : X[i].Length;
                for (int k = 0; k < n; k++) { lx.Add(X[i][k]); ly.Add(y[i]); lw.Add(wx[i] / n); }
            }
            xe = lx.ToArray(); ye = ly.ToArray(); we = lw.ToArray();
        }

        /// <summary>Checks that x and y are equally long, hold at least MinNumOfPoints values and all weights are finite and not negative.</summary>
        public static void CheckData(double[] x, double[] y, double[] w, int MinNumOfPoints)
        {
            if (x == null || y == null) throw new ArgumentNullException(x == null ? "x" : "y");
            if (x.Length != y.Length) throw new ArgumentException("LeastSquares: Array length mismatch, x.Length = " + x.Length + ", y.Length = " + y.Length + ".");
            if (x.Length < MinNumOfPoints) throw new ArgumentException("LeastSquares: Insufficient number of points, number of points = " + x.Length + ", minimum number = " + MinNumOfPoints + ".");
            if (w != null) foreach (double wx in w) if (!(wx >= 0) || double.IsInfinity(wx)) throw new ArgumentException("LeastSquares: Weights must be finite and not negative.");
        }

        /// <summary>
        /// Coefficients c minimising sum_i w_i (b_i - sum_j A[i, j] c_j)^2. The columns are scaled
        /// to unit length before the QR decomposition, so columns of very different size (powers of
        /// a dose, for example) keep their precision.
        /// </summary>
        /// <param name="A">Design matrix, one row per point, one column per coefficient.</param>
        /// <param name="b">Values to fit, one per point.</param>
        /// <param name="w">Weights, one per point; null for equal weights.</param>
        /// <exception cref="ArithmeticException">The columns of A are linearly dependent on the weighted points.</exception>
        public static double[] Solve(double[,] A, double[] b, double[] w)
        {
            int m = A.GetLength(0), n = A.GetLength(1);
            if (b.Length != m) throw new ArgumentException("LeastSquares.Solve: Array length mismatch.");
            if (m < n) throw new ArithmeticException("LeastSquares.Solve: Fewer points (" + m + ") than coefficients (" + n + ").");
            double[] wx = Weights(w, m);
            double[,] R = new double[m, n];
            double[] q = new double[m];
            for (int i = 0; i < m; i++)
            {
                double sw = Math.Sqrt(wx[i]);
                for (int j = 0; j < n; j++) R[i, j] = sw * A[i, j];
                q[i] = sw * b[i];
            }
            double[] scale = new double[n];
            for (int j = 0; j < n; j++)
            {
                double s = 0;
                for (int i = 0; i < m; i++) s += R[i, j] * R[i, j];
                scale[j] = s > 0 ? Math.Sqrt(s) : 1.0;
                for (int i = 0; i < m; i++) R[i, j] /= scale[j];
            }
            // Householder reflections turn R into an upper triangle and apply the same reflections to q.
            for (int k = 0; k < n; k++)
            {
                double norm = 0;
                for (int i = k; i < m; i++) norm += R[i, k] * R[i, k];
                norm = Math.Sqrt(norm);
                if (norm < 1e-13) throw new ArithmeticException("LeastSquares.Solve: Coefficient " + k + " is not determined by the points.");
                double alpha = R[k, k] > 0 ? -norm : norm;
                double[] v = new double[m];
                for (int i = k; i < m; i++) v[i] = R[i, k];
                v[k] -= alpha;
                double vv = 0;
                for (int i = k; i < m; i++) vv += v[i] * v[i];
                if (vv == 0) continue;
                for (int j = k; j < n; j++)
                {
                    double s = 0;
                    for (int i = k; i < m; i++) s += v[i] * R[i, j];
                    s = 2 * s / vv;
                    for (int i = k; i < m; i++) R[i, j] -= s * v[i];
                }
                double sq = 0;
                for (int i = k; i < m; i++) sq += v[i] * q[i];
                sq = 2 * sq / vv;
                for (int i = k; i < m; i++) q[i] -= sq * v[i];
            }
            double[] c = new double[n];
            for (int k = n - 1; k >= 0; k--)
            {
                double s = q[k];
                for (int j = k + 1; j < n; j++) s -= R[k, j] * c[j];
                c[k] = s / R[k, k];
            }
            for (int j = 0; j < n; j++) c[j] /= scale[j];
            return c;
        }

        /// <summary>Weighted sum of squared residuals sum_i w_i (y_i - f(x_i))^2.</summary>
        public static double SumOfSquares(Func<double, double> f, double[] x, double[] y, double[] w)
        {
            double[] wx = Weights(w, x.Length);
            double sum = 0;
            for (int i = 0; i < x.Length; i++)
            {
                double r = y[i] - f(x[i]);
                sum += wx[i] * r * r;
            }
            return sum;
        }

        /// <summary>
        /// Parameters p minimising sum_i w_i (y_i - Model(p, x_i))^2 by Levenberg-Marquardt, starting
        /// at p0. The Jacobian is taken by central differences. A step is only accepted when it
        /// lowers the sum, so the result is never worse than p0.
        /// </summary>
        /// <param name="Model">Model value at x for parameters p; NaN or infinity marks parameters outside the model's domain.</param>
        /// <exception cref="ArithmeticException">The model is not finite at the start parameters.</exception>
        public static double[] LevenbergMarquardt(Func<double[], double, double> Model, double[] x, double[] y, double[] w, double[] p0, int IterationsMax = 200)
        {
            int m = x.Length, n = p0.Length;
            double[] wx = Weights(w, m);
            double[] p = (double[])p0.Clone();
            Func<double[], double> cost = (pp) =>
            {
                double s = 0;
                for (int i = 0; i < m; i++) { double r = y[i] - Model(pp, x[i]); s += wx[i] * r * r; }
                return double.IsNaN(s) ? double.PositiveInfinity : s;
            };
            double S = cost(p);
            if (double.IsInfinity(S)) throw new ArithmeticException("LeastSquares.LevenbergMarquardt: Model is not finite at the start parameters.");
            double lambda = 1e-3;
            for (int iter = 0; iter < IterationsMax && S > 0; iter++)
            {
                // Jacobian of the model with respect to the parameters.
                double[,] J = new double[m, n];
                for (int j = 0; j < n; j++)
                {
                    double h = 1e-6 * Math.Max(Math.Abs(p[j]), 1e-3);
                    double[] pp = (double[])p.Clone(), pm = (double[])p.Clone();
                    pp[j] += h; pm[j] -= h;
                    for (int i = 0; i < m; i++) J[i, j] = (Model(pp, x[i]) - Model(pm, x[i])) / (2 * h);
                }
                double[,] JtJ = new double[n, n];
                double[] Jtr = new double[n];
                for (int i = 0; i < m; i++)
                {
                    double r = y[i] - Model(p, x[i]);
                    for (int j = 0; j < n; j++)
                    {
                        Jtr[j] += wx[i] * J[i, j] * r;
                        for (int k = 0; k < n; k++) JtJ[j, k] += wx[i] * J[i, j] * J[i, k];
                    }
                }
                bool improved = false;
                while (lambda < 1e12)
                {
                    double[,] M = new double[n, n];
                    for (int j = 0; j < n; j++)
                        for (int k = 0; k < n; k++) M[j, k] = JtJ[j, k] + (j == k ? lambda * (JtJ[j, j] > 0 ? JtJ[j, j] : 1.0) : 0.0);
                    double[] dp = SolveSquare(M, Jtr);
                    if (dp == null) { lambda *= 10; continue; }
                    double[] pn = new double[n];
                    for (int j = 0; j < n; j++) pn[j] = p[j] + dp[j];
                    double Sn = cost(pn);
                    if (Sn < S)
                    {
                        double change = S - Sn;
                        p = pn; S = Sn; lambda = Math.Max(lambda / 10, 1e-12); improved = true;
                        if (change <= 1e-15 * (1 + S)) return p;
                        break;
                    }
                    lambda *= 10;
                }
                if (!improved) break;
            }
            return p;
        }

        /// <summary>
        /// Argument t in the given nodes' span at which S(t) is smallest: the best node is found
        /// first, then golden section search narrows the interval between its neighbours.
        /// NaN values of S count as larger than any number.
        /// </summary>
        /// <param name="Nodes">Ascending trial arguments, at least three.</param>
        public static double Minimize1D(Func<double, double> S, double[] Nodes)
        {
            Func<double, double> F = (t) => { double v = S(t); return double.IsNaN(v) ? double.PositiveInfinity : v; };
            int best = 0;
            double fbest = double.PositiveInfinity;
            for (int i = 0; i < Nodes.Length; i++) { double v = F(Nodes[i]); if (v < fbest) { fbest = v; best = i; } }
            if (double.IsInfinity(fbest)) throw new ArithmeticException("LeastSquares.Minimize1D: No finite value at the trial arguments.");
            double a = Nodes[Math.Max(best - 1, 0)], b = Nodes[Math.Min(best + 1, Nodes.Length - 1)];
            const double r = 0.6180339887498949;
            double c = b - r * (b - a), d = a + r * (b - a), fc = F(c), fd = F(d);
            for (int iter = 0; iter < 200 && Math.Abs(b - a) > 1e-12 * (Math.Abs(a) + Math.Abs(b)); iter++)
            {
                if (fc < fd) { b = d; d = c; fd = fc; c = b - r * (b - a); fc = F(c); }
                else { a = c; c = d; fc = fd; d = a + r * (b - a); fd = F(d); }
            }
            double t = fc < fd ? c : d, ft = Math.Min(fc, fd);
            return ft <= fbest ? t : Nodes[best];
        }

        /// <summary>Nodes sign * s^k between Min and Max, k evenly spaced on a log scale, ascending.</summary>
        public static double[] LogNodes(double Min, double Max, int Count, int Sign)
        {
            double[] nodes = new double[Count];
            double lmin = Math.Log(Min), lmax = Math.Log(Max);
            for (int i = 0; i < Count; i++) nodes[i] = Sign * Math.Exp(lmin + (lmax - lmin) * i / (Count - 1));
            if (Sign < 0) Array.Reverse(nodes);
            return nodes;
        }

        /// <summary>Solution of the square system M z = r by Gaussian elimination with partial pivoting; null if M is singular.</summary>
        public static double[] SolveSquare(double[,] M, double[] r)
        {
            int n = r.Length;
            double[,] a = (double[,])M.Clone();
            double[] b = (double[])r.Clone();
            for (int k = 0; k < n; k++)
            {
                int piv = k;
                for (int i = k + 1; i < n; i++) if (Math.Abs(a[i, k]) > Math.Abs(a[piv, k])) piv = i;
                if (!(Math.Abs(a[piv, k]) > 1e-300)) return null;
                if (piv != k)
                {
                    for (int j = 0; j < n; j++) { double t = a[k, j]; a[k, j] = a[piv, j]; a[piv, j] = t; }
                    double tb = b[k]; b[k] = b[piv]; b[piv] = tb;
                }
                for (int i = k + 1; i < n; i++)
                {
                    double f = a[i, k] / a[k, k];
                    for (int j = k; j < n; j++) a[i, j] -= f * a[k, j];
                    b[i] -= f * b[k];
                }
            }
            double[] z = new double[n];
            for (int k = n - 1; k >= 0; k--)
            {
                double s = b[k];
                for (int j = k + 1; j < n; j++) s -= a[k, j] * z[j];
                z[k] = s / a[k, k];
            }
            foreach (double zx in z) if (double.IsNaN(zx) || double.IsInfinity(zx)) return null;
            return z;
        }
    }
}
