/*
 * Extends the base leaf-analysis parameters with a statistics grid mode, two offset ranges and a
 * low offset bias. The copy constructor backs Clone. GetObjectData and SetObjectData store these
 * fields under numbered keys built from a prefix, and a stored class version lets older data be
 * read back.
 */
using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl {
    // parameter, parameter items

    public class PicketFenceLeafAnalysisDataWinCtrlParameter : PicketFenceLeafAnalysisDataParameter {
        /// <summary>
        /// Written under key "_0"; SetObjectData compares the stored value against 1 to choose how
        /// key 12 is read.
        /// </summary>
        private const int ClassVersion = 1;

        public PicketFenceLeafAnalysisDataWinCtrl.StatisticsGridModes StatisticsGridMode;

        public IRangeScalar OffsetRange_pix;
        public IRangeScalar OffsetRangeWidth_pix;
        public double OffsetRangeBiasLow_pix;

        public PicketFenceLeafAnalysisDataWinCtrlParameter() : base() { }
        /// <summary>
        /// Assigns the range references directly rather than building new range objects.
        /// </summary>
        public PicketFenceLeafAnalysisDataWinCtrlParameter(PicketFenceLeafAnalysisDataWinCtrlParameter From) : base(From) {
            StatisticsGridMode = From.StatisticsGridMode;
            OffsetRange_pix = From.OffsetRange_pix;
            OffsetRangeWidth_pix = From.OffsetRangeWidth_pix;
            OffsetRangeBiasLow_pix = From.OffsetRangeBiasLow_pix;
        }

        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            // Keys are prefix plus "_" plus a number. With prefix "P", the version goes under
            // "P_0", base data is written with "P_1" as its prefix, and own fields use "P_10" to
            // "P_13".
            prefix += "_";

            info.AddValue(prefix + 0.ToString(), ClassVersion);

            base.GetObjectData(prefix + 1.ToString(), info, context);

            info.AddValue(prefix + 10.ToString(), (int)StatisticsGridMode);
            info.AddValue(prefix + 11.ToString(), OffsetRange_pix);
            info.AddValue(prefix + 12.ToString(), OffsetRangeWidth_pix);
            info.AddValue(prefix + 13.ToString(), OffsetRangeBiasLow_pix);
        }

        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";

            int classVersion = info.GetInt32(prefix + 0.ToString());

            base.SetObjectData(prefix + 1.ToString(), info, context);

            StatisticsGridMode = (PicketFenceLeafAnalysisDataWinCtrl.StatisticsGridModes)info.GetInt32(prefix + 10.ToString());
            OffsetRange_pix = info.GetValue<IRangeScalar>(prefix + 11.ToString());
            // Data with class version below 1 held a single double under key 12; it becomes a
            // range from 0.0 to that value, so a stored 5.0 reads as 0.0 to 5.0.
            OffsetRangeWidth_pix = (classVersion < 1) ? new RangeScalar(0.0, info.GetDouble(prefix + 12.ToString())) : info.GetValue<IRangeScalar>(prefix + 12.ToString());
            OffsetRangeBiasLow_pix = info.GetDouble(prefix + 13.ToString());
        }

        public override object Clone() { return new PicketFenceLeafAnalysisDataWinCtrlParameter(this); }
    }

    /// <summary>
    /// Adds no members; it binds the generic UserInterfaceItem to this parameter type.
    /// </summary>
    public class PicketFenceLeafAnalysisDataWinCtrlParameterUserInterfaceItem : UserInterfaceItem<PicketFenceLeafAnalysisDataWinCtrlParameter> {
    }
}
