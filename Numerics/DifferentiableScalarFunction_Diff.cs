/*
 * Represents the pointwise difference of two differentiable functions by holding references to
 * both and passing each value and derivative request on to them. The constructor narrows the range
 * to the overlap of the two operand ranges. Serialization stores the base data and both operands
 * under numbered keys, and the derivative order is capped by the weaker operand.
 */
using System;
using Basics;

namespace Numerics
{
    /// <summary>Difference f(x) = Minuend(x) - Subtrahend(x) of two functions, valid where both are.</summary>
    public class DifferentiableScalarFunction_Diff : DifferentiableScalarFunction
    {
        private IDifferentiableScalarFunction Minuend_;
        private IDifferentiableScalarFunction Subtrahend_;

        protected DifferentiableScalarFunction_Diff() { }

        /// <summary>Difference Minuend(x) - Subtrahend(x); its range is the overlap of both ranges.</summary>
        public DifferentiableScalarFunction_Diff(IDifferentiableScalarFunction Minuend, IDifferentiableScalarFunction Subtrahend)
        {
            if (Minuend == null || Subtrahend == null) throw new ArgumentNullException(Minuend == null ? "Minuend" : "Subtrahend");
            Minuend_ = Minuend; Subtrahend_ = Subtrahend;
            IRangeScalar r1 = Minuend.Range, r2 = Subtrahend.Range;
            // If either operand has no range, Range is not set here; for example [0, 5] and [2, 8]
            // give [2, 5].
            if (r1 != null && r2 != null)
                Range = new RangeScalar(Math.Max(r1.Min, r2.Min), Math.Min(r1.Max, r2.Max));
        }

        public DifferentiableScalarFunction_Diff(DifferentiableScalarFunction_Diff From) : base(From)
        {
            // The copy shares the same operand objects as the source rather than cloning them.
            Minuend_ = From.Minuend_; Subtrahend_ = From.Subtrahend_;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            // Keys are prefix_0 for the base data and prefix_1 and prefix_2 for the operands, and
            // SetObjectData must read the same keys.
            base.GetObjectData(prefix + 0.ToString(), info, context);
            info.AddValue(prefix + 1.ToString(), Minuend_);
            info.AddValue(prefix + 2.ToString(), Subtrahend_);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            base.SetObjectData(prefix + 0.ToString(), info, context);
            // The as cast leaves the field null if the stored value is not an
            // IDifferentiableScalarFunction.
            Minuend_ = info.GetValue(prefix + 1.ToString(), typeof(IDifferentiableScalarFunction)) as IDifferentiableScalarFunction;
            Subtrahend_ = info.GetValue(prefix + 2.ToString(), typeof(IDifferentiableScalarFunction)) as IDifferentiableScalarFunction;
        }

        public override double Fct(double x) { return Minuend_.Fct(x) - Subtrahend_.Fct(x); }

        /// <summary>Derivatives up to the lower of the two functions' orders; higher orders are NaN.</summary>
        public override double[] Fcts(double x, int jMax)
        {
            double[] f = NewFcts(jMax);
            if (jMax < 0) return f;
            // Entries above jn keep the values NewFcts gave them; for example, with operand orders
            // 3 and int.MaxValue and jMax 5, only f[0..3] are filled.
            int jn = Math.Min(jMax, NumDiffMax);
            double[] f1 = Minuend_.Fcts(x, jn), f2 = Subtrahend_.Fcts(x, jn);
            for (int j = 0; j <= jn; j++) f[j] = f1[j] - f2[j];
            return f;
        }

        public override int NumDiffMax { get { return Math.Min(Minuend_.NumDiffMax, Subtrahend_.NumDiffMax); } }

        public override object Clone() { return new DifferentiableScalarFunction_Diff(this); }
    }
}
