namespace Basics {
    using System;

    /// <summary>
    /// A closed range of real values [Min, Max]. The operations on ranges (containment, widening,
    /// union, restriction, mapping, ...) are extension methods in <see cref="ClassExtensions"/>.
    /// </summary>
    public interface IRangeScalar : ICloneable {

        double Min { get; }

        double Max { get; }

        /// <summary>
        /// Gets Max - Min.
        /// </summary>
        double Width { get; }
    }
}
