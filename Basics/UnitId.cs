/*
 * Gives each physical quantity an identity whose Guid is an MD5 hash of its name, so the same name
 * yields the same Guid in every run. Every constructed id is entered in a static Guid-keyed
 * registry. FromGuid looks ids up there, and the derived-quantity helpers use it to reuse an
 * existing product, fraction or power instead of building a second one. Each id owns an SI cast
 * that points back at the id. So serialization writes only the cast's names and, on reading,
 * reuses the registered cast where the Guid is known. Equality, hashing and SameAs go by Guid
 * alone.
 */
namespace Basics {
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Identity of a quantity: name, Guid and SI cast. The Guid is derived from the name, so the
    /// same quantity has the same Guid in every run and in every saved file.
    /// </summary>
    public class UnitId : IUnitId, IRecurSerializable {

        /// <summary>
        /// Static initializers run in textual order, and every predefined field below calls
        /// Register, so this dictionary must stay declared above them or Register would find it
        /// null.
        /// </summary>
        private static readonly Dictionary<Guid, UnitId> Known_ = new Dictionary<Guid, UnitId>();

        #region predefined quantities

        /// <summary>
        /// Each field gets its own Guid from its own name, even where the SI names coincide with
        /// another's, as with Length and LengthSmall both in meter. Such pairs are never SameAs
        /// each other.
        /// </summary>
        public static readonly UnitId None = new UnitId("None", "unit", "");
        public static readonly UnitId NoneSiOnly = new UnitId("NoneSiOnly", "unit", "");
        public static readonly UnitId NoneInteger = new UnitId("NoneInteger", "count", "");
        public static readonly UnitId NoneCostFunction = new UnitId("NoneCostFunction", "cost", "");
        public static readonly UnitId NoneWeightFactor = new UnitId("NoneWeightFactor", "weight", "");
        public static readonly UnitId NoneFraction = new UnitId("NoneFraction", "fraction", "");
        public static readonly UnitId NoneRate = new UnitId("NoneRate", "rate", "");
        public static readonly UnitId NoneGamma = new UnitId("NoneGamma", "gamma", "");

        public static readonly UnitId Length = new UnitId("Length", "meter", "m");
        public static readonly UnitId LengthSmall = new UnitId("LengthSmall", "meter", "m");
        public static readonly UnitId Mass = new UnitId("Mass", "gram", "g");
        public static readonly UnitId Mol = new UnitId("Mol", "mol", "mol");
        public static readonly UnitId Temperature = new UnitId("Temperature", "Kelvin", "K");
        public static readonly UnitId ReciprocalTemperature = new UnitId("ReciprocalTemperature", "per Kelvin", "1/K");
        public static readonly UnitId Time = new UnitId("Time", "second", "s");
        public static readonly UnitId TimePerEvent = new UnitId("TimePerEvent", "second", "s");
        public static readonly UnitId LuminousIntensity = new UnitId("LuminousIntensity", "candela", "cd");
        public static readonly UnitId Current = new UnitId("Current", "Ampere", "A");
        public static readonly UnitId Information = new UnitId("Information", "bit", "bit");

        public static readonly UnitId Energy = new UnitId("Energy", "Joule", "J");
        public static readonly UnitId Force = new UnitId("Force", "Newton", "N");
        public static readonly UnitId Entropy = new UnitId("Entropy", "Joule per K", "J/K");
        public static readonly UnitId Angle = new UnitId("Angle", "degree", "°");
        public static readonly UnitId Area = new UnitId("Area", "square meter", "m²");
        public static readonly UnitId Volume = new UnitId("Volume", "cubic meter", "m³");
        public static readonly UnitId StandardVolume = new UnitId("StandardVolume", "cubic meter", "m³");
        public static readonly UnitId ReciprocalVolume = new UnitId("ReciprocalVolume", "per cubic meter", "1/m³");
        public static readonly UnitId Pressure = new UnitId("Pressure", "Pascal", "Pa");
        /// <summary>
        /// Must stay below Pressure, because the square's SI cast is built from Pressure.SI. The
        /// name "PressureSquare" gives a different Guid than UnitIdSquare(Pressure), which is named
        /// "Pressure²".
        /// </summary>
        public static readonly UnitId PressureSquare = UnitIdSquare("PressureSquare", Pressure);
        public static readonly UnitId ReciprocalPressure = new UnitId("ReciprocalPressure", "per Pascal", "1/Pa");
        public static readonly UnitId Voltage = new UnitId("Voltage", "Volt", "V");
        public static readonly UnitId Frequency = new UnitId("Frequency", "Hertz", "Hz");
        public static readonly UnitId Opacity = new UnitId("Opacity", "fraction", "");
        public static readonly UnitId Power = new UnitId("Power", "Watt", "W");
        public static readonly UnitId Velocity = new UnitId("Velocity", "meter per second", "m/s");
        public static readonly UnitId DipoleMomentum = new UnitId("DipoleMomentum", "Coulomb meter", "C m");
        public static readonly UnitId Viscosity = new UnitId("Viscosity", "Newton second per square meter", "N s/m²");
        public static readonly UnitId ViscosityKinematicMass = new UnitId("ViscosityKinematicMass", "square meter per second", "m²/s");
        public static readonly UnitId ViscosityKinematicMol = new UnitId("ViscosityKinematicMol", "square meter per second and mol", "m²/(s mol)");
        public static readonly UnitId SurfaceEnergyDensity = new UnitId("SurfaceEnergyDensity", "Joule per square meter", "J/m²");
        public static readonly UnitId ThermalConductivity = new UnitId("ThermalConductivity", "Watt per meter and Kelvin", "W/(m K)");
        public static readonly UnitId AcentricFactor = new UnitId("AcentricFactor", "acentric factor", "");

