namespace Numerics
{
    using Basics;

    /// <summary>
    /// Scalar function y = f(x) of one argument with its derivatives, valid on an argument range.
    /// </summary>
    public interface IDifferentiableScalarFunction
    {
        /// <summary>Value y of the function at argument x.</summary>
        double Fct(double x);

        /// <summary>Value of the j-th derivative at argument x; j = 0 is the function itself.</summary>
        double Fct(double x, int j);

        /// <summary>Values of the function and of its derivatives 1 to jMax at argument x; element j is the j-th derivative.</summary>
        double[] Fcts(double x, int jMax);

        /// <summary>Highest derivative order that <see cref="Fct(double, int)"/> and <see cref="Fcts"/> compute.</summary>
        int NumDiffMax { get; }

        /// <summary>Argument range on which the function is valid.</summary>
        IRangeScalar Range { get; set; }
    }
}
