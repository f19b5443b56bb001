/*
 * Stacks a label row over a client control inside one container, with an optional counter control
 * right-aligned in that row. Every setter that affects the geometry, and SizeChanged and
 * FontChanged, calls UpdateLayout. UpdateLayout may first resize the container from
 * GetPreferredSize, then places the counter, label and client from the row height that
 * LabelRowHeight derives from the text and the counter control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A control with a label above it. An optional LabelCounterControl (e.g. a button bar) sits
    /// at the right end of the label row. SizeAutoAdapt sizes the whole to the label and the
    /// client's preferred size; HeightAutoAdapt adapts only the height.
    /// </summary>
    public class BaseControlLabelled : BaseControl
    {
        #region Constructor
        public BaseControlLabelled(Control ClientControl)
            : this(ClientControl, string.Empty)
        {
        }
        public BaseControlLabelled(Control ClientControl, string LabelText)
            : this(ClientControl, LabelText, null)
        {
        }
        public BaseControlLabelled(Control ClientControl, ControlArrayWinCtrl LabelCounterControl)
            : this(ClientControl, string.Empty, LabelCounterControl)
        {
        }
        private BaseControlLabelled(Control ClientControl, string LabelText, Control LabelCounterControl)
        {
            // Layout is suspended while the children are added, and ResumeLayout(false) does not
            // run a pending layout, because UpdateLayout positions everything itself at the end.
            SuspendLayout();
            Label_ = new Label() { AutoSize = false, Text = LabelText ?? string.Empty, TextAlign = ContentAlignment.BottomLeft, AutoEllipsis = true };
            Controls.Add(Label_);
            ClientControl_ = ClientControl;
            if (ClientControl_ != null) Controls.Add(ClientControl_);
            this.LabelCounterControl = LabelCounterControl;
            ResumeLayout(false);
            // The handlers are attached only after the children exist; setting Size inside
            // UpdateLayout raises SizeChanged again, which the UpdateLayoutActive guard absorbs.
            SizeChanged += (s, e) => UpdateLayout();
            FontChanged += (s, e) => UpdateLayout();
            UpdateLayout();
        }
        #endregion Constructor

        #region Properties
        private readonly Label Label_;
        public Label Label => Label_;

        private readonly Control ClientControl_;
        public Control ClientControl => ClientControl_;

        /// <summary>
        /// The label text.
        /// </summary>
        public override string Text
        {
            get => Label_.Text;
            // Null becomes the empty string, and the row height is recomputed because it depends
            // on the text.
            set { Label_.Text = value ?? string.Empty; UpdateLayout(); }
        }

        public override string ToolTip_Caption
        {
            get => base.ToolTip_Caption;
            set
            {
                base.ToolTip_Caption = value;
                // The caption is put on the label and on the client control too, so hovering over
                // either shows it.
                ToolTip.SetToolTip(Label_, value);
                if (ClientControl_ != null) ToolTip.SetToolTip(ClientControl_, value);
            }
        }

        private Control LabelCounterControl_;
        /// <summary>
        /// A control at the right end of the label row.
        /// </summary>
        public Control LabelCounterControl
        {
            get => LabelCounterControl_;
            set
            {
                // Assigning the same control again does nothing; otherwise the old one is taken
                // out of Controls before the new one is added.
                if (LabelCounterControl_ == value) return;
                if (LabelCounterControl_ != null) Controls.Remove(LabelCounterControl_);
                LabelCounterControl_ = value;
                if (value != null) Controls.Add(value);
                UpdateLayout();
            }
        }
        private bool LabelCounterWinCtrl_AssignLabelHeight_ = true;
        /// <summary>
        /// The label row takes the height of the counter control, which is then resized to it;
        /// when false the counter control keeps its own height.
        /// </summary>
        public bool LabelCounterWinCtrl_AssignLabelHeight
        {
            get => LabelCounterWinCtrl_AssignLabelHeight_;
            set { LabelCounterWinCtrl_AssignLabelHeight_ = value; UpdateLayout(); }
        }
        private int LabelCounterWinCtrl_dY_ = 0;
        /// <summary>
        /// Vertical gap between the counter control and the client control.
        /// </summary>
        public int LabelCounterWinCtrl_dY
        {
            get => LabelCounterWinCtrl_dY_;
            set { LabelCounterWinCtrl_dY_ = value; UpdateLayout(); }
        }

        private bool HeightAutoAdapt_ = false;
        public bool HeightAutoAdapt
        {
            get => HeightAutoAdapt_;
            set { HeightAutoAdapt_ = value; UpdateLayout(); }
        }
        private bool SizeAutoAdapt_ = false;
        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            set { SizeAutoAdapt_ = value; UpdateLayout(); }
        }
        #endregion Properties

        #region Layout
        /// <summary>
        /// Height the label needs for the text (at least one line).
        /// </summary>
        public int LabelHeight() => LabelHeight(Label_.Text);
        public int LabelHeight(string Text)
        {
            // Empty text gives height 0, so the label row collapses unless a visible counter
            // control sets its height.
            if (string.IsNullOrEmpty(Text)) return 0;
            return TextRenderer.MeasureText(Text, Label_.Font).Height;
        }
        /// <summary>
        /// Height of the label row.
        /// </summary>
        public int LabelRowHeight
        {
            get
            {
                int h = LabelHeight(Label_.Text);
                // A visible counter control raises the row to its height plus the gap: text 15
                // high, counter 24, gap 2 gives 26.
                if (LabelCounterControl_ != null && LabelCounterControl_.Visible) h = Math.Max(h, LabelCounterControl_.Height + LabelCounterWinCtrl_dY_);
                return h;
            }
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // The client contributes its preferred size when AutoSize is on, else its current
            // size; text boxes, combo boxes and numeric fields always use their preferred height.
            Size c = ClientControl_ == null ? Size.Empty : (ClientControl_.AutoSize ? ClientControl_.GetPreferredSize(Size.Empty) : ClientControl_.Size);
            if (ClientControl_ is TextBox || ClientControl_ is ComboBox || ClientControl_ is NumericUpDown) c.Height = ClientControl_.GetPreferredSize(Size.Empty).Height;
            // The label needs its text width, plus the counter width and dX when a counter control
            // is set.
            int wLabel = TextRenderer.MeasureText(Label_.Text, Label_.Font).Width + (LabelCounterControl_ != null ? LabelCounterControl_.Width + dX : 0);
            return new Size(Math.Max(c.Width, wLabel), LabelRowHeight + c.Height);
        }

        private bool UpdateLayoutActive = false;
        private void UpdateLayout()
        {
            // The flag blocks re-entry from the SizeChanged raised below, and the null check skips
            // calls that arrive before the label is created.
            if (UpdateLayoutActive || Label_ == null) return;
            UpdateLayoutActive = true;
            try
            {
                // SizeAutoAdapt takes precedence over HeightAutoAdapt; the rectangle below is read
                // after the resize.
                if (SizeAutoAdapt_) Size = GetPreferredSize(Size.Empty);
                else if (HeightAutoAdapt_) Height = GetPreferredSize(Size.Empty).Height;
                Rectangle r = ClientRectangle;
                int hRow = LabelRowHeight;
                int wCounter = 0;
                if (LabelCounterControl_ != null)
                {
                    // With AssignLabelHeight the counter fills the row minus the gap, at least 1:
                    // row 26 and gap 2 give 24.
                    int hCounter = LabelCounterWinCtrl_AssignLabelHeight_ ? Math.Max(1, hRow - LabelCounterWinCtrl_dY_) : LabelCounterControl_.Height;
                    wCounter = LabelCounterControl_.Width;
                    // The counter's bottom edge sits the gap above the client: top = 0 + 26 - 2 -
                    // 24 = 0.
                    LabelCounterControl_.Bounds = new Rectangle(r.Right - wCounter, r.Top + hRow - LabelCounterWinCtrl_dY_ - hCounter, wCounter, hCounter);
                }
                // The label takes the width left of the counter, minus dX when a counter control
                // is present, never below 0.
                Label_.Bounds = new Rectangle(r.Left, r.Top, Math.Max(0, r.Width - wCounter - (wCounter > 0 ? dX : 0)), hRow);
                // The client fills everything under the row, with its height clamped at 0 when the
                // container is shorter than the row.
                if (ClientControl_ != null) ClientControl_.Bounds = new Rectangle(r.Left, r.Top + hRow, r.Width, Math.Max(0, r.Height - hRow));
            }
            finally { UpdateLayoutActive = false; }
        }
        #endregion Layout
    }
}
