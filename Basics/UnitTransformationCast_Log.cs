/*
 * Shows a quantity as a scaled decadic logarithm of its SI value relative to a reference, and
 * back. Factor and reference are kept through the recursive serialization.
 */
namespace Basics {
    using System;

    /// <summary>
    /// Decadic logarithmic cast: value = Factor * log10(SI / Reference). For example, optical density
    /// is Factor -1 and Reference 1 on the relative color value.
    /// </summary>
    public class UnitTransformationCast_Log : UnitCast {

        private double Factor_ = 1.0;
        private double Reference_ = 1.0;

        protected UnitTransformationCast_Log() {
        }

        /// <summary>
        /// Plain log10 with factor and reference 1; the short name falls back to "log" when the SI
        /// cast has none.
        /// </summary>
        public UnitTransformationCast_Log(IUnitCast SI)
            : this("decadic logarithm", SI.ShortName.Length == 0 ? "log" : "log(" + SI.ShortName + ")", 1.0, 1.0, SI) {
        }

        public UnitTransformationCast_Log(string Name, string ShortName, double Factor, double Reference, IUnitCast SI)
            : base(SI.Id, Name, ShortName) {
            Factor_ = Factor;
            Reference_ = Reference;
        }

        public override double FromSI(double SI) {
            // With factor -1 and reference 1, SI 0.1 gives -1 * log10(0.1) = 1.
            return Factor_ * Math.Log10(SI / Reference_);
        }

        public override double ToSI(double Value) {
            // Undoes FromSI: value 1 with factor -1 gives 1 * 10^(1 / -1) = 0.1.
            return Reference_ * Math.Pow(10.0, Value / Factor_);
        }

        #region IRecurSerializable Members

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            base.GetObjectData(prefix + "b", info, context);
            // Own values go under the prefix plus "_0" and "_1", apart from the base's "b" keys;
            // SetObjectData reads the same keys.
            prefix += "_";
            info.AddValue(prefix + "0", Factor_);
            info.AddValue(prefix + "1", Reference_);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            base.SetObjectData(prefix + "b", info, context);
            prefix += "_";
            Factor_ = info.GetDouble(prefix + "0");
            Reference_ = info.GetDouble(prefix + "1");
        }

        #endregion
    }
}
