using System.Drawing;

namespace Numerics
{
    /// <summary>Ellipse with axes parallel to x and y, given by its centre and radii.</summary>
    public struct EllipticalArcF
    {
        public PointF Center;
        public float RadiusX;
        public float RadiusY;

        /// <summary>Circle around Center.</summary>
        public EllipticalArcF(PointF Center, float Radius)
        {
            this.Center = Center; RadiusX = Radius; RadiusY = Radius;
        }
    }
}
