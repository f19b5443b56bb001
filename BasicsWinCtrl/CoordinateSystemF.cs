using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// A 2D coordinate system given by the affine transform from the original (image) coordinates
  /// into it: FromOrg maps original points into the system, ToOrg back.
  /// </summary>
  [Serializable]
  public class CoordinateSystemF : IRecurSerializable, ICloneable
  {
    private float[] E = { 1, 0, 0, 1, 0, 0 };

    public CoordinateSystemF() { }

    public CoordinateSystemF(Matrix Matrix) { E = Matrix.Elements; }

    public CoordinateSystemF(CoordinateSystemF From) { E = (float[])From.E.Clone(); }

    /// <summary>The transform from original coordinates into the system.</summary>
    public Matrix Matrix => new Matrix(E[0], E[1], E[2], E[3], E[4], E[5]);

    /// <summary>True if the transform can be inverted.</summary>
    public bool IsRegular => Math.Abs(E[0] * E[3] - E[1] * E[2]) > 1e-12 && Array.TrueForAll(E, ex => !float.IsNaN(ex) && !float.IsInfinity(ex));

    /// <summary>The system's origin in original coordinates.</summary>
    public PointF Vector0 => ToOrg(PointF.Empty);

    public PointF FromOrg(PointF P)
    { return new PointF(E[0] * P.X + E[2] * P.Y + E[4], E[1] * P.X + E[3] * P.Y + E[5]); }

    public PointF[] FromOrg(PointF[] P)
    { return Array.ConvertAll(P, px => FromOrg(px)); }

    public PointF ToOrg(PointF P)
    {
      double det = E[0] * E[3] - E[1] * E[2];
      double x = P.X - E[4], y = P.Y - E[5];
      return new PointF((float)((E[3] * x - E[2] * y) / det), (float)((-E[1] * x + E[0] * y) / det));
    }

    public PointF[] ToOrg(PointF[] P)
    { return Array.ConvertAll(P, px => ToOrg(px)); }

    /// <summary>Angle (degrees) of the system's x axis against the original x axis.</summary>
    public double AngleDegX => Math.Atan2(E[1], E[0]) * 180 / Math.PI;

    /// <summary>Rotates the system by the angle (degrees, clockwise on screen) about the point (system coordinates).</summary>
    public void RotateAt(float AngleDeg, PointF Center)
    {
      Matrix M = Matrix;
      M.RotateAt(AngleDeg, Center, MatrixOrder.Append);
      E = M.Elements;
    }

    /// <summary>Moves the system by the offset (in system coordinates).</summary>
    public void ShiftSystem(PointF Offset)
    { E[4] -= Offset.X; E[5] -= Offset.Y; }

    /// <summary>Scales the system by the ratio about the centre (system coordinates).</summary>
    public void StretchSystem(PointF Ratio, PointF Center)
    {
      E[0] *= Ratio.X; E[2] *= Ratio.X; E[4] = (E[4] - Center.X) * Ratio.X + Center.X;
      E[1] *= Ratio.Y; E[3] *= Ratio.Y; E[5] = (E[5] - Center.Y) * Ratio.Y + Center.Y;
    }

    /// <summary>Sets the system's scale along its axes to the factors, keeping rotation and origin.</summary>
    public void StretchSystemTo(PointF Factor)
    {
      double sx = Math.Sqrt(E[0] * E[0] + E[1] * E[1]), sy = Math.Sqrt(E[2] * E[2] + E[3] * E[3]);
      if (sx > 0) { E[0] = (float)(E[0] / sx * Factor.X); E[1] = (float)(E[1] / sx * Factor.X); }
      if (sy > 0) { E[2] = (float)(E[2] / sy * Factor.Y); E[3] = (float)(E[3] / sy * Factor.Y); }
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    { info.AddValue(prefix + "_0", (float[])E.Clone()); }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    { E = (float[])info.GetValue(prefix + "_0", typeof(float[])); }

    public object Clone() { return new CoordinateSystemF(this); }

    public override string ToString()
    { return "[" + string.Join(", ", Array.ConvertAll(E, ex => ex.ToString("G5"))) + "]"; }
  }
}
