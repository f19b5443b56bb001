namespace Basics {

    /// <summary>
    /// The units in use, one per quantity, each with the standard cast chosen for display.
    /// </summary>
    public interface IUnitSystem {

        IUnit this[IUnitId Id] { get; }

        IUnit[] Units { get; }
    }
}
