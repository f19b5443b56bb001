namespace Numerics
{
    using System.Data;

    /// <summary>
    /// Object described by a list of named scalar parameters, such as the coefficients of a fitted
    /// function.
    /// </summary>
    public interface IParameterizedObject
    {
        /// <summary>Names of the parameters, in the order of <see cref="ParameterValues"/>.</summary>
        string[] ParameterNames { get; }

        /// <summary>Current values of the parameters.</summary>
        double[] ParameterValues { get; }

        /// <summary>Table with one row per parameter: name and value.</summary>
        DataTable ToDataTable();

        /// <summary>Table with one row per parameter.</summary>
        /// <param name="WithNames">Adds a first column with the parameter names.</param>
        /// <param name="Rounded">Values rounded to four significant digits instead of full precision.</param>
        DataTable ToDataTable(bool WithNames, bool Rounded);

        /// <summary>One text per parameter, for example "A = 2.174".</summary>
        /// <param name="WithNames">Puts "name = " before each value.</param>
        /// <param name="Rounded">Values rounded to four significant digits instead of full precision.</param>
        string[] ToDoubleUnitString(bool WithNames, bool Rounded);

        /// <summary>One text per parameter, for example "A = 2.174", in the given unit system.</summary>
        string[] ToDoubleUnitString(bool WithNames, bool Rounded, Basics.IUnitSystem UnitSystem);
    }
}
