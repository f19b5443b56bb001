/*
 * Maps each page view mode of the comparison documentor to what the control shows for it: a short
 * text label, an icon from the predefined icon set, and a number of pages to show for a document
 * of a given length. The three methods are independent and share no state, so they can be called
 * in any order. Each switches over the same six named modes.
 */
using Basics;
using FilmQaWinCtrl;

namespace FilmQaWinCtrl {
    internal static class DoseToPlanComparisonDocumentorWinCtrlExtensions
    {
        /// <summary>
        /// Named modes get fixed labels: "1 p" for one page and "pp" for two to four pages.
        /// </summary>
        public static string DisplayName(this DoseToPlanComparisonDocumentorWinCtrl.PageViewModes Pages)
        {
            switch (Pages)
            {
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Float:
                    return "float";
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.All:
                    return "all";
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg1:
                    return "1 p";
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg2:
                    return "2 pp";
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg3:
                    return "3 pp";
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg4:
                    return "4 pp";
                // A value outside the six named modes falls back to the enum's own name, so the
                // label is never empty.
                default:
                    return Pages.ToString();
            }
        }

        public static System.Drawing.Icon ToIcon(this DoseToPlanComparisonDocumentorWinCtrl.PageViewModes Pages)
        {
            switch (Pages)
            {
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Float:
                    return Resources.Icons.PreDef.PagesFloat;
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.All:
                    return Resources.Icons.PreDef.PagesAll;
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg1:
                    return Resources.Icons.PreDef.Pages1;
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg2:
                    return Resources.Icons.PreDef.Pages2;
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg3:
                    return Resources.Icons.PreDef.Pages3;
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg4:
                    return Resources.Icons.PreDef.Pages4;
                // An unlisted mode gets the empty predefined icon instead of an exception.
                default:
                    return Resources.Icons.PreDef.Empty;
            }
        }

        /// <summary>
        /// Float and Pg1 both give 1, Pg2 to Pg4 give their own count, and All gives int.MaxValue.
        /// The chosen number is then passed through Min with the document page count.
        /// </summary>
        public static int ToNumberOfViewedPages(this DoseToPlanComparisonDocumentorWinCtrl.PageViewModes pages, int numberOfDocumentPages)
        {
            // The page count is passed through Max(1) before it is used as the cap for the chosen
            // number.
            numberOfDocumentPages = numberOfDocumentPages.Max(1);
            // Starts at 1 so a mode with no case below still yields one page.
            int i = 1;
            switch (pages)
            {
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Float:
                    i = 1;
                    break;
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.All:
                    // int.MaxValue has no fixed limit, so for All the Min call against the
                    // document page count sets the result.
                    i = int.MaxValue;
                    break;
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg1:
                    i = 1;
                    break;
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg2:
                    i = 2;
                    break;
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg3:
                    i = 3;
                    break;
                case DoseToPlanComparisonDocumentorWinCtrl.PageViewModes.Pg4:
                    i = 4;
                    break;
            }
            return i.Min(numberOfDocumentPages);
        }
    }
}
