using System;
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Picker of a matrix size (columns x rows) like a table-size picker: a grid of cells up to
    /// MatrixSizeMax; moving the mouse highlights the block from the top left corner, a click
    /// selects it (MatrixSize) and raises MatrixSizeSelected. ToolStrip wraps it into a menu item.
    /// </summary>
    public class MatrixSizeWinCtrl : BaseControl
    {
        public MatrixSizeWinCtrl() : this(new Size(5, 5), new Size(1, 1)) { }
        public MatrixSizeWinCtrl(Size MatrixSizeMax, Size MatrixSize)
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            this.MatrixSizeMax = MatrixSizeMax;
            this.MatrixSize = MatrixSize;
        }

        private Size MatrixSizeMax_ = new Size(5, 5);
        /// <summary>
        /// Largest size offered (at least 1 x 1).
        /// </summary>
        public Size MatrixSizeMax
        {
            get => MatrixSizeMax_;
            set
            {
                MatrixSizeMax_ = new Size(Math.Max(1, value.Width), Math.Max(1, value.Height));
                Size = PreferredSizeFor(MatrixSizeMax_);
                Invalidate();
            }
        }

        private Size MatrixSize_ = new Size(1, 1);
        /// <summary>
        /// Selected size (columns x rows), kept within 1 .. MatrixSizeMax.
        /// </summary>
        public Size MatrixSize
        {
            get => MatrixSize_;
            set
            {
                MatrixSize_ = new Size(Math.Max(1, Math.Min(MatrixSizeMax_.Width, value.Width)), Math.Max(1, Math.Min(MatrixSizeMax_.Height, value.Height)));
                Invalidate();
            }
        }
        public event EventHandler MatrixSizeSelected;

        /// <summary>
        /// Cell edge length in pixels.
        /// </summary>
        public int CellSize { get; set; } = 18;
        private int TextHeight => Font.Height + 4;
        private Size PreferredSizeFor(Size m) => new Size(m.Width * CellSize + 3, m.Height * CellSize + 3 + TextHeight);
        public override Size GetPreferredSize(Size proposedSize) => PreferredSizeFor(MatrixSizeMax_);

        private Size Hover_ = Size.Empty;
        private Size CellAt(Point p)
        {
            int c = Math.Max(1, Math.Min(MatrixSizeMax_.Width, p.X / CellSize + 1));
            int r = Math.Max(1, Math.Min(MatrixSizeMax_.Height, p.Y / CellSize + 1));
            return new Size(c, r);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Size h = CellAt(e.Location);
            if (h != Hover_) { Hover_ = h; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Hover_ = Size.Empty;
            Invalidate();
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            MatrixSize = CellAt(e.Location);
            MatrixSizeSelected?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Size mark = Hover_.IsEmpty ? MatrixSize_ : Hover_;
            using (var bSel = new SolidBrush(Color.FromArgb(120, SystemColors.Highlight)))
            using (var bCur = new SolidBrush(Color.FromArgb(60, SystemColors.Highlight)))
            using (var pen = new Pen(SystemColors.ControlDark))
            {
                for (int c = 0; c < MatrixSizeMax_.Width; c++)
                    for (int r = 0; r < MatrixSizeMax_.Height; r++)
                    {
                        var rc = new Rectangle(1 + c * CellSize, 1 + r * CellSize, CellSize - 2, CellSize - 2);
                        g.FillRectangle(SystemBrushes.Window, rc);
                        if (c < mark.Width && r < mark.Height) g.FillRectangle(bSel, rc);
                        else if (c < MatrixSize_.Width && r < MatrixSize_.Height) g.FillRectangle(bCur, rc);
                        g.DrawRectangle(pen, rc);
                    }
            }
            TextRenderer.DrawText(g, mark.Width + " x " + mark.Height, Font, new Rectangle(0, MatrixSizeMax_.Height * CellSize + 2, Width, TextHeight), ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// A menu item "Text (c x r)" whose drop-down holds a picker; picking calls Selected with
        /// the picker as sender and closes the menu.
        /// </summary>
        public static ToolStripMenuItem ToolStrip(string Text, Size MatrixSizeMax, Size MatrixSize, EventHandler Selected)
        {
            var msc = new MatrixSizeWinCtrl(MatrixSizeMax, MatrixSize);
            var mi = ToolStripMenuItemNew(Text + " (" + msc.MatrixSize.Width + " x " + msc.MatrixSize.Height + ")");
            var host = new ToolStripControlHost(msc) { AutoSize = false, Size = msc.Size, Margin = Padding.Empty, Padding = Padding.Empty };
            mi.DropDownItems.Add(host);
            msc.MatrixSizeSelected += (s, e) =>
            {
                mi.Text = Text + " (" + msc.MatrixSize.Width + " x " + msc.MatrixSize.Height + ")";
                // Closes the whole menu, as a menu item click does.
                ToolStripDropDown dd = mi.Owner as ToolStripDropDown;
                mi.DropDown.Close(ToolStripDropDownCloseReason.ItemClicked);
                dd?.Close(ToolStripDropDownCloseReason.ItemClicked);
                Selected?.Invoke(msc, e);
            };
            return mi;
        }
    }
}
