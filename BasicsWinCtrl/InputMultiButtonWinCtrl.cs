/*
 * Lays out an optional image on the left, a message filling the middle and a non-wrapping row of
 * buttons along the bottom, with one button per text in the given order. Every button's click is
 * forwarded through ButtonClick with the clicked button as sender, so handlers tell the buttons
 * apart by sender. When ButtonWidthMaximize is set, each resize spreads the buttons evenly over
 * the row.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A message with a row of buttons; a click on any of them raises ButtonClick with the button
    /// as sender.
    /// </summary>
    public class InputMultiButtonWinCtrl : BaseControl
    {
        #region Constructor
        public InputMultiButtonWinCtrl(Image Image, string Text, params string[] ButtonTexts)
        {
            SuspendLayout();
            // Without an image the box is 0 wide, so the text takes the whole width.
            pb_Image = new PictureBox() { Dock = DockStyle.Left, Image = Image, SizeMode = PictureBoxSizeMode.CenterImage, Width = Image != null ? Image.Width + 2 * dX : 0 };
            lb_Text = new Label() { Dock = DockStyle.Fill, Text = Text ?? string.Empty, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(dX) };
            fp_Buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.LeftToRight, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Padding = new Padding(dX) };
            // Null ButtonTexts give an empty button array, which ButtonSize and the width update
            // handle.
            Buttons_ = (ButtonTexts ?? new string[0]).Select(tx =>
            {
                Button bt = new Button() { Text = tx, Margin = new Padding(dX / 2) };
                bt.Click += (s, e) => ButtonClick?.Invoke(s, e);
                return bt;
            }).ToArray();
            fp_Buttons.Controls.AddRange(Buttons_);
            // The filling label is added first because docking lays out the last added control
            // first, so the buttons take the bottom, the image the left and the label the rest.
            Controls.Add(lb_Text);
            Controls.Add(pb_Image);
            Controls.Add(fp_Buttons);
            ResumeLayout(true);
        }
        #endregion Constructor

        #region Controls
        private readonly PictureBox pb_Image;
        private readonly Label lb_Text;
        private readonly FlowLayoutPanel fp_Buttons;
        private readonly Button[] Buttons_;

        public override string Text { get => lb_Text.Text; set => lb_Text.Text = value ?? string.Empty; }

        /// <summary>
        /// The button with the text, or null.
        /// </summary>
        public Button Button(string Text) => Buttons_.FirstOrDefault(bx => bx.Text == Text);

        /// <summary>
        /// Size of the largest button.
        /// </summary>
        public Size ButtonSize => Buttons_.Length == 0 ? Size.Empty : new Size(Buttons_.Max(bx => bx.Width), Buttons_.Max(bx => bx.Height));

        /// <summary>
        /// Spreads the buttons over the whole width.
        /// </summary>
        public bool ButtonWidthMaximize
        {
            get => ButtonWidthMaximize_;
            set { ButtonWidthMaximize_ = value; UpdateButtonWidth(); }
        }
        private bool ButtonWidthMaximize_ = false;

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateButtonWidth();
        }
        private void UpdateButtonWidth()
        {
            // Buttons_ is still null if a resize arrives before the constructor has created the
            // buttons.
            if (!ButtonWidthMaximize_ || Buttons_ == null || Buttons_.Length == 0) return;
            // Example: a client width of 420 with 20 of padding over 4 buttons gives 100 each,
            // less dX; no button shrinks below its preferred width.
            int w = (fp_Buttons.ClientSize.Width - fp_Buttons.Padding.Horizontal) / Buttons_.Length - dX;
            foreach (Button bx in Buttons_) bx.Width = Math.Max(w, bx.GetPreferredSize(Size.Empty).Width);
        }

        public event EventHandler ButtonClick;
        #endregion Controls
    }
}
