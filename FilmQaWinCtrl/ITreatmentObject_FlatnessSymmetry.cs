/*
 * Declares no members of its own; it only joins the treatment object, image array, serialization,
 * cloning, change and flatness symmetry data interfaces.
 */
using System;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	[DisplayNameInterfaceAttribute("Flatness and symmetry")]
	[System.ComponentModel.Description(
		"Flatness and symmetry analysis of the images, one analysis data set per image.")]
	public interface ITreatmentObject_FlatnessSymmetry : ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable,
		IFlatnessSymmetryDataArrayRef
	{
	}
}
