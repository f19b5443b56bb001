/*
 * Turns the control's display modes and statistics grid modes into user-facing labels, a
 * panel-layout icon, and flags saying whether a display mode includes a profile, analysis or
 * statistics part. Each mapping is a plain switch over the enum. Values not listed fall back to
 * the enum member name, the empty icon, or false. Callers can test each part on its own:
 * ProfileAnalysisStatistics, for example, returns true from all three Contains methods.
 */
using System.Drawing;

namespace FilmQaWinCtrl {
    public static class PicketFenceLeafAnalysisDataWinCtrlExtensions {
        // provide extension methods

        public static string DisplayName(this PicketFenceLeafAnalysisDataWinCtrl.DisplayModes mode) {
            switch (mode) {
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.Analysis:
                    return "analysis only";
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileAnalysis:
                    return "profile and analysis";
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileStatistics:
                    return "profile and statistics";
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileAnalysisStatistics:
                    return "profile, analysis and statistics";
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.AnalysisStatistics:
                    return "analysis and statistics";
                default:
                    return mode.ToString();
            }
        }

        /// <summary>
        /// Picks an icon for the panel arrangement. Analysis alone gets a blank panel. The two
        /// profile-plus-one modes share the vertical split. The three-part mode gets a vertical
        /// split with a lower horizontal one, and analysis with statistics gets a horizontal split.
        /// Anything else gets the empty icon.
        /// </summary>
        public static Icon ToIcon(this PicketFenceLeafAnalysisDataWinCtrl.DisplayModes mode) {
            switch (mode) {
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.Analysis:
                    return Resources.Icons.PreDef.PanelBlank;
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileAnalysis:
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileStatistics:
                    return Resources.Icons.PreDef.PanelOrientationVertical;
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileAnalysisStatistics:
                    return Resources.Icons.PreDef.PanelOrientationVerticalLowerHorizontal;
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.AnalysisStatistics:
                    return Resources.Icons.PreDef.PanelOrientationHorizontal;
                default:
                    return Resources.Icons.PreDef.Empty;
            }
        }

        /// <summary>
        /// Returns true for the four modes whose label includes analysis. ProfileStatistics and any
        /// unlisted value fall out of the switch and return false.
        /// </summary>
        public static bool ContainsAnalyis(this PicketFenceLeafAnalysisDataWinCtrl.DisplayModes mode) {
            switch (mode) {
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.Analysis:
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileAnalysis:
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileAnalysisStatistics:
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.AnalysisStatistics:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true for the three modes whose label includes statistics; Analysis and
        /// ProfileAnalysis return false.
        /// </summary>
        public static bool ContainsStatistics(this PicketFenceLeafAnalysisDataWinCtrl.DisplayModes mode) {
            switch (mode) {
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileStatistics:
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileAnalysisStatistics:
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.AnalysisStatistics:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true for the three modes whose label includes a profile; Analysis and
        /// AnalysisStatistics return false.
        /// </summary>
        public static bool ContainsProfile(this PicketFenceLeafAnalysisDataWinCtrl.DisplayModes mode) {
            switch (mode) {
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileAnalysis:
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileStatistics:
                case PicketFenceLeafAnalysisDataWinCtrl.DisplayModes.ProfileAnalysisStatistics:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gives a label for the statistics grid content; any value without a case falls back to
        /// its enum member name.
        /// </summary>
        public static string DisplayName (this PicketFenceLeafAnalysisDataWinCtrl.StatisticsGridModes mode) {
            switch (mode) {
                case PicketFenceLeafAnalysisDataWinCtrl.StatisticsGridModes.Values:
                    return "leaf opening values";
                case PicketFenceLeafAnalysisDataWinCtrl.StatisticsGridModes.MinMaxAveBias:
                    return "extrema, average and bias of leaf openings";
                case PicketFenceLeafAnalysisDataWinCtrl.StatisticsGridModes.ThresholdPassingRates:
                    return "threshold passing rates";
                default:
                    return mode.ToString();
            }
        }
    }
}