        public static readonly UnitId ColorChannel = new UnitId("ColorChannel", "relative color", "rel");
        public static readonly UnitId Resolution = new UnitId("Resolution", "dots per inch", "dpi");
        public static readonly UnitId Pixel = new UnitId("Pixel", "pixel", "pix");
        public static readonly UnitId PixelSiOnly = new UnitId("PixelSiOnly", "pixel", "pix");
        public static readonly UnitId PixelLocation = new UnitId("PixelLocation", "pixel", "pix");
        public static readonly UnitId PixelSmall = new UnitId("PixelSmall", "pixel", "pix");
        public static readonly UnitId CounterIndex = new UnitId("CounterIndex", "index", "");

        public static readonly UnitId RelativeError = new UnitId("RelativeError", "relative error", "");
        public static readonly UnitId RelativeLength = new UnitId("RelativeLength", "relative length", "");
        public static readonly UnitId RelativeArea = new UnitId("RelativeArea", "relative area", "");
        public static readonly UnitId RelativeValue = new UnitId("RelativeValue", "relative value", "");
        public static readonly UnitId Probability = new UnitId("Probability", "probability", "");
        public static readonly UnitId VaporLiquidRatio = new UnitId("VaporLiquidRatio", "ratio", "");
        public static readonly UnitId Compressibility = new UnitId("Compressibility", "compressibility factor", "");
        public static readonly UnitId Reduced = new UnitId("Reduced", "reduced value", "");

        public static readonly UnitId RadiationActivity = new UnitId("RadiationActivity", "Becquerel", "Bq");
        public static readonly UnitId RadiationAbsorbedDose = new UnitId("RadiationAbsorbedDose", "Gray", "Gy");
        public static readonly UnitId RadiationDoseEquivalent = new UnitId("RadiationDoseEquivalent", "Sievert", "Sv");
        public static readonly UnitId RadiationExposure = new UnitId("RadiationExposure", "Röntgen", "R");
        /// <summary>
        /// Same quantity as <see cref="RadiationAbsorbedDose"/>.
        /// </summary>
        public static readonly UnitId AbsorbedDose = RadiationAbsorbedDose;
        public static readonly UnitId RelContrastError = new UnitId("RelContrastError", "relative contrast error", "");
        public static readonly UnitId RelOpticalDensityError = new UnitId("RelOpticalDensityError", "relative optical density error", "");

