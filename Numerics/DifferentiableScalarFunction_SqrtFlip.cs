namespace Numerics
{
    /// <summary>Flipped square root function f(x) = A + B sqrt(C - x); NaN where C - x is negative.</summary>
    public class DifferentiableScalarFunction_SqrtFlip : DifferentiableScalarFunction_Sqrt
    {
        public DifferentiableScalarFunction_SqrtFlip() { }

        public DifferentiableScalarFunction_SqrtFlip(DifferentiableScalarFunction_SqrtFlip From) : base(From) { }

        protected override double Sign => -1;

        public override object Clone() { return new DifferentiableScalarFunction_SqrtFlip(this); }
    }
}
