namespace Basics {

    /// <summary>
    /// A closed range of real values [Min, Max].
    /// </summary>
    public interface IRangeScalar {

        double Min { get; }

        double Max { get; }

        /// <summary>
        /// Gets Max - Min.
        /// </summary>
        double Width { get; }

        /// <summary>
        /// Gets the middle of the range, (Min + Max) / 2.
        /// </summary>
        double Center { get; }
    }
}
