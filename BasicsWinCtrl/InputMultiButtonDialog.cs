/*
 * Hosts an InputMultiButtonWinCtrl in a modal form. Closing is left to the caller, because the
 * buttons carry no DialogResult and only raise ButtonClick.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A modal question with free button texts; the caller handles
    /// InputMultiButtonWinCtrl.ButtonClick and closes the dialog.
    /// </summary>
    public class InputMultiButtonDialog : Form
    {
        public InputMultiButtonDialog(Image Image, string Text, params string[] ButtonTexts)
        {
            InputMultiButtonWinCtrl_ = new InputMultiButtonWinCtrl(Image, Text, ButtonTexts) { Dock = DockStyle.Fill };
            Controls.Add(InputMultiButtonWinCtrl_);
            this.Text = Application.ProductName;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Size buttons = InputMultiButtonWinCtrl_.ButtonSize;
            // The width is max(300, button count × (widest button + 2·dX)) and the height is 150;
            // null ButtonTexts count as zero buttons, which gives a width of 300.
            ClientSize = new Size(System.Math.Max(300, (ButtonTexts?.Length ?? 0) * (buttons.Width + 2 * InputMultiButtonWinCtrl_.dX)), 150);
        }

        private readonly InputMultiButtonWinCtrl InputMultiButtonWinCtrl_;
        public InputMultiButtonWinCtrl InputMultiButtonWinCtrl => InputMultiButtonWinCtrl_;

        public void CopyFrom(Control Control)
        {
            if (Control == null) return;
            Font = Control.Font;
            BackColor = Control.BackColor;
            ForeColor = Control.ForeColor;
        }
        public void CenterToForm(Form Form)
        {
            if (Form == null) { StartPosition = FormStartPosition.CenterScreen; return; }
            StartPosition = FormStartPosition.Manual;
            // Centres on the form's outer bounds with integer halves: an 800×600 form at (100,
            // 100) and a 320×190 dialog give (340, 305).
            Location = new Point(Form.Left + (Form.Width - Width) / 2, Form.Top + (Form.Height - Height) / 2);
        }
        /// <summary>
        /// The dialog size for a given width of its client area.
        /// </summary>
        public Size SizeFromClientWidth(int ClientWidth)
        {
            // Adds the border width, Width − ClientSize.Width, e.g. 316 − 300 = 16, so a client
            // width of 400 gives 416; the height is kept.
            return new Size(ClientWidth + (Width - ClientSize.Width), Height);
        }
    }
}
