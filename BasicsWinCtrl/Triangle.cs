using System;
using System.Drawing;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A triangle of (screen) points, e.g. a drop region of a control; Contains tells whether a
    /// point lies inside or on its edges.
    /// </summary>
    public class Triangle
    {
        public Triangle(Point A, Point B, Point C) { this.A = A; this.B = B; this.C = C; }
        public Point A { get; }
        public Point B { get; }
        public Point C { get; }

        private static long Cross(Point o, Point p, Point q) => (long)(p.X - o.X) * (q.Y - o.Y) - (long)(p.Y - o.Y) * (q.X - o.X);

        public bool Contains(Point Point)
        {
            long d1 = Cross(A, B, Point), d2 = Cross(B, C, Point), d3 = Cross(C, A, Point);
            bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0, hasPos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(hasNeg && hasPos);
        }
        public override string ToString() => "(" + A + ", " + B + ", " + C + ")";
    }
}