        public static readonly UnitId MolarConcentration = new UnitId("MolarConcentration", "mol fraction", "");
        public static readonly UnitId MassConcentration = new UnitId("MassConcentration", "mass fraction", "");
        public static readonly UnitId MolarDensity = new UnitId("MolarDensity", "mol per cubic meter", "mol/m³");
        /// <summary>
        /// As with PressureSquare, each base density or volume field must be initialized before its
        /// square field below it.
        /// </summary>
        public static readonly UnitId MolarDensitySquare = UnitIdSquare("MolarDensitySquare", MolarDensity);
        public static readonly UnitId MassDensity = new UnitId("MassDensity", "gram per cubic meter", "g/m³");
        public static readonly UnitId MassDensitySquare = UnitIdSquare("MassDensitySquare", MassDensity);
        public static readonly UnitId MolarVolume = new UnitId("MolarVolume", "cubic meter per mol", "m³/mol");
        public static readonly UnitId MolarVolumeSquare = UnitIdSquare("MolarVolumeSquare", MolarVolume);
        public static readonly UnitId MassVolume = new UnitId("MassVolume", "cubic meter per gram", "m³/g");
        public static readonly UnitId MassVolumeSquare = UnitIdSquare("MassVolumeSquare", MassVolume);
        public static readonly UnitId MolarEntropy = new UnitId("MolarEntropy", "Joule per mol and Kelvin", "J/(mol K)");
        public static readonly UnitId MassEntropy = new UnitId("MassEntropy", "Joule per gram and Kelvin", "J/(g K)");
        public static readonly UnitId MolarEnergy = new UnitId("MolarEnergy", "Joule per mol", "J/mol");
        public static readonly UnitId MassEnergy = new UnitId("MassEnergy", "Joule per gram", "J/g");
        public static readonly UnitId MolarFlow = new UnitId("MolarFlow", "mol per second", "mol/s");
        public static readonly UnitId MassFlow = new UnitId("MassFlow", "gram per second", "g/s");
        public static readonly UnitId MolarFlux = new UnitId("MolarFlux", "mol per second and square meter", "mol/(s m²)");
        public static readonly UnitId MassFlux = new UnitId("MassFlux", "gram per second and square meter", "g/(s m²)");
        public static readonly UnitId MolarMass = new UnitId("MolarMass", "gram per mol", "g/mol");
        public static readonly UnitId PressureChange = new UnitId("PressureChange", "Pascal per second", "Pa/s");
        public static readonly UnitId TemperaturePerPressure = new UnitId("TemperaturePerPressure", "Kelvin per Pascal", "K/Pa");
        public static readonly UnitId TemperaturePerMolarVolume = new UnitId("TemperaturePerMolarVolume", "Kelvin mol per cubic meter", "(mol K)/m³");
        public static readonly UnitId TemperaturePerMassVolume = new UnitId("TemperaturePerMassVolume", "Kelvin gram per cubic meter", "(g K)/m³");
        public static readonly UnitId RateSpatialSensitivity = new UnitId("RateSpatialSensitivity", "change per meter", "1/m");
        public static readonly UnitId ErrorSpatialSensitivity = new UnitId("ErrorSpatialSensitivity", "change per meter", "1/m");

        #endregion

        private string Name_;
        private Guid Guid_;
        private IUnitCast SI_;

        /// <summary>
        /// Used when an id is read back by SetObjectData.
        /// </summary>
        protected UnitId() {
        }

        /// <summary>
        /// A quantity whose SI cast is named <paramref name="SIName"/> [<paramref name="SIShortName"/>].
        /// </summary>
        public UnitId(string Name, string SIName, string SIShortName) {
            // Name and Guid are set before the SI cast is made, because the cast receives this
            // half-built id.
            Name_ = Name;
            Guid_ = GuidFromName(Name);
            // The cast takes this id, so id and cast refer to each other. This is why
            // GetObjectData writes only the cast's names.
            SI_ = new UnitLinearCast(this, SIName, SIShortName, 1.0, 0.0);
            // Registered last, so the registry never holds an id whose name, Guid or SI cast is
            // still unset.
            Register(this);
        }

        /// <summary>
        /// A derived quantity whose SI cast is made from this new id.
        /// </summary>
        private UnitId(string Name, Func<IUnitId, IUnitCast> SI) {
            Name_ = Name;
            Guid_ = GuidFromName(Name);
            // The factory receives the new id itself, so the derived cast belongs to it rather
            // than to one of its factors.
            SI_ = SI(this);
            Register(this);
        }

        private static void Register(UnitId Id) {
            lock (Known_) {
                // On a duplicate Guid the first id stays registered. A later one with the same
                // name is still built and returned to its caller but is not the instance FromGuid
                // finds.
                if (!Known_.ContainsKey(Id.Guid_))
                    Known_.Add(Id.Guid_, Id);
            }
        }

