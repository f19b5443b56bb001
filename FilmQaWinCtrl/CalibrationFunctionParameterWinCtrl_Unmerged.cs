using System.Windows.Forms;
using System.ComponentModel;
using Basics;
using BasicsWinCtrl;
using Resources;
using Numerics;

namespace FilmQaWinCtrl {
	public partial class CalibrationFunctionParameterWinCtrl : BaseControl, IRecurSerializable, ICalibrationFunctionRef {

		/// <summary>
		/// This event handler event is occured when a context menu is opened.
		/// </summary>
		public CancelEventHandler ContextMenuStrip_Opening;
	} // class CalibrationFunctionParameterWinCtrl
} // namespace
