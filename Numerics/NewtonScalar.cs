using System;

namespace Numerics
{
    /// <summary>
    /// Newton iteration for a root of a scalar function: x(n+1) = x(n) - F(x(n)) / dF(x(n)).
    /// </summary>
    public class NewtonScalar
    {
        /// <summary>Function whose root is searched.</summary>
        public Func<double, double> F;

        /// <summary>Derivative of <see cref="F"/>.</summary>
        public Func<double, double> dF;

        /// <summary>Relative step size below which the iteration has converged.</summary>
        public double Tolerance = 1e-12;

        /// <summary>Number of steps after which the search gives up.</summary>
        public int IterationsMax = 100;

        /// <summary>Number of steps the last call of <see cref="solve"/> took.</summary>
        public int Iterations { get; private set; }

        /// <summary>
        /// Root of F near the start value x0. Stops when a step is smaller than Tolerance relative
        /// to x, or F is exactly 0.
        /// </summary>
        /// <exception cref="ArithmeticException">F or dF is not finite, dF is 0, or there is no convergence within IterationsMax steps.</exception>
        public double solve(double x0)
        {
            if (F == null || dF == null) throw new InvalidOperationException("NewtonScalar.solve: F and dF must be assigned.");
            double x = x0;
            for (Iterations = 0; Iterations < IterationsMax; )
            {
                double f = F(x);
                if (f == 0) return x;
                double df = dF(x);
                if (double.IsNaN(f) || double.IsInfinity(f) || double.IsNaN(df) || double.IsInfinity(df))
                    throw new ArithmeticException("NewtonScalar.solve: Function or derivative not finite at x = " + x + ".");
                if (df == 0) throw new ArithmeticException("NewtonScalar.solve: Derivative is 0 at x = " + x + ".");
                double dx = f / df;
                x -= dx;
                Iterations++;
                if (Math.Abs(dx) <= Tolerance * Math.Max(1.0, Math.Abs(x))) return x;
            }
            throw new ArithmeticException("NewtonScalar.solve: No convergence within " + IterationsMax + " steps from x0 = " + x0 + ".");
        }
    }
}
