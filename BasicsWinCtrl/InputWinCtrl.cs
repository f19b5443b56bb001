using System;
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// The content of an InputDialog: a description on top, the edited control in the middle and
    /// the OK, Cancel, Apply and Reset buttons below. OK and Cancel close the dialog with their
    /// DialogResult; Apply and Reset only raise their events.
    /// </summary>
    public class InputWinCtrl : BaseControl
    {
        #region Constructor
        public InputWinCtrl(Control ClientControl)
            : this(ClientControl, string.Empty)
        {
        }
        public InputWinCtrl(Control ClientControl, string Description)
        {
            SuspendLayout();
            lb_Description = new Label() { Dock = DockStyle.Top, AutoSize = false, Text = Description ?? string.Empty, Padding = new Padding(dX, dY, dX, dY) };
            fp_Buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Padding = new Padding(dX) };
            bt_OK = new Button() { Text = "OK", DialogResult = DialogResult.OK };
            bt_Cancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel };
            bt_Apply = new Button() { Text = "Apply", Visible = false };
            bt_Reset = new Button() { Text = "Reset", Visible = false };
            bt_OK.Click += (s, e) => ButtonOK_Click?.Invoke(this, e);
            bt_Cancel.Click += (s, e) => ButtonCancel_Click?.Invoke(this, e);
            bt_Apply.Click += (s, e) => ButtonApply_Click?.Invoke(this, e);
            bt_Reset.Click += (s, e) => ButtonReset_Click?.Invoke(this, e);
            fp_Buttons.Controls.AddRange(new Control[] { bt_Cancel, bt_OK, bt_Apply, bt_Reset });

            ClientControl_ = ClientControl;
            ClientControl_.Dock = DockStyle.Fill;
            // Docking takes the controls in reverse order: description and buttons first, the
            // client control fills the rest.
            Controls.Add(ClientControl_);
            Controls.Add(fp_Buttons);
            Controls.Add(lb_Description);
            UpdateDescriptionHeight();
            ResumeLayout(true);
            SizeChanged += (s, e) => UpdateDescriptionHeight();
        }
        #endregion Constructor

        #region Controls
        private readonly Label lb_Description;
        private readonly FlowLayoutPanel fp_Buttons;
        private readonly Button bt_OK, bt_Cancel, bt_Apply, bt_Reset;
        private readonly Control ClientControl_;

        /// <summary>
        /// The edited control.
        /// </summary>
        public Control ClientControl => ClientControl_;
        public Button ButtonOK => bt_OK;
        public Button ButtonCancel => bt_Cancel;

        /// <summary>
        /// The description shown above the edited control.
        /// </summary>
        public override string Text
        {
            get => lb_Description.Text;
            set { lb_Description.Text = value ?? string.Empty; UpdateDescriptionHeight(); }
        }

        private void UpdateDescriptionHeight()
        {
            if (lb_Description.Text.Length == 0) { lb_Description.Height = 0; return; }
            int w = Math.Max(50, ClientSize.Width - lb_Description.Padding.Horizontal);
            lb_Description.Height = TextRenderer.MeasureText(lb_Description.Text, lb_Description.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak).Height + lb_Description.Padding.Vertical;
        }

        /// <summary>
        /// Size that shows the client control at its present size with the description and the
        /// buttons.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size c = ClientControl_.Size;
            Size b = fp_Buttons.GetPreferredSize(Size.Empty);
            return new Size(Math.Max(c.Width, b.Width), c.Height + b.Height + lb_Description.Height);
        }
        #endregion Controls

        #region Buttons
        public bool ButtonOK_Enabled { get => bt_OK.Enabled; set => bt_OK.Enabled = value; }
        public bool ButtonCancel_Visisble { get => bt_Cancel.Visible; set => bt_Cancel.Visible = value; }
        public bool ButtonApply_Enabled { get => bt_Apply.Enabled; set => bt_Apply.Enabled = value; }
        public bool ButtonApply_Visisble { get => bt_Apply.Visible; set => bt_Apply.Visible = value; }
        public bool ButtonReset_Visisble { get => bt_Reset.Visible; set => bt_Reset.Visible = value; }

        /// <summary>
        /// Raised before the dialog closes with OK.
        /// </summary>
        public event EventHandler ButtonOK_Click;
        public event EventHandler ButtonCancel_Click;
        public event EventHandler ButtonApply_Click;
        public event EventHandler ButtonReset_Click;
        #endregion Buttons
    }
}
