/*
 * Builds and serves a catalogue of measurement units. Each Unit holds one quantity's id and an
 * ordered array of unit casts, and one of those casts is the standard. The static constructor
 * creates every predefined unit: it starts each one with its SI cast and appends linear casts
 * (given as cast units per SI unit, with an optional offset or reference cast) plus some
 * transformation casts. Static helpers format SI values through a cast, parse strings back to SI,
 * find units by name or Guid, and derive product, fraction, square and cubic units from existing
 * ones. Each instance keeps its standard index in step with cast insertions and removals, and
 * forwards the standard cast's format changes as its own FormatChange event.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;

namespace Basics
	{
		// used delegate types
	public delegate     void					    UnitEventHandler(object sender, IUnitCast uc, int idx);


	#region class Unit

	/// <summary>
	/// A unit pairs one quantity id with the casts it can be shown in. A public constructor always
	/// leaves at least one cast and selects the first one as standard. Touching any Unit member
	/// first runs the static constructor, including its license check.
	/// </summary>
	[LicenseProvider(typeof(BaseLicenseProvider))]
	public class Unit : ObjectBase, IUnit, IRecurSerializable, ICloneable, IComparable, IUnitManager
		{
		/// <summary>
		/// Created on the first read of PathManager and then reused for the rest of the process.
		/// </summary>
		private					static	    IPathManager				_pathManager			= null;
		/// <summary>
		/// Readonly, but assigned at the very end of the static constructor once Pressure exists.
		/// The 0.0 initializer only holds until then.
		/// </summary>
		public static   readonly            double						p_SI_1atm               = 0.0; // initialized below
		public static   readonly            double						T_SI_ambient            = 298.0; // [K]

		public static	IPathManager		PathManager
			{
			get
				{
				// On the first call the literal defaults are used, unless UnitSystem.PathManager
				// is a PathManager. In that case its environment variable name and both
				// directories are copied, so units share that system's location settings.
				if (_pathManager == null)
					{
					string NameEV = "UnitPath";
					string DirAp = "Units";
					string DirSh = "Units";

					PathManager pmEntry = UnitSystem.PathManager as PathManager;

					if (pmEntry != null)
						{
						NameEV = pmEntry.Name_EnvironmentVarariable;
						DirAp = pmEntry.Directory_EntryApplication;
						DirSh = pmEntry.Directory_Shared;
						}

					// The first argument names this manager. The other three are either the
					// defaults or the values copied above.
					_pathManager = new PathManager("Unit", NameEV, DirAp, DirSh);
					}

				return _pathManager;
				}
			}



        /// <summary>
        /// All predefined units
        /// </summary>
        public static   IUnit[]             Predefined
            {
            get
                {
                // A new array is built on every read, so callers may reorder or overwrite it
                // without touching the static fields. ScaleFactor is not among the entries.
                IUnit[]   al = new IUnit[] { None, NoneSiOnly, NoneCostFunction, NoneWeightFactor, NoneFraction, NoneInteger, NoneRate, NoneGamma,
                                Current, Length, LengthSmall, Mass, Mol, Temperature, Time, TimePerEvent, LuminousIntensity, Information, Angle, Area, DipoleMomentum, Energy,
                                Entropy, Force, Frequency, Opacity, Power, Pressure, PressureSquare, RadiationActivity, RadiationAbsorbedDose,
                                RadiationDoseEquivalent, RadiationExposure, ReciprocalPressure, ReciprocalTemperature, ReciprocalVolume,
                                SurfaceEnergyDensity, ThermalConductivity, Velocity, Viscosity, ViscosityKinematicMass, ViscosityKinematicMol, Volume, Voltage,
                                StandardVolume, AcentricFactor, ColorChannel, Compressibility, CounterIndex, RelativeError, RelativeLength, RelativeArea, RelativeValue,
                                Probability, VaporLiquidRatio, Reduced, Resolution, Pixel, PixelSiOnly, PixelLocation, PixelSmall,
                                PressureChange,
                                MolarMass, MolarConcentration, MolarDensity, MolarVolume, MolarDensitySquare, MolarVolumeSquare, MolarEntropy, MolarEnergy, MolarFlow, MolarFlux,
                                MassConcentration, MassDensity, MassVolume, MassDensitySquare, MassVolumeSquare, MassEntropy, MassEnergy, MassFlow, MassFlux,
                                TemperaturePerPressure, TemperaturePerMolarVolume, TemperaturePerMassVolume,
                                RateSpatialSensitivity, ErrorSpatialSensitivity // relative to pressure units
                                };
                return al;
                }
            }

        /// <summary>
        /// With TryDifferential, a linear cast is formatted through FromSI_diff, which converts a
        /// difference and so leaves out the offset. Otherwise, and for other casts, FromSI is used.
        /// </summary>
        public static   string              UnitStringFromSI(double SI, IUnitCast uc, bool TryDifferential)
            {
            // The is-test keeps any cast that is not an IUnitLinearCast on the ordinary FromSI
            // path, even when a differential is requested.
            if (TryDifferential && uc is IUnitLinearCast)
                return (uc as IUnitLinearCast).FromSI_diff(SI).ToString(uc.Format) + " " + uc.ShortName;

            // The text is the number in the cast's own Format, a space, then the short name. For
            // example, a value of 101.3 in a cast with short name kPa becomes "101.3 kPa" when the
            // format shows one decimal.
            return uc.FromSI(SI).ToString(uc.Format) + " " + uc.ShortName;
            }

        /// <summary>
        /// With a cast given, the output matches the three-argument overload without the
        /// differential option.
        /// </summary>
        public static   string              UnitStringFromSI(double SI, IUnitCast uc)   { double v = uc.FromSI(SI); return v.ToString(uc != null ? uc.Format : string.Empty) + (uc != null ? " " + uc.ShortName : string.Empty); }




        public static   string              UnitStringFromSI(double SI, IUnitCast uc, string Format)
            {
            // The suffix is worked out first and is left empty when no cast is given.
            string s = uc != null ? " " + uc.ShortName : string.Empty;

            // A Format that IsNullOrTrimmedEmpty does not reject overrides the cast's own Format.
            // Otherwise the cast's Format is used.
            if (!Format.IsNullOrTrimmedEmpty())
                return uc.FromSI(SI).ToString(Format) + s;

            return uc.FromSI(SI).ToString(uc != null ? uc.Format : Format) + s;
            }














        /// <summary>
        /// Same layout as the other overloads, but the space and short name are added only when
        /// ShowUnitText is true.
        /// </summary>
        public static   string              UnitStringFromSI(double SI, bool ShowUnitText, IUnitCast uc)   { return uc.FromSI(SI).ToString(uc.Format) + (ShowUnitText ? " " + uc.ShortName : string.Empty); }
        /// <summary>
        /// The IUnit overloads format through the unit's current standard cast, so changing
        /// Standard changes the text they produce.
        /// </summary>
        public static   string              UnitStringFromSI(double SI, IUnit unit)                         { return UnitStringFromSI(SI, unit.Standard); }
        public static   string              UnitStringFromSI(double SI, IUnit unit, string Format)          { return UnitStringFromSI(SI, unit.Standard, Format); }


		/// <summary>
		/// Reads a number written in one given cast. The string is trimmed, and the last occurrence
		/// of the short name is located. Everything before it goes to double.Parse in the current
		/// culture. For example, "12.5 kPa" leaves "12.5 ", which parses because trailing white
		/// space is allowed by default, and kPa's ToSI then converts 12.5. A missing short name
		/// gives NaN, while an unreadable number makes double.Parse throw FormatException.
		/// </summary>
		public static	double				SI_FromUnitString(string UnitString, IUnitCast uc)
			{
			UnitString = UnitString.Trim(); // to avoid invalid end spaces

			int idx = UnitString.LastIndexOf(uc.ShortName);

			if (idx < 0)
				return double.NaN;

			return uc.ToSI(Double.Parse(UnitString.Substring(0, idx)));
			}

		/// <summary>
		/// An SI value keeps its number within its quantity, so a value of <paramref name="Unit"/>
		/// is returned as it is when <paramref name="UnitId"/> names the same quantity; a value of
		/// another quantity (or of no unit) cannot be converted and gives NaN.
		/// </summary>
		public static	double				ChangeUnitTo(double Value, IUnit Unit, IUnitId UnitId)
			{
			if (Unit == null || UnitId == null || !Unit.Id.SameAs(UnitId))
				return double.NaN;

			return Value;
			}

		/// <summary>
		/// Tries two readings in turn. A bare number is taken as a value of the standard cast:
		/// "250" for Length, whose standard is mm, goes through mm's ToSI. Otherwise each cast
		/// whose short name ends the string is tried in cast order, and the first whose prefix
		/// parses wins. If nothing matches the result is NaN. This overload neither trims the input
		/// nor throws on a bad number.
		/// </summary>
		public static	double				SI_FromUnitString(string UnitString, IUnit unit)
			{
			double d;

			if (double.TryParse(UnitString, out d))
				return unit.Standard.ToSI(d);

			// A suffix match alone is not enough, because one short name can end another. For
			// Viscosity, "5 mPa s" also ends with "Pa s", which comes first in the cast order. Its
			// prefix "5 m" fails TryParse, so the loop moves on and the mPa s cast converts 5.
			foreach (IUnitCast uc in unit.Casts)
				if (UnitString.EndsWith(uc.ShortName))
					if (double.TryParse(UnitString.Substring(0, UnitString.LastIndexOf(uc.ShortName)), out d))
						return uc.ToSI(d);

			return double.NaN;
			}





        /// <summary>
        /// Linear search by exact Id name using string.CompareTo, a culture-sensitive comparison.
        /// The first match wins, and a null array or null name gives null instead of searching.
        /// </summary>
        public static   IUnit               FindUnit(IUnit[] Units, string Name)
			{
			if (Name == null || Units == null)
				return null;

			for (int i = 0; i < Units.Length; i++)
				{
				if (Name.CompareTo(Units[i].Id.Name) == 0)
					return Units[i];
				}
				
			return null;
			}










		/// <summary>
		/// Predefined scale factors
		/// </summary>
		public  static readonly IUnit       ScaleFactor;

		public  static readonly IUnit       Null;

		/// <summary>
		/// Predefined dimensionless unit
		/// </summary>
		public  static readonly IUnit       None;

		/// <summary>
		/// Unit with only SI
		/// </summary>
		public  static readonly IUnit       NoneSiOnly;

		/// <summary>
		/// Unit for a costfunction
		/// </summary>
		public  static readonly IUnit       NoneCostFunction;

		/// <summary>
		/// Unit for a weight factor
		/// </summary>
		public  static readonly IUnit       NoneWeightFactor;

		/// <summary>
		/// Unit for a fraction
		/// </summary>
		public  static readonly IUnit       NoneFraction;

		/// <summary>
		/// Unit for a rate of value changing with time
		/// </summary>
		public  static readonly IUnit       NoneRate;

		/// <summary>
		/// Unit for a gamma function value
		/// </summary>
		public  static readonly IUnit       NoneGamma;

		/// <summary>
		/// Unit for an integer value
		/// </summary>
		public  static readonly IUnit       NoneInteger;

		/// <summary>
		/// These fields are assigned only in the static constructor. Each holds its UnitId's SI
		/// cast at index 0, followed by the appended casts in the order they were appended.
		/// </summary>
		public  static readonly IUnit       Current;
		public  static readonly IUnit       Length;
		public  static readonly IUnit       LengthSmall;
		public  static readonly IUnit       Mass;
		public  static readonly IUnit       Mol;
		public  static readonly IUnit       Temperature;
		public  static readonly IUnit       Time;
		public  static readonly IUnit       TimePerEvent;
		public  static readonly IUnit       LuminousIntensity;
        public  static readonly IUnit       Information;
		public  static readonly IUnit       Angle;
        public  static readonly IUnit       Area;
        public  static readonly IUnit       DipoleMomentum;
		public  static readonly IUnit       Energy;
		public  static readonly IUnit       SurfaceEnergyDensity;
        public  static readonly IUnit       Entropy;
        public  static readonly IUnit       Force;
		public  static readonly IUnit       Frequency;
		public  static readonly IUnit       Opacity;
		public  static readonly IUnit       Power;
        public  static readonly IUnit       Pressure;
        public  static readonly IUnit       PressureSquare;
        public  static readonly IUnit       ReciprocalPressure;
        public  static readonly IUnit       ReciprocalTemperature;
        public  static readonly IUnit       ThermalConductivity;
        public  static readonly IUnit       Velocity;
        public  static readonly IUnit       Viscosity;
        public  static readonly IUnit       ViscosityKinematicMass;
        public  static readonly IUnit       ViscosityKinematicMol;
        public  static readonly IUnit       Volume;
        public  static readonly IUnit       StandardVolume;
        public  static readonly IUnit       ReciprocalVolume;
		public  static readonly IUnit       Voltage;
        public  static readonly IUnit       Compressibility;
		public  static readonly IUnit       RadiationActivity;
		public  static readonly IUnit       RadiationAbsorbedDose;
		public  static readonly IUnit       RadiationDoseEquivalent;
		public  static readonly IUnit       RadiationExposure;
		public  static readonly IUnit       RelativeError;
		public  static readonly IUnit       RelativeLength;
		public  static readonly IUnit       RelativeArea;
		public  static readonly IUnit       RelativeValue;
		public  static readonly IUnit       Probability;
        public  static readonly IUnit       VaporLiquidRatio;
        public  static readonly IUnit       Reduced;
        public  static readonly IUnit       ColorChannel;
        public  static readonly IUnit       Resolution;
        public  static readonly IUnit       Pixel;
        public  static readonly IUnit       PixelSiOnly;
        public  static readonly IUnit       PixelLocation;
        public  static readonly IUnit       PixelSmall;
        public  static readonly IUnit       CounterIndex;
        public  static readonly IUnit       AcentricFactor;
        public  static readonly IUnit       PressureChange;
        public  static readonly IUnit       TemperaturePerPressure;
        public  static readonly IUnit       TemperaturePerMolarVolume;
        public  static readonly IUnit       TemperaturePerMassVolume;
        public  static readonly IUnit       RateSpatialSensitivity;
        public  static readonly IUnit       ErrorSpatialSensitivity;
        
        /// <summary>
        /// The molar and mass families are built side by side in the static constructor. The Square
        /// variants come from MolarDensity, MassDensity, MolarVolume and MassVolume through
        /// ProductUnit, so those four must be built first.
        /// </summary>
        public  static readonly IUnit       MolarMass;
        public  static readonly IUnit       MolarConcentration;
        public  static readonly IUnit       MolarDensity;
        public  static readonly IUnit       MolarDensitySquare;
        public  static readonly IUnit       MolarVolume;
        public  static readonly IUnit       MolarVolumeSquare;
        public  static readonly IUnit       MolarEntropy;
        public  static readonly IUnit       MolarEnergy;
        public  static readonly IUnit       MolarFlow;
        public  static readonly IUnit       MolarFlux;
        public  static readonly IUnit       MassConcentration;
        public  static readonly IUnit       MassDensity;
        public  static readonly IUnit       MassDensitySquare;
        public  static readonly IUnit       MassVolume;
        public  static readonly IUnit       MassVolumeSquare;
        public  static readonly IUnit       MassEntropy;
        public  static readonly IUnit       MassEnergy;
        public  static readonly IUnit       MassFlow;
        public  static readonly IUnit       MassFlux;


		#region static constructor

		/// <summary>
		/// Runs once, before any Unit member is used. It validates the license, then builds every
		/// predefined unit. new Unit(id) starts a unit with only its SI cast, which is also its
		/// standard. The private Append overloads then add linear casts whose multiplier states
		/// cast units per SI unit (kilo is 0.001, milli is 1000). Several blocks read casts or
		/// multipliers from units built earlier, so the order of the blocks is part of what makes
		/// the values right.
		/// </summary>
		static                  Unit()
			{
			// The throwaway instance comes from the protected constructor. LicenseManager.Validate
			// uses the BaseLicenseProvider named on the class. Any granted key other than the GUID
			// string of Unit throws here, which leaves the type uninitialised for the rest of the
			// process.
			if (LicenseManager.Validate(typeof(Unit), new Unit()).LicenseKey.CompareTo(typeof(Unit).GUID.ToString()) != 0)
				throw new Exception("License for 'Unit' was not granted.");

			// u is the working reference each block appends to. Each block assigns it together
			// with the static field, so both name the same instance.
			Unit u;

			// scale factors
			ScaleFactor = u = new Unit(UnitId.None);
			// Scale factors use the same per-SI form as other casts, so atto is 1e18 and exa
			// 1e-18. ScaleCast reads these entries to build prefixed casts, which is why this unit
			// is created first.
			u.Append("atto", "a", 1e18);
			u.Append("femto", "f", 1e15);
			u.Append("pico", "p", 1e12);
			u.Append("nano", "n", 1e9);
			u.Append("micro", "µ", 1e6);
			u.Append("milli", "m", 1000.0);
			u.Append("centi", "c", 100.0);
			u.Append("kilo", "k", 0.001);
			u.Append("mega", "M", 1e-6);
			u.Append("giga", "G", 1e-9);
			u.Append("tera", "T", 1e-12);
			u.Append("peta", "P", 1e-15);
			u.Append("exa", "E", 1e-18);

			// dimensionless units
			None = u = new Unit(UnitId.None);
			// Dimensionless ratios use 100 per cent per SI unit of one, so an SI value of 0.25
			// reads as 25 %.
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			u.Append("parts per million", "ppm", 1e6);
			u.Append("parts per billion", "ppb", 1e9);

			NoneSiOnly = new Unit(UnitId.NoneSiOnly);
			// NoneSiOnly, NoneInteger and NoneCostFunction keep only their SI cast, so their
			// Format is the only thing that sets how they print.
			NoneSiOnly.Format = "0.000";

			NoneInteger = new Unit(UnitId.NoneInteger);
			NoneInteger.Format = "0";

			NoneCostFunction = new Unit(UnitId.NoneCostFunction);
			NoneCostFunction.Format = "g";

			NoneWeightFactor = u = new Unit(UnitId.NoneWeightFactor);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			// Setting a unit's Format pushes it to every cast the unit holds at that moment. That
			// is why it comes after the appends here.
			u.Format = "0.00###";

			NoneFraction = u = new Unit(UnitId.NoneFraction);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			// The standard is picked by short name, so the % cast just appended becomes the one
			// the IUnit formatting overloads use.
			u.Standard = u["%"];
			u.Format = "0.##";

			NoneRate = u = new Unit(UnitId.NoneRate);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			// The Standard setter finds the cast by short name. Passing NoneFraction's % cast
			// therefore selects NoneRate's own % cast, not the cast of the other unit.
			u.Standard = NoneFraction["%"];
			u.Format = "0.##";

			NoneGamma = u = new Unit(UnitId.NoneGamma);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			u.Format = "0.00";

			// base units
			Length = u = new Unit(UnitId.Length);
			u.Append("Decimeter", "dm", 10.0);
			u.Append("Centimeter", "cm", 100.0);
			u.Append("Millimeter", "mm", 1000.0);
			u.Append("Micrometer", "µm", 1e6);
			u.Append("Kilometer", "km", 0.001);
			u.Append("inch", "in", 39.37007874015748);
			// A trailing reference name makes the multiplier relative to a cast already appended,
			// found by name or short name. Here a foot is 1/12 of the inch cast and a yard 1/3 of
			// the foot cast, so inch must come before foot and foot before yard.
			u.Append("foot", "ft", 0.08333333333333333, "inch");
			u.Append("yard", "yd", 0.3333333333333333, "foot");
			u.Append("British mile", "mi", 0.0006213699494966627);
			// The unit-wide format is set first and the per-cast overrides after it. In the other
			// order the unit-wide value would overwrite them.
			u.Format = "0.0";
			u["dm"].Format = "0.00";
			u["cm"].Format = "0.0";
			u["mm"].Format = "0.0";
			u["in"].Format = "0.0";
			// mm becomes the standard even though the SI cast stays at index 0.
			u.Standard = u["mm"];

			LengthSmall = u = new Unit(UnitId.LengthSmall);
			u.Append("Centimeter", "cm", 100.0);
			u.Append("Millimeter", "mm", 1000.0);
			u.Append("Micrometer", "µm", 1e6);
			u.Append("inch", "in", 39.37007874015748);
			u.Format = "0.00";
			u["cm"].Format = "0.0";
			u["mm"].Format = "0.0";
			u["in"].Format = "0.0";
			u.Standard = u["mm"];

			Mass = u = new Unit(UnitId.Mass);
			// The kg multiplier of 0.001 and the mg multiplier of 1000 mean one SI mass unit is a
			// gram. The per-gram multipliers of the mass-based units further down follow from
			// this.
			u.Append("kilo gram", "kg", 0.001);
			u.Append("milli gram", "mg", 1000.0);
			u.Append("carats", "ct", 5.0);
			u.Append("carats (brit)", "ct (UK)", 4.878048780487805);
			u.Append("pound", "lb", 0.002204622621848776);
			// ounce, dram and the pound-based tons chain off pound or ounce, so pound must be
			// appended before all of them.
			u.Append("ounce", "oz", 16.0, "pound");
			u.Append("dram", "dr", 16.0, "ounce");
			u.Append("ton", "t", 1e-6);
			u.Append("assay ton", "AT", 0.034285322453457674);
			u.Append("short ton (US)", "tn", 0.0005, "pound");
			u.Append("long ton (UK)", "t (UK)", 0.0004464285714285714, "pound");
			u.Append("stone", "stone", 0.07142857142857142, "pound");
			u.Append("grain", "gr", 7000.0, "pound");
			u.Append("kin (jap)", "kin", 0.7558578987150416, "pound");

			Mol = u = new Unit(UnitId.Mol);
			u.Append("Millimol", "mmol", 1000.0);
			u.Append("Kilomol", "kmol", 0.001);

			Temperature = u = new Unit(UnitId.Temperature);
			// Celsius and Fahrenheit carry an offset besides the multiplier, while Rankin is a
			// pure multiple of the SI cast.
			u.Append("Celsius", "C", 1.0, -273.15);
			u.Append("Rankin", "R", 1.8);
			u.Append("Farenheit", "F", 1.8, -459.66999999999996);
			u.Format = "0.0";
			// Appended after Format was set, so this cast keeps the format it was created with.
			u.Append(new UnitTransformationCast_Invers(u.Id.SI, 1000.0));

			ReciprocalTemperature = u = new Unit(UnitId.ReciprocalTemperature);
			u.Append("per Rankin", "1/R", 0.5555555555555556);
			u.Format = "0.00";

			Time = u = new Unit(UnitId.Time);
			u.Append("millisecond", "ms", 1000.0);
			u.Append("minute", "min", 0.016666666666666666);
			// hour, day, week and year each chain off the cast before them, so they must be
			// appended in this order.
			u.Append("hour", "h", 0.016666666666666666, "minute");
			u.Append("day", "d", 0.041666666666666664, "hour");
			u.Append("week", "w", 0.14285714285714285, "day");
			u.Append("year (calendar)", "yr", 0.0027397260273972603, "day");

			TimePerEvent = u = new Unit(UnitId.TimePerEvent);
			u.Append("microsecond", "µs", 1e6);
			u.Append("millisecond", "ms", 1000.0);
			u.Append("minute", "min", 0.016666666666666666);
			u.Append("hour", "h", 0.016666666666666666, "minute");
			u.Append("day", "d", 0.041666666666666664, "hour");
			u.Format = "0.0";
			// TimePerEvent repeats the casts it needs instead of sharing Time's, because each cast
			// is created with this unit's Id.
			u.Standard = u["ms"];

			LuminousIntensity = u = new Unit(UnitId.LuminousIntensity);
			u.Append("Hefner candle", "HK", 1.0869565217391304);

			Current = u = new Unit(UnitId.Current);
			u.Append("milli Ampere", "mA", 1000.0);
			u.Append("micro Ampere", "µA", 1e6);

			Information = u = new Unit(UnitId.Information);
			u.Append("byte", "B", 0.125);
			u.Append("kilo byte", "kB", 0.001, "byte");
			u.Append("mega byte", "MB", 1e-6, "byte");
			u.Append("giga byte", "GB", 1e-9, "byte");
			u.Append("tera byte", "TB", 1e-12, "byte");
			u.Append("kilo bit", "kb", 0.001);
			u.Append("mega bit", "Mb", 1e-6);
			u.Append("giga bit", "Gb", 1e-9);
			u.Format = "g";
			// The SI cast is reached through its own name, since the constructor added it without
			// a local reference.
			u[u.Id.SI.Name].Format = "0";
			u["B"].Format = "0";
			u["kB"].Format = "0.0";
			u["MB"].Format = "0.00";
			// kB becomes the standard, so formatting through the unit shows kilobytes with one
			// decimal.
			u.Standard = u["kB"];

			// derived units
			Energy = u = new Unit(UnitId.Energy);
			u.Append("kilo Joule", "kJ", 0.001);
			u.Append("Watt hour", "Wh", 0.0002777777777777778);
			u.Append("erg", "erg", 1e7);
			u.Append("calorie", "cal", 0.23884589662749595);
			u.Append("British thermal unit", "Btu", 0.0009478171203133172);

			Force = u = new Unit(UnitId.Force);
			u.Append("kilo-Newton", "kN", 0.001);
			u.Append("gram force", "gf", 101.971621);
			u.Append("dyne (gram cm/s²)", "dyne", 100000.0);
			// Pound force is defined relative to gram force, which must already be present.
			u.Append("pound force", "lbf", 0.002204622621848776, "gram force");

			Entropy = u = new Unit(UnitId.Entropy);
			u.Append("kilo Joule per K", "kJ/K", 0.001);
			u.Append("Watt hour per K", "Wh/K", 0.0002777777777777778);
			u.Append("erg per K", "erg/K", 1e7);
			u.Append("calorie per K", "cal/K", 0.23884589662749595);
			u.Append("British thermal unit per K", "Btu/K", 0.0009478171203133172);

			Angle = u = new Unit(UnitId.Angle);
			u.Append("radians", "rad", 0.017453292519943295);
			// mrad chains off rad, so it must follow it.
			u.Append("milliradians", "mrad", 1000.0, "rad");
			u.Append("arcminute", "'", 60.0);
			u.Append("arcsecond", "\"", 3600.0);
			u.Append("quadrant", "quad", 0.06666666666666667);

			Area = u = new Unit(UnitId.Area);
			u.Append("square kilometer", "km²", 1e-6);
			u.Append("hectar", "h", 0.0001);
			u.Append("are", "a", 0.01);
			u.Append("square centimeter", "cm²", 10000.0);
			u.Append("square millimeter", "mm²", 1e6);
			u.Append("square inch", "in²", 1550.0031000062002);
			u.Append("Square food", "ft²", 0.006944444444444444, "in²");
			u.Append("Square yard", "yd²", 0.1111111111111111, "ft²");
			u.Append("acre", "acre", 0.00020661157024793388, "yd²");
			u.Append("square", "square", 0.01, "ft²");
			// The square-foot, square-yard, acre and square casts chain through each other. The
			// standard is set only after all of them exist.
			u.Standard = u["cm²"];

			Volume = u = new Unit(UnitId.Volume);
			u.Append("cubic cm", "cm³", 1e6);
			u.Append("liter", "l", 1000.0);
			u.Append("cubic inch", "in³", 61023.74409473229);
			u.Append("cubic foot", "ft³", 0.0005787037037037037, "in³");
			u.Append("gallon (UK)", "gal UK", 0.003604649926311944, "in³");
			u.Append("gallon (US)", "gal", 0.004329004329004329, "in³");
			u.Append("barrel", "barrel", 0.031746031746031744, "gal");
			u.Append("quart", "qt", 4.0, "gal");
			u.Append("pint", "pt", 8.0, "gal");
			u.Append("cup", "cu", 16.0, "gal");
			u.Append("gill", "gill", 32.0, "gal");
			u.Append("once (fluid)", "oz fl", 128.0, "gal");
			u.Append("dram (fluid)", "dr fl", 1024.0, "gal");

			// Same cast list as Volume, but these are separate cast objects that belong to the
			// StandardVolume Id.
			StandardVolume = u = new Unit(UnitId.StandardVolume);
			u.Append("cubic cm", "cm³", 1e6);
			u.Append("liter", "l", 1000.0);
			u.Append("cubic inch", "in³", 61023.74409473229);
			u.Append("cubic foot", "ft³", 0.0005787037037037037, "in³");
			u.Append("gallon (UK)", "gal UK", 0.003604649926311944, "in³");
			u.Append("gallon (US)", "gal", 0.004329004329004329, "in³");
			u.Append("barrel", "barrel", 0.031746031746031744, "gal");
			u.Append("quart", "qt", 4.0, "gal");
			u.Append("pint", "pt", 8.0, "gal");
			u.Append("cup", "cu", 16.0, "gal");
			u.Append("gill", "gill", 32.0, "gal");
			u.Append("once (fluid)", "oz fl", 128.0, "gal");
			u.Append("dram (fluid)", "dr fl", 1024.0, "gal");

			ReciprocalVolume = u = new Unit(UnitId.ReciprocalVolume);
			u.Append("per cubic cm", "1/cm³", 1e-6);
			u.Append("per liter", "1/l", 0.001);
			u.Append("per cubic inch", "1/in³", 1.6387064e-5);
			// Per cubic foot is given relative to per cubic inch, which must already be appended.
			u.Append("per cubic foot", "1/ft³", 1728.0, "1/in³");
			u.Format = "0.00";

			Pressure = u = new Unit(UnitId.Pressure);
			u.Append("kilo Pascal", "kPa", 0.001);
			u.Append("mega Pascal", "MPa", 1e-6);
			u.Append("kilogram per square centimeter", "kg/cm²", 1.0197162129779282e-5);
			u.Append("kilogram per square millimeter", "kg/mm²", 1.0197162129779283e-7);
			u.Append("atmosphere", "atm", 9.869232667160129e-6);
			u.Append("bar", "bar", 1e-5);
			u.Append("millibar", "mbar", 0.01);
			u.Append("torr", "torr", 0.007500616827044659);
			u.Append("millimeters of mercury", "mmHg", 1.0, "torr");
			u.Append("pounds per square inch", "psi", 0.00014503773773020924);
			u.Append("inches of water", "inH2O", 0.004014630759755623);

			// One atmosphere in SI, read from the atm cast just appended, is the reference for the
			// gauge offsets below.
			double p_atm = u["atm"].ToSI(1.0);
			// Each gauge offset is minus one atmosphere expressed in the matching absolute cast
			// (atm g uses -1.0 directly). This moves the zero of the gauge reading to one
			// atmosphere absolute. The multipliers are the same as the absolute casts'.
			u.Append("kilo Pascal gauge", "kPa g", 0.001, -u["kPa"].FromSI(p_atm));
			u.Append("mega Pascal gauge", "MPa g", 1e-6, -u["MPa"].FromSI(p_atm));
			u.Append("atmosphere gauge", "atm g", 9.869232667160129e-6, -1.0);
			u.Append("bar gauge", "bar g", 1e-5, -u["bar"].FromSI(p_atm));
			u.Append("pounds per square inch gauge", "psi g", 0.00014503773773020924, -u["psi"].FromSI(p_atm));
			u.Standard = u["kPa"];
			// The log and ln casts are appended after the standard is chosen and after every
			// linear cast, so they sit at the end of the list.
			u.Append(new UnitTransformationCast_Log(u.Id.SI));
			u.Append(new UnitTransformationCast_Ln(u.Id.SI));

			// Pairs every Pressure cast with every Pressure cast, with OnlyStandardRelatedUnits
			// and IgnoreSetoff both false. A result similar to one already kept is dropped, and
			// the resulting unit gets the explicit PressureSquare id.
			PressureSquare = ProductUnit(UnitId.PressureSquare, Pressure, Pressure, false, false, true);

			ReciprocalPressure = u = new Unit(UnitId.ReciprocalPressure);
			u.Append("per kilo Pascal", "1/kPa", 1000.0);
			u.Append("per mega Pascal", "1/MPa", 1e6);
			u.Append("per atmosphere", "1/atm", 101325.0);
			u.Append("per bar", "1/bar", 100000.0);
			u.Append("per millibar", "1/mbar", 100.0);
			u.Append("per pounds per square inch", "1/psi", 6894.75729316836);
			u.Append("per torr", "1/torr", 133.322368421);
			u.Append("per millimeters of mercury", "1/mmHg", 133.322368421);
			u.Append("per inches of water", "1/in H2O", 249.08891);
			// The per-unit multipliers grow as the unit shrinks: 1/kPa is 1000 per SI unit,
			// because one per Pascal is a thousand per kilo Pascal.
			u.Standard = u["1/kPa"];

			Voltage = u = new Unit(UnitId.Voltage);
			u.Append("milli Volt", "mV", 1000.0);
			u.Append("micro Volt", "µV", 1e6);
			u.Append("kilo Volt", "kV", 0.001);

			Frequency = u = new Unit(UnitId.Frequency);
			u.Append("kilo Hertz", "kHz", 0.001);
			u.Append("mega Hertz", "MHz", 1e-6);
			u.Append("giga Hertz", "GHz", 1e-9);

			Opacity = u = new Unit(UnitId.Opacity);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			u.Append("parts per million", "ppm", 1e6);
			u["%"].Format = "0.0";
			u["‰"].Format = "0.0";
			u.Standard = u["%"];

			Power = u = new Unit(UnitId.Power);
			u.Append("milli Watt", "mW", 1000.0);
			u.Append("kilo Watt", "kW", 0.001);
			u.Append("mega Watt", "MV", 1e-6);
			u.Append("horsepower", "HP", 0.0013410220895950283);
			// Btu per Wh equals Btu/h per W, so the ratio of the two Energy multipliers is the
			// Btu/h multiplier. Energy must therefore be built before Power.
			u.Append("British thermal units per hour", "Btu/h", (Energy["Btu"] as IUnitLinearCast).Multiplier / (Energy["Wh"] as IUnitLinearCast).Multiplier);
			u.Append("foot pound per second", "lb ft/s", 550.0, "HP");

			Velocity = u = new Unit(UnitId.Velocity);
			u.Append("meter per minute", "m/min", 60.0);
			u.Append("Kilometer per s", "km/s", 0.001);
			u.Append("Kilometer per hour", "km/h", 3600.0, "km/s");
			// One SI length per second is 3600 SI lengths per hour. Multiplying by Length's mi
			// multiplier gives miles per hour, so Length must exist first.
			u.Append("miles per hour", "mi/h", 3600.0 * (Length["mi"] as IUnitLinearCast).Multiplier);

			DipoleMomentum = u = new Unit(UnitId.DipoleMomentum);
			u.Append("Franklin centimeters", "Fr cm", 2.9979254355985657e11);
			u.Append("debye", "D", 1e18, "Fr cm");

			Viscosity = u = new Unit(UnitId.Viscosity);
			u.Append("Kilogram per meter and second", "kg/(m s)", 1.0);
			u.Append("Pascal second", "Pa s", 1.0);
			u.Append("Milli Pascal second", "mPa s", 1000.0);
			u.Append("Micro Pascal second", "µPa s", 1e6);
			u.Append("Poise", "P", 10.0);
			// ScaleCast prefixes the Poise cast from ScaleFactor. The first call gives "centi
			// Poise" with short name "cP" and the second "micro Poise" with "µP", both relative to
			// P.
			u.Append(ScaleCast(u["P"] as IUnitLinearCast, "centi"));
			u.Append(ScaleCast(u["P"] as IUnitLinearCast, "micro"));
			// Combines Mass's lb multiplier and Length's ft multiplier, so both units must already
			// be built.
			u.Append("Pound per foot and second", "lb/(ft s)", 1000.0 * (Mass["lb"] as IUnitLinearCast).Multiplier / (Length["ft"] as IUnitLinearCast).Multiplier);

			// Inch and foot multipliers are cached here and squared for the area-per-time casts
			// below.
			double m_in = (Length["in"] as IUnitLinearCast).Multiplier;
			double m_ft = (Length["ft"] as IUnitLinearCast).Multiplier;

			ViscosityKinematicMass = u = new Unit(UnitId.ViscosityKinematicMass);
			u.Append("Square centimeter per second", "cm²/s", 10000.0);
			u.Append("Stokes", "St", 10000.0);
			u.Append(ScaleCast(u["St"] as IUnitLinearCast, "centi"));
			u.Append("Square inch per second", "in²/s", m_in * m_in);
			u.Append("Square inch per minute", "in²/min", 60.0, "in²/s");
			u.Append("Square inch per hour", "in²/h", 3600.0, "in²/s");
			u.Append("Square foot per second", "ft²/s", m_ft * m_ft);
			u.Append("Square foot per minute", "ft²/min", 60.0, "ft²/s");
			u.Append("Square foot per hour", "ft²/h", 3600.0, "ft²/s");

			ViscosityKinematicMol = u = new Unit(UnitId.ViscosityKinematicMol);
			u.Append("square centimeter grams per second and mol", "cm g/(m s)", 100.0);

			// The Energy multipliers are read once and reused by the surface energy and thermal
			// conductivity casts.
			double m_Btu = (Energy["Btu"] as IUnitLinearCast).Multiplier;
			double m_cal = (Energy["cal"] as IUnitLinearCast).Multiplier;
			double m_Wh = (Energy["Wh"] as IUnitLinearCast).Multiplier;

			SurfaceEnergyDensity = u = new Unit(UnitId.SurfaceEnergyDensity);
			u.Append("Joule per square centimeter", "J/cm²", 0.01);
			u.Append("Newton per meter", "N/m", 1.0);
			u.Append("Newton per centimeter", "N/cm", 0.01);
			u.Append("dyne per meter", "dyn/m", 100000.0);
			u.Append("erg per square meter", "erg/m²", 1e7);
			u.Append("erg per square centimeter", "erg/cm²", 100000.0);
			u.Append("Calories per square meter", "cal/m²", m_cal);
			u.Append("Calories per square centimeter", "cal/cm²", 0.01, "cal/m²");
			u.Append("Watt hours per square meter", "Wh/m²", m_Wh);
			u.Append("British thermal units per square meter", "Btu/m²", m_Btu);

			ThermalConductivity = u = new Unit(UnitId.ThermalConductivity);
			u.Append("Calories per second, meter and Kelvin", "cal/(s m K)", m_cal / m_Wh / 3600.0);
			// The conductivity casts are built from the cached energy and length multipliers. The
			// Fahrenheit forms divide by 1.8, and the per-inch form also multiplies by 12.
			u.Append("British thermal units per hour, food and Kelvin", "Btu/(h ft K)", m_Btu / m_Wh / m_ft);
			u.Append("British thermal units per hour, food and Farenheit", "Btu/(h ft F)", m_Btu / m_Wh / m_ft / 1.8);
			u.Append("British thermal units inch per hour, square food and Farenheit", "Btu in/(h ft² F)", m_Btu / m_Wh / m_ft / 1.8 * 12.0);

			// AcentricFactor keeps only its SI cast and the default format.
			AcentricFactor = new Unit(UnitId.AcentricFactor);

			// image units
			ColorChannel = u = new Unit(UnitId.ColorChannel);
			u.Append("per cent color", "%", 100.0);
			u.Append("per thousand color", "‰", 1000.0);
			u.Append(new UnitTransformationCast_Log("optical density", "OD", -1.0, 1.0, u.Id.SI));
			// Each channel cast maps one SI unit to the largest value of that bit depth. For
			// example, 8 bits gives 255, so an SI value of 0.5 reads as 127.5.
			u.Append("per 4 bit channel", "(4 bpch)", 15.0);
			u.Append("per 8 bit channel", "(8 bpch)", 255.0);
			u.Append("per 16 bit channel", "(16 bpch)", 65535.0);
			u.Append("per 24 bit channel", "(24 bpch)", 16777215.0);
			u.Append("per 32 bit channel", "(32 bpch)", 4294967295.0);
			u.Format = "0";
			u.Id.SI.Format = "0.000";
			u["%"].Format = "0.0";
			u["‰"].Format = "0.0";
			u["OD"].Format = "0.000";
			// The per-cast formats come after the unit-wide "0", for the reason given at Length.
			// The % cast then becomes standard.
			u.Standard = u["%"];

			Resolution = u = new Unit(UnitId.Resolution);
			u.Append("Dots per meter", "dpm", 39.37007874015748);
			// dpcm and dpmm are given relative to the dots-per-meter cast, found by its long name.
			u.Append("Dots per centimeter", "dpcm", 0.01, "Dots per meter");
			u.Append("Dots per millimeter", "dpmm", 0.001, "Dots per meter");
			u.Format = "0";
			// These casts are built from Length casts, so Length must exist before Resolution.
			u.Append(new UnitCast_LengthResolution(Length["cm"]));
			u.Append(new UnitCast_LengthResolution(Length["mm"]));
			u.Append(new UnitCast_LengthResolution(Length["µm"]));

			Pixel = u = new Unit(UnitId.Pixel);
			u.Append("kilo pixel", "kpix", 0.001);
			u.Append("mega pixel", "Mpix", 1e-6);
			u.Append("giga pixel", "Gpix", 1e-9);
			u.Format = "0";
			u["kpix"].Format = "0.0";
			u["Mpix"].Format = "0.00";
			// The kpix format is set before kpix is selected as standard. The standard's later
			// format changes still reach the unit's FormatChange through the subscription made by
			// the setter.
			u.Standard = u["kpix"];

			PixelSiOnly = new Unit(UnitId.PixelSiOnly);
			PixelSiOnly.Format = "0";

			PixelLocation = u = new Unit(UnitId.PixelLocation);
			u.Append("kilo pixel", "k", 0.001);
			u.Format = "0.#";
			u["k"].Format = "0.##";

			PixelSmall = u = new Unit(UnitId.PixelSmall);
			u.Append("milli pixel", "mpix", 1000.0);
			u.Format = "0.0";
			// "pix" must match the SI cast by name or short name, because mpix is the only other
			// cast in PixelSmall.
			u["pix"].Format = "0.00";
			u["mpix"].Format = "0.0";
			u.Standard = u["pix"];

			CounterIndex = new Unit(UnitId.CounterIndex);
			CounterIndex.Format = "0";

			// relative units
			RelativeError = u = new Unit(UnitId.RelativeError);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			u.Append("parts per million", "ppm", 1e6);
			u.Append("parts per billion", "ppb", 1e9);
			u.Append("parts per trillion", "ppt", 1e12);
			// The log and ln casts follow the linear ones. % is chosen as standard afterwards, so
			// index 0 stays the SI cast.
			u.Append(new UnitTransformationCast_Log(u.Id.SI));
			u.Append(new UnitTransformationCast_Ln(u.Id.SI));
			u.Standard = u["%"];
			u.Format = "0.0";

			RelativeLength = u = new Unit(UnitId.RelativeLength);
			u.Append("per cent", "%", 100.0);
			u.Append(new UnitTransformationCast_Log(u.Id.SI));
			u.Standard = u["%"];
			u.Format = "0.00";
			u["%"].Format = "0.0";

			RelativeArea = u = new Unit(UnitId.RelativeArea);
			u.Append("per cent", "%", 100.0);
			u.Append(new UnitTransformationCast_Log(u.Id.SI));
			u.Standard = u["%"];
			u.Format = "0.00";
			u["%"].Format = "0.0";

			RelativeValue = u = new Unit(UnitId.RelativeValue);
			u.Append("per cent", "%", 100.0);
			u.Standard = u["%"];
			u.Format = "0.00";
			u["%"].Format = "0.0";

			Probability = u = new Unit(UnitId.Probability);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			u.Append("parts per million", "ppm", 1e6);
			u.Append("parts per billion", "ppb", 1e9);
			// Only the standard is changed here, so the casts keep their default formats.
			u.Standard = u["%"];

			VaporLiquidRatio = u = new Unit(UnitId.VaporLiquidRatio);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			u.Append("parts per million", "ppm", 1e6);
			u.Append("parts per billion", "ppb", 1e9);

			Compressibility = u = new Unit(UnitId.Compressibility);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);

			// radiation units
			RadiationActivity = u = new Unit(UnitId.RadiationActivity);
			u.Append("disintegration per second", "dps", 1.0);
			u.Append("Curie", "Ci", 2.7027027027027027e-11);

			RadiationAbsorbedDose = u = new Unit(UnitId.RadiationAbsorbedDose);
			u.Append("centi Gray", "cGy", 100.0);
			u.Append("milli Gray", "mGy", 1000.0);
			u.Append("micro Gray", "µGy", 1e6);
			u.Append("kilo Gray", "kGy", 0.001);
			u.Append("Joule per kilogram", "J/kg", 1.0);
			u.Append("Rad", "rad", 100.0);
			// The centi, milli and micro Rad casts chain off the Rad cast, found by its short
			// name.
			u.Append("centi Rad", "crad", 100.0, "rad");
			u.Append("milli Rad", "mrad", 1000.0, "rad");
			u.Append("micro Rad", "µrad", 1e6, "rad");
			u.Standard = u["cGy"];

			RadiationDoseEquivalent = u = new Unit(UnitId.RadiationDoseEquivalent);
			u.Append("milli Sievert", "mSv", 1000.0);
			u.Append("micro Sievert", "µSv", 1e6);
			u.Append("nano Sievert", "nSv", 1e9);
			u.Append("Rem", "rem", 100.0);
			// The Rem-based casts are found through the Rem cast's long name.
			u.Append("milli Rem", "mrem", 1000.0, "Rem");
			u.Append("micro Rem", "µrem", 1e6, "Rem");
			u.Append("kilo Rem", "krem", 0.001, "Rem");

			RadiationExposure = u = new Unit(UnitId.RadiationExposure);
			u.Append("Coulomb per kg", "C/kg", 3875.9689922480625);
			u.Append("milli Röntgen", "mR", 1000.0);
			u.Append("micro Röntgen", "µR", 1e6);
			u.Append("kilo Röntgen", "kR", 0.001);

			// molar and mass units
			MolarConcentration = u = new Unit(UnitId.MolarConcentration);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			u.Append("parts per million", "ppm", 1e6);
			u.Append("parts per billion", "ppb", 1e9);
			// Concentrations follow the same ratio scheme as None: 1e12 ppt per SI unit.
			u.Append("parts per trillion", "ppt", 1e12);

			MassConcentration = u = new Unit(UnitId.MassConcentration);
			u.Append("per cent", "%", 100.0);
			u.Append("per thousand", "‰", 1000.0);
			u.Append("parts per million", "ppm", 1e6);
			u.Append("parts per billion", "ppb", 1e9);
			u.Append("parts per trillion", "ppt", 1e12);

			MolarDensity = u = new Unit(UnitId.MolarDensity);
			u.Append("mol per cubic centimeter", "mol/cm³", 1e-6);
			u.Append("mol per liter", "mol/l", 0.001);
			u.Append("mol per milliliter", "mol/ml", 1e-6);
			u.Append("kilomol per liter", "kmol/l", 1e-6);
			u.Append("kilomol per cubic meter", "kmol/m³", 0.001);
			u.Append("mol per cubic inch", "mol/in³", 1.6387064e-5);
			u.Append("mol per cubic foot", "mol/ft³", 1728.0, "mol/in³");
			u.Append("mol per gallon (US)", "mol/gal", 231.0, "mol/in³");
			u.Append("mol per gallon (UK)", "mol/gal UK", 277.41945, "mol/in³");
			// The log and ln transformation casts are added before the standard is chosen. Adding
			// them does not move the standard, because appends only go after it.
			u.Append(new UnitTransformationCast_Log(u.Id.SI));
			u.Append(new UnitTransformationCast_Ln(u.Id.SI));
			u.Standard = u["mol/l"];

			// Built after MolarDensity's standard is set, though with OnlyStandardRelatedUnits
			// false every pair of casts is used anyway.
			MolarDensitySquare = ProductUnit(UnitId.MolarDensitySquare, MolarDensity, MolarDensity, false, false, true);

			MassDensity = u = new Unit(UnitId.MassDensity);
			u.Append("gram per cubic centimeter", "g/cm³", 1e-6);
			u.Append("gram per liter", "g/l", 0.001);
			u.Append("gram per milliliter", "g/ml", 1e-6);
			u.Append("milligram per cubic meter", "mg/m³", 1000.0);
			u.Append("microgram per cubic meter", "µg/m³", 1e6);
			u.Append("kilogram per liter", "kg/l", 1e-6);
			u.Append("kilogram per cubic meter", "kg/m³", 0.001);
			u.Append("gram per cubic inch", "g/in³", 1.6387064e-5);
			// Pound per cubic inch chains off gram per cubic inch, using the same pound-per-gram
			// multiplier as Mass.
			u.Append("pound per cubic inch", "lb/in³", 0.002204622621848776, "g/in³");
			u.Append("pound per cubic foot", "lb/ft³", 1728.0, "lb/in³");
			u.Append("pound per gallon (US)", "lb/gal", 231.0, "lb/in³");
			u.Append("pound per gallon (UK)", "lb/gal UK", 277.41945, "lb/in³");
			u.Append(new UnitTransformationCast_Log(u.Id.SI));
			u.Append(new UnitTransformationCast_Ln(u.Id.SI));
			u.Standard = u["g/l"];

			MassDensitySquare = ProductUnit(UnitId.MassDensitySquare, MassDensity, MassDensity, false, false, true);

			MolarVolume = u = new Unit(UnitId.MolarVolume);
			u.Append("cubic centimeter per mol", "cm³/mol", 1e6);
			u.Append("liter per mol", "l/mol", 1000.0);
			u.Append("milliliter per mol", "ml/mol", 1e6);
			u.Append("per kilomol liter", "l/kmol", 1e6);
			u.Append("per kilomol cubic meter", "m³/kmol", 1000.0);
			u.Append("cubic inch per mol", "in³/mol", 61023.74409473229);
			u.Append("cubic foot per mol", "ft³/mol", 0.0005787037037037037, "in³/mol");
			u.Append("gallon (US) per mol", "gal/mol", 0.004329004329004329, "in³/mol");
			u.Append("gallon (UK) per mol", "gal UK/mol", 0.003604649926311944, "in³/mol");
			u.Append(new UnitTransformationCast_Log(u.Id.SI));
			u.Append(new UnitTransformationCast_Ln(u.Id.SI));
			// l/mol becomes the standard, so formatted molar volumes read in liters per mol.
			u.Standard = u["l/mol"];

			MolarVolumeSquare = ProductUnit(UnitId.MolarVolumeSquare, MolarVolume, MolarVolume, false, false, true);

			MassVolume = u = new Unit(UnitId.MassVolume);
			u.Append("cubic centimeter per gram", "cm³/g", 1e6);
			u.Append("liter per gram", "l/g", 1000.0);
			u.Append("milliliter per gram", "ml/g", 1e6);
			u.Append("liter per kilogram", "l/kg", 1e6);
			u.Append("cubic meter per kilogram", "m³/kg", 1000.0);
			u.Append("cubic inch per gram", "in³/g", 61023.74409473229);
			u.Append("cubic inch per pound", "in³/lb", 453.59237, "in³/g");
			u.Append("cubic foot per pound", "ft³/lb", 0.0005787037037037037, "in³/lb");
			u.Append("gallon (US) per pound", "gal/lb", 0.004329004329004329, "in³/lb");
			u.Append("gallon (UK) per pound", "gal UK/lb", 0.003604649926311944, "in³/lb");
			u.Append(new UnitTransformationCast_Log(u.Id.SI));
			u.Append(new UnitTransformationCast_Ln(u.Id.SI));
			u.Standard = u["l/kg"];

			// Built only after MassVolume is complete, including its log and ln casts.
			MassVolumeSquare = ProductUnit(UnitId.MassVolumeSquare, MassVolume, MassVolume, false, false, true);

			MolarEntropy = u = new Unit(UnitId.MolarEntropy);
			u.Append("Joule per kilomol and Kelvin", "J/(kmol K)", 1000.0);
			u.Append("kilo-Joule per mol and Kelvin", "kJ/(mol K)", 0.001);
			u.Append("mega-Joule per mol and Kelvin", "MJ/(mol K)", 1e-6);
			u.Append("tera-Joule per mol and Kelvin", "TJ/(mol K)", 1e-9);
			u.Append("Joule per mol and Rankin", "J/(mol R)", 0.5555555555555556);
			u.Append("Joule per mol and Rankin", "kJ/(mol R)", 0.0005555555555555556);

			MassEntropy = u = new Unit(UnitId.MassEntropy);
			u.Append("Joule per kilogram and Kelvin", "J/(kg K)", 1000.0);
			u.Append("kilo-Joule per gram and Kelvin", "kJ/(g K)", 0.001);
			u.Append("mega-Joule per gram and Kelvin", "MJ/(g K)", 1e-6);
			u.Append("Joule per pound and Kelvin", "J/(lb K)", 453.59237);
			u.Append("Joule per pound and Rankin", "J/(lb R)", 251.9957611111111);
			u.Append("kilo-Joule per pound and Rankin", "J/(lb R)", 0.2519957611111111);

			MolarEnergy = u = new Unit(UnitId.MolarEnergy);
			u.Append("Joule per kilomol", "J/kmol", 1000.0);
			u.Append("kilo-Joule per mol", "kJ/mol", 0.001);
			u.Append("mega-Joule per mol", "MJ/mol", 1e-6);
			u.Append("tera-Joule per mol", "TJ/mol", 1e-9);
			// kJ/mol becomes the standard. The J/kmol cast at 1000 shows the SI is J/mol.
			u.Standard = u["kJ/mol"];

			MassEnergy = u = new Unit(UnitId.MassEnergy);
			// J/kg at 1000 per SI unit implies a per-gram SI for MassEnergy, in line with the gram
			// SI of Mass.
			u.Append("Joule per kilogram", "J/kg", 1000.0);
			u.Append("kilo-Joule per gram", "kJ/g", 0.001);
			u.Append("mega-Joule per gram", "MJ/g", 1e-6);
			u.Append("Joule per pound", "J/lb", 453.59237);
			u.Append("Watt hour per gram", "Wh/g", 0.0002777777777777778);
			u.Append("calorie per gram", "cal/g", 0.23884589662749595);
			u.Append("British thermal unit per gram", "Btu/g", 0.0009478171203133172);
			u.Append("British thermal unit per pound", "Btu/lb", 0.4299226139294927);

			MolarFlow = u = new Unit(UnitId.MolarFlow);
			u.Append("kilomol per second", "kmol/s", 0.001);
			u.Append("millimol per second", "mmol/s", 1000.0);
			u.Append("mol per minute", "mol/min", 60.0);
			u.Append("kilomol per minute", "kmol/min", 0.06);

			MassFlow = u = new Unit(UnitId.MassFlow);
			u.Append("gram per minute", "g/min", 60.0);
			u.Append("milligram per second", "mg/s", 1000.0);
			u.Append("kilogram per second", "kg/s", 0.001);
			u.Append("kilogram per minute", "kg/min", 0.06);
			u.Append("kilogram per hour", "kg/h", 3.6);
			u.Append("ton per minute", "t/min", 6e-5);
			u.Append("ton per hour", "t/h", 0.0036);
			// Mass's pound cast is reached by its long name. Its multiplier in pounds per SI mass
			// becomes pounds per second per SI mass flow.
			u.Append("pound per second", "lb/s", (Mass["pound"] as IUnitLinearCast).Multiplier);
			// The per-minute and per-hour pound casts chain off lb/s, so lb/s must come first.
			u.Append("pound per minute", "lb/min", 60.0, "lb/s");
			u.Append("pound per hour", "lb/h", 3600.0, "lb/s");

			MolarFlux = u = new Unit(UnitId.MolarFlux);
			u.Append("kilomol per second and square meter", "kmol/(s m²)", 0.001);
			u.Append("millimol per second and square meter", "mmol/(s m²)", 1000.0);

			MassFlux = u = new Unit(UnitId.MassFlux);
			u.Append("kilogram per second and square meter", "kg/(s m²)", 0.001);
			u.Append("milligram per second and square meter", "mg/(s m²)", 1000.0);

			MolarMass = u = new Unit(UnitId.MolarMass);
			u.Append("kilogram per mol", "kg/mol", 0.001);
			u.Append("milligram per mol", "mg/mol", 1000.0);
			u.Append("gram per millimol", "g/mmol", 0.001);
			u.Append("gram per kmol", "g/kmol", 1000.0);

			// PressureChange repeats Pressure's multipliers, scaled by 60 or 3600 for the
			// per-minute and per-hour forms.
			PressureChange = u = new Unit(UnitId.PressureChange);
			u.Append("Pascal per minute", "Pa/min", 60.0);
			u.Append("kilo Pascal per second", "kPa/s", 0.001);
			u.Append("kilo Pascal per minute", "kPa/min", 0.06);
			u.Append("mega Pascal per minute", "MPa/min", 6e-5);
			u.Append("mega Pascal per hour", "MPa/h", 0.0036);
			u.Append("atmosphere per second", "atm/s", 9.869232667160129e-6);
			u.Append("atmosphere per minute", "atm/min", 0.0005921539600296077);
			u.Append("atmosphere per hour", "atm/h", 0.03552923760177646);
			u.Append("bar per second", "bar/s", 1e-5);
			u.Append("bar per minute", "bar/min", 0.0006);
			u.Append("bar per hour", "bar/h", 0.036);
			u.Append("pounds per square inch and second", "psi/s", 0.00014503773773020924);
			u.Append("pounds per square inch and minute", "psi/min", 0.008702264263812555);
			u.Append("torr per second", "torr/s", 0.007500616827044659);
			u.Append("torr per minute", "torr/min", 0.4500370096226795);
			u.Append("Pascal per minute", "Pa/min", 60.0);
			u.Append("kilogram per square centimeter and minute", "kg/(cm² min)", 0.0006118297277867569);

			TemperaturePerPressure = u = new Unit(UnitId.TemperaturePerPressure);
			u.Append("Rankin per Pascal", "R/Pa", 1.8);
			u.Append("Kelvin per kilo Pascal", "K/kPa", 1000.0);
			u.Append("Kelvin per mega Pascal", "K/MPa", 1e6);
			u.Append("Kelvin per atmosphere", "K/atm", 101325.0);
			u.Append("Kelvin per bar", "K/bar", 100000.0);
			u.Append("Kelvin and square inch per pounds", "K/psi", 6894.75729316836);
			u.Append("Rankin and square inch per pounds", "R/psi", 1.8, "K/psi");
			// K/MPa becomes the standard. R/psi is given relative to K/psi through the Rankin
			// factor of 1.8.
			u.Standard = u["K/MPa"];

			TemperaturePerMolarVolume = u = new Unit(UnitId.TemperaturePerMolarVolume);
			u.Append("Kelvin and mol per liter", "(mol K)/l", 0.001);
			u.Append("Kelvin and kilomol per liter", "(kmol K)/l", 1e-6);
			u.Append("Kelvin mol per cubic inch", "(mol K)/in³", 1.6387064e-5);
			u.Append("Kelvin mol per cubic foot", "(mol K)/ft³", 1728.0, "(mol K)/in³");
			// The Rankin forms chain off the Kelvin forms with the factor 1.8, so those must be
			// appended first.
			u.Append("Rankin and mol per liter", "(mol R)/l", 1.8, "(mol K)/l");
			u.Append("Rankin mol per cubic inch", "(mol R)/in³", 1.8, "(mol K)/in³");
			u.Append("Rankin mol per cubic foot", "(mol R)/ft³", 1.8, "(mol K)/ft³");

			TemperaturePerMassVolume = u = new Unit(UnitId.TemperaturePerMassVolume);
			u.Append("Kelvin and gram per liter", "(g K)/l", 0.001);
			u.Append("Kelvin and milligram per cubic meter", "(mg K)/m³", 1000.0);
			u.Append("Kelvin and microgram per cubic meter", "(µg K)/m³", 1e6);
			u.Append("Kelvin and kilogram per liter", "(kg K)/l", 1e-6);
			u.Append("Kelvin and kilogram per cubic meter", "(kg K)/m³", 0.001);
			u.Append("Kelvin and gram per cubic inch", "(g K)/in³", 1.6387064e-5);
			u.Append("Kelvin and pound per cubic inch", "(lb K)/in³", 0.002204622621848776, "(g K)/in³");
			u.Append("Kelvin and pound per cubic foot", "(lb K)/ft³", 1728.0, "(lb K)/in³");

			Reduced = u = new Unit(UnitId.Reduced);
			// "(r)" uses the same scale as the SI cast, only under another short name.
			u.Append("reduced", "(r)", 1.0);
			u.Append("reduced per cent", "%(r)", 100.0);
			u.Append("reduced per thousand", "‰(r)", 1000.0);
			u.Append(new UnitTransformationCast_Log(u.Id.SI));
			u.Append(new UnitTransformationCast_Ln(u.Id.SI));

			// The sensitivities are per SI length. An SI value of 0.5 reads as 0.05 in the %/mm
			// standard cast (0.5 × 0.1).
			RateSpatialSensitivity = u = new Unit(UnitId.RateSpatialSensitivity);
			u.Append("Change per centimeter", "1/cm", 0.01);
			u.Append("Change per millimeter", "1/mm", 0.001);
			u.Append("Cahne per inch", "1/in", 0.0254);
			u.Append("Percent per meter", "%/m", 100.0);
			u.Append("Percent per centimeter", "%/cm", 1.0);
			u.Append("Percent per millimeter", "%/mm", 0.1);
			u.Append("Percent per inch", "%/in", 2.54);
			u.Append("Per thousand per centimeter", "‰/cm", 10.0);
			u.Format = "0.0";
			u.Standard = u["%/mm"];

			// Same cast list as RateSpatialSensitivity, but as separate cast objects under its own
			// Id.
			ErrorSpatialSensitivity = u = new Unit(UnitId.ErrorSpatialSensitivity);
			u.Append("Change per centimeter", "1/cm", 0.01);
			u.Append("Change per millimeter", "1/mm", 0.001);
			u.Append("Cahne per inch", "1/in", 0.0254);
			u.Append("Percent per meter", "%/m", 100.0);
			u.Append("Percent per centimeter", "%/cm", 1.0);
			u.Append("Percent per millimeter", "%/mm", 0.1);
			u.Append("Percent per inch", "%/in", 2.54);
			u.Append("Per thousand per centimeter", "‰/cm", 10.0);
			u.Format = "0.0";
			u.Standard = u["%/mm"];

			// Placed last because it needs Pressure. It replaces the 0.0 that the readonly field
			// held until this point.
			p_SI_1atm = Pressure["atm"].ToSI(1.0);
			}

		#endregion







        /// <summary>
        /// The quantity identity. CompareTo uses it, and so does every diagnostic message.
        /// </summary>
        private                 IUnitId                     Id_;
		/// <summary>
		/// Ordered casts. Add and Remove replace this array instead of editing it in place.
		/// </summary>
		private                 IUnitCast[]                 Casts_;
		private                 string                      Format_ = UnitCast.FormatDefault;
		/// <summary>
		/// Defaults to the Id name and is falls back to that name whenever it is set to null or
		/// empty.
		/// </summary>
		private					string						DedicatedQuantity_;
		/// <summary>
		/// Re-entrancy guard for the Format setter. Standard_FormatChange also reads it so that
		/// FormatChange is not raised twice.
		/// </summary>
		private					bool						FormatActive = false;
		/// <summary>
		/// Index of the standard cast in Casts_, or -1 while none is selected. Add and Remove keep
		/// it pointing at the same cast.
		/// </summary>
		private                 int                         idx_std = -1;
		/// <summary>
		/// A single delegate instance, so the standard cast can be unsubscribed with the same
		/// object it was subscribed with.
		/// </summary>
		private					EventHandler				eh_Standard_FormatChange;

					/// <summary>
					/// Raised by the IUnitManager Add and Remove members, and reachable only
					/// through the explicit IUnitManager events.
					/// </summary>
					event		UnitEventHandler			UnitAdded_;
					event		UnitEventHandler			UnitRemoved_;






		#region constructors

		/// <summary>
		/// Only the handler is set. Id_ and Casts_ stay null and idx_std stays -1 until another
		/// constructor or SetObjectData fills them. The static constructor uses this form for its
		/// license check.
		/// </summary>
		protected               Unit()                      { eh_Standard_FormatChange = new EventHandler(Standard_FormatChange); }

        /// <summary>
        /// A null or empty Casts falls back to the Id's SI cast. The array is copied, but the cast
        /// objects are shared with the caller. Format_ is stored directly, so the casts keep their
        /// own formats. Standard is set last so the standard's FormatChange subscription is made,
        /// and since idx_std is still -1 the setter never takes its early return.
        /// </summary>
        public                  Unit(IUnitId Id, string Format, params IUnitCast[] Casts) 
            : this()
			{
			if (Casts == null)
				Casts = new IUnitCast[0];

			if (Casts.Length == 0)
				Casts = new IUnitCast[] { Id.SI };

			Id_ = Id;
			DedicatedQuantity_ = Id.Name;
			Casts_ = Casts.Clone() as IUnitCast[];
			Format_ = Format;
			Standard = Casts_[0];
			}

		public					Unit(IUnitId Id, params IUnitCast[] Casts) 
			: this(Id, UnitCast.FormatDefault, Casts)
			{
			}

		/// <summary>
		/// Copy constructor used by Clone. The new unit shares the source's cast objects and
		/// selects its standard through the source standard's short name. A later format change on
		/// a shared cast therefore shows in both units.
		/// </summary>
		public                  Unit(IUnit Unit) : this(Unit.Id, Unit.Format, Unit.Casts)
			{
            Standard = Unit.Standard;
			}


        #endregion

		#region IRecurSerializable Members

		/// <summary>
		/// Stores six values under prefix_0 to prefix_5. SetObjectData reads the same keys with the
		/// same meanings, so the two must change together.
		/// </summary>
		public virtual	void		        GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
			{
			prefix += "_";

			info.AddValue(prefix + 0.ToString(), Id_);
			info.AddValue(prefix + 1.ToString(), Format_);
			info.AddValue(prefix + 2.ToString(), Casts_);
			info.AddValue(prefix + 3.ToString(), DedicatedQuantity_);
			info.AddValue(prefix + 4.ToString(), idx_std);
			info.AddValue(prefix + 5.ToString(), Origin);
			}

		public virtual	void		        SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
			{
			prefix += "_";

			Id_ = info.GetValue(prefix + 0.ToString(), typeof(IUnitId)) as IUnitId;
			Format_ = info.GetString(prefix + 1.ToString());
			Casts_ = info.GetValue(prefix + 2.ToString(), typeof(IUnitCast[])) as IUnitCast[];
			DedicatedQuantity_ = info.GetString(prefix + 3.ToString());

			int idx = info.GetInt32(prefix + 4.ToString());
			// The stored index is clamped into range. For example, a stored -1 selects cast 0, and
			// 12 with 10 casts selects cast 9.
			Standard = Casts_[System.Math.Min(System.Math.Max(0, idx), (Casts_.Length - 1))];

			Origin = info.GetString(prefix + 5.ToString());
			}

		#endregion

		#region IUnit Members

		public virtual string		        DedicatedQuantity
            {
            get { return DedicatedQuantity_; }
            set
                {
                // Null and empty both reset to the Id name. White space is kept as given.
                if (value == null)
			        value = Id.Name;

                if (value.Length == 0)
			        value = Id.Name;

                DedicatedQuantity_ = value;
                }
            }

		public          string              Format
			{
			get { return Format_; }
			set
				{
				// A nested set, such as one made from a handler raised below, is ignored while the
				// outer set runs.
				if (FormatActive)
					return;

				FormatActive = true;

				try
					{
					if (value == null)
						value = UnitCast.FormatDefault;

					Format_ = value;

					// Every cast present now gets the same format, overwriting any per-cast format
					// set earlier.
					for (int i = 0; i < Casts_.Length; i++)
						Casts_[i].Format = Format_;

                    // Raised once by this setter. The standard cast's own FormatChange during the
                    // loop is absorbed by Standard_FormatChange because FormatActive is true.
                    if (FormatChange != null)
                        FormatChange(this, EventArgs.Empty);
					}
				finally
					{
					// Reset in finally, so an exception from a cast or handler does not leave
					// later sets ignored.
					FormatActive = false;
					}
				}
			}
        public  event System.EventHandler   FormatChange;

		public          IUnitId             Id
			{
			get { return Id_; }
			}

		public          int                 StandardIndex
			{
			get { return idx_std; }
			// Out-of-range values are clamped: -3 selects cast 0 and 99 selects the last cast.
			set { Standard = Casts_[Math.Min(Math.Max(value, 0), Casts_.Length-1)]; }
			}
		public          IUnitCast           Standard
			{
			get { return Casts_[idx_std]; }
			set
				{
				// The cast is found by short name. A cast from another unit with the same short
				// name therefore selects this unit's cast.
				int idx = IndexOf(value);

				// Selecting the current standard again raises no StandardChange.
				if (idx_std == idx) // avoid refiring
					return;

				if (idx < 0)
					{
					// ExceptionRequest reports the problem. If it returns, the standard stays as
					// it was.
					ExceptionRequest("Unit.set_Standard: '" + value.Name + "' is not a valid unit cast of '" + Id_.Name + "' and cannot be selected as standard.");
					return;
					}

				// The subscription moves from the old standard to the new one, so only the
				// standard's format changes reach this unit's FormatChange.
				if (idx_std >= 0)
					Casts_[idx_std].FormatChange -= eh_Standard_FormatChange;

				idx_std = idx; 
				Casts_[idx_std].FormatChange += eh_Standard_FormatChange;

                if (StandardChange != null)
                    StandardChange(this, EventArgs.Empty);
				}
			}
        public  event   EventHandler        StandardChange;

        public          IUnitCast[]         Casts
			{
			// Returns a copy of the array, so reordering it has no effect on the unit, but the
			// cast objects in it are the unit's own.
			get { return Casts_.Clone() as IUnitCast[]; }
			}

		public          int                 IndexOf(string AnyName)
			{
			return IndexOf(AnyName, false); // do case sensitive search
			}
		public          int                 IndexOf(string AnyName, bool IgnoreCase)
			{
			if (AnyName == null)
				return -1;

			// Matches either the long name or the short name. The first match in cast order wins,
			// and null gives -1.
			for (int i = 0; i < Casts_.Length; i++)
				{
				if (string.Compare(AnyName, Casts_[i].Name, IgnoreCase) == 0 ||
					string.Compare(AnyName, Casts_[i].ShortName, IgnoreCase) == 0)
					return i;
				}

			return -1;
			}
		public          int                 IndexOf(IUnitCast uc)
			{
			// Only the short name is compared, not the cast's identity.
			return IndexOf(uc.ShortName);
			}

		public			IUnitCast			this[string AnyName]
			{
			get { return this[AnyName, false]; } // do case sensitive search
			}
		public			IUnitCast			this[string AnyName, bool IgnoreCase]
			{
			get
				{
				int idx = IndexOf(AnyName, IgnoreCase);

				// On a miss, the message lists every short name separated by "; ", and null is
				// returned if ExceptionRequest returns.
				if (idx < 0)
					{
					string s = string.Empty;
					if (Casts_.Length != 0)
						{
						s = Casts_[0].ShortName;

						for (int i = 1; i < Casts_.Length; i++)
							s += "; " + Casts_[i].ShortName;
						}

					ExceptionRequest("Unit.this[]: Unit '" + Id_.Name + "' does not have a cast '" + AnyName + "'. Available casts: " + s + ".");
					return null;
					}
				else
					return Casts_[idx];
				}
			}

		public			int					CastsLength
			{
			get { return Casts_.Length; }
			}
		public			IUnitCast			this[int idx]
			{
			get { return Casts_[idx]; }
			}

		/// <summary>
		/// Private construction helpers. Each builds a UnitLinearCast with this unit's Id and
		/// appends it through IUnitManager.Add, so UnitAdded fires and the standard index stays
		/// where it is.
		/// </summary>
		private			void			    Append(string Name, string ShortName, double Multiplier, double Setoff)
			{
			((IUnitManager)this).Append(new UnitLinearCast(Id_, Name, ShortName, Multiplier, Setoff));
			}
		private			void			    Append(string Name, string ShortName, double Multiplier)
			{
			((IUnitManager)this).Append(new UnitLinearCast(Id_, Name, ShortName, Multiplier, 0.0));
			}
		/// <summary>
		/// The reference cast must already be in Casts_. It is looked up by name or short name.
		/// </summary>
		private			void			    Append(string Name, string ShortName, double Multiplier, double Setoff, string RefName)
			{
			((IUnitManager)this).Append(new UnitLinearCast(Id_, Name, ShortName, Multiplier, Setoff, Casts_[IndexOf(RefName)] as IUnitLinearCast));
			}
		private			void			    Append(string Name, string ShortName, double Multiplier, string RefName)
			{
			((IUnitManager)this).Append(new UnitLinearCast(Id_, Name, ShortName, Multiplier, Casts_[IndexOf(RefName)] as IUnitLinearCast));
			}
		/// <summary>
		/// Appends a cast that is already built, such as a transformation cast, without changing
		/// it.
		/// </summary>
		private			void			    Append(IUnitCast uc)
			{
			((IUnitManager)this).Append(uc);
			}

		#endregion

		#region IUnitManager Members

		/// <summary>
		/// Inserts uc at idx, which may range from 0 to Casts.Length (Length appends). Null,
		/// negative or too-large input goes to ExceptionRequest, and if that returns, nothing
		/// changes.
		/// </summary>
		void		        IUnitManager.Add(IUnitCast uc, int idx)
			{
			// check if valid
			if (uc == null)
				{
				ExceptionRequest("Unit.Add: Cannot add 'null' as unit cast to '" + Id_.Name + "' unit.");
				return;
				}

			if (idx < 0)
				{
				ExceptionRequest("Unit.Add: Cannot add unit cast '" + uc + "' at negative position " + idx.ToString() + " to '" + Id_.Name + "' unit.");
				return;
				}

			if (idx > Casts_.Length)
				{
				ExceptionRequest("Unit.Add: Cannot add unit cast '" + uc + "' at position " + idx.ToString() + " (maximum is " + Casts_.Length.ToString() + ") to '" + Id_.Name + "' unit.");
				return;
				}

			// create list with same units
			ArrayList al_Unit = new ArrayList(Casts_);

			// inserts unit at given position
			al_Unit.Insert(idx, uc);

			// redefines array unit
			Casts_ = al_Unit.ToArray(typeof(IUnitCast)) as IUnitCast[];

			// Keeps the same cast as standard. Inserting at or before it shifts it right: standard
			// 2 with an insert at 2 becomes standard 3. Inserting after it leaves the index alone.
			if (idx_std >= 0 && idx <= idx_std)
				idx_std++;

            // Handlers receive the inserted cast and the index it now has.
            if (UnitAdded_ != null)
                UnitAdded_(this, uc, idx);
			}

		void		        IUnitManager.Append(IUnitCast uc)
			{
			((IUnitManager) this).Add(uc, Casts_.Length);
			}

		void		        IUnitManager.Remove(IUnitCast uc)
			{
			// The cast is found by short name. A cast that is not present is ignored without any
			// report.
			int idx = IndexOf(uc);

			if (idx >= 0)
				((IUnitManager) this).Remove(idx);
			}

		void		        IUnitManager.Remove(int idx)
			{
			if (idx < 0)
				{
				ExceptionRequest("Unit.Remove: Cannot remove unit cast with negative position " + idx.ToString() + " from '" + Id_.Name + "' unit.");
				return;
				}

			if (idx >= Casts_.Length)
				{
				ExceptionRequest("Unit.Remove: Cannot remove unit cast at position " + idx.ToString() + " (maximum is " + (Casts_.Length - 1).ToString() + ") from '" + Id_.Name + "' unit.");
				return;
				}

			// get unit to remove
			IUnitCast ucRem = Casts_[idx];

			// create list with same units
			ArrayList al_Unit = new ArrayList(Casts_);

			// deletes unit at given position
			al_Unit.RemoveAt(idx);

			// redefines array unit
			Casts_ = al_Unit.ToArray(typeof(IUnitCast)) as IUnitCast[];

			// Casts after the removed one move left, and a standard among them moves with them.
			if (idx < idx_std)
				idx_std--;
			else if (idx == idx_std)
				{
				// When the standard itself is removed, its subscription is dropped and idx_std is
				// cleared, so the setter neither returns early nor unsubscribes a different cast.
				// The cast now at the same position, or the new last cast, becomes standard:
				// removing standard 4 of 5 casts selects index 3.
				ucRem.FormatChange -= eh_Standard_FormatChange;
				idx_std = -1;
				// With no casts left, idx_std stays -1, which ToString shows as N/A.
				if (Casts_.Length > 0)
					Standard = Casts_[Math.Min(idx, Casts_.Length - 1)];
				}

            // Handlers receive the removed cast and the index it had.
            if (UnitRemoved_ != null)
                UnitRemoved_(this, ucRem, idx);
			}

		event UnitEventHandler IUnitManager.UnitAdded
			{
			add { UnitAdded_ += value; }
			remove { UnitAdded_ -= value; }
			}

		event UnitEventHandler IUnitManager.UnitRemoved
			{
			add { UnitRemoved_ += value; }
			remove { UnitRemoved_ -= value; }
			}

		#endregion

		/// <summary>
		/// Forwards format changes of the standard cast, the only cast subscribed, as this unit's
		/// FormatChange. It stays silent while the unit's own Format setter runs, because that
		/// setter raises the event once itself.
		/// </summary>
		private void Standard_FormatChange(object sender, System.EventArgs args)
			{
			if (!FormatActive) // refining of infinite loop since otherwise this event could cause an infinite loop when user changes format
				{
				if (FormatChange != null)
					FormatChange(this, EventArgs.Empty);
				}
			}


		#region ICloneable Members

		public virtual object               Clone()
			{
			// The casts are shared with the clone, as described at the copy constructor.
			return new Unit(this);
			}

		#endregion

		#region IComparable Members

		/// <summary>
		/// Units are ordered by their Ids. A string is compared with the Id name, so a unit can be
		/// compared directly against a name. Any other object gives 1, which places this unit after
		/// it.
		/// </summary>
		public          int                 CompareTo(object obj)
			{
			Type objType = obj.GetType();

			if (typeof(IUnit).IsAssignableFrom(objType))
				return Id_.CompareTo((obj as IUnit).Id);

			if (typeof(string).IsAssignableFrom(objType))
				return Id_.Name.CompareTo(obj);

			return 1;
			}

		#endregion

		public override string              ToString()
			{
            // Diagnostic text with the Id name, the cast count, the standard's short name (or N/A)
            // and the SI cast's short and long names.
            string s = base.ToString() + "." + Id_.Name + "." + Casts_.Length.ToString() + " casts.Std=";

			if (idx_std < 0)
				s += "N/A";
			else
				s += Casts_[idx_std].ShortName;

			s += ".SI=" + Id_.SI.ShortName + "{" + Id_.SI.Name + "}";
			return s;
			}







        /// <summary>
        /// Defaults SuppressSimilarUnits to false, unlike the short FractionUnit overload, which
        /// defaults it to true.
        /// </summary>
        public static   IUnit           ProductUnit(IUnit Unit1, IUnit Unit2, bool OnlyStandardRelatedUnits, bool IgnoreSetoff)
	{
	return ProductUnit(Unit1, Unit2, OnlyStandardRelatedUnits, IgnoreSetoff, false);
	}

        public static   IUnit           ProductUnit(IUnit Unit1, IUnit Unit2, bool OnlyStandardRelatedUnits, bool IgnoreSetoff, bool SuppressSimilarUnits)
		{
		// The product's Id comes from UnitId.ProductId applied to the two unit Ids.
		IUnitId uid = UnitId.ProductId(Unit1.Id, Unit2.Id);

		return ProductUnit(uid, Unit1, Unit2, OnlyStandardRelatedUnits, IgnoreSetoff, SuppressSimilarUnits);
		}


		/// <summary>
		/// Adds uc unless it is linear and UnitLinearCast.CastsAreSimilar finds it similar to a
		/// linear cast already collected. Non-linear casts are always added. Each check scans the
		/// whole list, so filtering a full cross product costs comparisons that grow with its
		/// square.
		/// </summary>
		private static  void			ArrayList_Add_NonSimilarUnitCast(ArrayList al_Unit, IUnitCast uc)
			{
			if (uc is IUnitLinearCast)
				{
				IUnitLinearCast ult = uc as IUnitLinearCast;

				for (int j = 0; j < al_Unit.Count; j++)
					{
					if (al_Unit[j] is IUnitLinearCast)
						{
						if (UnitLinearCast.CastsAreSimilar(ult, al_Unit[j] as IUnitLinearCast))
							return;
						}
					}
				}

			al_Unit.Add(uc);
			}


        /// <summary>
        /// Collects the casts of a product unit. With OnlyStandardRelatedUnits, Unit1's standard is
        /// paired with each linear cast of Unit2, then each other linear cast of Unit1 is paired
        /// with Unit2's standard. The SI cast stands in when a standard is not linear. Otherwise
        /// every linear cast of Unit1 meets every linear cast of Unit2. For n and m linear casts,
        /// that is up to n·m products in full mode and about n + m in standard mode. Null products
        /// are skipped.
        /// </summary>
        public static   IUnit           ProductUnit(IUnitId Id, IUnit Unit1, IUnit Unit2, bool OnlyStandardRelatedUnits, bool IgnoreSetoff, bool SuppressSimilarUnits)
			{
			ArrayList al_Unit = new ArrayList();
			IUnitCast[] ucUnit1 = Unit1.Casts;
			IUnitCast[] ucUnit2 = Unit2.Casts;
            IUnitCast uc;

			if (OnlyStandardRelatedUnits)
				{
				IUnitLinearCast ult1 = Unit1.Standard as IUnitLinearCast;
				if (ult1 == null)
					ult1 = Unit1.Id.SI as IUnitLinearCast;

				IUnitLinearCast ult2 = Unit2.Standard as IUnitLinearCast;
				if (ult2 == null)
					ult2 = Unit2.Id.SI as IUnitLinearCast;
			
				if (ult1 != null)
					{
					for (int j = 0; j < ucUnit2.Length; j++)
						{
						if (ucUnit2[j] is IUnitLinearCast)
							{
							uc = UnitLinearCast.Product(Id, ult1, ucUnit2[j] as IUnitLinearCast, IgnoreSetoff);
							if (uc != null)
								{
								if (SuppressSimilarUnits)
									ArrayList_Add_NonSimilarUnitCast(al_Unit, uc);
								else
									al_Unit.Add(uc);
								}
							}
						}
					}

				if (ult2 != null)
					{
					for (int i = 0; i < ucUnit1.Length; i++)
						{
						// The reference comparison skips ult1 itself, so it is not paired with
						// Unit2's standard a second time.
						if (ult1 != ucUnit1[i])
							{
							if (ucUnit1[i] is IUnitLinearCast)
								{
								uc = UnitLinearCast.Product(Id, ucUnit1[i] as IUnitLinearCast, ult2, IgnoreSetoff);
								if (uc != null)
									{
									if (SuppressSimilarUnits)
										ArrayList_Add_NonSimilarUnitCast(al_Unit, uc);
									else
										al_Unit.Add(uc);
									}
								}
							}
						}
					}
				}
			else
				{
				for (int i = 0; i < ucUnit1.Length; i++)
					{
					if (ucUnit1[i] is IUnitLinearCast)
						{
						for (int j = 0; j < ucUnit2.Length; j++)
							{
							if (ucUnit2[j] is IUnitLinearCast)
								{
								uc = UnitLinearCast.Product(Id, ucUnit1[i] as IUnitLinearCast, ucUnit2[j] as IUnitLinearCast, IgnoreSetoff);
								if (uc != null)
									{
									if (SuppressSimilarUnits)
										ArrayList_Add_NonSimilarUnitCast(al_Unit, uc);
									else
										al_Unit.Add(uc);
									}
								}
							}
						}
					}
				}

			// The first collected cast becomes standard. An empty list makes the constructor fall
			// back to Id's SI cast.
			return new Unit(Id, al_Unit.ToArray(typeof(IUnitCast)) as IUnitCast[]);
			}


        /// <summary>
        /// Defaults SuppressSimilarUnits to true.
        /// </summary>
        public static   IUnit           FractionUnit(IUnit UnitNumerator, IUnit UnitDenominator, bool OnlyStandardRelatedUnits, bool IgnoreSetoff)
	{
	return FractionUnit(UnitNumerator, UnitDenominator, OnlyStandardRelatedUnits, IgnoreSetoff, true);
	}

        public static   IUnit           FractionUnit(IUnit UnitNumerator, IUnit UnitDenominator, bool OnlyStandardRelatedUnits, bool IgnoreSetoff, bool SuppressSimilarUnits)
			{
			// The fraction's Id comes from UnitId.FractionId applied to the numerator and
			// denominator Ids.
			IUnitId uid = UnitId.FractionId(UnitNumerator.Id, UnitDenominator.Id);

			return FractionUnit(uid, UnitNumerator, UnitDenominator, OnlyStandardRelatedUnits, IgnoreSetoff, SuppressSimilarUnits);
			}
        /// <summary>
        /// Uses the same pairing scheme as ProductUnit. The casts are passed with as, so a
        /// non-linear cast reaches UnitLinearCast.Fraction as null, and a standard that is not
        /// linear skips its loop. Only non-null fractions are kept.
        /// </summary>
        public static   IUnit           FractionUnit(IUnitId Id, IUnit UnitNumerator, IUnit UnitDenominator, bool OnlyStandardRelatedUnits, bool IgnoreSetoff, bool SuppressSimilarUnits)
			{
			ArrayList al_Unit = new ArrayList();
            IUnitCast[] ucNumerators = UnitNumerator.Casts;
            IUnitCast[] ucDenominators = UnitDenominator.Casts;
			IUnitCast uc;

			if (OnlyStandardRelatedUnits)
				{
				IUnitLinearCast ultNumerator = UnitNumerator.Standard as IUnitLinearCast;
				IUnitLinearCast ultDenominator = UnitDenominator.Standard as IUnitLinearCast;

				if (ultNumerator != null)
					{
					for (int j = 0; j < ucDenominators.Length; j++)
						{
						uc = UnitLinearCast.Fraction(Id, ultNumerator, ucDenominators[j] as IUnitLinearCast, IgnoreSetoff);
						if (uc != null)
							{
							if (SuppressSimilarUnits)
								ArrayList_Add_NonSimilarUnitCast(al_Unit, uc);
							else
								al_Unit.Add(uc);
							}
						}
					}

				if (ultDenominator != null)
					{
					for (int i = 0; i < ucNumerators.Length; i++)
						{
						if (ultNumerator != ucNumerators[i])
							{
							uc = UnitLinearCast.Fraction(Id, ucNumerators[i] as IUnitLinearCast, ultDenominator, IgnoreSetoff);
							if (uc != null)
								{
								if (SuppressSimilarUnits)
									ArrayList_Add_NonSimilarUnitCast(al_Unit, uc);
								else
									al_Unit.Add(uc);
								}
							}
						}
					}
				}
			else
				{
				for (int i = 0; i < ucNumerators.Length; i++)
					{
					for (int j = 0; j < ucDenominators.Length; j++)
						{
						uc = UnitLinearCast.Fraction(Id, ucNumerators[i] as IUnitLinearCast, ucDenominators[j] as IUnitLinearCast, IgnoreSetoff);
						if (uc != null)
							{
							if (SuppressSimilarUnits)
								ArrayList_Add_NonSimilarUnitCast(al_Unit, uc);
							else
								al_Unit.Add(uc);
							}
						}
					}
				}

			Unit Unit = new Unit(Id, al_Unit.ToArray(typeof(IUnitCast)) as IUnitCast[]);

			// The first cast whose short name is blank after trimming becomes standard. Otherwise
			// the first collected cast stays standard.
			int idx = Unit.Casts.IndexOfFirst(ucx => ucx.ShortName.Trim().Length == 0);
			if (idx >= 0)
				Unit.Standard = Unit[idx];

			return Unit;
			}


        /// <summary>
        /// Reciprocal unit: each denominator cast becomes a one-over cast, with no similarity
        /// filtering.
        /// </summary>
        public static   IUnit           FractionUnit(IUnit UnitDenominator, bool IgnoreSetoff)
			{
			IUnitId uid = UnitId.FractionId(UnitDenominator.Id);

			return FractionUnit(uid, UnitDenominator, IgnoreSetoff);
			}
        public static   IUnit           FractionUnit(IUnitId Id, IUnit UnitDenominator, bool IgnoreSetoff)
			{
			ArrayList al_Unit = new ArrayList();
            IUnitCast[] ucDenominators = UnitDenominator.Casts;
			IUnitCast uc;

			for (int j = 0; j < ucDenominators.Length; j++)
				{
				uc = UnitLinearCast.Fraction(Id, ucDenominators[j] as IUnitLinearCast, IgnoreSetoff);
				if (uc != null)
					al_Unit.Add(uc);
				}

			Unit Unit = new Unit(Id, al_Unit.ToArray(typeof(IUnitCast)) as IUnitCast[]);

			// The same blank-short-name rule as the two-unit FractionUnit chooses the standard.
			int idx = Unit.Casts.IndexOfFirst(ucx => ucx.ShortName.Trim().Length == 0);
			if (idx >= 0)
				Unit.Standard = Unit[idx];

			return Unit;
			}

        /// <summary>
        /// The Id comes from UnitId.UnitIdSquare. The casts are built by the overload below.
        /// </summary>
        public static   IUnit           UnitSquare(IUnit Unit, bool IgnoreSetoff)
            {
            IUnitId Id = UnitId.UnitIdSquare(Unit.Id);

            return UnitSquare(Id, Unit, IgnoreSetoff);
            }

        public static   IUnit           UnitSquare(IUnitId Id, IUnit Unit, bool IgnoreSetoff)
            {
            // Squares each cast with itself through UnitLinearCast.Product, mapped over the casts
            // by the Convert extension. The first result becomes standard.
            IUnitCast[] uc = Unit.Casts.Convert<IUnitCast, IUnitLinearCast>(ucx => UnitLinearCast.Product(Id, ucx as IUnitLinearCast, ucx as IUnitLinearCast, IgnoreSetoff));

            return new Unit(Id, uc);
            }

        public static   IUnit           UnitCubic(IUnit Unit, bool IgnoreSetoff)
            {
            IUnitId Id = UnitId.UnitIdCubic(Unit.Id);

            return UnitCubic(Id, Unit, IgnoreSetoff);
            }

        public static   IUnit           UnitCubic(IUnitId Id, IUnit Unit, bool IgnoreSetoff)
            {
            // Cube as the product of a cast's square with the same cast again, all under the cubic
            // Id.
            IUnitCast[] uc = Unit.Casts.Convert<IUnitCast, IUnitLinearCast>(ucx => UnitLinearCast.Product(Id, UnitLinearCast.Product(Id, ucx as IUnitLinearCast, ucx as IUnitLinearCast, IgnoreSetoff), ucx as IUnitLinearCast, IgnoreSetoff));

            return new Unit(Id, uc);
            }

        /// <summary>
        /// Prefixes a linear cast with a ScaleFactor entry found by name or short name.
        /// ScaleCast(P, "centi") gives "centi Poise" with short name "cP" and multiplier 100
        /// relative to P. The new cast keeps ulc's Id, so it belongs to the same quantity.
        /// </summary>
        public static   IUnitLinearCast ScaleCast(IUnitLinearCast ulc, string AnyNameScale)
            {
            IUnitLinearCast ulc_Scale = ScaleFactor[AnyNameScale] as IUnitLinearCast;

            return new UnitLinearCast(
		            ulc.Id,
		            ulc_Scale.Name + " " + ulc.Name,
		            ulc_Scale.ShortName + ulc.ShortName,
				    ulc_Scale.Multiplier,
				    ulc);
            }

        /// <summary>
        /// A null array gives an empty result. Null entries are skipped and duplicates are kept, in
        /// input order.
        /// </summary>
        public static   IUnitId[]       UnitIdsFromUnits(params IUnit[] Units)
            {
            if (Units == null)
                return new IUnitId[0];

            List<IUnitId> ids = new List<IUnitId>();

            for (int i = 0; i < Units.Length; i++)
                if (Units[i] != null)
                    ids.Add(Units[i].Id);

            return ids.ToArray();
            }

        /// <summary>
        /// Duplicates are found with ArrayList.Contains, which uses the Ids' Equals. The first
        /// occurrence is kept.
        /// </summary>
        public static   IUnitId[]       UnitIdsFromUnits_Unique(params IUnit[] Units)
            {
            if (Units == null)
                return new IUnitId[0];

            ArrayList al = new ArrayList();

            for (int i = 0; i < Units.Length; i++)
                if (Units[i] != null)
                    if (!al.Contains(Units[i].Id))
                        al.Add(Units[i].Id);

            return al.ToArray(typeof(IUnitId)) as IUnitId[];
            }

        /// <summary>
        /// Ids of the given casts, with null entries skipped.
        /// </summary>
        public static   IUnitId[]       UnitIdsFromUnits(params IUnitCast[] UnitCasts)
            {
            if (UnitCasts == null)
                return new IUnitId[0];

            List<IUnitId> uids = new List<IUnitId>();

            for (int i = 0; i < UnitCasts.Length; i++)
                if (UnitCasts[i] != null)
                    uids.Add(UnitCasts[i].Id);

            return uids.ToArray();
            }

        /// <summary>
        /// Each non-null unit contributes its current standard cast.
        /// </summary>
        public static   IUnitCast[]     UnitCastsFromUnits(params IUnit[] Units)
            {
            if (Units == null)
                return new IUnitCast[0];

            List<IUnitCast> ucs = new List<IUnitCast>();

            for (int i = 0; i < Units.Length; i++)
                if (Units[i] != null)
                    ucs.Add(Units[i].Standard);

            return ucs.ToArray();
            }


        /// <summary>
        /// Returns the first unit whose Id Guid equals Guid, or null.
        /// </summary>
        public static	IUnit				UnitFromGuid(Guid Guid, params IUnit[] Units)
			{
			for (int i = 0; i < Units.Length; i++)
				{
				if (Units[i].Id.Guid == Guid)
					{
					return Units[i];
					}
				}

			return null;
			}

		/// <summary>
		/// Returns the first unit whose Id name equals UnitIdName under string.CompareTo, or null.
		/// </summary>
		public static	IUnit				UnitFromIdName(string UnitIdName, params IUnit[] Units)
			{
			for (int i = 0; i < Units.Length; i++)
				{
				if (UnitIdName.CompareTo(Units[i].Id.Name) == 0)
					{
					return Units[i];
					}
				}

			return null;
			}
		

		}
	#endregion
	}
