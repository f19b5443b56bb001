using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A menu item whose drop-down offers a list of choices, the selected one checked; clicking a
    /// choice selects it and raises SelectedIndexChanged. The item's text shows the selection.
    /// </summary>
    public class ToolStripMenuItemSelector : ToolStripMenuItem
    {
        public ToolStripMenuItemSelector(string Caption, string[] Choices, int SelectedIndex)
            : this(Caption, Choices, null, SelectedIndex)
        {
        }
        public ToolStripMenuItemSelector(string Caption, string[] Choices, Image[] Images, int SelectedIndex)
        {
            Caption_ = Caption ?? string.Empty;
            Choices_ = Choices ?? new string[0];
            for (int i = 0; i < Choices_.Length; i++)
            {
                int ix = i;
                var mi = new ToolStripMenuItem(Choices_[ix], Images != null && ix < Images.Length ? Images[ix] : null);
                mi.Click += (s, e) => this.SelectedIndex = ix;
                DropDownItems.Add(mi);
            }
            SelectedIndex_ = SelectedIndex;
            UpdateItems();
        }

        private readonly string Caption_;
        private readonly string[] Choices_;

        private int SelectedIndex_ = -1;
        public int SelectedIndex
        {
            get => SelectedIndex_;
            set
            {
                if (value < -1 || value >= Choices_.Length || value == SelectedIndex_) return;
                SelectedIndex_ = value;
                UpdateItems();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler SelectedIndexChanged;

        private void UpdateItems()
        {
            for (int i = 0; i < DropDownItems.Count; i++)
                if (DropDownItems[i] is ToolStripMenuItem mi) mi.Checked = i == SelectedIndex_;
            Text = Caption_ + (SelectedIndex_ >= 0 ? ": " + Choices_[SelectedIndex_] : string.Empty);
        }
    }
}
