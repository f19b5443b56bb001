using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Resources;
using Numerics;

namespace FilmQaWinCtrl {
	public partial class CalibrationFunctionParameterWinCtrl : BaseControl, IRecurSerializable, ICalibrationFunctionRef {

		/// <summary>
		/// Parameter grid view for red parameters or for the function calibration dose -> red.
		/// </summary>
		private ParameterizedObjectGridWinCtrl pog_ParamR;

		/// <summary>
		/// Parameter grid view for green parameters or for the function calibration dose -> green.
		/// </summary>
		private ParameterizedObjectGridWinCtrl pog_ParamG;

		/// <summary>
		/// Parameter grid view for blue parameters or for the function calibration dose -> blue.
		/// </summary>
		private ParameterizedObjectGridWinCtrl pog_ParamB;

		/// <summary>
		/// Button to select the shown parameters.
		/// </summary>
		private ButtonWinCtrl bt_ShownParameters;
	} // class CalibrationFunctionParameterWinCtrl
} // namespace
