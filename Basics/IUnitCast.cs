namespace Basics {
    using System;

    /// <summary>
    /// One way of writing a quantity's values (a unit such as mm or cGy), converting to and from SI.
    /// </summary>
    public interface IUnitCast {

        IUnitId Id { get; }

        string Name { get; }

        string ShortName { get; }

        /// <summary>
        /// Gets or sets the number format used to show values in this cast.
        /// </summary>
        string Format { get; set; }

        event EventHandler FormatChange;

        /// <summary>
        /// Converts a value given in this cast to SI.
        /// </summary>
        double ToSI(double Value);

        /// <summary>
        /// Converts an SI value to this cast.
        /// </summary>
        double FromSI(double SI);
    }
}
