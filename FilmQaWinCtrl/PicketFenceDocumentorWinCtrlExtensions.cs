/*
 * Maps each page view mode of the documentor control to a short label, a longer description, an
 * icon from the predefined icon set and a number of pages to view. Each mapping is a switch over
 * the six named modes with its own fallback for any other value. The two text mappings fall back
 * to the enum's ToString, and the icon mapping falls back to the empty icon. The page count
 * mapping combines the mode's own limit with the document's page count through the Basics Max and
 * Min helpers.
 */
using Basics;
using System;

namespace FilmQaWinCtrl {
    internal static class PicketFenceDocumentorWinCtrlExtensions {

        /// <summary>
        /// Gives a compact label: "1 p" for a single page and "N pp" for two to four pages.
        /// </summary>
        public static string DisplayName(this PicketFenceDocumentorWinCtrl.PageViewModes Pages) {
            switch (Pages) {
                case PicketFenceDocumentorWinCtrl.PageViewModes.Float:
                    return "float";

                case PicketFenceDocumentorWinCtrl.PageViewModes.All:
                    return "all";

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg1:
                    return "1 p";

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg2:
                    return "2 pp";

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg3:
                    return "3 pp";

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg4:
                    return "4 pp";
            }
            // Values outside the six cases, such as an undefined cast integer, fall through to the
            // enum's ToString, so a label is always returned.
            return Pages.ToString();
        }

        public static string Description(this PicketFenceDocumentorWinCtrl.PageViewModes Pages) {
            switch (Pages) {
                case PicketFenceDocumentorWinCtrl.PageViewModes.Float:
                    return "Adaptive number of shown pages.";

                case PicketFenceDocumentorWinCtrl.PageViewModes.All:
                    return "All report pages will be shown.";

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg1:
                    return "Only 1 page is shown per overview panel.";

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg2:
                    // The three multi-page descriptions share one template whose "$" is replaced
                    // by the count, so Pg3 yields "Not more than 3 pages are shown in the overview
                    // panel".
                    return "Not more than $ pages are shown in the overview panel".Replace("$", "2");

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg3:
                    return "Not more than $ pages are shown in the overview panel".Replace("$", "3");

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg4:
                    return "Not more than $ pages are shown in the overview panel".Replace("$", "4");
            }
            return Pages.ToString();
        }

        public static System.Drawing.Icon ToIcon(this PicketFenceDocumentorWinCtrl.PageViewModes Pages) {
            switch (Pages) {
                case PicketFenceDocumentorWinCtrl.PageViewModes.Float:
                    return Resources.Icons.PreDef.PagesFloat;

                case PicketFenceDocumentorWinCtrl.PageViewModes.All:
                    return Resources.Icons.PreDef.PagesAll;

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg1:
                    return Resources.Icons.PreDef.Pages1;

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg2:
                    return Resources.Icons.PreDef.Pages2;

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg3:
                    return Resources.Icons.PreDef.Pages3;

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg4:
                    return Resources.Icons.PreDef.Pages4;
            }
            // Unmatched values get the predefined empty icon instead of null.
            return Resources.Icons.PreDef.Empty;
        }

        public static int ToNumberOfViewedPages(this PicketFenceDocumentorWinCtrl.PageViewModes Pages, int NumberOfDocumentPages) {
            NumberOfDocumentPages = NumberOfDocumentPages.Max(1);
            // Starts at 1, so a value matching no case keeps a limit of one page.
            int num = 1;
            switch (Pages) {
                case PicketFenceDocumentorWinCtrl.PageViewModes.Float:
                    // Float takes the same fixed limit of 1 as Pg1; nothing in this method adapts
                    // it.
                    num = 1;
                    break;

                case PicketFenceDocumentorWinCtrl.PageViewModes.All:
                    // All has no limit of its own, so the result is set by the adjusted document
                    // page count.
                    num = int.MaxValue;
                    break;

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg1:
                    num = 1;
                    break;

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg2:
                    num = 2;
                    break;

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg3:
                    num = 3;
                    break;

                case PicketFenceDocumentorWinCtrl.PageViewModes.Pg4:
                    num = 4;
                    break;
            }
            // The mode limit and the adjusted document count go to Min, so for Pg3, num is 3
            // before that call.
            return Basics.ClassExtensions.Min(num, NumberOfDocumentPages);
        }
    }
}
