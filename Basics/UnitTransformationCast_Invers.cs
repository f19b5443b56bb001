/*
 * Converts between an SI value and its reciprocal scaled by a factor, for example 1000/K on
 * temperature. The same formula serves both directions, and the factor is kept through the
 * recursive serialization.
 */
namespace Basics {

    /// <summary>
    /// Inverse cast: value = Factor / SI, for example 1000/K on temperature.
    /// </summary>
    public class UnitTransformationCast_Invers : UnitCast {

        private double Factor_ = 1.0;

        protected UnitTransformationCast_Invers() {
        }

        /// <summary>
        /// Name and short name print the factor with the invariant culture, so Factor 1000 on a
        /// cast with short name K gives "1000/K" whatever the locale.
        /// </summary>
        public UnitTransformationCast_Invers(IUnitCast SI, double Factor)
            : base(SI.Id, Factor.ToString(System.Globalization.CultureInfo.InvariantCulture) + " per " + SI.Name, Factor.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + SI.ShortName) {
            Factor_ = Factor;
        }

        public override double FromSI(double SI) {
            return Factor_ / SI;
        }

        public override double ToSI(double Value) {
            // The formula is its own inverse: 1000 / (1000 / 250) = 250.
            return Factor_ / Value;
        }

        #region IRecurSerializable Members

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            base.GetObjectData(prefix + "b", info, context);
            info.AddValue(prefix + "_0", Factor_);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            base.SetObjectData(prefix + "b", info, context);
            Factor_ = info.GetDouble(prefix + "_0");
        }

        #endregion
    }
}
