/*
 * Maps each page view mode of the documentor control to a short label, a longer sentence, an icon
 * and a number of pages to show. Each switch handles the same six modes. Any other value falls
 * back to its enum name as text, to the empty predefined icon, or to a count of one. The page
 * count is combined with the document's own page count, which is first raised to at least 1.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{
	internal static class FlatnessSymmetryDocumentorWinCtrlExtensions
	{
		/// <summary>
		/// Gives the compact label, such as "2 pp" for Pg2; unknown values return the enum member's
		/// name.
		/// </summary>
		public static string DisplayName(this FlatnessSymmetryDocumentorWinCtrl.PageViewModes Pages)
		{
			switch (Pages)
			{
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Float:
					return "float";
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.All:
					return "all";
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg1:
					return "1 p";
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg2:
					return "2 pp";
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg3:
					return "3 pp";
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg4:
					return "4 pp";
				default:
					return Pages.ToString();
			}
		}

		public static string Description(this FlatnessSymmetryDocumentorWinCtrl.PageViewModes Pages)
		{
			switch (Pages)
			{
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Float:
					return "Adaptive number of shown pages.";
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.All:
					return "All report pages will be shown.";
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg1:
					return "Only 1 page is shown per overview panel.";
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg2:
					// Pg2 to Pg4 share one template and only the "$" placeholder changes, so Pg3
					// yields "Not more than 3 pages are shown in the overview panel".
					return "Not more than $ pages are shown in the overview panel".Replace("$", "2");
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg3:
					return "Not more than $ pages are shown in the overview panel".Replace("$", "3");
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg4:
					return "Not more than $ pages are shown in the overview panel".Replace("$", "4");
				default:
					return Pages.ToString();
			}
		}

		/// <summary>
		/// Unknown modes return Icons.PreDef.Empty rather than null.
		/// </summary>
		public static Icon ToIcon(this FlatnessSymmetryDocumentorWinCtrl.PageViewModes Pages)
		{
			switch (Pages)
			{
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Float:
					return Icons.PreDef.PagesFloat;
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.All:
					return Icons.PreDef.PagesAll;
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg1:
					return Icons.PreDef.Pages1;
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg2:
					return Icons.PreDef.Pages2;
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg3:
					return Icons.PreDef.Pages3;
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg4:
					return Icons.PreDef.Pages4;
				default:
					return Icons.PreDef.Empty;
			}
		}

		public static int ToNumberOfViewedPages(this FlatnessSymmetryDocumentorWinCtrl.PageViewModes Pages, int NumberOfDocumentPages)
		{
			// A zero or negative document page count is raised to 1, so an empty document still
			// yields a count of at least one.
			NumberOfDocumentPages = Math.Max(NumberOfDocumentPages, 1);
			int N = 1;
			switch (Pages)
			{
				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Float:
					// In this count Float gives the same single page as Pg1.
					N = 1;
					break;

				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.All:
					// Int32.MaxValue puts no fixed limit on All, leaving the document page count
					// passed to Min as the only bound.
					N = Int32.MaxValue;
					break;

				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg1:
					N = 1;
					break;

				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg2:
					N = 2;
					break;

				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg3:
					N = 3;
					break;

				case FlatnessSymmetryDocumentorWinCtrl.PageViewModes.Pg4:
					N = 4;
					// A mode without a case keeps the initial N of 1.
					break;
			}
			return N.Min(NumberOfDocumentPages);
		}
	}

}
