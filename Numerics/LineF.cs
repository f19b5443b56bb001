using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Straight line segment from p1 to p2, for example a detected beam line in image pixels. The
    /// positions along it (<see cref="XfromY"/>, <see cref="YfromX"/>, <see cref="Distance"/>)
    /// refer to the whole straight line through both points.
    /// </summary>
    public struct LineF
    {
        /// <summary>Start point.</summary>
        public PointF p1;

        /// <summary>End point.</summary>
        public PointF p2;

        /// <summary>Stored inverted, so that a new line is enabled.</summary>
        private bool Disabled_;

        /// <summary>True unless the line was excluded from an analysis.</summary>
        public bool Enable
        {
            get { return !Disabled_; }
            set { Disabled_ = !value; }
        }

        #region Constructors

        /// <summary>Line from (x1, y1) to (x2, y2).</summary>
        public LineF(float x1, float y1, float x2, float y2)
        {
            p1 = new PointF(x1, y1); p2 = new PointF(x2, y2); Disabled_ = false;
        }

        /// <summary>
        /// Line through two points, or the least squares line through more points (the one with the
        /// smallest sum of squared perpendicular distances). The segment runs from the first
        /// point's foot on the line to the last point's foot, so it keeps the points' direction.
        /// </summary>
        public LineF(PointF[] Points)
        {
            Disabled_ = false;
            if (Points != null && Points.Length == 2) { p1 = Points[0]; p2 = Points[1]; return; }
            PointF c, d;
            Fit(Points, out c, out d);
            float t1 = Project(Points[0], c, d), t2 = Project(Points[Points.Length - 1], c, d);
            if (t1 == t2) t2 = t1 + 1;
            p1 = new PointF(c.X + t1 * d.X, c.Y + t1 * d.Y);
            p2 = new PointF(c.X + t2 * d.X, c.Y + t2 * d.Y);
        }

        /// <summary>
        /// Least squares line through the points (see <see cref="LineF(PointF[])"/>) as a segment of
        /// the given length at the foot of Center on the line: centred on it, starting at it (Left)
        /// or ending at it (Right).
        /// </summary>
        public LineF(PointF Center, float Length, HorizontalAlignment Alignment, PointF[] Points) : this(Points)
        {
            Place(Center, Length, Alignment);
        }

        /// <summary>
        /// Line of the given direction that fits the points best, that is through their centroid,
        /// as a segment of the given length at the foot of Center (see above).
        /// </summary>
        public LineF(PointF Center, float Length, HorizontalAlignment Alignment, float AngleDeg, PointF[] Points)
        {
            if (Points == null || Points.Length == 0) throw new ArgumentException("LineF: At least one point is needed.");
            double a = AngleDeg * Math.PI / 180;
            float cx = (float)Points.Average(px => px.X), cy = (float)Points.Average(px => px.Y);
            p1 = new PointF(cx, cy);
            p2 = new PointF(cx + (float)Math.Cos(a), cy + (float)Math.Sin(a));
            Disabled_ = false;
            Place(Center, Length, Alignment);
        }

        /// <summary>Centroid c and unit direction d of the least squares line through the points, d pointing from the first to the last point.</summary>
        private static void Fit(PointF[] Points, out PointF c, out PointF d)
        {
            if (Points == null || Points.Length < 2) throw new ArgumentException("LineF: At least two points are needed.");
            double mx = Points.Average(px => (double)px.X), my = Points.Average(px => (double)px.Y);
            double sxx = 0, syy = 0, sxy = 0;
            foreach (PointF px in Points)
            {
                double dx = px.X - mx, dy = px.Y - my;
                sxx += dx * dx; syy += dy * dy; sxy += dx * dy;
            }
            if (sxx + syy == 0) throw new ArgumentException("LineF: All points coincide.");
            // Direction of the largest spread: principal axis of the points' covariance.
            double phi = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            double ux = Math.Cos(phi), uy = Math.Sin(phi);
            PointF first = Points[0], last = Points[Points.Length - 1];
            if ((last.X - first.X) * ux + (last.Y - first.Y) * uy < 0) { ux = -ux; uy = -uy; }
            c = new PointF((float)mx, (float)my);
            d = new PointF((float)ux, (float)uy);
        }

        /// <summary>Position of the foot of pt along the line c + t d, d of unit length.</summary>
        private static float Project(PointF pt, PointF c, PointF d)
        {
            return (pt.X - c.X) * d.X + (pt.Y - c.Y) * d.Y;
        }

        /// <summary>Moves p1 and p2 along this line so that the segment has the given length at the foot of Center.</summary>
        private void Place(PointF Center, float Length, HorizontalAlignment Alignment)
        {
            PointF d = Direction;
            float t = Project(Center, p1, d);
            float t1 = Alignment == HorizontalAlignment.Left ? t : (Alignment == HorizontalAlignment.Right ? t - Length : t - 0.5f * Length);
            PointF o = p1;
            p1 = new PointF(o.X + t1 * d.X, o.Y + t1 * d.Y);
            p2 = new PointF(o.X + (t1 + Length) * d.X, o.Y + (t1 + Length) * d.Y);
        }

        #endregion Constructors

        #region Geometry

        /// <summary>Unit vector from p1 to p2.</summary>
        private PointF Direction
        {
            get
            {
                float dx = p2.X - p1.X, dy = p2.Y - p1.Y, l = (float)Math.Sqrt(dx * dx + dy * dy);
                return new PointF(dx / l, dy / l);
            }
        }

        /// <summary>Angle of the direction p1 to p2 against the x axis in degrees, -180 to 180.</summary>
        public float AngleDeg
        {
            get { return (float)(Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) * 180 / Math.PI); }
        }

        /// <summary>Unit normal on the left of the direction p1 to p2 (the direction turned by +90 degrees).</summary>
        public PointF NormalLeft
        {
            get { PointF d = Direction; return new PointF(-d.Y, d.X); }
        }

        /// <summary>x of the line's point at height y; infinite for a horizontal line.</summary>
        public float XfromY(float y)
        {
            return p1.X + (y - p1.Y) * (p2.X - p1.X) / (p2.Y - p1.Y);
        }

        /// <summary>y of the line's point at x; infinite for a vertical line.</summary>
        public float YfromX(float x)
        {
            return p1.Y + (x - p1.X) * (p2.Y - p1.Y) / (p2.X - p1.X);
        }

        /// <summary>The same segment in the opposite direction, from p2 to p1.</summary>
        public LineF Flip()
        {
            LineF result = this;
            result.p1 = p2; result.p2 = p1;
            return result;
        }

        /// <summary>Vector from pt to its foot on the line; its length is the distance of pt from the line.</summary>
        public PointF Distance(PointF pt)
        {
            PointF d = Direction;
            float t = Project(pt, p1, d);
            return new PointF(p1.X + t * d.X - pt.X, p1.Y + t * d.Y - pt.Y);
        }

        /// <summary>The segment moved by Offset.</summary>
        public LineF ShiftBy(PointF Offset)
        {
            LineF result = this;
            result.p1 = new PointF(p1.X + Offset.X, p1.Y + Offset.Y);
            result.p2 = new PointF(p2.X + Offset.X, p2.Y + Offset.Y);
            return result;
        }

        /// <summary>The segment with x scaled by Factor.X and y by Factor.Y about the origin, for example to display pixels.</summary>
        public LineF Multiply(PointF Factor)
        {
            LineF result = this;
            result.p1 = new PointF(p1.X * Factor.X, p1.Y * Factor.Y);
            result.p2 = new PointF(p2.X * Factor.X, p2.Y * Factor.Y);
            return result;
        }

        /// <summary>
        /// The chord that the line cuts from the ellipse, in the direction p1 to p2; the segment
        /// itself when the line misses the ellipse.
        /// </summary>
        public LineF LineAcross(EllipticalArcF Ellipse)
        {
            // In coordinates scaled by the radii, the ellipse is the unit circle.
            double ax = (p1.X - Ellipse.Center.X) / Ellipse.RadiusX, ay = (p1.Y - Ellipse.Center.Y) / Ellipse.RadiusY;
            double bx = (p2.X - p1.X) / Ellipse.RadiusX, by = (p2.Y - p1.Y) / Ellipse.RadiusY;
            double A = bx * bx + by * by, B = 2 * (ax * bx + ay * by), C = ax * ax + ay * ay - 1;
            double D = B * B - 4 * A * C;
            if (!(A > 0) || D < 0) return this;
            double s = Math.Sqrt(D), t1 = (-B - s) / (2 * A), t2 = (-B + s) / (2 * A);
            LineF result = this;
            result.p1 = new PointF((float)(p1.X + t1 * (p2.X - p1.X)), (float)(p1.Y + t1 * (p2.Y - p1.Y)));
            result.p2 = new PointF((float)(p1.X + t2 * (p2.X - p1.X)), (float)(p1.Y + t2 * (p2.Y - p1.Y)));
            return result;
        }

        /// <summary>
        /// The part of the line inside the rectangle, in the direction p1 to p2; the segment itself
        /// when the line misses the rectangle.
        /// </summary>
        public LineF LineAcross(RectangleF Rectangle)
        {
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
            // Clipping of p1 + t (p2 - p1) against the two pairs of rectangle sides.
            if (!Clip(p1.X, dx, Rectangle.Left, Rectangle.Right, ref tMin, ref tMax) ||
                !Clip(p1.Y, dy, Rectangle.Top, Rectangle.Bottom, ref tMin, ref tMax) ||
                double.IsInfinity(tMin) || double.IsInfinity(tMax))
                return this;
            LineF result = this;
            result.p1 = new PointF((float)(p1.X + tMin * dx), (float)(p1.Y + tMin * dy));
            result.p2 = new PointF((float)(p1.X + tMax * dx), (float)(p1.Y + tMax * dy));
            return result;
        }

        /// <summary>Narrows [tMin, tMax] to the parameters where p + t d lies between Low and High; false if none.</summary>
        private static bool Clip(double p, double d, double Low, double High, ref double tMin, ref double tMax)
        {
            if (d == 0) return p >= Low && p <= High;
            double t1 = (Low - p) / d, t2 = (High - p) / d;
            tMin = Math.Max(tMin, Math.Min(t1, t2));
            tMax = Math.Min(tMax, Math.Max(t1, t2));
            return tMin <= tMax;
        }

        /// <summary>Points along the segment from p1 to p2, one unit apart (one pixel in image coordinates), both ends included.</summary>
        public PointF[] ToPoints()
        {
            float dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            int n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy)));
            PointF[] result = new PointF[n + 1];
            for (int i = 0; i <= n; i++) result[i] = new PointF(p1.X + dx * i / n, p1.Y + dy * i / n);
            return result;
        }

        /// <summary>Points (x[i], y[i]) for i = Start to Start + Count - 1, as a base for a line fit.</summary>
        /// <param name="FiniteOnly">Leaves out points with a NaN or infinite coordinate.</param>
        public static PointF[] Points(double[] x, double[] y, int Start, int Count, bool FiniteOnly)
        {
            var result = new List<PointF>();
            for (int i = Math.Max(0, Start); i < Math.Min(Start + Count, Math.Min(x.Length, y.Length)); i++)
            {
                if (FiniteOnly && (double.IsNaN(x[i]) || double.IsInfinity(x[i]) || double.IsNaN(y[i]) || double.IsInfinity(y[i]))) continue;
                result.Add(new PointF((float)x[i], (float)y[i]));
            }
            return result.ToArray();
        }

        #endregion Geometry

        #region Text

        /// <summary>"x1 TAB y1 TAB x2 TAB y2" with invariant number format.</summary>
        public string ToCSV()
        {
            return string.Join("\t", new[] { p1.X, p1.Y, p2.X, p2.Y }.Select(fx => fx.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>The coordinates, taken as SI values, in the unit of UnitCast: "x1 TAB y1 TAB x2 TAB y2 TAB unit".</summary>
        public string ToCSV(IUnitCast UnitCast)
        {
            return string.Join("\t", new[] { p1.X, p1.Y, p2.X, p2.Y }.Select(fx => UnitCast.FromSI(fx).ToString(CultureInfo.InvariantCulture))) + "\t" + UnitCast.ShortName;
        }

        #endregion Text
    }
}
