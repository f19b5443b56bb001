/*
 * Reuses the inherited DosePlanReaderEclipse behavior unchanged, presenting it under the Oncentra
 * name, icon and dcm extension.
 */
using System.ComponentModel;
using BasicsWinCtrl;
using Basics;

namespace FilmQaWinCtrl
{
	[DisplayName("Oncentra")]
	[FileExtension("dcm")]
	[DisplayIcon("NucletronOncentra")]
	[Description("Nucletron Oncentra dicom file format.")]
	public class DosePlanReaderOncentra : DosePlanReaderEclipse, IDosePlanFloatReader
	{
	} // class DosePlanReaderOncentra : DosePlanReaderEclipse
} // namespace FilmQaWinCtrl
