using System;
using System.Drawing;
using System.Linq;

namespace Numerics
{
    /// <summary>
    /// Circle that fits a set of points best in the least squares sense of the algebraic circle
    /// equation x^2 + y^2 + D x + E y + F = 0; for fewer than three points, or points on a
    /// straight line, the centre is their centroid.
    /// </summary>
    public class ArcF
    {
        /// <summary>Centre of the fitted circle.</summary>
        public PointF MiddleCenter { get; private set; }

        public ArcF(PointF[] Points)
        {
            if (Points == null || Points.Length == 0) throw new ArgumentException("ArcF: At least one point is needed.");
            double mx = Points.Average(px => (double)px.X), my = Points.Average(px => (double)px.Y);
            MiddleCenter = new PointF((float)mx, (float)my);
            if (Points.Length < 3) return;
            // The fit runs in coordinates relative to the centroid, which keeps the squares small.
            double[,] M = new double[Points.Length, 3];
            double[] b = new double[Points.Length];
            for (int i = 0; i < Points.Length; i++)
            {
                double x = Points[i].X - mx, y = Points[i].Y - my;
                M[i, 0] = x; M[i, 1] = y; M[i, 2] = 1;
                b[i] = -(x * x + y * y);
            }
            try
            {
                double[] c = LeastSquares.Solve(M, b, null);
                double cx = -0.5 * c[0], cy = -0.5 * c[1];
                // Nearly collinear points give a huge circle; its centre says nothing, so the centroid stays.
                double spread = Points.Max(px => Math.Max(Math.Abs(px.X - mx), Math.Abs(px.Y - my)));
                if (Math.Abs(cx) <= 1e3 * spread && Math.Abs(cy) <= 1e3 * spread)
                    MiddleCenter = new PointF((float)(mx + cx), (float)(my + cy));
            }
            catch (ArithmeticException) { }
        }
    }
}
