/*
 * Evaluates A + B tan(C x + D) and its first three derivatives from one tangent value. The four
 * coefficients go to the base class's coefficient helpers in the order A, B, C, D and are read
 * back in that same order.
 */
using System;
using Basics;

namespace Numerics
{
    /// <summary>Tangent function f(x) = A + B tan(C x + D).</summary>
    public class DifferentiableScalarFunction_Tan : DifferentiableScalarFunction
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }
        public double D { get; set; }

        public DifferentiableScalarFunction_Tan() { }

        public DifferentiableScalarFunction_Tan(DifferentiableScalarFunction_Tan From) : base(From)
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
            // The order must match the one written in GetObjectData.
            A = p[0]; B = p[1]; C = p[2]; D = p[3];
        }

        public override double Fct(double x) { return A + B * Math.Tan(C * x + D); }

        public override double[] Fcts(double x, int jMax)
        {
            // With t = tan(C x + D): f' = B C (1 + t^2), f'' = 2 B C^2 t (1 + t^2),
            // f''' = 2 B C^3 (1 + t^2) (1 + 3 t^2).
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            // s equals sec^2 and is shared by all derivatives. For example, with C x + D = pi/4
            // and B = C = 1, t = 1 and s = 2, so f' = 2, f'' = 4 and f''' = 16.
            double t = Math.Tan(C * x + D), s = 1 + t * t;
            f[0] = A + B * t;
            if (jMax >= 1) f[1] = B * C * s;
            if (jMax >= 2) f[2] = 2 * B * C * C * t * s;
            if (jMax >= 3) f[3] = 2 * B * C * C * C * s * (1 + 3 * t * t);
            return f;
        }

        /// <summary>
        /// Fcts has closed forms only up to the third derivative, which matches this limit.
        /// </summary>
        public override int NumDiffMax { get { return 3; } }

        public override object Clone() { return new DifferentiableScalarFunction_Tan(this); }
    }
}
