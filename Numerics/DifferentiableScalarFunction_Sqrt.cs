using System;
using Basics;

namespace Numerics
{
    /// <summary>Square root function f(x) = A + B sqrt(x + C); NaN where x + C is negative.</summary>
    public class DifferentiableScalarFunction_Sqrt : DifferentiableScalarFunction
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }

        public DifferentiableScalarFunction_Sqrt() { }

        public DifferentiableScalarFunction_Sqrt(DifferentiableScalarFunction_Sqrt From) : base(From)
        {
            A = From.A; B = From.B; C = From.C;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            CoefficientsGetObjectData(prefix, info, context, A, B, C);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            double[] p = CoefficientsSetObjectData(prefix, info, context, 3);
            A = p[0]; B = p[1]; C = p[2];
        }

        /// <summary>Sign of x under the root, f(x) = A + B sqrt(Sign x + C).</summary>
        protected virtual double Sign => 1;

        public override double Fct(double x) { return A + B * Math.Sqrt(Sign * x + C); }

        public override double[] Fcts(double x, int jMax)
        {
            // With u = Sign x + C: d^j/dx^j sqrt(u) = Sign^j (1/2)(1/2 - 1)...(1/2 - j + 1) u^(1/2 - j).
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            double u = Sign * x + C;
            double d = B * Math.Sqrt(u);
            f[0] = A + d;
            for (int j = 1; j <= jMax; j++) { d *= Sign * (0.5 - (j - 1)) / u; f[j] = d; }
            return f;
        }

        public override int NumDiffMax { get { return int.MaxValue; } }

        public override object Clone() { return new DifferentiableScalarFunction_Sqrt(this); }
    }
}
