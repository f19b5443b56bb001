using System.Drawing;
using static Resources.Icons;

namespace FilmQaWinCtrl {
	/// <summary>
	/// Extensions for CalibrationFunctionWinCtrl.FunctionTypes.
	/// </summary>
	public static class CalibrationFunctionWinCtrlExtensions {

		/// <summary>
		/// Get display name of the function type.
		/// </summary>
		/// <param name="type">Function type.</param>
		/// <returns>name of the function type</returns>
		public static string DisplayName(this CalibrationFunctionWinCtrl.FunctionTypes type) {
			// Types not listed fall back to the enum name, so a new type still shows a name
			// without an entry here.
			switch (type) {
				case CalibrationFunctionWinCtrl.FunctionTypes.F:
					return "Calibration function";
				case CalibrationFunctionWinCtrl.FunctionTypes.dF:
					return "First derivative";
				case CalibrationFunctionWinCtrl.FunctionTypes.d2F:
					return "Second derivative";
				case CalibrationFunctionWinCtrl.FunctionTypes.d3F:
					return "Third derivative";
				default:
					return type.ToString();
			}
		} // DisplayName(CalibrationFunctionWinCtrl.FunctionTypes)

		/// <summary>
		/// Get description of the function type.
		/// </summary>
		/// <param name="type">Function type.</param>
		/// <returns>description of the function type</returns>
		public static string Description(this CalibrationFunctionWinCtrl.FunctionTypes type) {
			// Types not listed get an empty description rather than the enum name.
			switch (type) {
				case CalibrationFunctionWinCtrl.FunctionTypes.F:
					return "Calibration function as dose vs color or color vs dose dependence.";
				case CalibrationFunctionWinCtrl.FunctionTypes.dF:
					return "First derivative of the calibration function with respect to dose or color.";
				case CalibrationFunctionWinCtrl.FunctionTypes.d2F:
					return "Second derivative of the calibration function with respect to dose or color.";
				case CalibrationFunctionWinCtrl.FunctionTypes.d3F:
					return "Third derivative of the calibration function with respect to dose or color.";
				default:
					return string.Empty;
			}
		} // Description(CalibrationFunctionWinCtrl.FunctionTypes)

		/// <summary>
		/// Get the associated icon of the function type.
		/// </summary>
		/// <param name="type">Function type.</param>
		/// <returns>associated icon of the function type</returns>
		public static Icon ToIcon(this CalibrationFunctionWinCtrl.FunctionTypes type) {
			// The third derivative uses the generic n-th derivative icon; types not listed get the
			// empty icon.
			switch (type) {
				case CalibrationFunctionWinCtrl.FunctionTypes.F:
					return PreDef.FunctionF;
				case CalibrationFunctionWinCtrl.FunctionTypes.dF:
					return PreDef.FunctionDerivative1;
				case CalibrationFunctionWinCtrl.FunctionTypes.d2F:
					return PreDef.FunctionDerivative2;
				case CalibrationFunctionWinCtrl.FunctionTypes.d3F:
					return PreDef.FunctionDerivativeN;
				default:
					return PreDef.Empty;
			}
		} // ToIcon(CalibrationFunctionWinCtrl.FunctionTypes)
	} // class CalibrationFunctionWinCtrlExtensions
} // namespace