        private static Guid GuidFromName(string Name) {
            // An MD5 hash is 16 bytes, the length the Guid(byte[]) constructor requires. The fixed
            // prefix keeps the hashed text separate from bare names.
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("Basics.UnitId." + Name)));
        }

        /// <summary>
        /// Gets the predefined or derived quantity with this Guid, or null.
        /// </summary>
        public static IUnitId FromGuid(Guid Guid) {
            // Only ids built by a constructor are found here. Ids read back by SetObjectData never
            // call Register, so they are not added.
            UnitId uid;
            lock (Known_)
                return Known_.TryGetValue(Guid, out uid) ? uid : null;
        }

        #region derived quantities

        /// <summary>
        /// Looks the name's Guid up first, so the factory runs only for a name not yet registered.
        /// Calling ProductId(Length, Time) twice therefore returns the same instance.
        /// </summary>
        private static UnitId Derived(string Name, Func<IUnitId, IUnitCast> SI) {
            IUnitId uid = FromGuid(GuidFromName(Name));
            return (uid as UnitId) ?? new UnitId(Name, SI);
        }

        private static UnitId UnitIdSquare(string Name, IUnitId Id) {
            // Both factors are the same SI cast. The "as" casts give null if that cast is not an
            // IUnitLinearCast.
            return Derived(Name, idx => UnitLinearCast.Product(idx, Id.SI as IUnitLinearCast, Id.SI as IUnitLinearCast, true));
        }

        public static IUnitId ProductId(IUnitId Id1, IUnitId Id2) {
            // The name is order-dependent: Length with Time gives "Length×Time", Time with Length
            // gives "Time×Length". These are two Guids and two ids, which are not SameAs each
            // other.
            return Derived(Id1.Name + "×" + Id2.Name, idx => UnitLinearCast.Product(idx, Id1.SI as IUnitLinearCast, Id2.SI as IUnitLinearCast, true));
        }

        public static IUnitId FractionId(IUnitId IdNumerator, IUnitId IdDenominator) {
            // Named numerator "/" denominator, for example "Length/Time", and reused through
            // Derived like the products.
            return Derived(IdNumerator.Name + "/" + IdDenominator.Name, idx => UnitLinearCast.Fraction(idx, IdNumerator.SI as IUnitLinearCast, IdDenominator.SI as IUnitLinearCast, true));
        }

        public static IUnitId FractionId(IUnitId IdDenominator) {
            // The reciprocal of Time is named "1/Time". It is not the predefined
            // ReciprocalTemperature-style fields, whose names carry no slash.
            return Derived("1/" + IdDenominator.Name, idx => UnitLinearCast.Fraction(idx, IdDenominator.SI as IUnitLinearCast, true));
        }

        public static IUnitId UnitIdSquare(IUnitId Id) {
            // Yields "Pressure²", not the predefined PressureSquare, since the two names hash to
            // different Guids.
            return UnitIdSquare(Id.Name + "²", Id);
        }

        public static IUnitId UnitIdCubic(IUnitId Id) {
            // The cube's cast is the product of the square's cast with the base cast again. Both
            // steps are built for the new id idx.
            return Derived(Id.Name + "³", idx => UnitLinearCast.Product(idx, UnitLinearCast.Product(idx, Id.SI as IUnitLinearCast, Id.SI as IUnitLinearCast, true), Id.SI as IUnitLinearCast, true));
        }

        #endregion

        public string Name {
            get { return Name_; }
        }

        public Guid Guid {
            get { return Guid_; }
        }

        public IUnitCast SI {
            get { return SI_; }
        }

        public bool SameAs(IUnitId UnitId) {
            // Only the Guid is compared, so an id read back from a file equals the predefined id
            // of the same name.
            return (UnitId != null) && (UnitId.Guid == Guid_);
        }

        public int CompareTo(object obj) {
            IUnitId uid = obj as IUnitId;
            // Null or a non-IUnitId sorts before this id, since 1 is returned.
            if (uid == null)
                return 1;
            // Ordinal comparison of names, so the order does not depend on culture. "Length" sorts
            // before "LengthSmall".
            return string.CompareOrdinal(Name_, uid.Name);
        }

        public override bool Equals(object obj) {
            // Goes through SameAs, so equality matches GetHashCode, which also uses only the Guid.
            return SameAs(obj as IUnitId);
        }

        public override int GetHashCode() {
            return Guid_.GetHashCode();
        }

        public override string ToString() {
            return Name_;
        }

        #region IRecurSerializable Members

        /// <summary>
        /// Writes the Guid, the name and the SI cast's names. The SI cast itself is not written,
        /// because it refers back to this id.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            // Stored as text and parsed back by new Guid(string) in SetObjectData.
            info.AddValue(prefix + "0", Guid_.ToString());
            info.AddValue(prefix + "1", Name_);
            // The cast's names are written so that an id whose Guid is unknown when reading can
            // still get a cast with the same names.
            info.AddValue(prefix + "2", SI_.Name);
            info.AddValue(prefix + "3", SI_.ShortName);
        }

        /// <summary>
        /// A known quantity shares the SI cast of its predefined id; an unknown one gets a new SI
        /// cast with the stored names.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            // Read before the lookup, which needs the Guid.
            Guid_ = new Guid(info.GetString(prefix + "0"));
            Name_ = info.GetString(prefix + "1");
            // A known Guid shares the registered cast, so reading does not build a second SI cast
            // for a predefined or derived quantity.
            IUnitId known = FromGuid(Guid_);
            if (known != null)
                SI_ = known.SI;
            else
                SI_ = new UnitLinearCast(this, info.GetString(prefix + "2"), info.GetString(prefix + "3"), 1.0, 0.0);
        }

        #endregion
    }
}
