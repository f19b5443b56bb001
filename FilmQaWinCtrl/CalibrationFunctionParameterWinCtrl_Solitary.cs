using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Resources;
using Numerics;

namespace FilmQaWinCtrl {
	public partial class CalibrationFunctionParameterWinCtrl : BaseControl, IRecurSerializable, ICalibrationFunctionRef {

		/// <summary>
		/// Flag if inverse parameters are shown; initial value guarantees standard values for deserialization.
		/// </summary>
		private bool ShowInvers_ = false;

		/// <summary>
		/// Shown color channels; initial value guarantees standard values for deserialization.
		/// </summary>
		private ColorsRGB ShownColorChannels_ = ColorsRGB.RGB;

		/// <summary>
		/// Subordinated calibration function object.
		/// </summary>
		private CalibrationFunction CalibrationFunction_;
	} // class CalibrationFunctionParameterWinCtrl
} // namespace
