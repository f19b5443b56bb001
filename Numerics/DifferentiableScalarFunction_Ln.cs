/*
 * Evaluates A + B ln(C x + D) and gives NaN where C x + D is not positive. Derivatives come from a
 * running product, and the four coefficients are serialized in the order A, B, C, D.
 */
using System;
using Basics;

namespace Numerics
{
    /// <summary>Logarithm function f(x) = A + B ln(C x + D); NaN where C x + D is not positive.</summary>
    public class DifferentiableScalarFunction_Ln : DifferentiableScalarFunction
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }
        public double D { get; set; }

        public DifferentiableScalarFunction_Ln() { }

        public DifferentiableScalarFunction_Ln(DifferentiableScalarFunction_Ln From) : base(From)
        {
            A = From.A; B = From.B; C = From.C; D = From.D;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            CoefficientsGetObjectData(prefix, info, context, A, B, C, D);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            double[] p = CoefficientsSetObjectData(prefix, info, context, 4);
            // This order must match the one written in GetObjectData.
            A = p[0]; B = p[1]; C = p[2]; D = p[3];
        }

        public override double Fct(double x)
        {
            double u = C * x + D;
            return u > 0 ? A + B * Math.Log(u) : double.NaN;
        }

        public override double[] Fcts(double x, int jMax)
        {
            // With u = C x + D: f^(j) = B (-1)^(j - 1) (j - 1)! C^j / u^j for j >= 1.
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            double u = C * x + D;
            // A non-positive or NaN argument returns every entry as NewFcts left it.
            if (!(u > 0)) return f;
            f[0] = A + B * Math.Log(u);
            double d = B;
            // Step 1 multiplies by C / u and each later step by -(j - 1) C / u; with B = 1, C = 1
            // and u = 2 this gives 0.5, -0.25, 0.25.
            for (int j = 1; j <= jMax; j++) { d *= (j == 1 ? 1 : -(j - 1)) * C / u; f[j] = d; }
            return f;
        }

        public override int NumDiffMax { get { return int.MaxValue; } }

        public override object Clone() { return new DifferentiableScalarFunction_Ln(this); }
    }
}
