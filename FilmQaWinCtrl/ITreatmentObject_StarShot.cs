/*
 * Declares no members of its own, only joining the treatment object, image, serialization,
 * cloning, change and star shot data interfaces.
 */
using System;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	[DisplayNameInterfaceAttribute("Star shot")]
	[System.ComponentModel.Description(
		"Star shot analysis of the images, one analysis data set per image.")]
	public interface ITreatmentObject_StarShot : ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable,
		IStarShotDataArrayRef
	{
	}
}
