using System;
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Shows a control of another form (typically a hidden button bar) in a small floating dialog
    /// at a screen position; when the dialog closes, the control goes back to its parent.
    /// Without NoAutoCancelAll the dialog closes on a click into the control or when it loses the
    /// focus.
    /// </summary>
    public class ControlToFloatDialog : Form
    {
        public const int NoAutoCancelAll = ControlToFloatDialogOption.NoAutoCancelAll;

        public ControlToFloatDialog(Control Control, int Options, Point Location)
            : this(Control, Options, Location, ContentAlignment.TopLeft)
        {
        }
        public ControlToFloatDialog(Control Control, int Options, Point Location, ContentAlignment Alignment)
        {
            Control_ = Control;
            Options_ = Options;
            ParentOld_ = Control.Parent;
            IndexOld_ = ParentOld_ != null ? ParentOld_.Controls.GetChildIndex(Control) : -1;
            VisibleOld_ = Control.Visible;
            DockOld_ = Control.Dock;
            LocationOld_ = Control.Location;

            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = string.Empty;
            ClientSize = Control.Size;
            // Location is the point of the dialog that Alignment names, e.g. its centre.
            Rectangle r = new Rectangle(Location, Size).Align(Size.Empty, Alignment);
            this.Location = new Point(2 * Location.X - r.X, 2 * Location.Y - r.Y);

            Control.Visible = true;
            Control.Dock = DockStyle.Fill;
            Controls.Add(Control);
            if ((Options & NoAutoCancelAll) == 0)
            {
                Control.Click += Control_Click;
                foreach (Control c in Control.Controls) c.Click += Control_Click;
                Deactivate += (s, e) => Close();
            }
            FormClosed += this_FormClosed;
        }

        private readonly Control Control_;
        private readonly int Options_;
        private readonly Control ParentOld_;
        private readonly int IndexOld_;
        private readonly bool VisibleOld_;
        private readonly DockStyle DockOld_;
        private readonly Point LocationOld_;

        private void Control_Click(object sender, EventArgs e) => BeginInvoke(new Action(Close));

        private void this_FormClosed(object sender, FormClosedEventArgs e)
        {
            Control_.Click -= Control_Click;
            foreach (Control c in Control_.Controls) c.Click -= Control_Click;
            Controls.Remove(Control_);
            Control_.Dock = DockOld_;
            Control_.Location = LocationOld_;
            Control_.Visible = (Options_ & ControlToFloatDialogOption.CloseAndVisibleAfterClosing) != 0 || VisibleOld_;
            if (ParentOld_ != null && !ParentOld_.IsDisposed)
            {
                ParentOld_.Controls.Add(Control_);
                if (IndexOld_ >= 0) ParentOld_.Controls.SetChildIndex(Control_, IndexOld_);
            }
        }
    }
}
