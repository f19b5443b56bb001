using System;
using System.Drawing;
using System.Linq;

namespace Numerics
{
    /// <summary>Polygon or polyline through a list of points, for example an analysis path on an image.</summary>
    public class PolygonF : ICloneable
    {
        private PointF[] Points_ = new PointF[0];

        /// <summary>Corner points in order.</summary>
        public PointF[] Points
        {
            get { return Points_; }
            set { Points_ = value == null ? new PointF[0] : (PointF[])value.Clone(); }
        }

        /// <summary>True for a closed polygon, whose last point joins the first; false for an open polyline.</summary>
        public bool Closed { get; set; }

        /// <summary>Closed polygon through the points; the points are copied.</summary>
        public PolygonF(PointF[] Points)
        {
            this.Points = Points;
            Closed = true;
        }

        public PolygonF(PolygonF From)
        {
            Points = From.Points_;
            Closed = From.Closed;
        }

        /// <summary>Edges in order; a closed polygon has one more, from the last point back to the first.</summary>
        public LineF[] Lines
        {
            get
            {
                int n = Points_.Length;
                int count = n < 2 ? 0 : (Closed ? n : n - 1);
                LineF[] result = new LineF[count];
                for (int i = 0; i < count; i++) result[i] = new LineF(Points_[i].X, Points_[i].Y, Points_[(i + 1) % n].X, Points_[(i + 1) % n].Y);
                return result;
            }
        }

        /// <summary>Smallest axis-parallel rectangle that holds all points; empty for no points.</summary>
        public RectangleF ToOuterRectangleF()
        {
            if (Points_.Length == 0) return RectangleF.Empty;
            float left = Points_.Min(px => px.X), top = Points_.Min(px => px.Y);
            return new RectangleF(left, top, Points_.Max(px => px.X) - left, Points_.Max(px => px.Y) - top);
        }

        public object Clone() { return new PolygonF(this); }
    }
}
