/*
 * Extension methods that turn each StarShotDocumentorWinCtrl.PageViewModes value into a short
 * label, a one-sentence description, an icon and a number of pages to view. Each method switches
 * over the same six values: Float, All and Pg1 to Pg4. Values outside those cases get a fallback:
 * the enum name as text, or the empty predefined icon. ToNumberOfViewedPages also takes the
 * document's page count and bounds its result with it.
 */
using Basics;
using System.Drawing;
using System.Windows.Forms;
using Icon = System.Drawing.Icon;
using Resources;

namespace FilmQaWinCtrl
{
  internal static class StarShotDocumentorWinCtrlExtensions
  {
    #region PageViewModes

    /// <summary>
    /// Returns compact labels such as "2 pp" for Pg2; any value not listed falls back to the enum
    /// member's own name via ToString.
    /// </summary>
    public static string DisplayName(this StarShotDocumentorWinCtrl.PageViewModes Pages)
    {
      switch (Pages)
      {
        case StarShotDocumentorWinCtrl.PageViewModes.Float:
          return "float";

        case StarShotDocumentorWinCtrl.PageViewModes.All:
          return "all";

        case StarShotDocumentorWinCtrl.PageViewModes.Pg1:
          return "1 p";

        case StarShotDocumentorWinCtrl.PageViewModes.Pg2:
          return "2 pp";

        case StarShotDocumentorWinCtrl.PageViewModes.Pg3:
          return "3 pp";

        case StarShotDocumentorWinCtrl.PageViewModes.Pg4:
          return "4 pp";
      }
      return Pages.ToString();
    }

    /// <summary>
    /// Pg2 to Pg4 share one template whose "$" is replaced by the page count, e.g. Pg3 gives "Not
    /// more than 3 pages are shown in the overview panel"; unlisted values fall back to ToString.
    /// </summary>
    public static string Description(this StarShotDocumentorWinCtrl.PageViewModes Pages)
    {
      switch (Pages)
      {
        case StarShotDocumentorWinCtrl.PageViewModes.Float:
          return "Adaptive number of shown pages.";

        case StarShotDocumentorWinCtrl.PageViewModes.All:
          return "All report pages will be shown.";

        case StarShotDocumentorWinCtrl.PageViewModes.Pg1:
          return "Only 1 page is shown per overview panel.";

        case StarShotDocumentorWinCtrl.PageViewModes.Pg2:
          return "Not more than $ pages are shown in the overview panel".Replace("$", "2");

        case StarShotDocumentorWinCtrl.PageViewModes.Pg3:
          return "Not more than $ pages are shown in the overview panel".Replace("$", "3");

        case StarShotDocumentorWinCtrl.PageViewModes.Pg4:
          return "Not more than $ pages are shown in the overview panel".Replace("$", "4");
      }
      return Pages.ToString();
    }

    /// <summary>
    /// Unlisted values get Icons.PreDef.Empty rather than null.
    /// </summary>
    public static Icon ToIcon(this StarShotDocumentorWinCtrl.PageViewModes Pages)
    {
      switch (Pages)
      {
        case StarShotDocumentorWinCtrl.PageViewModes.Float:
          return Icons.PreDef.PagesFloat;

        case StarShotDocumentorWinCtrl.PageViewModes.All:
          return Icons.PreDef.PagesAll;

        case StarShotDocumentorWinCtrl.PageViewModes.Pg1:
          return Icons.PreDef.Pages1;

        case StarShotDocumentorWinCtrl.PageViewModes.Pg2:
          return Icons.PreDef.Pages2;

        case StarShotDocumentorWinCtrl.PageViewModes.Pg3:
          return Icons.PreDef.Pages3;

        case StarShotDocumentorWinCtrl.PageViewModes.Pg4:
          return Icons.PreDef.Pages4;
      }
      return Icons.PreDef.Empty;
    }

    public static int ToNumberOfViewedPages(this StarShotDocumentorWinCtrl.PageViewModes Pages, int NumberOfDocumentPages)
    {
      // The document page count is passed through Max(1) before it is used to bound the result.
      NumberOfDocumentPages = NumberOfDocumentPages.Max(1);

      // One page is the default for any value not matched below.
      int nViewedPages = 1;
      switch (Pages)
      {
        // Float yields one page here, the same as Pg1.
        case StarShotDocumentorWinCtrl.PageViewModes.Float:
          nViewedPages = 1;
          break;

        // int.MaxValue sets no limit of its own, so the Min on the return line against the
        // document page count decides the result.
        case StarShotDocumentorWinCtrl.PageViewModes.All:
          nViewedPages = int.MaxValue;
          break;

        case StarShotDocumentorWinCtrl.PageViewModes.Pg1:
          nViewedPages = 1;
          break;

        case StarShotDocumentorWinCtrl.PageViewModes.Pg2:
          nViewedPages = 2;
          break;

        case StarShotDocumentorWinCtrl.PageViewModes.Pg3:
          nViewedPages = 3; 
          break;

        case StarShotDocumentorWinCtrl.PageViewModes.Pg4:
          nViewedPages = 4;
          break;
      }
      return nViewedPages.Min(NumberOfDocumentPages);
    }
    #endregion
  }
}
