/*
 * Names the control's serialization keys: GetObjectData and SetObjectData add each member's
 * ToString() to the prefix, so renaming a member changes the saved keys.
 */
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl {
	public partial class CalibrationFunctionParameterWinCtrl : BaseControl, IRecurSerializable, ICalibrationFunctionRef {
		/// <summary>
		/// Position counter.
		/// </summary>
		private enum Pos {
			/// <summary>
			/// SetObjectData reads this version first to choose how to read the rest.
			/// </summary>
			ClassVersion,
			pog_ParamR,
			pog_ParamG,
			pog_ParamB,
			bt_ShownParameters,
			CalibrationFunction_,
			ShowInvers_,
			ShownColorChannels_,
		} // Pos
	} // class CalibrationFunctionParameterWinCtrl
} // namespace
