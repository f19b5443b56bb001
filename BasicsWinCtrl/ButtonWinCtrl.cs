/*
 * The mouse and key handlers only set the hover and pressed flags or State, then request a
 * repaint; OnPaint builds the whole look from those flags. Painting draws the system button frame,
 * then the current state's image fitted into the face inside the border and padding, then the text
 * to the right of the image. In toggle mode a click flips State first, which repaints and raises
 * StateChanged, and then runs the normal Click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace BasicsWinCtrl
{
    /// <summary>
    /// An image button. In push button mode (the default) it acts like a Button; otherwise each
    /// click toggles State, the button shows pressed while State is set and StateChanged is
    /// raised. Images holds one image per state; Image sets both.
    /// </summary>
    public class ButtonWinCtrl : BaseControl
    {
        #region StateImages
        /// <summary>
        /// The images of the two states; an unset image falls back to the other one.
        /// </summary>
        public class StateImages
        {
            /// <summary>
            /// The owner is kept so that setting an image through the indexer repaints the button
            /// at once.
            /// </summary>
            internal StateImages(ButtonWinCtrl Owner) { Owner_ = Owner; }
            private readonly ButtonWinCtrl Owner_;
            private Image ImageFalse_, ImageTrue_;
            public Image this[bool State]
            {
                // With only Images[false] set, both states show that image, and the other way
                // round; null comes back only when neither is set.
                get => State ? (ImageTrue_ ?? ImageFalse_) : (ImageFalse_ ?? ImageTrue_);
                set
                {
                    if (State) ImageTrue_ = value; else ImageFalse_ = value;
                    Owner_.Invalidate();
                }
            }
        }
        #endregion StateImages

        #region Constructor
        public ButtonWinCtrl()
        {
            Images_ = new StateImages(this);
            // UserPaint leaves all drawing to OnPaint. Selectable together with TabStop lets the
            // button take focus, which the Space/Enter handling in OnKeyUp needs.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            TabStop = true;
            ImagePadding_ = ButtonImagePadding;
            // The default size is one icon edge plus the border on both sides, plus the padding.
            // With an icon edge of 16 this gives n = 16 + 2 * 3 = 22 before the padding.
            int n = ToolStripBarIconSize.ToInt() + 2 * BorderWidth;
            Size = new Size(n + ImagePadding_.Horizontal, n + ImagePadding_.Vertical);
        }
        public ButtonWinCtrl(Padding ImagePadding)
            : this()
        {
            this.ImagePadding = ImagePadding;
        }
        public ButtonWinCtrl(Image Image)
            : this()
        {
            this.Image = Image;
        }
        /// <summary>
        /// The icon is turned into a bitmap at the toolbar icon size and then set for both states
        /// through Image.
        /// </summary>
        public ButtonWinCtrl(Icon Icon)
            : this(Icon.ToBitmap(ToolStripBarIconSize))
        {
        }
        public ButtonWinCtrl(Icon IconStateFalse, Icon IconStateTrue)
            : this()
        {
            // The first icon shows while State is false, the second while it is true.
            Images_[false] = IconStateFalse.ToBitmap(ToolStripBarIconSize);
            Images_[true] = IconStateTrue.ToBitmap(ToolStripBarIconSize);
        }
        #endregion Constructor

        #region Properties
        /// <summary>
        /// Pixels kept free on each side of the client area for the frame. Both the default size
        /// and the painted face subtract this value.
        /// </summary>
        private const int BorderWidth = 3;

        private readonly StateImages Images_;
        public StateImages Images => Images_;

        /// <summary>
        /// The image of both states.
        /// </summary>
        public Image Image
        {
            // Returns the image of the current State, so after the two states get different images
            // the getter no longer returns what was last set.
            get => Images_[State_];
            set { Images_[false] = value; Images_[true] = value; }
        }

        private Padding ImagePadding_;
        public Padding ImagePadding
        {
            get => ImagePadding_;
            set { ImagePadding_ = value; Invalidate(); }
        }

        private bool ImageStretchToMax_ = false;
        /// <summary>
        /// Stretches the image over the whole button face instead of showing it at its size.
        /// </summary>
        public bool ImageStretchToMax
        {
            get => ImageStretchToMax_;
            set { ImageStretchToMax_ = value; Invalidate(); }
        }

        /// <summary>
        /// When false, each click or Space/Enter flips State instead of acting only as a push
        /// button.
        /// </summary>
        public bool PushButtonMode { get; set; } = true;

        private bool State_ = false;
        public bool State
        {
            get => State_;
            set
            {
                // Assigning the same value returns early, so StateChanged fires only on a real
                // change and causes no extra repaint.
                if (State_ == value) return;
                State_ = value;
                Invalidate();
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler StateChanged;

        public override string Text
        {
            get => base.Text;
            set { base.Text = value; Invalidate(); }
        }
        #endregion Properties

        #region Mouse and keyboard
        private bool MouseOver_ = false, MouseDown_ = false;
        protected override void OnMouseEnter(EventArgs e) { MouseOver_ = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { MouseOver_ = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button shows the pressed look and takes focus. OnMouseUp clears the
            // flag for any button.
            if (e.Button == MouseButtons.Left) { MouseDown_ = true; Focus(); Invalidate(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            MouseDown_ = false;
            Invalidate();
            base.OnMouseUp(e);
        }
        protected override void OnClick(EventArgs e)
        {
            // State flips before base.OnClick, so StateChanged has already fired and Click
            // handlers see the new State.
            if (!PushButtonMode) State = !State;
            base.OnClick(e);
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Acting on key release, like a normal button, routes Space and Enter through the same
            // OnClick path as a mouse click.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        #endregion Mouse and keyboard

        #region Paint
        protected override void OnPaint(PaintEventArgs e)
        {
            // Precedence: disabled beats pressed, pressed (mouse held or State set) beats hot, and
            // hot beats normal.
            PushButtonState pbs = !Enabled ? PushButtonState.Disabled
                : (MouseDown_ || State_) ? PushButtonState.Pressed
                : MouseOver_ ? PushButtonState.Hot
                : PushButtonState.Normal;
            Rectangle r = ClientRectangle;
            ButtonRenderer.DrawButton(e.Graphics, r, Focused && ShowFocusCues, pbs);
            Rectangle face = Rectangle.Inflate(r, -BorderWidth, -BorderWidth);
            // Face = client area minus the border, then minus the padding. Width and height are
            // clamped at 0, so a button that is too small gives an empty face and the image is
            // skipped.
            face = new Rectangle(face.Left + ImagePadding_.Left, face.Top + ImagePadding_.Top, Math.Max(0, face.Width - ImagePadding_.Horizontal), Math.Max(0, face.Height - ImagePadding_.Vertical));
            Image img = Images_[State_];
            int textLeft = face.Left;
            if (img != null && face.Width > 0 && face.Height > 0)
            {
                Rectangle ri;
                if (ImageStretchToMax_) ri = face;
                else
                {
                    // The image only shrinks, never grows. For example, a 20x20 face and a 32x16
                    // image give min(1, min(0.625, 1.25)) = 0.625, so the image is drawn at 20x10.
                    float scale = Math.Min(1f, Math.Min((float)face.Width / img.Width, (float)face.Height / img.Height));
                    Size si = new Size((int)(img.Width * scale), (int)(img.Height * scale));
                    // The image is centred horizontally only when there is no text; with text it
                    // sits at the left so the text can follow. Vertically it is always centred.
                    ri = new Rectangle(string.IsNullOrEmpty(Text) ? face.Left + (face.Width - si.Width) / 2 : face.Left, face.Top + (face.Height - si.Height) / 2, si.Width, si.Height);
                }
                if (Enabled) e.Graphics.DrawImage(img, ri);
                else ControlPaint.DrawImageDisabled(e.Graphics, img, ri.Left, ri.Top, BackColor);
                // Text starts after the image plus the right padding. Without an image it starts
                // at the left edge of the face.
                textLeft = ri.Right + ImagePadding_.Right;
            }
            // The text is centred and word-wrapped in the part of the face right of the image, and
            // grey while disabled.
            if (!string.IsNullOrEmpty(Text))
                TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(textLeft, face.Top, face.Right - textLeft, face.Height), Enabled ? ForeColor : SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
        #endregion Paint
    }
}
