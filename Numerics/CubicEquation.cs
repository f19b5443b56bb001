using System;

namespace Numerics
{
    /// <summary>Roots of the monic cubic equation x^3 + a x^2 + b x + c = 0.</summary>
    public static class CubicEquation
    {
        /// <summary>
        /// Solves x^3 + a x^2 + b x + c = 0. With three real roots they are x1, x2 and x3 and di is
        /// 0. With one real root it is x1; the other two are the complex pair x2 ± i di, returned
        /// as x2 = x3 (real part) and di (imaginary part).
        /// </summary>
        public static void Solve(double a, double b, double c, out double x1, out double x2, out double x3, out double di)
        {
            double Q = (a * a - 3 * b) / 9;
            double R = (2 * a * a * a - 9 * a * b + 27 * c) / 54;
            double a3 = a / 3;
            if (R * R < Q * Q * Q)
            {
                // Three real roots, trigonometric form.
                double theta = Math.Acos(R / Math.Sqrt(Q * Q * Q));
                double s = -2 * Math.Sqrt(Q);
                x1 = s * Math.Cos(theta / 3) - a3;
                x2 = s * Math.Cos((theta + 2 * Math.PI) / 3) - a3;
                x3 = s * Math.Cos((theta - 2 * Math.PI) / 3) - a3;
                di = 0;
            }
            else
            {
                // One real root (Cardano), taken without cancellation.
                double A = -Math.Sign(R) * Math.Pow(Math.Abs(R) + Math.Sqrt(R * R - Q * Q * Q), 1.0 / 3);
                double B = A != 0 ? Q / A : 0;
                x1 = A + B - a3;
                x2 = x3 = -0.5 * (A + B) - a3;
                di = 0.5 * Math.Sqrt(3) * (A - B);
            }
        }
    }
}
