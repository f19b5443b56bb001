/*
 * Places its client controls one after another along Orientation, and each one takes the full
 * cross size of the client area. Every property setter and every size change ends in UpdateLayout.
 * UpdateLayout first resizes the array to GetPreferredSize when SizeAutoAdapt is set, then places
 * the controls that count as shown. Each control gets the ControlsPreferredSize length, keeps its
 * own length (dXYconst) or gets an equal share of the length. A reentry flag stops the SizeChanged
 * raised by its own resizing from starting a second pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A row (Horizontal) or column (Vertical) of controls with dX/dY gaps, e.g. a button bar.
    /// With dXYconst the gaps are fixed and the controls keep their size; otherwise the controls
    /// share the whole length. SizeAutoAdapt sizes the array to ControlsPreferredSize.
    /// </summary>
    public class ControlArrayWinCtrl : BaseControl
    {
        #region Constructor
        public ControlArrayWinCtrl()
            : this(Orientation.Horizontal)
        {
        }
        public ControlArrayWinCtrl(Orientation Orientation, params Control[] ClientControls)
        {
            Orientation_ = Orientation;
            this.ClientControls = ClientControls;
            // Any resize, including one that UpdateLayout makes itself, places the controls again.
            SizeChanged += (s, e) => UpdateLayout();
        }
        #endregion Constructor

        #region Properties
        private Orientation Orientation_;
        public Orientation Orientation
        {
            get => Orientation_;
            set { if (Orientation_ == value) return; Orientation_ = value; UpdateLayout(); }
        }

        private Control[] ClientControls_ = new Control[0];
        public Control[] ClientControls
        {
            // The getter returns a copy, so editing its elements does not change the array; assign
            // an array for a change to take effect.
            get => (Control[])ClientControls_.Clone();
            set
            {
                SuspendLayout();
                // Only controls still parented here are removed; a control that has meanwhile
                // moved to another parent is left where it is.
                foreach (Control c in ClientControls_) if (c.Parent == this) Controls.Remove(c);
                // Null entries are dropped, and a null array gives no controls.
                ClientControls_ = value == null ? new Control[0] : value.Where(cx => cx != null).ToArray();
                foreach (Control c in ClientControls_) Controls.Add(c);
                // No layout pass runs here because UpdateLayout places the controls right after.
                ResumeLayout(false);
                UpdateLayout();
            }
        }

        private bool dXYconst_ = false;
        /// <summary>
        /// Keeps the controls at their own size with fixed gaps instead of spreading them.
        /// </summary>
        public bool dXYconst { get => dXYconst_; set { dXYconst_ = value; UpdateLayout(); } }

        /// <summary>
        /// Size of the largest control; with SizeAutoAdapt it decides the size of every slot.
        /// </summary>
        public Size ControlsPreferredSize
        {
            // Size.Empty means not set, so the largest control decides; assigning Size.Empty goes
            // back to that.
            get => ControlsPreferredSize_.IsEmpty ? LargestControlSize : ControlsPreferredSize_;
            set { ControlsPreferredSize_ = value; UpdateLayout(); }
        }
        private Size ControlsPreferredSize_ = Size.Empty;
        private Size LargestControlSize => ClientControls_.Length == 0 ? Size.Empty : new Size(ClientControls_.Max(cx => cx.Width), ClientControls_.Max(cx => cx.Height));

        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            set { SizeAutoAdapt_ = value; UpdateLayout(); }
        }
        private bool SizeAutoAdapt_ = false;

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size slot = ControlsPreferredSize;
            // Visible is false while the control's parents are not shown, so before the handle
            // exists every control is counted. Example: 3 controls, slot 80 x 30 and dX 4 give,
            // horizontally, 3*80 + 2*4 = 248 by 30.
            int n = ClientControls_.Count(cx => cx.Visible || !IsHandleCreated);
            if (n == 0) return Size.Empty;
            return Orientation_ == Orientation.Horizontal
                ? new Size(n * slot.Width + (n - 1) * dX, slot.Height)
                : new Size(slot.Width, n * slot.Height + (n - 1) * dY);
        }
        #endregion Properties

        #region Layout
        private bool UpdateLayoutActive = false;
        private void UpdateLayout()
        {
            // Setting Size below raises SizeChanged, which calls back here; the flag makes that
            // call return at once.
            if (UpdateLayoutActive) return;
            UpdateLayoutActive = true;
            // The finally clears the flag also on the early return when nothing is shown, and on
            // an exception.
            try
            {
                if (SizeAutoAdapt_) Size = GetPreferredSize(Size.Empty);
                Control[] shown = ClientControls_.Where(cx => cx.Visible || !IsHandleCreated).ToArray();
                int n = shown.Length;
                if (n == 0) return;
                Rectangle r = ClientRectangle;
                int pos = 0;
                for (int i = 0; i < n; i++)
                {
                    Control c = shown[i];
                    if (Orientation_ == Orientation.Horizontal)
                    {
                        // With SizeAutoAdapt the slot width is used; with dXYconst alone the
                        // control keeps its width; otherwise the width less the n-1 dX spacings is
                        // shared. Example: width 248, n 3 and dX 4 give (248-8)/3 = 80; Math.Max
                        // keeps at least 1 pixel when the area is too small.
                        int w = dXYconst_ || SizeAutoAdapt_ ? (SizeAutoAdapt_ ? ControlsPreferredSize.Width : c.Width) : Math.Max(1, (r.Width - (n - 1) * dX) / n);
                        c.Bounds = new Rectangle(r.Left + pos, r.Top, w, r.Height);
                        pos += w + dX;
                    }
                    else
                    {
                        int h = dXYconst_ || SizeAutoAdapt_ ? (SizeAutoAdapt_ ? ControlsPreferredSize.Height : c.Height) : Math.Max(1, (r.Height - (n - 1) * dY) / n);
                        c.Bounds = new Rectangle(r.Left, r.Top + pos, r.Width, h);
                        pos += h + dY;
                    }
                }
            }
            finally { UpdateLayoutActive = false; }
        }
        #endregion Layout
    }
}
