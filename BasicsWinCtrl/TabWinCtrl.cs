using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A tab control whose pages (TabPageWinCtrl) each show an image and one control.
    /// </summary>
    public class TabWinCtrl : BaseControl
    {
        public TabWinCtrl()
        {
            // ImageSize_ is already set by its field initializer when this body runs.
            tc_Tabs = new TabControl() { Dock = DockStyle.Fill, ImageList = new ImageList() { ColorDepth = ColorDepth.Depth32Bit, ImageSize = ImageSize_ } };
            tc_Tabs.SelectedIndexChanged += (s, e) => SelectedIndexChanged?.Invoke(this, e);
            Controls.Add(tc_Tabs);
            // The image list is created here and is disposed together with this control.
            Disposed += (s, e) => tc_Tabs.ImageList.Dispose();
        }

        private readonly TabControl tc_Tabs;

        /// <summary>
        /// The tab pages in order; assigning (an array) replaces them.
        /// </summary>
        public ArrayReadOnlyScalar<TabPageWinCtrl> Tabs
        {
            // A new array on each get. The cast holds because only the setter adds pages.
            get => tc_Tabs.TabPages.Cast<TabPageWinCtrl>().ToArray();
            set
            {
                tc_Tabs.SuspendLayout();
                tc_Tabs.TabPages.Clear();
                // Null clears all pages; null entries are skipped.
                if (value != null) tc_Tabs.TabPages.AddRange((~value).Where(tx => tx != null).ToArray());
                // Image indexes depend on page order, so they are rebuilt after the pages are
                // added.
                UpdateImages();
                tc_Tabs.ResumeLayout(true);
            }
        }

        public int SelectedIndex
        {
            get => tc_Tabs.SelectedIndex;
            set => tc_Tabs.SelectedIndex = value;
        }
        public event EventHandler SelectedIndexChanged;

        private Size ImageSize_ = BaseControl.ToolStripMenuItemIconSize.ToSize();
        /// <summary>
        /// Size of the images in the tabs.
        /// </summary>
        public Size ImageSize
        {
            get => ImageSize_;
            // The images are added again at the new size.
            set { ImageSize_ = value; tc_Tabs.ImageList.ImageSize = value; UpdateImages(); }
        }

        internal void UpdateImages()
        {
            ImageList il = tc_Tabs.ImageList;
            // Rebuilt from scratch: pages with an image take the next index, pages without get -1.
            // E.g. with, without, with gives 0, -1, 1.
            il.Images.Clear();
            foreach (TabPageWinCtrl tp in Tabs)
            {
                if (tp.Image == null) { tp.ImageIndex = -1; continue; }
                il.Images.Add(tp.Image);
                tp.ImageIndex = il.Images.Count - 1;
            }
        }
    }
}
