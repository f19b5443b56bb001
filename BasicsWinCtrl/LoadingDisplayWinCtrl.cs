using System;
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A "Loading ..." cover shown in front of a panel while its content is computed; the owner
    /// brings it to the front and sends it back.
    /// </summary>
    public class LoadingDisplayWinCtrl : BaseControl
    {
        public LoadingDisplayWinCtrl()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            Text = "Loading ...";
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Font f = new Font(Font.FontFamily, Font.Size * 1.5f))
                TextRenderer.DrawText(e.Graphics, Text, f, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
