/*
 * Turns statistics items of the calibration quality table into readable text, either a full label
 * or an abbreviation. The two extension methods switch over the same four items, and any other
 * value falls back to the enum's own name.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
	public static class CalibrationQualityTableWinCtrlExtensions
	{
		/// <summary>
		/// Full lowercase label, so StandardDeviation gives "standard deviation".
		/// </summary>
		public static string DisplayName(this CalibrationQualityTableWinCtrl.StatisticsItems item)
		{
			switch (item)
			{
				case CalibrationQualityTableWinCtrl.StatisticsItems.Average:
					return "average";

				case CalibrationQualityTableWinCtrl.StatisticsItems.StandardDeviation:
					return "standard deviation";

				case CalibrationQualityTableWinCtrl.StatisticsItems.Maximum:
					return "maximum";

				case CalibrationQualityTableWinCtrl.StatisticsItems.Minimum:
					return "minimum";

				// An item without a case shows its member name, or its number if the value is
				// undefined.
				default:
					return item.ToString();
			}
		}

		/// <summary>
		/// Abbreviated label, so Average gives "ave".
		/// </summary>
		public static string DisplayShortName(this CalibrationQualityTableWinCtrl.StatisticsItems item)
		{
			switch (item)
			{
				case CalibrationQualityTableWinCtrl.StatisticsItems.Average:
					return "ave";

				case CalibrationQualityTableWinCtrl.StatisticsItems.StandardDeviation:
					return "std dev";

				case CalibrationQualityTableWinCtrl.StatisticsItems.Maximum:
					return "max";

				case CalibrationQualityTableWinCtrl.StatisticsItems.Minimum:
					return "min";

				default:
					// Same fallback as DisplayName, so both methods agree on unknown items.
					return item.ToString();
			}
		}
	}
}
