using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A page of a TabWinCtrl: text, image and the control it shows.
    /// </summary>
    public class TabPageWinCtrl : TabPage
    {
        public TabPageWinCtrl()
        {
            UseVisualStyleBackColor = true;
        }

        private Image Image_;
        /// <summary>
        /// The page's image in the tab; the owning TabWinCtrl puts it into its image list.
        /// </summary>
        public Image Image
        {
            get => Image_;
            set { Image_ = value; (Parent?.Parent as TabWinCtrl)?.UpdateImages(); }
        }

        private Control ClientControl_;
        /// <summary>
        /// The control shown on the page, filling it.
        /// </summary>
        public Control ClientControl
        {
            get => ClientControl_;
            set
            {
                if (ClientControl_ == value) return;
                if (ClientControl_ != null) Controls.Remove(ClientControl_);
                ClientControl_ = value;
                if (value != null)
                {
                    value.Dock = DockStyle.Fill;
                    Controls.Add(value);
                }
            }
        }
    }
}
