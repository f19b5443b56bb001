using System;
using System.ComponentModel;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Two controls in a SplitContainer. Orientation says where the second control lies relative
    /// to the first; SplitRatio is the first control's share of the space and is kept when the
    /// control is resized. Either panel can be hidden.
    /// </summary>
    public class SplitContainerWinCtrl : BaseControl, IRecurSerializable
    {
        #region PanelOrientation
        /// <summary>
        /// Where the second panel lies relative to the first: Right (or Vertical, LeftRight,
        /// Panel1_Left) side by side, Left (RightLeft) swapped, Bottom (or Horizontal,
        /// Panel1_FillRegion) stacked, Top stacked and swapped. Corners, Px, PxNy and Panel2 name
        /// the layouts of the slider controls built on it, which lay out like Right.
        /// </summary>
        public enum PanelOrientation
        {
            /// <summary>
            /// Orientation is serialized as its number, so existing numbers must not change.
            /// </summary>
            Right = 0,
            Left = 1,
            Bottom = 2,
            Top = 3,
            Horizontal = 4,
            Vertical = 5,
            LeftRight = 6,
            RightLeft = 7,
            Panel1_Left = 8,
            Panel1_FillRegion = 9,
            Panel2 = 10,
            Corners = 11,
            Px = 12,
            PxNy = 13,
        }
        #endregion PanelOrientation

        #region Constructor
        public SplitContainerWinCtrl(Control Panel1, Control Panel2)
            : this(PanelOrientation.Right, Panel1, Panel2)
        {
        }
        public SplitContainerWinCtrl(PanelOrientation Orientation, Control Panel1, Control Panel2)
        {
            SplitContainer_ = new SplitContainer() { Dock = DockStyle.Fill };
            Controls.Add(SplitContainer_);
            Panel1_ = Panel1;
            Panel2_ = Panel2;
            Orientation_ = Orientation;
            UpdatePanels();
            // Only moves made by the user are recorded. Moves made by UpdatePanels and
            // UpdateSplitterDistance run with UpdateActive set and leave SplitRatio_ as it is.
            SplitContainer_.SplitterMoved += (s, e) => { if (!UpdateActive) SplitRatio_ = SplitRatioFromSplitter(); };
            SplitContainer_.ContextMenuStrip = ContextMenuStripNew((s, e) => ContextMenuStrip_Splitter_Opening?.Invoke(this, e));
            // Each resize reapplies the stored ratio, so the panels keep their shares instead of
            // keeping a fixed splitter distance.
            SizeChanged += (s, e) => UpdateSplitterDistance();
        }
        #endregion Constructor

        #region Properties
        private readonly SplitContainer SplitContainer_;
        public SplitContainer SplitContainer => SplitContainer_;

        private Control Panel1_, Panel2_;
        public Control Panel1
        {
            get => Panel1_;
            set { if (Panel1_ == value) return; Panel1_ = value; UpdatePanels(); }
        }
        public Control Panel2
        {
            get => Panel2_;
            set { if (Panel2_ == value) return; Panel2_ = value; UpdatePanels(); }
        }

        private PanelOrientation Orientation_;
        public PanelOrientation Orientation
        {
            get => Orientation_;
            set
            {
                if (Orientation_ == value) return;
                Orientation_ = value;
                UpdatePanels();
                // Raised only on a real change, after the layout has been rebuilt.
                OrientationChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler OrientationChanged;

        private float SplitRatio_ = 0.5f;
        /// <summary>
        /// Share (0..1) of the first panel.
        /// </summary>
        public float SplitRatio
        {
            get => SplitRatio_;
            // Clamped to 0..1, e.g. 1.3 becomes 1. The resulting distance is further bounded by
            // the panels' minimum sizes.
            set { SplitRatio_ = Math.Max(0f, Math.Min(1f, value)); UpdateSplitterDistance(); }
        }

        private bool HidePanel1_ = false, HidePanel2_ = false;
        public bool HidePanel1 { get => HidePanel1_; set { HidePanel1_ = value; UpdateCollapsed(); } }
        public bool HidePanel2 { get => HidePanel2_; set { HidePanel2_ = value; UpdateCollapsed(); } }

        private bool WidthAutoAdapt_ = false;
        /// <summary>
        /// The width follows the preferred widths of the panels (side by side summed, stacked the
        /// larger), e.g. for a container of fixed size controls.
        /// </summary>
        public bool WidthAutoAdapt
        {
            get => WidthAutoAdapt_;
            // The width is set only at the moment this is turned on. Turning it off leaves the
            // width as it is.
            set { WidthAutoAdapt_ = value; if (value) Width = GetPreferredSize(System.Drawing.Size.Empty).Width; }
        }
        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
        {
            // Hidden or missing panels count as size zero.
            System.Drawing.Size s1 = Panel1_ == null || HidePanel1_ ? System.Drawing.Size.Empty : Panel1_.GetPreferredSize(System.Drawing.Size.Empty);
            System.Drawing.Size s2 = Panel2_ == null || HidePanel2_ ? System.Drawing.Size.Empty : Panel2_.GetPreferredSize(System.Drawing.Size.Empty);
            // The splitter width is counted even when a panel is hidden or missing.
            return SplitContainer_.Orientation == System.Windows.Forms.Orientation.Vertical
                ? new System.Drawing.Size(s1.Width + s2.Width + SplitContainer_.SplitterWidth, Math.Max(s1.Height, s2.Height))
                : new System.Drawing.Size(Math.Max(s1.Width, s2.Width), s1.Height + s2.Height + SplitContainer_.SplitterWidth);
        }

        /// <summary>
        /// Raised when the splitter's context menu opens; handlers add its items.
        /// </summary>
        public event CancelEventHandler ContextMenuStrip_Splitter_Opening;
        #endregion Properties

        #region Layout
        /// <summary>
        /// These layouts put Panel2 into the container's first panel. Every other value keeps
        /// Panel1 first, the slider layouts included.
        /// </summary>
        private bool Swapped => Orientation_ == PanelOrientation.Left || Orientation_ == PanelOrientation.RightLeft || Orientation_ == PanelOrientation.Top;
        private bool UpdateActive = false;

        private void UpdatePanels()
        {
            UpdateActive = true;
            try
            {
                SplitContainer_.SuspendLayout();
                // Both sides are emptied first, so a control that moves to the other side or is
                // replaced is not left behind.
                SplitContainer_.Panel1.Controls.Clear();
                SplitContainer_.Panel2.Controls.Clear();
                SplitContainer_.Orientation = Orientation_.ToOrientation();
                Control first = Swapped ? Panel2_ : Panel1_;
                Control second = Swapped ? Panel1_ : Panel2_;
                // Each control is docked to fill; any Dock set by the caller is overwritten.
                if (first != null) { first.Dock = DockStyle.Fill; SplitContainer_.Panel1.Controls.Add(first); }
                if (second != null) { second.Dock = DockStyle.Fill; SplitContainer_.Panel2.Controls.Add(second); }
                SplitContainer_.ResumeLayout(true);
            }
            finally { UpdateActive = false; }
            // These run after UpdateActive is cleared; UpdateSplitterDistance guards its own
            // change.
            UpdateCollapsed();
            UpdateSplitterDistance();
        }
        private void UpdateCollapsed()
        {
            bool hideFirst = Swapped ? HidePanel2_ : HidePanel1_;
            bool hideSecond = Swapped ? HidePanel1_ : HidePanel2_;
            // Hiding both panels collapses neither, so both stay shown.
            SplitContainer_.Panel1Collapsed = hideFirst && !hideSecond;
            SplitContainer_.Panel2Collapsed = hideSecond && !hideFirst;
        }
        /// <summary>
        /// The length the splitter divides: the width when side by side (Vertical), the height when
        /// stacked.
        /// </summary>
        private int SplitLength => SplitContainer_.Orientation == System.Windows.Forms.Orientation.Vertical ? SplitContainer_.Width : SplitContainer_.Height;
        private float SplitRatioFromSplitter()
        {
            // The splitter itself is excluded, e.g. width 410 with splitter 4 gives 406.
            int len = SplitLength - SplitContainer_.SplitterWidth;
            if (len <= 0) return SplitRatio_;
            float r = (float)SplitContainer_.SplitterDistance / len;
            // The ratio always refers to the caller's Panel1. In swapped layouts that is the
            // container's second panel, hence 1 - r.
            return Swapped ? 1f - r : r;
        }
        private void UpdateSplitterDistance()
        {
            int len = SplitLength - SplitContainer_.SplitterWidth;
            if (len <= 0) return;
            float r = Swapped ? 1f - SplitRatio_ : SplitRatio_;
            // E.g. ratio 0.25 over 400 gives 100; when swapped, 0.75 gives 300.
            int d = (int)Math.Round(r * len);
            // Kept within [Panel1MinSize, len - Panel2MinSize]. When the container is too small
            // for both, Panel1MinSize wins.
            d = Math.Max(SplitContainer_.Panel1MinSize, Math.Min(len - SplitContainer_.Panel2MinSize, d));
            if (d < 0) return;
            UpdateActive = true;
            try { SplitContainer_.SplitterDistance = d; }
            // The container can be too small for both minimum sizes; the next resize sets it.
            catch (InvalidOperationException) { }
            catch (ArgumentOutOfRangeException) { }
            finally { UpdateActive = false; }
        }
        #endregion Layout

        #region IRecurSerializable
        /// <summary>
        /// Written as entry "0"; SetObjectData reads it without checking it.
        /// </summary>
        private const int ClassVersion = 0;
        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + "0", ClassVersion);
            info.AddValue(prefix + "1", (int)Orientation_);
            info.AddValue(prefix + "2", SplitRatio_);
            info.AddValue(prefix + "3", HidePanel1_);
            info.AddValue(prefix + "4", HidePanel2_);
        }
        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // Read only to consume the version entry.
            info.GetInt32(prefix + "0");
            // Restored through the public setters, so the layout is rebuilt and OrientationChanged
            // may fire. The ratio is set after the orientation so it applies to the new layout.
            Orientation = (PanelOrientation)info.GetInt32(prefix + "1");
            SplitRatio = info.GetSingle(prefix + "2");
            HidePanel1 = info.GetBoolean(prefix + "3");
            HidePanel2 = info.GetBoolean(prefix + "4");
        }
        #endregion IRecurSerializable
    }
}
