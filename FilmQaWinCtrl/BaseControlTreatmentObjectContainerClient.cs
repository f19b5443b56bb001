using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
	{
	/// <summary>
	/// Implements user control holding a reference to TreatmentCase.
	/// </summary>
	public class BaseControlTreatmentObjectContainerClient :
		BaseControlTreatmentCaseRef , ITreatmentObjectContainerClientWinCtrl
		{
		}
	}
