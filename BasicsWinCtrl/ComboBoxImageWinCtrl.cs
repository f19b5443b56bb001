using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A ComboBox whose entries (ComboBoxImageItem) show an image before their text.
    /// </summary>
    public class ComboBoxImageWinCtrl : ComboBox
    {
        public ComboBoxImageWinCtrl()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            DropDownStyle = ComboBoxStyle.DropDownList;
            ItemHeight = BaseControl.ComboBoxItemIconSize.ToInt() + ImagePadding_.Vertical;
        }

        private Padding ImagePadding_ = BaseControl.ComboBoxImagePadding;
        /// <summary>
        /// Space around each image; the item height follows it.
        /// </summary>
        public Padding ImagePadding
        {
            get => ImagePadding_;
            set
            {
                ImagePadding_ = value;
                int hImg = Items.Cast<object>().OfType<ComboBoxImageItem>().Select(ix => ix.Image?.Height ?? 0).DefaultIfEmpty(BaseControl.ComboBoxItemIconSize.ToInt()).Max();
                ItemHeight = Math.Max(hImg, Font.Height) + value.Vertical;
                Invalidate();
            }
        }

        /// <summary>
        /// Adds an entry and returns its index.
        /// </summary>
        public int Items_Add(Image Image, string Text, object Tag)
        {
            return Items.Add(new ComboBoxImageItem(Image, Text, Tag));
        }
        public int Items_Add(string Text, object Tag)
        {
            return Items_Add(null, Text, Tag);
        }
        /// <summary>
        /// The object of the entry at Index, or null.
        /// </summary>
        public object Items_Tag(int Index)
        {
            if (Index < 0 || Index >= Items.Count) return null;
            return Items[Index] is ComboBoxImageItem cbii ? cbii.Tag : Items[Index];
        }
        /// <summary>
        /// The object of the entry at Index as a T, or default(T) (null) when it is none.
        /// </summary>
        public T Items_Tag<T>(int Index) => Items_Tag(Index) is T t ? t : default(T);

        /// <summary>
        /// Widens the drop down list so that every entry shows in full.
        /// </summary>
        public void DropDownWidthSetAllVisible()
        {
            int w = Width;
            using (Graphics gr = CreateGraphics())
            {
                foreach (object ox in Items)
                {
                    int wImg = ox is ComboBoxImageItem cbii && cbii.Image != null ? cbii.Image.Width + ImagePadding_.Horizontal : 0;
                    w = Math.Max(w, wImg + (int)Math.Ceiling(gr.MeasureString(ox.ToString(), Font).Width) + SystemInformation.VerticalScrollBarWidth);
                }
            }
            DropDownWidth = w;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0 && e.Index < Items.Count)
            {
                object ox = Items[e.Index];
                int x = e.Bounds.Left + ImagePadding_.Left;
                if (ox is ComboBoxImageItem cbii && cbii.Image != null)
                {
                    int h = Math.Min(cbii.Image.Height, e.Bounds.Height - ImagePadding_.Vertical);
                    int w = cbii.Image.Height > 0 ? cbii.Image.Width * h / cbii.Image.Height : 0;
                    e.Graphics.DrawImage(cbii.Image, new Rectangle(x, e.Bounds.Top + (e.Bounds.Height - h) / 2, w, h));
                    x += w + ImagePadding_.Right;
                }
                TextRenderer.DrawText(e.Graphics, ox.ToString(), e.Font, new Rectangle(x, e.Bounds.Top, e.Bounds.Right - x, e.Bounds.Height), e.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            }
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }
}
