/*
 * Applies a 3×3 matrix plus an offset to a colour's R, G and B and passes alpha through unchanged.
 * The constructor and Clone copy both arrays, so instances never share them.
 */
using System;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Linear colour transform: (R', G', B') = M · (R, G, B) + Offset.
  /// </summary>
  [Serializable]
  public class BitmapColorMatrix : ICloneable
  {
    public double[,] Matrix { get; private set; }
    public double[]  Offset { get; private set; }

    public BitmapColorMatrix(double[,] Matrix, double[] Offset)
    {
      this.Matrix = (double[,])Matrix.Clone();
      // A null offset means none: a zero vector.
      this.Offset = Offset != null ? (double[])Offset.Clone() : new double[3];
    }

    public static BitmapColorMatrix Identity => new BitmapColorMatrix(new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }, null);

    public ColorF Apply(ColorF C)
    {
      double[] v = { C.R, C.G, C.B }, r = new double[3];
      // Row i gives output channel i; for example, row {0, 1, 0} copies G.
      for (int i = 0; i < 3; i++) r[i] = Matrix[i, 0] * v[0] + Matrix[i, 1] * v[1] + Matrix[i, 2] * v[2] + Offset[i];
      return ColorF.FromArgb(C.A, (float)r[0], (float)r[1], (float)r[2]);
    }

    public object Clone()
    { return new BitmapColorMatrix(Matrix, Offset); }
  }
}
