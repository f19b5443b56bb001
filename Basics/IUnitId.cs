namespace Basics {
    using System;

    /// <summary>
    /// Identity of a physical quantity (length, dose, ...): its name, a stable Guid and the SI cast
    /// that all the quantity's casts convert through.
    /// </summary>
    public interface IUnitId : IComparable {

        string Name { get; }

        Guid Guid { get; }

        IUnitCast SI { get; }

        /// <summary>
        /// True if <paramref name="UnitId"/> identifies the same quantity (same Guid).
        /// </summary>
        bool SameAs(IUnitId UnitId);
    }
}
