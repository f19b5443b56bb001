/*
 * Holds a 3D point or vector as three doubles, with vector arithmetic: sum, difference, scaling,
 * dot and cross product, rescaling to a length and conversion to SI. Every operation returns a new
 * value. The default struct value, which Empty also returns, is the zero vector.
 */
using System;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>A point or vector in 3D space with double coordinates.</summary>
    [Serializable]
    public struct PointDbl3D
    {
        #region Properties
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// This is the plain default value (0, 0, 0), so it cannot be told apart from a real point
        /// at the origin.
        /// </summary>
        public static PointDbl3D Empty { get { return new PointDbl3D(); } }
        /// <summary>Unit vector along x.</summary>
        public static PointDbl3D Ex { get { return new PointDbl3D(1, 0, 0); } }
        /// <summary>Unit vector along y.</summary>
        public static PointDbl3D Ey { get { return new PointDbl3D(0, 1, 0); } }

        /// <summary>Euclidean length.</summary>
        public double NormSqrt { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        #endregion Properties

        #region Constructors
        public PointDbl3D(double X, double Y, double Z)
          : this()
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
        }
        #endregion Constructors

        #region Public Methods
        /// <summary>The same direction with Euclidean length Length; a zero vector stays zero.</summary>
        public PointDbl3D NormSqrtTo(double Length)
        {
            double n = NormSqrt;
            // The exact zero test avoids a division by zero. For example, (3, 4, 0).NormSqrtTo(10)
            // has n = 5 and gives (6, 8, 0).
            return n == 0 ? Empty : new PointDbl3D(X * Length / n, Y * Length / n, Z * Length / n);
        }

        /// <summary>Converts each coordinate given in the unit cast to SI.</summary>
        public PointDbl3D ToSI(IUnitCast UnitCast)
        {
            return new PointDbl3D(UnitCast.ToSI(X), UnitCast.ToSI(Y), UnitCast.ToSI(Z));
        }

        /// <summary>X, Y and Z, e.g. for serialization.</summary>
        public double[] ToArray()
        {
            return new double[] { X, Y, Z };
        }

        public static PointDbl3D FromArray(double[] XYZ)
        {
            // XYZ needs at least three entries; extra entries are ignored.
            return new PointDbl3D(XYZ[0], XYZ[1], XYZ[2]);
        }

        public static PointDbl3D operator +(PointDbl3D a, PointDbl3D b)
        {
            return new PointDbl3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static PointDbl3D operator -(PointDbl3D a, PointDbl3D b)
        {
            return new PointDbl3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Multiplying by a double scales the vector. Multiplying by another point is the cross
        /// product, not a component-wise product.
        /// </summary>
        public static PointDbl3D operator *(PointDbl3D a, double f)
        {
            return new PointDbl3D(a.X * f, a.Y * f, a.Z * f);
        }

        /// <summary>Scalar product.</summary>
        public static double Dot(PointDbl3D a, PointDbl3D b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        /// <summary>Cross product.</summary>
        public static PointDbl3D operator *(PointDbl3D a, PointDbl3D b)
        {
            // The cross product is right-handed: Ex * Ey gives (0, 0, 1), and swapping the
            // operands negates the result.
            return new PointDbl3D(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public override string ToString()
        {
            return "(" + X + ", " + Y + ", " + Z + ")";
        }
        #endregion Public Methods
    }
}
