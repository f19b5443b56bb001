/*
 * Turns an ItemAddingModes value into a short display name, a one-sentence description and an icon
 * bitmap of the requested size. Each method handles AlwaysAdd and AlwaysIgnore on their own, and
 * every other value, Ask included, goes to the default branch.
 */
using System.Drawing;

namespace BasicsWinCtrl
{
    public static class ItemAddingModesExtensions
    {
        public static string DisplayName(this ItemAddingModes Mode)
        {
            switch (Mode)
            {
                // The aliases add and ignore share the values of AlwaysAdd and AlwaysIgnore, so
                // they land in the same cases.
                case ItemAddingModes.AlwaysAdd: return "always add";
                case ItemAddingModes.AlwaysIgnore: return "always ignore";
                default: return "ask";
            }
        }
        public static string Description(this ItemAddingModes Mode)
        {
            switch (Mode)
            {
                case ItemAddingModes.AlwaysAdd: return "New items are added to the list without asking.";
                case ItemAddingModes.AlwaysIgnore: return "New items are not added to the list.";
                default: return "The user is asked whether a new item is added to the list.";
            }
        }
        public static Bitmap ToIconBitmap(this ItemAddingModes Mode, IconSize IconSize)
        {
            switch (Mode)
            {
                case ItemAddingModes.AlwaysAdd: return Resources.Icons.PreDef.Plus.ToBitmap(IconSize);
                case ItemAddingModes.AlwaysIgnore: return Resources.Icons.PreDef.No.ToBitmap(IconSize);
                // Ask combines both icons: the plus with the no overlay at its bottom right
                // corner.
                default: return Resources.Icons.PreDef.Plus.ToBitmap(IconSize).Overlay(Resources.Icons.PreDef.OverlayNo.ToBitmap(IconSize), 0.5f, ContentAlignment.BottomRight);
            }
        }
    }
}
