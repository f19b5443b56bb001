namespace Numerics
{
    /// <summary>
    /// Function that knows its inverse function: Inverse.Fct(Fct(x)) == x on the function's range.
    /// </summary>
    public interface IInvertibleScalarFunction
    {
        /// <summary>The inverse function; its range is the image of this function's range.</summary>
        IDifferentiableScalarFunction Inverse { get; }
    }
}
