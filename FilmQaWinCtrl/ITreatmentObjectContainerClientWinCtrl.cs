using System;

namespace FilmQaWinCtrl
{
	/// <summary>
	/// A tool panel that the <see cref="TreatmentObjectContainerWinCtrl"/> shows beside the case
	/// tree: the container hands it the current case through <see cref="ITreatmentCaseRef.TreatmentCase"/>
	/// and takes it away again (null) before the next panel is shown.
	/// </summary>
	public interface ITreatmentObjectContainerClientWinCtrl : ITreatmentCaseRef
	{
	}
}
