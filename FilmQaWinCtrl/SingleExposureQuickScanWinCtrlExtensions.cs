/*
 * Maps each SingleExposureQuickScanWinCtrl display mode to a menu text and a predefined icon, one
 * switch per mapping. Both switches cover the same six modes: Contour, Histogram, IsoMap and their
 * three pairwise combinations. Any other value shows its enum name and the Empty icon.
 */
using Basics;

namespace FilmQaWinCtrl
{
  public static class SingleExposureQuickScanWinCtrlExtensions
  {
    public static string DisplayName(this SingleExposureQuickScanWinCtrl.DisplayModes mode)
    {
      switch (mode)
      {
        case SingleExposureQuickScanWinCtrl.DisplayModes.Contour:
          return "Iso-line chart only";
        case SingleExposureQuickScanWinCtrl.DisplayModes.Histogram:
          return "Histogram only";
        case SingleExposureQuickScanWinCtrl.DisplayModes.IsoMap:
          return "Iso-map only";
        case SingleExposureQuickScanWinCtrl.DisplayModes.HistogramAndContour:
          return "Iso-line chart and histogram";
        case SingleExposureQuickScanWinCtrl.DisplayModes.HistogramAndIsoMap:
          return "Iso-map and histogram";
        case SingleExposureQuickScanWinCtrl.DisplayModes.ContourAndIsoMap:
          return "Iso-map and iso-line chart";
        default:
          return mode.ToString();
      }
    }

    /// <summary>
    /// Combined modes get combined icons; HistogramAndContour, for example, gets IsoLinesAndStat,
    /// which matches the IsoLines icon of Contour and the statistics icon of Histogram.
    /// </summary>
    public static System.Drawing.Icon ToIcon(this SingleExposureQuickScanWinCtrl.DisplayModes mode)
    {
      switch (mode)
      {
        case SingleExposureQuickScanWinCtrl.DisplayModes.Contour:
          return Resources.Icons.PreDef.IsoLines;
        case SingleExposureQuickScanWinCtrl.DisplayModes.Histogram:
          return Resources.Icons.PreDef.StatisticsRed;
        case SingleExposureQuickScanWinCtrl.DisplayModes.IsoMap:
          return Resources.Icons.PreDef.IsoMap;
        case SingleExposureQuickScanWinCtrl.DisplayModes.HistogramAndContour:
          return Resources.Icons.PreDef.IsoLinesAndStat;
        case SingleExposureQuickScanWinCtrl.DisplayModes.HistogramAndIsoMap:
          return Resources.Icons.PreDef.IsoMapAndStat;
        case SingleExposureQuickScanWinCtrl.DisplayModes.ContourAndIsoMap:
          return Resources.Icons.PreDef.IsoLinesAndIsoMap;
        default:
          return Resources.Icons.PreDef.Empty;
      }
    }
  }
}
