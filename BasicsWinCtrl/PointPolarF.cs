using System;
using System.Drawing;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A vector in polar coordinates: length Radius and angle Alpha (radians, counter-clockwise
    /// from the x axis as atan2(y, x)).
    /// </summary>
    public struct PointPolarF
    {
        public PointPolarF(float Radius, float Alpha) { this.Radius = Radius; this.Alpha = Alpha; }
        public PointPolarF(PointF Point)
        {
            Radius = (float)Math.Sqrt(Point.X * Point.X + Point.Y * Point.Y);
            Alpha = (float)Math.Atan2(Point.Y, Point.X);
        }
        public float Radius { get; set; }
        /// <summary>
        /// Angle in radians.
        /// </summary>
        public float Alpha { get; set; }
        /// <summary>
        /// Angle in degrees.
        /// </summary>
        public float AlphaDeg
        {
            get => (float)(Alpha * 180.0 / Math.PI);
            set => Alpha = (float)(value * Math.PI / 180.0);
        }
        public override string ToString() => Radius.ToString("G5") + " @ " + AlphaDeg.ToString("G5") + "°";
    }
}
