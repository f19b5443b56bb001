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

        public override double Fct(double x) { return A + B * Math.Sqrt(x + C); }

        public override double[] Fcts(double x, int jMax)
        {
            // With u = x + C: d^j/dx^j sqrt(u) = (1)^j (1/2)(1/2 - 1)...(1/2 - j + 1) u^(1/2 - j).
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            double u = x + C;
            double d = B * Math.Sqrt(u);
            f[0] = A + d;
            for (int j = 1; j <= jMax; j++) { d *= (1) * (0.5 - (j - 1)) / u; f[j] = d; }
            return f;
        }

        public override int NumDiffMax { get { return int.MaxValue; } }

        public override object Clone() { return new DifferentiableScalarFunction_Sqrt(this); }
    }
}
