using System;
using Basics;

namespace Numerics
{
    /// <summary>Flipped square root function f(x) = A + B sqrt(C - x); NaN where C - x is negative.</summary>
    public class DifferentiableScalarFunction_SqrtFlip : DifferentiableScalarFunction
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }

        public DifferentiableScalarFunction_SqrtFlip() { }

        public DifferentiableScalarFunction_SqrtFlip(DifferentiableScalarFunction_SqrtFlip From) : base(From)
        {
            A = From.A; B = From.B; C = From.C;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), A);
            info.AddValue(prefix + 2.ToString(), B);
            info.AddValue(prefix + 3.ToString(), C);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            A = info.GetDouble(prefix + 1.ToString());
            B = info.GetDouble(prefix + 2.ToString());
            C = info.GetDouble(prefix + 3.ToString());
        }

        public override double Fct(double x) { return A + B * Math.Sqrt(C - x); }

        public override double[] Fcts(double x, int jMax)
        {
            // With u = C - x: d^j/dx^j sqrt(u) = (-1)^j (1/2)(1/2 - 1)...(1/2 - j + 1) u^(1/2 - j).
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            double u = C - x;
            double d = B * Math.Sqrt(u);
            f[0] = A + d;
            for (int j = 1; j <= jMax; j++) { d *= (-1) * (0.5 - (j - 1)) / u; f[j] = d; }
            return f;
        }

        public override int NumDiffMax { get { return int.MaxValue; } }

        public override object Clone() { return new DifferentiableScalarFunction_SqrtFlip(this); }
    }
}
