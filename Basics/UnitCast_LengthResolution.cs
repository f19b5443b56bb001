namespace Basics {

    /// <summary>
    /// Shows a resolution (SI: dots per inch) as the pitch of one dot in a length cast, for example
    /// 100 dpi as 0.254 mm/dot.
    /// </summary>
    public class UnitCast_LengthResolution : UnitCast {

        /// <summary>
        /// Length of one inch in metres.
        /// </summary>
        private const double Inch_m = 0.0254;

        private IUnitCast LengthCast_;

        protected UnitCast_LengthResolution() {
        }

        public UnitCast_LengthResolution(IUnitCast LengthCast)
            : base(UnitId.Resolution, LengthCast.Name + " per dot", LengthCast.ShortName + "/dot") {
            LengthCast_ = LengthCast;
        }

        public override double FromSI(double SI) {
            return LengthCast_.FromSI(Inch_m / SI);
        }

        public override double ToSI(double Value) {
            return Inch_m / LengthCast_.ToSI(Value);
        }

        #region IRecurSerializable Members

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            base.GetObjectData(prefix + "b", info, context);
            info.AddValue(prefix + "_0", LengthCast_);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            base.SetObjectData(prefix + "b", info, context);
            LengthCast_ = info.GetValue(prefix + "_0", typeof(IUnitCast)) as IUnitCast;
        }

        #endregion
    }
}
