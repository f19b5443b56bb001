using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A menu item that stands for one colour: it shows a swatch of Color as its image, and the
    /// click handler reads the colour back from the sender.
    /// </summary>
    public class ColorToolStripMenuItem : ToolStripMenuItem
    {
        #region Constructor
        public ColorToolStripMenuItem(Color Color, IconSize IconSize)
        {
            IconSize_ = IconSize;
            this.Color = Color;
        }
        #endregion Constructor

        #region Properties
        private readonly IconSize IconSize_;
        private Color Color_;
        public Color Color
        {
            get => Color_;
            set
            {
                Color_ = value;
                Text = value.IsNamedColor ? value.Name : "#" + (value.ToArgb() & 0xFFFFFF).ToString("X6");
                Image = DrawingFormsExtensions.ToBitmapColorDot(value, IconSize_);
            }
        }
        #endregion Properties
    }
}
