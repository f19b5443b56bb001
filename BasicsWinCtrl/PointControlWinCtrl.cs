/*
 * Edits a PointF through two right-aligned text boxes placed side by side. Text is parsed in the
 * current culture when Enter is pressed or a box loses focus. If both boxes parse, Point is set;
 * otherwise both boxes revert to the stored point. Setting Point always rewrites both texts in
 * Format, and PointChanged is raised only when the value differs.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Editor of a point: two labelled number fields X and Y. Enter or leaving a field takes the
    /// typed value; PointChanged follows every change.
    /// </summary>
    public class PointControlWinCtrl : BaseControl
    {
        public PointControlWinCtrl()
        {
            tb_X = new TextBox() { TextAlign = HorizontalAlignment.Right };
            tb_Y = new TextBox() { TextAlign = HorizontalAlignment.Right };
            bcl_X = new BaseControlLabelled(tb_X, "X") { HeightAutoAdapt = true };
            bcl_Y = new BaseControlLabelled(tb_Y, "Y") { HeightAutoAdapt = true };
            Controls.Add(bcl_X);
            Controls.Add(bcl_Y);
            foreach (TextBox tb in new[] { tb_X, tb_Y })
            {
                // SuppressKeyPress keeps the Enter key from being processed further by the text
                // box, so it only commits the entry.
                tb.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; TakeText(); } };
                tb.Leave += (s, e) => TakeText();
            }
            SizeChanged += (s, e) => UpdateLayout();
            Size = new Size(160, bcl_X.Height);
            UpdateText();
        }

        private readonly TextBox tb_X, tb_Y;
        private readonly BaseControlLabelled bcl_X, bcl_Y;

        private PointF Point_ = PointF.Empty;
        public PointF Point
        {
            get => Point_;
            set
            {
                // An equal value still rewrites the texts, so an entry like "1.50" is shown again
                // as "1.5" without raising PointChanged.
                if (Point_ == value) { UpdateText(); return; }
                Point_ = value;
                UpdateText();
                PointChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler PointChanged;

        public string Format { get; set; } = "G6";

        private void UpdateLayout()
        {
            // Each field gets half of the width left after the dX gap, and Y starts at w + dX. A
            // control narrower than dX gives zero-width fields instead of negative ones.
            int w = Math.Max(0, (ClientSize.Width - dX) / 2);
            bcl_X.Bounds = new Rectangle(0, 0, w, ClientSize.Height);
            bcl_Y.Bounds = new Rectangle(w + dX, 0, w, ClientSize.Height);
        }
        private void UpdateText()
        {
            tb_X.Text = Point_.X.ToString(Format, CultureInfo.CurrentCulture);
            tb_Y.Text = Point_.Y.ToString(Format, CultureInfo.CurrentCulture);
        }
        private void TakeText()
        {
            bool okX = float.TryParse(tb_X.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out float x);
            bool okY = float.TryParse(tb_Y.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out float y);
            // Both texts must parse. A single bad field discards the whole entry and restores both
            // boxes from Point_.
            if (okX && okY) Point = new PointF(x, y); else UpdateText();
        }
    }
}
