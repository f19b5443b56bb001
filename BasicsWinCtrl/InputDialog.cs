using System;
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A modal dialog that hosts a control with a description and OK/Cancel (and optionally
    /// Apply/Reset) buttons. ShowDialog returns OK only when the user confirms; the caller then
    /// reads the edited value back from the hosted control.
    /// </summary>
    public class InputDialog : Form
    {
        #region Constructor
        public InputDialog(Control ClientControl)
            : this(ClientControl, string.Empty)
        {
        }
        public InputDialog(Control ClientControl, string Description)
        {
            SuspendLayout();
            InputWinCtrl_ = new InputWinCtrl(ClientControl, Description) { Dock = DockStyle.Fill };
            Controls.Add(InputWinCtrl_);
            AcceptButton = InputWinCtrl_.ButtonOK;
            CancelButton = InputWinCtrl_.ButtonCancel;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Application.ProductName;
            ClientSize = InputWinCtrl_.GetPreferredSize(Size.Empty);
            ResumeLayout(true);
            Application.ApplicationExit += Application_ApplicationExit;
            Disposed += (s, e) => Application.ApplicationExit -= Application_ApplicationExit;
        }
        #endregion Constructor

        #region Controls
        private readonly InputWinCtrl InputWinCtrl_;
        public InputWinCtrl InputWinCtrl => InputWinCtrl_;
        /// <summary>
        /// The dialog's content, an InputWinCtrl whose ClientControl is the edited control.
        /// </summary>
        public Control ClientControl => InputWinCtrl_;

        /// <summary>
        /// The dialog takes the size that shows the hosted control at its present size.
        /// </summary>
        public bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            set
            {
                SizeAutoAdapt_ = value;
                if (value) ClientSize = InputWinCtrl_.GetPreferredSize(Size.Empty);
            }
        }
        private bool SizeAutoAdapt_ = false;
        #endregion Controls

        #region Appearance and position
        /// <summary>
        /// Takes font and colours of the control, and the icon of a form.
        /// </summary>
        public void CopyFrom(Control Control)
        {
            if (Control == null) return;
            Font = Control.Font;
            BackColor = Control.BackColor;
            ForeColor = Control.ForeColor;
            if (Control is Form f && f.Icon != null) Icon = f.Icon;
        }
        /// <summary>
        /// Shows the dialog centred over the form, or centred on the screen without one.
        /// </summary>
        public void CenterToForm(Form Form)
        {
            if (Form == null) { StartPosition = FormStartPosition.CenterScreen; return; }
            CenterToRectangle(Form.Bounds);
        }
        /// <summary>
        /// Shows the dialog centred over the control.
        /// </summary>
        public void CenterToControl(Control Control)
        {
            if (Control == null) { StartPosition = FormStartPosition.CenterScreen; return; }
            CenterToRectangle(Control.RectangleToScreen(Control.ClientRectangle));
        }
        private void CenterToRectangle(Rectangle r)
        {
            StartPosition = FormStartPosition.Manual;
            Location = new Point(r.Left + (r.Width - Width) / 2, r.Top + (r.Height - Height) / 2);
        }
        #endregion Appearance and position

        #region Application exit
        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            if (!OnApplicationExit()) Dispose();
        }
        /// <summary>
        /// Called when the application exits; the dialog is disposed unless this returns true.
        /// </summary>
        protected virtual bool OnApplicationExit() => false;
        #endregion Application exit
    }
}
