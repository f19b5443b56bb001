namespace Basics {
    using System;

    /// <summary>
    /// A cast linear in SI: value = SI * Multiplier + Setoff. For example, Celsius is multiplier 1
    /// and setoff -273.15 on Kelvin.
    /// </summary>
    public class UnitLinearCast : UnitCast, IUnitLinearCast {

        /// <summary>
        /// Relative tolerance within which two multipliers or setoffs count as equal.
        /// </summary>
        private const double SimilarityTolerance = 1e-9;

        private double Multiplier_ = 1.0;
        private double Setoff_ = 0.0;

        protected UnitLinearCast() {
        }

        public UnitLinearCast(IUnitId Id, string Name, string ShortName, double Multiplier, double Setoff)
            : base(Id, Name, ShortName) {
            Multiplier_ = Multiplier;
            Setoff_ = Setoff;
        }

        /// <summary>
        /// A cast defined on another cast: value = Reference value * Multiplier + Setoff. For example,
        /// foot is 1/12 of inch.
        /// </summary>
        public UnitLinearCast(IUnitId Id, string Name, string ShortName, double Multiplier, double Setoff, IUnitLinearCast Reference)
            : this(Id, Name, ShortName, Multiplier * Reference.Multiplier, Multiplier * Reference.Setoff + Setoff) {
        }

        public UnitLinearCast(IUnitId Id, string Name, string ShortName, double Multiplier, IUnitLinearCast Reference)
            : this(Id, Name, ShortName, Multiplier, 0.0, Reference) {
        }

        /// <summary>
        /// A copy of <paramref name="From"/>, format included, whose format can be set on its own.
        /// </summary>
        public UnitLinearCast(IUnitLinearCast From)
            : this(From.Id, From.Name, From.ShortName, From.Multiplier, From.Setoff) {
            Format = From.Format;
        }

        public double Multiplier {
            get { return Multiplier_; }
        }

        public double Setoff {
            get { return Setoff_; }
        }

        public override double FromSI(double SI) {
            return SI * Multiplier_ + Setoff_;
        }

        public override double ToSI(double Value) {
            return (Value - Setoff_) / Multiplier_;
        }

        public double FromSI_diff(double SI) {
            return SI * Multiplier_;
        }

        private static bool Similar(double a, double b) {
            return Math.Abs(a - b) <= SimilarityTolerance * Math.Max(Math.Abs(a), Math.Abs(b));
        }

        /// <summary>
        /// True if both casts convert alike: equal multipliers and setoffs within a relative 1e-9.
        /// </summary>
        public static bool CastsAreSimilar(IUnitLinearCast uc1, IUnitLinearCast uc2) {
            if (uc1 == null || uc2 == null)
                return false;
            return Similar(uc1.Multiplier, uc2.Multiplier) && Similar(uc1.Setoff, uc2.Setoff);
        }

        /// <summary>
        /// The cast of a product of two quantities, for example kPa × kPa = kPa². A product of casts
        /// with a setoff is not linear: it gives null unless <paramref name="IgnoreSetoff"/> drops
        /// the setoffs.
        /// </summary>
        public static IUnitLinearCast Product(IUnitId Id, IUnitLinearCast uc1, IUnitLinearCast uc2, bool IgnoreSetoff) {
            if (uc1 == null || uc2 == null)
                return null;
            if (!IgnoreSetoff && (uc1.Setoff != 0.0 || uc2.Setoff != 0.0))
                return null;
            string name, shortName;
            if (uc1.ShortName == uc2.ShortName) {
                name = "square " + uc1.Name;
                shortName = uc1.ShortName.Length == 0 ? string.Empty : uc1.ShortName + "²";
            } else if (uc1.ShortName == uc2.ShortName + "²") {
                name = "cubic " + uc2.Name;
                shortName = uc2.ShortName + "³";
            } else {
                name = uc1.Name + " " + uc2.Name;
                shortName = (uc1.ShortName + " " + uc2.ShortName).Trim();
            }
            return new UnitLinearCast(Id, name, shortName, uc1.Multiplier * uc2.Multiplier, 0.0);
        }

        /// <summary>
        /// The cast of a ratio of two quantities, for example mol/l. Equal casts cancel to a blank
        /// short name. Setoffs give null unless <paramref name="IgnoreSetoff"/> drops them.
        /// </summary>
        public static IUnitLinearCast Fraction(IUnitId Id, IUnitLinearCast ucNumerator, IUnitLinearCast ucDenominator, bool IgnoreSetoff) {
            if (ucNumerator == null || ucDenominator == null)
                return null;
            if (!IgnoreSetoff && (ucNumerator.Setoff != 0.0 || ucDenominator.Setoff != 0.0))
                return null;
            string name, shortName;
            if (ucNumerator.ShortName == ucDenominator.ShortName) {
                name = ucNumerator.Name + " per " + ucDenominator.Name;
                shortName = string.Empty;
            } else {
                name = ucNumerator.Name + " per " + ucDenominator.Name;
                shortName = ucNumerator.ShortName + "/" + ucDenominator.ShortName;
            }
            return new UnitLinearCast(Id, name, shortName, ucNumerator.Multiplier / ucDenominator.Multiplier, 0.0);
        }

        /// <summary>
        /// The cast of the reciprocal quantity, for example 1/cm³ from cm³.
        /// </summary>
        public static IUnitLinearCast Fraction(IUnitId Id, IUnitLinearCast ucDenominator, bool IgnoreSetoff) {
            if (ucDenominator == null)
                return null;
            if (!IgnoreSetoff && ucDenominator.Setoff != 0.0)
                return null;
            return new UnitLinearCast(Id, "per " + ucDenominator.Name, "1/" + ucDenominator.ShortName, 1.0 / ucDenominator.Multiplier, 0.0);
        }

        #region IRecurSerializable Members

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            base.GetObjectData(prefix + "b", info, context);
            prefix += "_";
            info.AddValue(prefix + "0", Multiplier_);
            info.AddValue(prefix + "1", Setoff_);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            base.SetObjectData(prefix + "b", info, context);
            prefix += "_";
            Multiplier_ = info.GetDouble(prefix + "0");
            Setoff_ = info.GetDouble(prefix + "1");
        }

        #endregion
    }
}
