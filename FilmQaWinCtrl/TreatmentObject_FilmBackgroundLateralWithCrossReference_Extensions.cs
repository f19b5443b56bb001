/*
 * Extension methods turn the frame sizing, frame edge link, frame sorting and reference conversion
 * mode enums nested in TreatmentObject_FilmBackgroundLateralWithCrossReference into user-facing
 * display names, descriptions and icons. Each method is a switch over the known enum values.
 * Values not listed fall back to the enum's own ToString name for display names, an empty string
 * for descriptions, and Resources.Icons.PreDef.Empty for icons. The class holds no state, so the
 * methods can be called in any order.
 */
using System.Drawing;
using System.Windows.Forms;


namespace FilmQaWinCtrl
{
    /// <summary>
    /// Static class, so callers can write mode.DisplayName(), mode.Description() or mode.ToIcon()
    /// directly on an enum value.
    /// </summary>
    public static class TreatmentObject_FilmBackgroundLateralWithCrossReference_Extensions
    {
        /// <summary>
        /// Short label for a frame sizing mode; for example MinimumSize yields "minimum of lateral
        /// and reference size".
        /// </summary>
        public static string DisplayName(this TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes mode)
        {
            switch (mode)
            {
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes.Manual: return "manual";
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes.MinimumSize: return "minimum of lateral and reference size";
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes.AverageSize: return "average of lateral and reference size";
                // A value not listed above shows its identifier, so a label appears even before
                // text is written for it.
                default: return mode.ToString();
            }
        }

        /// <summary>
        /// Longer explanatory text for a frame sizing mode, naming the lateral and the longitudinal
        /// (reference) frame in full.
        /// </summary>
        public static string Description(this TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes mode)
        {
            switch (mode)
            {
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes.Manual: return "Uses manual set frames without changes.";
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes.MinimumSize: return "Uses minimum size of lateral and longitudinal (reference) frame.";
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes.AverageSize: return "Uses average size of lateral and longitudinal (reference) frame.";
                // Unlisted modes give an empty string rather than the identifier, so no
                // description text is shown for them.
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Picks the predefined icon for each sizing mode; unlisted values get the Empty icon.
        /// </summary>
        public static Icon ToIcon(this TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes mode)
        {
            switch (mode)
            {
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes.Manual: return Resources.Icons.PreDef.FrameSizeModesManual;
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes.MinimumSize: return Resources.Icons.PreDef.FrameSizeModesMinimum;
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSizingModes.AverageSize: return Resources.Icons.PreDef.FrameSizeModesAverage;
                default: return Resources.Icons.PreDef.Empty;
            }
        }

        /// <summary>
        /// Labels pair a lateral frame edge with the longitudinal top edge; for example TopRight
        /// reads "Lateral right - longitudinal top".
        /// </summary>
        public static string DisplayName(this TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameEdgeLinks link)
        {
            switch (link)
            {
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameEdgeLinks.TopLeft: return "Lateral left - longitudinal top";
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameEdgeLinks.TopRight: return "Lateral right - longitudinal top";
            }

            // There is no default case, so any link not handled in the switch reaches this line
            // and shows its identifier.
            return link.ToString();
        }

        /// <summary>
        /// Icon per edge link, with the Empty icon for links not handled in the switch.
        /// </summary>
        public static Icon ToIcon(this TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameEdgeLinks link)
        {
            switch (link)
            {
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameEdgeLinks.TopLeft: return Resources.Icons.PreDef.FrameEdgeLinkTopLeft;
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameEdgeLinks.TopRight: return Resources.Icons.PreDef.FrameEdgeLinkTopRight;
            }

            return Resources.Icons.PreDef.Empty;
        }

        /// <summary>
        /// Label for how frames are sorted: not at all, block by block within each lateral scan, or
        /// across all lateral bitmaps together.
        /// </summary>
        public static string DisplayName(this TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSortingModes mode)
        {
            switch (mode)
            {
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSortingModes.None: return "none";
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSortingModes.PerLateralBitmap: return "blockwise per lateral scan";
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSortingModes.AllLateralBitmaps: return "total sorting";
                default: return mode.ToString();
            }
        }

        /// <summary>
        /// Icon per sorting mode, with the Empty icon as the fallback.
        /// </summary>
        public static Icon ToIcon(this TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSortingModes mode)
        {
            switch (mode)
            {
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSortingModes.None: return Resources.Icons.PreDef.FrameSortingNone;
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSortingModes.PerLateralBitmap: return Resources.Icons.PreDef.FrameSortingPerBitmap;
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.FrameSortingModes.AllLateralBitmaps: return Resources.Icons.PreDef.FrameSortingAll;
                default: return Resources.Icons.PreDef.Empty;
            }
        }

        /// <summary>
        /// Label for how colors are converted between lateral and longitudinal (reference) scans;
        /// unlisted modes fall through to ToString after the switch.
        /// </summary>
        public static string DisplayName(this TreatmentObject_FilmBackgroundLateralWithCrossReference.ReferenceConversionModes mode)
        {
            switch (mode)
            {
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.ReferenceConversionModes.FullFrame: return "average of both full frames";
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.ReferenceConversionModes.IntertsectionFrameReferenceRegion: return "intersection average of lateral and reference region";
            }

            return mode.ToString();
           }

        /// <summary>
        /// Each text contains an embedded "\n", so it spans two lines wherever it is displayed.
        /// FullFrame uses the ratio of the average colors of the full frames;
        /// IntertsectionFrameReferenceRegion uses only the intersection of the lateral frame with
        /// the scanner reference region.
        /// </summary>
        public static string Description(this TreatmentObject_FilmBackgroundLateralWithCrossReference.ReferenceConversionModes mode)
        {
            switch (mode)
            {
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.ReferenceConversionModes.FullFrame: return "Uses ratio of average color values of full lateral and\n longitudinal (reference) frames to convert between lateral to longitudinal scan colors.";
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.ReferenceConversionModes.IntertsectionFrameReferenceRegion: return "Uses ratio of average color values of intersection of\n lateral frame and scanner reference region to convert between lateral to longitudinal scan colors.";
            }

            // Reached only by modes the switch does not handle; they get no description.
            return string.Empty;
        }

        /// <summary>
        /// Icon per reference conversion mode, falling back to the Empty icon after the switch.
        /// </summary>
        public static Icon ToIcon(this TreatmentObject_FilmBackgroundLateralWithCrossReference.ReferenceConversionModes mode)
        {
            switch (mode)
            {
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.ReferenceConversionModes.FullFrame: return Resources.Icons.PreDef.ReferenceConversionModeFullFrame;
                case TreatmentObject_FilmBackgroundLateralWithCrossReference.ReferenceConversionModes.IntertsectionFrameReferenceRegion: return Resources.Icons.PreDef.ReferenceConversionModeIntertsectionFrameReferenceRegion;
            }

            return Resources.Icons.PreDef.Empty;
        }
    }
}
