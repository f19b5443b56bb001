namespace Basics {
    using System.Collections.Generic;

    /// <summary>
    /// The units in use, one per quantity. Each unit keeps the standard cast chosen for display.
    /// </summary>
    public class UnitSystem : ObjectBase, IUnitSystem {

        private static IPathManager PathManager_ = null;
        private static IUnitSystem Default_ = null;

        /// <summary>
        /// Gets the path manager of unit system files (extension ".UnitSystem", environment
        /// variable "UnitPath", folder "Units").
        /// </summary>
        public static IPathManager PathManager {
            get {
                if (PathManager_ == null)
                    PathManager_ = new PathManager("UnitSystem", "UnitPath", "Units", "Units");
                return PathManager_;
            }
        }

        /// <summary>
        /// Gets the unit system of the program, made of the predefined units.
        /// </summary>
        public static IUnitSystem Default {
            get {
                if (Default_ == null)
                    Default_ = new UnitSystem(Unit.Predefined);
                return Default_;
            }
        }

        private readonly List<IUnit> Units_ = new List<IUnit>();

        public UnitSystem(params IUnit[] Units) {
            if (Units != null)
                Units_.AddRange(Units);
        }

        public IUnit[] Units {
            get { return Units_.ToArray(); }
        }

        /// <summary>
        /// Gets the unit of the quantity; a quantity without a unit in this system gets one with its
        /// SI cast only, which is kept for later requests.
        /// </summary>
        public IUnit this[IUnitId Id] {
            get {
                for (int i = 0; i < Units_.Count; i++)
                    if (Units_[i].Id.SameAs(Id))
                        return Units_[i];
                IUnit u = new Unit(Id);
                Units_.Add(u);
                return u;
            }
        }
    }
}
