using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Extension methods on System.Drawing and System.Windows.Forms types: icons to bitmaps of the
    /// program's icon sizes, bitmap colour transforms and overlays, geometry helpers, and menu
    /// item collection helpers.
    /// </summary>
    public static class DrawingFormsExtensions
    {
        #region IconSize
        public static int ToInt(this IconSize IconSize) => (int)IconSize;
        public static Size ToSize(this IconSize IconSize) => new Size((int)IconSize, (int)IconSize);

        /// <summary>
        /// The largest named icon size that fits into the size.
        /// </summary>
        public static IconSize ToIconSize(this Size Size)
        {
            int edge = Math.Min(Size.Width, Size.Height);
            IconSize best = IconSize.Size16;
            foreach (IconSize isx in (IconSize[])Enum.GetValues(typeof(IconSize)))
                if ((int)isx <= edge && (int)isx > (int)best) best = isx;
            return best;
        }
        #endregion IconSize

        #region Icon
        /// <summary>
        /// The icon drawn at the given size; the icon's own image nearest that size is used.
        /// Without alpha the icon is drawn on white into a 24 bit bitmap.
        /// </summary>
        public static Bitmap ToBitmap(this Icon Icon, IconSize size, bool useAlpha = true)
        {
            Size sz = size.ToSize();
            Bitmap bmp = new Bitmap(sz.Width, sz.Height, useAlpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            if (Icon == null) return bmp;
            using (Graphics gr = Graphics.FromImage(bmp))
            {
                if (!useAlpha) gr.Clear(Color.White);
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                using (Icon ico = new Icon(Icon, sz))
                using (Bitmap src = ico.ToBitmap())
                    gr.DrawImage(src, new Rectangle(Point.Empty, sz));
            }
            return bmp;
        }
        public static Bitmap ToBitmap(this Icon Icon, IconSize size, RotateFlipType RotateFlipType)
        {
            Bitmap bmp = Icon.ToBitmap(size);
            bmp.RotateFlip(RotateFlipType);
            return bmp;
        }
        /// <summary>
        /// A transparent bitmap of the given size with the icon drawn at Scale of it, placed at
        /// Alignment; laid over another image it marks a corner.
        /// </summary>
        public static Bitmap ToBitmapOverlay(this Icon Icon, IconSize size, float Scale, ContentAlignment Alignment)
        {
            Bitmap bmp = new Bitmap(size.ToInt(), size.ToInt(), PixelFormat.Format32bppArgb);
            return bmp.Overlay(Icon.ToBitmap(size), Scale, Alignment);
        }
        #endregion Icon

        #region Bitmap overlay
        /// <summary>
        /// A copy of the image with Over drawn across all of it.
        /// </summary>
        public static Bitmap Overlay(this Image Image, Image Over)
        {
            return Image.Overlay(Over, 1f, ContentAlignment.MiddleCenter);
        }
        /// <summary>
        /// A copy of the image with Over drawn scaled to Scale of the image's size at Alignment.
        /// </summary>
        public static Bitmap Overlay(this Image Image, Image Over, float Scale, ContentAlignment Alignment = ContentAlignment.MiddleCenter)
        {
            if (Image == null) return null;
            Size sz = new Size((int)Math.Round(Image.Width * Scale), (int)Math.Round(Image.Height * Scale));
            return Image.Overlay(Over, sz, Alignment);
        }
        /// <summary>
        /// A copy of the image with Over drawn at the given size at Alignment.
        /// </summary>
        public static Bitmap Overlay(this Image Image, Image Over, Size Size, ContentAlignment Alignment)
        {
            if (Image == null) return null;
            Bitmap bmp = new Bitmap(Image.Width, Image.Height, PixelFormat.Format32bppArgb);
            using (Graphics gr = Graphics.FromImage(bmp))
            {
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.DrawImage(Image, new Rectangle(0, 0, Image.Width, Image.Height));
                if (Over != null) gr.DrawImage(Over, new Rectangle(Point.Empty, new Size(Image.Width, Image.Height)).Align(Size, Alignment));
            }
            return bmp;
        }
        #endregion Bitmap overlay

        #region Bitmap colour transforms
        private static Bitmap ApplyColorMatrix(Image Image, ColorMatrix cm)
        {
            if (Image == null) return null;
            Bitmap bmp = new Bitmap(Image.Width, Image.Height, PixelFormat.Format32bppArgb);
            using (Graphics gr = Graphics.FromImage(bmp))
            using (ImageAttributes ia = new ImageAttributes())
            {
                ia.SetColorMatrix(cm);
                gr.DrawImage(Image, new Rectangle(0, 0, Image.Width, Image.Height), 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel, ia);
            }
            return bmp;
        }
        /// <summary>
        /// Saturation 0 gives gray, 1 leaves the colours, above 1 strengthens them.
        /// </summary>
        public static Bitmap TransformSaturation(this Image Image, float Saturation)
        {
            const float lr = 0.3086f, lg = 0.6094f, lb = 0.0820f;
            float s = Saturation, sr = (1 - s) * lr, sg = (1 - s) * lg, sb = (1 - s) * lb;
            return ApplyColorMatrix(Image, new ColorMatrix(new[]
            {
                new[] { sr + s, sr, sr, 0, 0 },
                new[] { sg, sg + s, sg, 0, 0 },
                new[] { sb, sb, sb + s, 0, 0 },
                new[] { 0f, 0, 0, 1, 0 },
                new[] { 0f, 0, 0, 0, 1 },
            }));
        }
        /// <summary>
        /// Adds Brightness (-1..1) to every colour channel.
        /// </summary>
        public static Bitmap TransformBrightness(this Image Image, float Brightness)
        {
            return ApplyColorMatrix(Image, new ColorMatrix(new[]
            {
                new[] { 1f, 0, 0, 0, 0 },
                new[] { 0f, 1, 0, 0, 0 },
                new[] { 0f, 0, 1, 0, 0 },
                new[] { 0f, 0, 0, 1, 0 },
                new[] { Brightness, Brightness, Brightness, 0, 1 },
            }));
        }
        /// <summary>
        /// Multiplies the opacity of every pixel by Opacity (0 transparent, 1 unchanged).
        /// </summary>
        public static Bitmap MakeTransparent(this Image Image, float Opacity)
        {
            return ApplyColorMatrix(Image, new ColorMatrix() { Matrix33 = Opacity });
        }
        public static Bitmap MakeTransparent(this Icon Icon, float Opacity)
        {
            using (Bitmap bmp = Icon.ToBitmap()) return bmp.MakeTransparent(Opacity);
        }
        /// <summary>
        /// Turns the hue of every pixel by Degrees, keeping saturation and brightness.
        /// </summary>
        public static Bitmap TransformHue(this Image Image, float Degrees)
        {
            if (Image == null) return null;
            Bitmap bmp = new Bitmap(Image);
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.A == 0) continue;
                    bmp.SetPixel(x, y, FromAhsb(c.A, (c.GetHue() + Degrees) % 360f, c.GetSaturation(), c.GetBrightness()));
                }
            return bmp;
        }
        /// <summary>
        /// Turns the hues so that the colour From becomes the hue of To; a gray To takes the
        /// saturation away.
        /// </summary>
        public static Bitmap TransformHue(this Image Image, Color From, Color To)
        {
            if (To.GetSaturation() == 0) return Image.TransformSaturation(0);
            float d = To.GetHue() - From.GetHue();
            return Image.TransformHue(d < 0 ? d + 360 : d);
        }
        /// <summary>
        /// Replaces the pixels of colour Old (alpha kept) by New; where several colours are given,
        /// Old is replaced by the first and its lighter tones by the second.
        /// </summary>
        public static Bitmap ReplaceColor(this Image Image, Color Old, Color New, Color NewLight)
        {
            if (Image == null) return null;
            Bitmap bmp = new Bitmap(Image);
            float hOld = Old.GetHue();
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.A == 0) continue;
                    if (c.R == Old.R && c.G == Old.G && c.B == Old.B) bmp.SetPixel(x, y, Color.FromArgb(c.A, New));
                    else if (c.GetSaturation() > 0 && Math.Abs(c.GetHue() - hOld) < 1f && c.GetBrightness() > Old.GetBrightness()) bmp.SetPixel(x, y, Color.FromArgb(c.A, NewLight));
                }
            return bmp;
        }
        /// <summary>
        /// A round dot of the colour on a transparent square of the icon size.
        /// </summary>
        public static Bitmap ToBitmapColorDot(Color Color, IconSize IconSize)
        {
            int n = IconSize.ToInt();
            Bitmap bmp = new Bitmap(n, n, PixelFormat.Format32bppArgb);
            using (Graphics gr = Graphics.FromImage(bmp))
            using (SolidBrush br = new SolidBrush(Color))
            {
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                gr.FillEllipse(br, 1, 1, n - 2, n - 2);
                gr.DrawEllipse(Pens.Gray, 1, 1, n - 3, n - 3);
            }
            return bmp;
        }

        private static Color FromAhsb(int A, float H, float S, float B)
        {
            if (S == 0) { int v = (int)Math.Round(B * 255); return Color.FromArgb(A, v, v, v); }
            float max = B < 0.5f ? B * (1 + S) : B + S - B * S;
            float min = 2 * B - max;
            float h = H / 360f;
            Func<float, int> ch = t =>
            {
                if (t < 0) t += 1;
                if (t > 1) t -= 1;
                float v = t < 1f / 6 ? min + (max - min) * 6 * t : t < 0.5f ? max : t < 2f / 3 ? min + (max - min) * (2f / 3 - t) * 6 : min;
                return Math.Max(0, Math.Min(255, (int)Math.Round(v * 255)));
            };
            return Color.FromArgb(A, ch(h + 1f / 3), ch(h), ch(h - 1f / 3));
        }
        #endregion Bitmap colour transforms

        #region Color
        /// <summary>
        /// Mixes the colour with Other; Fraction 0 keeps the colour, 1 gives Other.
        /// </summary>
        public static Color Blend(this Color Color, Color Other, float Fraction)
        {
            Func<int, int, int> mix = (a, b) => Math.Max(0, Math.Min(255, (int)Math.Round(a + (b - a) * Fraction)));
            return Color.FromArgb(mix(Color.A, Other.A), mix(Color.R, Other.R), mix(Color.G, Other.G), mix(Color.B, Other.B));
        }
        public static Color Lighten(this Color Color, int Amount)
        {
            return Color.FromArgb(Color.A, Math.Min(255, Color.R + Amount), Math.Min(255, Color.G + Amount), Math.Min(255, Color.B + Amount));
        }
        public static Color Darken(this Color Color, int Amount)
        {
            return Color.FromArgb(Color.A, Math.Max(0, Color.R - Amount), Math.Max(0, Color.G - Amount), Math.Max(0, Color.B - Amount));
        }
        public static Color Invers(this Color Color)
        {
            return Color.FromArgb(Color.A, 255 - Color.R, 255 - Color.G, 255 - Color.B);
        }
        #endregion Color

        #region Display icon
        /// <summary>
        /// The icon named by the type's DisplayIconAttribute, or null.
        /// </summary>
        public static Icon DisplayIcon(this Type Type)
        {
            return Type.DisplayIcon(null, true);
        }
        public static Icon DisplayIcon(this Type Type, Icon IconDefault)
        {
            return Type.DisplayIcon(IconDefault, true);
        }
        /// <summary>
        /// The icon named by the type's DisplayIconAttribute, searched in the base classes too when
        /// Inherit is set; IconDefault when there is none.
        /// </summary>
        public static Icon DisplayIcon(this Type Type, Icon IconDefault, bool Inherit)
        {
            if (Type == null) return IconDefault;
            DisplayIconAttribute dia = Type.GetCustomAttributes(typeof(DisplayIconAttribute), Inherit).FirstOrDefault() as DisplayIconAttribute;
            return dia != null ? dia.Icon : IconDefault;
        }
        #endregion Display icon

        #region Geometry
        public static Point Add(this Point Point, Size Size) => new Point(Point.X + Size.Width, Point.Y + Size.Height);
        public static Point Add(this Point Point, int X, int Y) => new Point(Point.X + X, Point.Y + Y);
        public static Point Negative(this Point Point) => new Point(-Point.X, -Point.Y);
        public static Size Inflate(this Size Size, int Width, int Height) => new Size(Size.Width + Width, Size.Height + Height);
        public static Size Inflate(this Size Size, Padding Padding) => new Size(Size.Width + Padding.Horizontal, Size.Height + Padding.Vertical);
        public static Size Deflate(this Size Size, int Width, int Height) => new Size(Size.Width - Width, Size.Height - Height);
        public static Size Stretch(this Size Size, float Factor) => new Size((int)Math.Round(Size.Width * Factor), (int)Math.Round(Size.Height * Factor));
        public static SizeF Stretch(this SizeF Size, float Factor) => new SizeF(Size.Width * Factor, Size.Height * Factor);
        public static Rectangle ToRectangle(this Size Size) => new Rectangle(Point.Empty, Size);

        public static Point TopLeft(this Rectangle r) => new Point(r.Left, r.Top);
        public static Point TopCenter(this Rectangle r) => new Point(r.Left + r.Width / 2, r.Top);
        public static Point TopRight(this Rectangle r) => new Point(r.Right, r.Top);
        public static Point MiddleLeft(this Rectangle r) => new Point(r.Left, r.Top + r.Height / 2);
        public static Point MiddleCenter(this Rectangle r) => new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
        public static Point MiddleRight(this Rectangle r) => new Point(r.Right, r.Top + r.Height / 2);
        public static Point BottomLeft(this Rectangle r) => new Point(r.Left, r.Bottom);
        public static Point BottomCenter(this Rectangle r) => new Point(r.Left + r.Width / 2, r.Bottom);
        public static Point BottomRight(this Rectangle r) => new Point(r.Right, r.Bottom);

        /// <summary>
        /// A rectangle of the given size placed inside this one at Alignment.
        /// </summary>
        public static Rectangle Align(this Rectangle Outer, Size Size, ContentAlignment Alignment)
        {
            int x = Outer.Left, y = Outer.Top;
            switch (Alignment)
            {
                case ContentAlignment.TopCenter: case ContentAlignment.MiddleCenter: case ContentAlignment.BottomCenter: x += (Outer.Width - Size.Width) / 2; break;
                case ContentAlignment.TopRight: case ContentAlignment.MiddleRight: case ContentAlignment.BottomRight: x += Outer.Width - Size.Width; break;
            }
            switch (Alignment)
            {
                case ContentAlignment.MiddleLeft: case ContentAlignment.MiddleCenter: case ContentAlignment.MiddleRight: y += (Outer.Height - Size.Height) / 2; break;
                case ContentAlignment.BottomLeft: case ContentAlignment.BottomCenter: case ContentAlignment.BottomRight: y += Outer.Height - Size.Height; break;
            }
            return new Rectangle(new Point(x, y), Size);
        }
        #endregion Geometry

        #region Graphics
        /// <summary>
        /// The largest width and the largest height of the texts.
        /// </summary>
        public static SizeF MeasureStringMax(this Graphics Graphics, IEnumerable<string> Texts, Font Font)
        {
            SizeF max = SizeF.Empty;
            if (Texts == null) return max;
            foreach (string tx in Texts)
            {
                SizeF s = Graphics.MeasureString(tx ?? string.Empty, Font);
                max = new SizeF(Math.Max(max.Width, s.Width), Math.Max(max.Height, s.Height));
            }
            return max;
        }
        #endregion Graphics

        #region Tool strip items
        /// <summary>
        /// Adds a separator unless the collection is empty or ends with one.
        /// </summary>
        public static void SeparatorAdd(this ToolStripItemCollection Items)
        {
            if (Items.Count > 0 && !(Items[Items.Count - 1] is ToolStripSeparator)) Items.Add(new ToolStripSeparator());
        }
        /// <summary>
        /// Inserts a separator at Index.
        /// </summary>
        public static void SeparatorAdd(this ToolStripItemCollection Items, int Index)
        {
            Items.Insert(Math.Max(0, Math.Min(Index, Items.Count)), new ToolStripSeparator());
        }
        public static void SeparatorAddIfNonEmpty(this ToolStripItemCollection Items)
        {
            Items.SeparatorAdd();
        }
        /// <summary>
        /// Index of the Number-th separator from the top (1 = first), or -1.
        /// </summary>
        public static int SeparatorIndexFromTop(this ToolStripItemCollection Items, int Number)
        {
            for (int i = 0, n = 0; i < Items.Count; i++)
                if (Items[i] is ToolStripSeparator && ++n == Number) return i;
            return -1;
        }
        /// <summary>
        /// Index of the Number-th separator from the bottom (1 = last), or -1.
        /// </summary>
        public static int SeparatorIndexFromBottom(this ToolStripItemCollection Items, int Number)
        {
            for (int i = Items.Count - 1, n = 0; i >= 0; i--)
                if (Items[i] is ToolStripSeparator && ++n == Number) return i;
            return -1;
        }
        /// <summary>
        /// Removes separators at the start and the end and all but one of adjacent separators.
        /// </summary>
        public static void SeparatorRemoveAllOdds(this ToolStripItemCollection Items)
        {
            for (int i = Items.Count - 1; i >= 0; i--)
                if (Items[i] is ToolStripSeparator && (i == 0 || i == Items.Count - 1 || Items[i - 1] is ToolStripSeparator)) Items.RemoveAt(i);
        }
        public static void InsertRange(this ToolStripItemCollection Items, int Index, IEnumerable<ToolStripItem> NewItems)
        {
            if (NewItems == null) return;
            foreach (ToolStripItem ix in NewItems) Items.Insert(Index++, ix);
        }
        public static void RemoveAll(this ToolStripItemCollection Items)
        {
            Items.Clear();
        }
        public static void AddTo(this IEnumerable<ToolStripItem> Items, ToolStripMenuItem Parent)
        {
            Items.AddTo(Parent.DropDownItems);
        }
        public static void AddTo(this IEnumerable<ToolStripItem> Items, ToolStripItemCollection Collection)
        {
            if (Items == null) return;
            foreach (ToolStripItem ix in Items.ToArray()) Collection.Add(ix);
        }
        /// <summary>
        /// Moves the items behind the item at Index into that item's drop down.
        /// </summary>
        public static void ItemToSubItems(this ToolStripItemCollection Items, int Index)
        {
            if (Index < 0 || Index >= Items.Count || !(Items[Index] is ToolStripMenuItem parent)) return;
            while (Items.Count > Index + 1) parent.DropDownItems.Add(Items[Index + 1]);
        }
        #endregion Tool strip items
    }
}
