/*
 * Wraps a CheckedListBox inside a BaseControlLabelled. Code that sets Labels or Flags raises
 * UpdateActive so the ItemCheck handler ignores those changes, and then raises FlagsChanged once
 * itself. Checks made by the user go through clb_List_ItemCheck, which applies the single-check
 * rule and raises FlagCheck and FlagsChanged only after the list has taken the new value. After
 * entries change, UpdateSize resizes the control from the entry count or the preferred size. The
 * context menu is filled in clb_List_ContextMenuStrip_Opening from the entry under the mouse
 * pointer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A labelled list of check boxes: Labels are the entries (any objects, shown by their
    /// string), Flags their check marks. The user's checking raises FlagCheck; every change of the
    /// flags raises FlagsChanged. Without multiCheck only one entry can be checked at a time. The
    /// context menu offers Reset (all checked), all/none and, with OfferFlagSingleSelectionMode,
    /// "only this one"; ContextMenuStrip_Opening lets the owner change it.
    /// </summary>
    public class CheckBoxListWinCtrl : BaseControl
    {
        #region ItemCheckEventArgs
        /// <summary>
        /// Index is -1 for changes made from the context menu, which affect all entries.
        /// </summary>
        public class ItemCheckEventArgs : EventArgs
        {
            public ItemCheckEventArgs(int Index, bool Flag) { this.Index = Index; this.Flag = Flag; }
            public int Index { get; }
            public bool Flag { get; }
        }
        #endregion ItemCheckEventArgs

        #region Constructor
        public CheckBoxListWinCtrl()
            : this(true)
        {
        }
        public CheckBoxListWinCtrl(bool multiCheck)
        {
            MultiCheck_ = multiCheck;
            // CheckOnClick toggles an entry with a single click. IntegralHeight false lets the
            // list take the exact height that Height_AllItemsVisible computes.
            clb_List = new CheckedListBox() { CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            clb_List.ItemCheck += clb_List_ItemCheck;
            clb_List.MouseMove += clb_List_MouseMove;
            BaseControlLabelled_ = new BaseControlLabelled(clb_List) { Dock = DockStyle.Fill };
            Controls.Add(BaseControlLabelled_);
            // The menu's items are added in clb_List_ContextMenuStrip_Opening while it opens.
            clb_List.ContextMenuStrip = ContextMenuStripNew(clb_List_ContextMenuStrip_Opening);
        }
        #endregion Constructor

        #region Controls
        private readonly bool MultiCheck_;
        private readonly CheckedListBox clb_List;
        private readonly BaseControlLabelled BaseControlLabelled_;
        public BaseControlLabelled BaseControlLabelled => BaseControlLabelled_;
        public Label Label => BaseControlLabelled_.Label;

        public bool HeightAutoAdapt
        {
            get => HeightAutoAdapt_;
            // Setting it true resizes at once. Setting it false keeps the current height.
            set { HeightAutoAdapt_ = value; if (value) Height = Height_AllItemsVisible; }
        }
        private bool HeightAutoAdapt_ = true;

        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            // While true, UpdateSize sets width and height from GetPreferredSize and
            // HeightAutoAdapt is not consulted.
            set { SizeAutoAdapt_ = value; if (value) Size = GetPreferredSize(Size.Empty); }
        }
        private bool SizeAutoAdapt_ = false;

        /// <summary>
        /// Height that shows every entry with the label.
        /// </summary>
        public int Height_AllItemsVisible => BaseControlLabelled_.LabelRowHeight + Math.Max(1, clb_List.Items.Count) * clb_List.GetItemHeight(0) + (clb_List.Height - clb_List.ClientSize.Height) + 2;

        public override Size GetPreferredSize(Size proposedSize)
        {
            // Width = widest entry text (50 for no entries) + check box width + 8. For example, a
            // widest text of 80 with a check box of 13 gives 101. The labelled control's preferred
            // width is the lower bound.
            int w = clb_List.Items.Cast<object>().Select(ox => TextRenderer.MeasureText(ox.ToString(), clb_List.Font).Width).DefaultIfEmpty(50).Max() + SystemInformation.MenuCheckSize.Width + 8;
            return new Size(Math.Max(w, BaseControlLabelled_.GetPreferredSize(Size.Empty).Width), Height_AllItemsVisible);
        }

        private void UpdateSize()
        {
            // SizeAutoAdapt comes first, and HeightAutoAdapt only changes the height.
            if (SizeAutoAdapt_) Size = GetPreferredSize(Size.Empty);
            else if (HeightAutoAdapt_) Height = Height_AllItemsVisible;
        }
        #endregion Controls

        #region Entries
        /// <summary>
        /// The entries; setting them unchecks all.
        /// </summary>
        public object[] Labels
        {
            get => clb_List.Items.Cast<object>().ToArray();
            set
            {
                // The guard keeps the ItemCheck handler from reacting while the list is cleared
                // and refilled.
                UpdateActive = true;
                try
                {
                    clb_List.BeginUpdate();
                    clb_List.Items.Clear();
                    // Null entries become empty strings, and a null array leaves the list empty.
                    if (value != null) clb_List.Items.AddRange(value.Select(ox => ox ?? string.Empty).ToArray());
                    clb_List.EndUpdate();
                }
                finally { UpdateActive = false; }
                // Resizing and FlagsChanged come once per assignment, after the guard is released.
                UpdateSize();
                FlagsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Tool tip text per entry.
        /// </summary>
        public string[] ToolTipText { get; set; }

        public bool[] Flags
        {
            // One flag per entry, in entry order.
            get => Enumerable.Range(0, clb_List.Items.Count).Select(ix => clb_List.GetItemChecked(ix)).ToArray();
            set
            {
                UpdateActive = true;
                try
                {
                    // Missing values uncheck and extra values are ignored. For example, three
                    // entries with {true} give {true, false, false}, and null unchecks all.
                    for (int i = 0; i < clb_List.Items.Count; i++) clb_List.SetItemChecked(i, value != null && i < value.Length && value[i]);
                }
                finally { UpdateActive = false; }
                // Only FlagsChanged is raised here. FlagCheck is kept for the user's clicks and
                // the context menu.
                FlagsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public int[] FlagsCheckedIndexArray => clb_List.CheckedIndices.Cast<int>().ToArray();

        /// <summary>
        /// Removes all entries.
        /// </summary>
        public void Clear()
        {
            // Going through Labels also resizes the control and raises FlagsChanged.
            Labels = new object[0];
        }

        /// <summary>
        /// Raised when the user checks or unchecks an entry.
        /// </summary>
        public event EventHandler<ItemCheckEventArgs> FlagCheck;
        /// <summary>
        /// Raised after any change of the flags or entries.
        /// </summary>
        public event EventHandler FlagsChanged;

        /// <summary>
        /// True while the code itself changes checks, so clb_List_ItemCheck raises no events for
        /// them.
        /// </summary>
        private bool UpdateActive = false;
        private void clb_List_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
        {
            if (UpdateActive) return;
            // NewValue is the value the list is about to apply, not one it already has.
            bool flag = e.NewValue == CheckState.Checked;
            // In single-check mode every other entry is unchecked under the guard, so their own
            // ItemCheck calls raise no events.
            if (!MultiCheck_ && flag)
            {
                UpdateActive = true;
                try { for (int i = 0; i < clb_List.Items.Count; i++) if (i != e.Index) clb_List.SetItemChecked(i, false); }
                finally { UpdateActive = false; }
            }
            // The list applies the new value after this event, so the events are raised after it.
            BeginInvokeOrNow(() =>
            {
                // Handlers reading Flags here already see the new check and, in single-check mode,
                // the other entries cleared.
                FlagCheck?.Invoke(this, new ItemCheckEventArgs(e.Index, flag));
                FlagsChanged?.Invoke(this, EventArgs.Empty);
            });
        }
        private void BeginInvokeOrNow(Action a)
        {
            // Without a handle nothing can be posted, so the action runs at once, before the list
            // has applied the new value.
            if (IsHandleCreated) BeginInvoke(a); else a();
        }

        /// <summary>
        /// Last entry index under the pointer, -1 off the entries. The tool tip is reset only when
        /// the pointer reaches a different entry.
        /// </summary>
        private int ToolTipIndex_ = -1;
        private void clb_List_MouseMove(object sender, MouseEventArgs e)
        {
            int idx = clb_List.IndexFromPoint(e.Location);
            if (idx == ToolTipIndex_) return;
            ToolTipIndex_ = idx;
            string[] tt = ToolTipText;
            // Shows an empty tip off the entries or past the end of ToolTipText.
            ToolTip.SetToolTip(clb_List, tt != null && idx >= 0 && idx < tt.Length ? tt[idx] : string.Empty);
        }
        #endregion Entries

        #region Context menu
        public bool OfferFlagSingleSelectionMode { get; set; } = false;

        /// <summary>
        /// Raised with the list's context menu as sender after its own items are added.
        /// </summary>
        public event CancelEventHandler ContextMenuStrip_Opening;

        private void SetAll(bool Flag, int Except)
        {
            // The Except entry gets the opposite flag. For example, SetAll(false, 2) on four
            // entries gives {false, false, true, false}. The Flags setter raises FlagsChanged, and
            // then FlagCheck follows with index -1.
            Flags = Enumerable.Range(0, clb_List.Items.Count).Select(ix => ix == Except ? !Flag : Flag).ToArray();
            FlagCheck?.Invoke(this, new ItemCheckEventArgs(-1, Flag));
        }

        private void clb_List_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection items = (sender as ContextMenuStrip).Items;
            Point p = clb_List.PointToClient(Control.MousePosition);
            // The entry under the mouse pointer when the menu opens; -1 off the entries, in which
            // case the "only this one" item is left out.
            int idx = clb_List.IndexFromPoint(p);
            items.Add(ToolStripMenuItemNew("Reset", (s, ee) => SetAll(true, -1)));
            if (MultiCheck_)
            {
                items.Add(ToolStripMenuItemNew("Select all", (s, ee) => SetAll(true, -1)));
                items.Add(ToolStripMenuItemNew("Deselect all", (s, ee) => SetAll(false, -1)));
            }
            if (OfferFlagSingleSelectionMode && idx >= 0)
                items.Add(ToolStripMenuItemNew("Select only '" + clb_List.Items[idx] + "'", (s, ee) => SetAll(false, idx)));
            // The owner gets the menu as sender after the own items are added, so it can add more
            // or cancel through e.
            ContextMenuStrip_Opening?.Invoke(sender, e);
        }
        #endregion Context menu
    }
}
