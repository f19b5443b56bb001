/*
 * Maps SplitContainerWinCtrl.PanelOrientation values to the splitter's Orientation and to the edge
 * of the first panel. It maps an AlignmentDirection edge back to a PanelOrientation in two ways,
 * one with the first panel at that edge and one with the second, and picks names and icons for
 * them. ToIcon for a PanelOrientation goes through ToStartAlignment, so orientations with the same
 * first-panel edge share an icon. Every switch has a default branch, so values not listed,
 * undefined ones included, get that branch's result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Conversions between SplitContainerWinCtrl.PanelOrientation, Orientation and
    /// AlignmentDirection, and their icons.
    /// </summary>
    public static class PanelOrientationExtensions
    {
        /// <summary>
        /// Orientation of the splitter bar: Vertical when the panels lie side by side.
        /// </summary>
        public static Orientation ToOrientation(this SplitContainerWinCtrl.PanelOrientation PanelOrientation)
        {
            switch (PanelOrientation)
            {
                case SplitContainerWinCtrl.PanelOrientation.Top:
                case SplitContainerWinCtrl.PanelOrientation.Bottom:
                case SplitContainerWinCtrl.PanelOrientation.Horizontal:
                case SplitContainerWinCtrl.PanelOrientation.Panel1_FillRegion:
                    // Every other value, Left and RightLeft among them, falls to Vertical.
                    return Orientation.Horizontal;
                default:
                    return Orientation.Vertical;
            }
        }
        /// <summary>
        /// Any value other than Horizontal, not only Vertical, turns into Horizontal.
        /// </summary>
        public static Orientation Flip(this Orientation Orientation) => Orientation == Orientation.Horizontal ? Orientation.Vertical : Orientation.Horizontal;

        /// <summary>
        /// Edge at which the first panel sits.
        /// </summary>
        public static AlignmentDirection ToStartAlignment(this SplitContainerWinCtrl.PanelOrientation PanelOrientation)
        {
            switch (PanelOrientation)
            {
                case SplitContainerWinCtrl.PanelOrientation.Left:
                case SplitContainerWinCtrl.PanelOrientation.RightLeft:
                    // Left and RightLeft both give Right and Top gives Bottom, whereas Bottom
                    // gives Top; every value not listed, Right among them, gives Left.
                    return AlignmentDirection.Right;
                case SplitContainerWinCtrl.PanelOrientation.Top:
                    return AlignmentDirection.Bottom;
                case SplitContainerWinCtrl.PanelOrientation.Bottom:
                case SplitContainerWinCtrl.PanelOrientation.Horizontal:
                case SplitContainerWinCtrl.PanelOrientation.Panel1_FillRegion:
                    return AlignmentDirection.Top;
                default:
                    return AlignmentDirection.Left;
            }
        }
        /// <summary>
        /// The orientation that puts the first panel at the edge.
        /// </summary>
        public static SplitContainerWinCtrl.PanelOrientation ToPanelOrientationFromHere(this AlignmentDirection AlignmentDirection)
        {
            switch (AlignmentDirection)
            {
                // Round-trips with ToStartAlignment for all four edges: Right gives Left, whose
                // start edge is Right again, and Top gives Bottom, whose start edge is Top.
                case AlignmentDirection.Right: return SplitContainerWinCtrl.PanelOrientation.Left;
                case AlignmentDirection.Top: return SplitContainerWinCtrl.PanelOrientation.Bottom;
                case AlignmentDirection.Bottom: return SplitContainerWinCtrl.PanelOrientation.Top;
                default: return SplitContainerWinCtrl.PanelOrientation.Right;
            }
        }
        /// <summary>
        /// The orientation that puts the second panel at the edge.
        /// </summary>
        public static SplitContainerWinCtrl.PanelOrientation ToPanelOrientationToHere(this AlignmentDirection AlignmentDirection)
        {
            switch (AlignmentDirection)
            {
                // Returns the orientation named like the edge, whose start edge is the opposite
                // one: Top gives Top, which puts the first panel at Bottom and so the second at
                // Top.
                case AlignmentDirection.Right: return SplitContainerWinCtrl.PanelOrientation.Right;
                case AlignmentDirection.Top: return SplitContainerWinCtrl.PanelOrientation.Top;
                case AlignmentDirection.Bottom: return SplitContainerWinCtrl.PanelOrientation.Bottom;
                default: return SplitContainerWinCtrl.PanelOrientation.Left;
            }
        }
        /// <summary>
        /// Lower-case edge names; Left and any unlisted value give "left".
        /// </summary>
        public static string DisplayName(this AlignmentDirection AlignmentDirection)
        {
            switch (AlignmentDirection)
            {
                case AlignmentDirection.Right: return "right";
                case AlignmentDirection.Top: return "top";
                case AlignmentDirection.Bottom: return "bottom";
                default: return "left";
            }
        }
        public static Icon ToIcon(this SplitContainerWinCtrl.PanelOrientation PanelOrientation)
        {
            switch (PanelOrientation.ToStartAlignment())
            {
                // Start edge Right (Left, RightLeft) gives FlipWest, edge Top (Bottom, Horizontal,
                // Panel1_FillRegion) gives the icon that Orientation.Vertical also gets, edge
                // Bottom (Top) gives PanelAlignmentDirectionBottom, and everything else FlipEast.
                case AlignmentDirection.Right: return Resources.Icons.PreDef.FlipWest;
                case AlignmentDirection.Top: return Resources.Icons.PreDef.PanelOrientationVertical;
                case AlignmentDirection.Bottom: return Resources.Icons.PreDef.PanelAlignmentDirectionBottom;
                default: return Resources.Icons.PreDef.FlipEast;
            }
        }
        public static Icon ToIcon(this Orientation Orientation)
        {
            // Any value but Horizontal gets the vertical icon.
            return Orientation == Orientation.Horizontal ? Resources.Icons.PreDef.PanelOrientationHorizontal : Resources.Icons.PreDef.PanelOrientationVertical;
        }
    }
}
