using System;

namespace FilmQaWinCtrl {
	/// <summary>
	/// CalibrationFunction exclude attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class CalibrationFunctionExcludeAttribute : Attribute {
		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		public CalibrationFunctionExcludeAttribute() {
		}
	} // class CalibrationFunctionExcludeAttribute
} // namespace
