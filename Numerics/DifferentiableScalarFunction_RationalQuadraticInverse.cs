using System;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Inverse of a rational function with quadratic numerator, y = (P0 + P1 x + P2 x^2) / (x + C):
    /// the root x of P2 x^2 + (P1 - y) x + (P0 - y C) = 0 with the chosen sign of the square root.
    /// </summary>
    public class DifferentiableScalarFunction_RationalQuadraticInverse : DifferentiableScalarFunction, IInvertibleScalarFunction
    {
        /// <summary>The function that this function inverts.</summary>
        private DifferentiableScalarFunction_RationalFirstOrder FunctionBase_;

        /// <summary>Sign before the square root, +1 or -1.</summary>
        private int RootSign = 1;

        protected DifferentiableScalarFunction_RationalQuadraticInverse() { }

        /// <param name="FunctionBase">Function with three numerator coefficients; it is copied.</param>
        /// <param name="RootSign">Sign before the square root in x = (-b ± sqrt(b^2 - 4 a c)) / (2 a).</param>
        public DifferentiableScalarFunction_RationalQuadraticInverse(DifferentiableScalarFunction_RationalFirstOrder FunctionBase, int RootSign)
        {
            if (FunctionBase == null || FunctionBase.P_Coeff.Length != 3)
                throw new ArgumentException(GetType().Name + ": Base function must be a rational function with quadratic numerator.");
            FunctionBase_ = new DifferentiableScalarFunction_RationalFirstOrder(FunctionBase);
            this.RootSign = RootSign < 0 ? -1 : 1;
        }

        public DifferentiableScalarFunction_RationalQuadraticInverse(DifferentiableScalarFunction_RationalQuadraticInverse From) : base(From)
        {
            FunctionBase_ = new DifferentiableScalarFunction_RationalFirstOrder(From.FunctionBase_);
            RootSign = From.RootSign;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), FunctionBase_);
            info.AddValue(prefix + 2.ToString(), RootSign);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            FunctionBase_ = info.GetValue(prefix + 1.ToString(), typeof(DifferentiableScalarFunction_RationalFirstOrder)) as DifferentiableScalarFunction_RationalFirstOrder;
            RootSign = info.GetInt32(prefix + 2.ToString());
        }

        public override double Fct(double y)
        {
            double[] P = FunctionBase_.P_Coeff;
            double a = P[2], b = P[1] - y, c = P[0] - y * FunctionBase_.C;
            if (a == 0) return -c / b;
            double d = b * b - 4 * a * c;
            if (d < 0) return double.NaN;
            double s = RootSign * Math.Sqrt(d);
            // Of the two equal forms of the root, the one without cancellation is taken.
            return (s * b <= 0) ? (-b + s) / (2 * a) : 2 * c / (-b - s);
        }

        public override double[] Fcts(double y, int jMax)
        {
            // Derivatives of an inverse function g at y, with x = g(y):
            // g' = 1 / f'(x), g'' = -f''(x) g'^3, g''' = -(f'''(x) g'^2 + 3 f''(x) g'') g'^2.
            double[] g = NewFcts(jMax);
            if (jMax < 0) return g;
            double x = Fct(y);
            g[0] = x;
            if (jMax < 1) return g;
            double[] f = FunctionBase_.Fcts(x, Math.Min(jMax, 3));
            g[1] = 1.0 / f[1];
            if (jMax < 2) return g;
            g[2] = -f[2] * g[1] * g[1] * g[1];
            if (jMax < 3) return g;
            g[3] = -(f[3] * g[1] * g[1] + 3 * f[2] * g[2]) * g[1] * g[1];
            return g;
        }

        public override int NumDiffMax { get { return 3; } }

        /// <summary>The function that this function inverts.</summary>
        public IDifferentiableScalarFunction Inverse { get { return FunctionBase_; } }

        public override object Clone() { return new DifferentiableScalarFunction_RationalQuadraticInverse(this); }
    }
}
