using System;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Menu items that let the user pick a quantity's unit (its standard cast) or the number
    /// format its values are shown with.
    /// </summary>
    public static class UnitWinCtrl
    {
        /// <summary>
        /// Number formats offered by ToolStripMenuItemFromUnitFormat.
        /// </summary>
        public static string[] FormatsPreDef { get; set; } = { "0", "0.0", "0.00", "0.000", "0.0000", "g" };

        /// <summary>
        /// "Unit of quantity" item whose drop-down checks the standard cast and selects another.
        /// </summary>
        public static ToolStripMenuItem ToolStripMenuItemFromUnit(IUnit Unit)
        {
            return ToolStripMenuItemFromUnit(Unit == null ? "Unit" : "Unit of " + (Unit.DedicatedQuantity ?? Unit.Id?.Name ?? string.Empty).ToLower(), Unit);
        }
        public static ToolStripMenuItem ToolStripMenuItemFromUnit(string Text, IUnit Unit)
        {
            ToolStripMenuItem mi = BaseControl.ToolStripMenuItemNew(Text);
            if (Unit == null) { mi.Enabled = false; return mi; }
            // Filled when opening, so the check mark follows changes made elsewhere.
            mi.DropDownItems.Add(new ToolStripSeparator());
            mi.DropDownOpening += (s, e) =>
            {
                mi.DropDownItems.Clear();
                for (int i = 0; i < Unit.CastsLength; i++)
                {
                    int ix = i;
                    IUnitCast c = Unit[ix];
                    mi.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(c.Name + (string.IsNullOrEmpty(c.ShortName) ? string.Empty : " [" + c.ShortName + "]"), (ss, ee) => Unit.StandardIndex = ix, Unit.StandardIndex == ix));
                }
            };
            mi.Enabled = Unit.CastsLength > 1;
            return mi;
        }

        /// <summary>
        /// Item whose drop-down picks the number format of the unit's values.
        /// </summary>
        public static ToolStripMenuItem ToolStripMenuItemFromUnitFormat(string Text, IUnit Unit)
        {
            ToolStripMenuItem mi = BaseControl.ToolStripMenuItemNew(Text);
            if (Unit == null) { mi.Enabled = false; return mi; }
            mi.DropDownItems.Add(new ToolStripSeparator());
            mi.DropDownOpening += (s, e) =>
            {
                mi.DropDownItems.Clear();
                foreach (string fx in FormatsPreDef)
                {
                    string fxx = fx;
                    mi.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(1.2345678.ToString(fxx), (ss, ee) => Unit.Format = fxx, Unit.Format == fxx));
                }
            };
            return mi;
        }
    }
}
