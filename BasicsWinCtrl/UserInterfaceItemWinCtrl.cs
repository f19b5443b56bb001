/*
 * Builds an editor with a name box, a multi-line description box and an icon combo box, stacked
 * vertically in a ControlArrayWinCtrl. The combo box is filled from every public static Icon
 * property of Resources.Icons.PreDef. Assigning an item loads its values into the fields, and the
 * icon is matched by its saved bytes. Reading the item writes the fields back into that same
 * assigned object.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Edits name, description and icon of a UserInterfaceItem. The control works on a copy;
    /// UserInterfaceItem returns the assigned item with the edits applied.
    /// </summary>
    public class UserInterfaceItemWinCtrl : BaseControl
    {
        #region Constructor
        public UserInterfaceItemWinCtrl(string Label)
        {
            tb_Name = new TextBox();
            // Three text lines plus 8 pixels of margin; a font height of 13 gives 47.
            tb_Description = new TextBox() { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 3 * Font.Height + 8 };
            cbi_Icon = new ComboBoxImageWinCtrl();
            // Sorting by property name keeps the list order stable. Each entry carries the Icon
            // itself as its tag, so the getter can hand it back directly.
            foreach (PropertyInfo pi in typeof(Resources.Icons.PreDef).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(px => px.PropertyType == typeof(Icon)).OrderBy(px => px.Name))
            {
                Icon ico = pi.GetValue(null, null) as Icon;
                cbi_Icon.Items_Add(ico.ToBitmap(ComboBoxItemIconSize), pi.Name, ico);
            }
            bcl_Name = new BaseControlLabelled(tb_Name, (Label ?? string.Empty) + " name") { SizeAutoAdapt = true };
            bcl_Description = new BaseControlLabelled(tb_Description, "description") { SizeAutoAdapt = true };
            bcl_Icon = new BaseControlLabelled(cbi_Icon, "icon") { SizeAutoAdapt = true };
            ca_Fields = new ControlArrayWinCtrl(Orientation.Vertical, bcl_Name, bcl_Icon, bcl_Description) { Dock = DockStyle.Fill, dXYconst = true };
            Controls.Add(ca_Fields);
            // The width starts at 300, and the height is the sum of the three labelled rows from
            // GetPreferredSize.
            Size = new Size(300, GetPreferredSize(Size.Empty).Height);
            SizeChanged += (s, e) => UpdateLayout();
        }
        #endregion Constructor

        #region Controls
        private readonly TextBox tb_Name, tb_Description;
        private readonly ComboBoxImageWinCtrl cbi_Icon;
        private readonly BaseControlLabelled bcl_Name, bcl_Description, bcl_Icon;
        private readonly ControlArrayWinCtrl ca_Fields;

        public override Size GetPreferredSize(Size proposedSize)
        {
            // The width is never below 200. The 2 * dY term covers the two gaps between the three
            // rows.
            return new Size(Math.Max(200, Width), bcl_Name.Height + bcl_Icon.Height + bcl_Description.Height + 2 * dY);
        }
        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            // Switching this on resizes at once; switching it off keeps the current size.
            set { SizeAutoAdapt_ = value; if (value) Size = GetPreferredSize(Size.Empty); }
        }
        private bool SizeAutoAdapt_ = false;

        private void UpdateLayout()
        {
            foreach (BaseControlLabelled b in new[] { bcl_Name, bcl_Icon, bcl_Description }) b.Width = ClientSize.Width;
        }
        #endregion Controls

        #region UserInterfaceItem
        private UserInterfaceItem UserInterfaceItem_;
        /// <summary>
        /// The edited item: assigning shows it, reading applies the edits to it.
        /// </summary>
        public UserInterfaceItem UserInterfaceItem
        {
            get
            {
                if (UserInterfaceItem_ == null) return null;
                // These go through the property setters, so every read can mark the item changed
                // and raise ParameterModified when a value differs.
                UserInterfaceItem_.Name = tb_Name.Text;
                UserInterfaceItem_.ToolTipText = tb_Description.Text;
                // With no selection, the item keeps its current icon.
                if (cbi_Icon.SelectedIndex >= 0) UserInterfaceItem_.Icon = cbi_Icon.Items_Tag(cbi_Icon.SelectedIndex) as Icon;
                return UserInterfaceItem_;
            }
            set
            {
                UserInterfaceItem_ = value;
                tb_Name.Text = value?.Name ?? string.Empty;
                tb_Description.Text = value?.ToolTipText ?? string.Empty;
                // The selection is cleared first, so an item without an icon shows none.
                cbi_Icon.SelectedIndex = -1;
                if (value?.Icon == null) return;
                // The icon is found again by its image, since icons are read fresh from the
                // resources for every use.
                byte[] px = IconBytes(value.Icon);
                for (int i = 0; i < cbi_Icon.Items.Count; i++)
                    if (cbi_Icon.Items_Tag(i) is Icon ix && IconBytes(ix).SequenceEqual(px)) { cbi_Icon.SelectedIndex = i; break; }
                // An unknown icon is appended under the item's name; later assignments of the same
                // image then match that entry.
                if (cbi_Icon.SelectedIndex < 0) cbi_Icon.SelectedIndex = cbi_Icon.Items_Add(value.Icon.ToBitmap(ComboBoxItemIconSize), value.Name, value.Icon);
            }
        }
        private static byte[] IconBytes(Icon Icon)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                // The comparison in the setter is between these saved byte streams.
                Icon.Save(ms);
                return ms.ToArray();
            }
        }
        #endregion UserInterfaceItem
    }
}
