namespace Basics {

    /// <summary>
    /// Adds and removes the casts of a unit, reporting each change.
    /// </summary>
    public interface IUnitManager {

        void Add(IUnitCast uc, int idx);

        void Append(IUnitCast uc);

        void Remove(IUnitCast uc);

        void Remove(int idx);

        event UnitEventHandler UnitAdded;

        event UnitEventHandler UnitRemoved;
    }
}
