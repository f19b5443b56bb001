/*
 * Maps a color chart background mode to a readable label for display, and falls back to the enum's
 * own text for any mode without a label of its own.
 */
#region using


#endregion using

namespace FilmQaWinCtrl
    {
    #region class PicketFenceLeafOffsetWinCtrlExtensions

    /// <summary>
    /// Extension methods for the <see cref="PicketFenceLeafOffsetWinCtrl.ColorChartBackModes"/> enum.
    /// </summary>
    public static class PicketFenceLeafOffsetWinCtrlExtensions
        {
        public static string DisplayName(this PicketFenceLeafOffsetWinCtrl.ColorChartBackModes mode)
            {
            switch (mode)
                {
                    case PicketFenceLeafOffsetWinCtrl.ColorChartBackModes.UserDefined: return "user defined";
                    case PicketFenceLeafOffsetWinCtrl.ColorChartBackModes.SystemColor: return "Windows defined color";
                    case PicketFenceLeafOffsetWinCtrl.ColorChartBackModes.FromBackColor: return "derive from back color";
                    // Any other mode, including an integer cast to the enum that matches no
                    // member, gets its ToString() text: the member name, or the bare number for an
                    // undefined value.
                    default: return mode.ToString();
                }
            }
        }

    #endregion class PicketFenceLeafOffsetWinCtrlExtensions
    }
