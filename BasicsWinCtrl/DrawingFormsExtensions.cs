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
        public static Bitmap Overlay(this Image Image, Image Over, float Scale, ContentAlignment wpfContentAlignment_ = ContentAlignment.MiddleCenter)
        {
            if (Image == null) return null;
            Size sz = new Size((int)Math.Round(Image.Width * Scale), (int)Math.Round(Image.Height * Scale));
            return Image.Overlay(Over, sz, wpfContentAlignment_);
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
        /// <summary>
        /// Icon of a quantity: the resource "Unit" + the unit id's name (e.g. UnitLength), the empty
        /// icon for null.
        /// </summary>
        public static Icon DisplayIcon(this Basics.IUnitId UnitId)
        {
            if (UnitId == null) return Resources.Icons.PreDef.Empty;
            return Resources.Icons.Get("Unit" + UnitId.Name);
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
        /// <summary>
        /// Both dimensions made non-negative.
        /// </summary>
        public static Size Abs(this Size Size) => new Size(Math.Abs(Size.Width), Math.Abs(Size.Height));
        public static int Area(this Size Size) => Size.Width * Size.Height;
        /// <summary>
        /// A rectangle of the size whose point named by Alignment lies at Point.
        /// </summary>
        public static Rectangle ToRectangle(this Point Point, Size Size, ContentAlignment Alignment)
        {
            Rectangle r = new Rectangle(Point, Size).Align(Size.Empty, Alignment);
            return new Rectangle(2 * Point.X - r.X, 2 * Point.Y - r.Y, Size.Width, Size.Height);
        }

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


        #region Bitmap helpers
        /// <summary>
        /// The resolution (dots per inch) of each axis.
        /// </summary>
        public static PointF Resolution(this Image Image) => new PointF(Image.HorizontalResolution, Image.VerticalResolution);
        /// <summary>
        /// A copy of the image scaled to the size.
        /// </summary>
        public static Bitmap ToBitmap(this Image Image, Size Size)
        {
            if (Image == null) return null;
            Bitmap bmp = new Bitmap(Math.Max(1, Size.Width), Math.Max(1, Size.Height), PixelFormat.Format32bppArgb);
            using (Graphics gr = Graphics.FromImage(bmp))
            {
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.DrawImage(Image, new Rectangle(Point.Empty, bmp.Size));
            }
            return bmp;
        }
        public static Bitmap ToBitmap(this Image Image, IconSize IconSize) => Image.ToBitmap(IconSize.ToSize());
        public static Bitmap TransformToGray(this Image Image) => Image.TransformSaturation(0);
        /// <summary>
        /// Pixels of the hue of From take the colour To, with their brightness relative to From
        /// kept.
        /// </summary>
        public static Bitmap TransformColor(this Image Image, Color From, Color To)
        {
            if (Image == null) return null;
            Bitmap bmp = new Bitmap(Image);
            float hFrom = From.GetHue(), bFrom = Math.Max(1e-3f, From.GetBrightness());
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.A == 0 || c.GetSaturation() < 0.2f) continue;
                    float dh = Math.Abs(c.GetHue() - hFrom);
                    if (Math.Min(dh, 360 - dh) > 30) continue;
                    float f = c.GetBrightness() / bFrom;
                    bmp.SetPixel(x, y, Color.FromArgb(c.A, Math.Min(255, (int)(To.R * f)), Math.Min(255, (int)(To.G * f)), Math.Min(255, (int)(To.B * f))));
                }
            return bmp;
        }
        public static ImageList Clone(this ImageList ImageList)
        {
            ImageList il = new ImageList() { ImageSize = ImageList.ImageSize, ColorDepth = ImageList.ColorDepth };
            foreach (Image ix in ImageList.Images) il.Images.Add((Image)ix.Clone());
            return il;
        }
        #endregion Bitmap helpers

        #region Colors
        /// <summary>
        /// The colours with Color first (an equal colour further back removed), at most
        /// LengthMax of them.
        /// </summary>
        public static Color[] Add(this Color[] Colors, Color Color, int LengthMax)
        {
            return new[] { Color }.Concat((Colors ?? new Color[0]).Where(cx => cx.ToArgb() != Color.ToArgb())).Take(Math.Max(1, LengthMax)).ToArray();
        }
        #endregion Colors

        #region Controls and trees
        /// <summary>
        /// Calls Action for the control and its children (all descendants when Recursive) that
        /// are T.
        /// </summary>
        public static void ControlsIterate<T>(this Control Control, bool Recursive, Action<T> Action) where T : class
        {
            if (Control == null) return;
            if (Control is T t) Action(t);
            foreach (Control c in Control.Controls)
            {
                if (Recursive) c.ControlsIterate(true, Action);
                else if (c is T tc) Action(tc);
            }
        }
        /// <summary>
        /// The nearest parent (up to MaxDepth levels) that is T, or null.
        /// </summary>
        public static T FindParentOfType<T>(this Control Control, int MaxDepth = int.MaxValue) where T : class
        {
            Control p = Control?.Parent;
            for (int i = 0; p != null && i < MaxDepth; i++, p = p.Parent)
                if (p is T t) return t;
            return null;
        }
        /// <summary>
        /// Widens the drop down list so that every entry shows in full.
        /// </summary>
        public static void DropDownWidthSetAllVisible(this ComboBox ComboBox)
        {
            int w = ComboBox.Width;
            foreach (object ox in ComboBox.Items) w = Math.Max(w, TextRenderer.MeasureText(ox?.ToString() ?? string.Empty, ComboBox.Font).Width + SystemInformation.VerticalScrollBarWidth);
            ComboBox.DropDownWidth = w;
        }
        public static ToolStripItem[] ToArray(this ToolStripItemCollection Items) => Items.Cast<ToolStripItem>().ToArray();
        public static TreeNode[] ToNodeArray(this TreeNodeCollection Nodes) => Nodes.Cast<TreeNode>().ToArray();
        /// <summary>
        /// The top level node the node belongs to.
        /// </summary>
        public static TreeNode ParentRoot(this TreeNode Node)
        {
            while (Node?.Parent != null) Node = Node.Parent;
            return Node;
        }
        /// <summary>
        /// Calls Action for the nodes down to Depth levels below them (0: the nodes only) while
        /// it returns true.
        /// </summary>
        public static bool IterateNodes(this TreeNodeCollection Nodes, int Depth, Func<TreeNode, bool> Action)
        {
            foreach (TreeNode tn in Nodes.ToNodeArray())
            {
                if (!Action(tn)) return false;
                if (Depth > 0 && !tn.Nodes.IterateNodes(Depth - 1, Action)) return false;
            }
            return true;
        }
        /// <summary>
        /// The first node (down to Depth levels) that Match accepts, or null.
        /// </summary>
        public static TreeNode FindNode(this TreeNodeCollection Nodes, int Depth, Func<TreeNode, bool> Match)
        {
            TreeNode found = null;
            Nodes.IterateNodes(Depth, tn => { if (Match(tn)) { found = tn; return false; } return true; });
            return found;
        }
        /// <summary>
        /// The nodes (down to Depth levels below them, as IterateNodes) that Match accepts, in tree order.
        /// </summary>
        public static TreeNode[] Filter(this TreeNodeCollection Nodes, int Depth, Func<TreeNode, bool> Match)
        {
            List<TreeNode> found = new List<TreeNode>();
            Nodes.IterateNodes(Depth, tn => { if (Match(tn)) found.Add(tn); return true; });
            return found.ToArray();
        }
        public static bool GetDataAvailable(this IDataObject DataObject, string Format) => DataObject != null && DataObject.GetDataPresent(Format);
        #endregion Controls and trees

        #region Vector geometry
        public static PointF Add(this PointF a, PointF b) => new PointF(a.X + b.X, a.Y + b.Y);
        public static PointF Add(this PointF a, float X, float Y) => new PointF(a.X + X, a.Y + Y);
        public static PointF Subtract(this PointF a, PointF b) => new PointF(a.X - b.X, a.Y - b.Y);
        public static PointF Multiply(this PointF a, float f) => new PointF(a.X * f, a.Y * f);
        /// <summary>
        /// Component-wise product.
        /// </summary>
        public static PointF Multiply(this PointF a, PointF b) => new PointF(a.X * b.X, a.Y * b.Y);
        /// <summary>
        /// Component-wise quotient.
        /// </summary>
        public static PointF Divide(this PointF a, PointF b) => new PointF(a.X / b.X, a.Y / b.Y);
        public static PointF Abs(this PointF a) => new PointF(Math.Abs(a.X), Math.Abs(a.Y));
        public static PointF Negative(this PointF a) => new PointF(-a.X, -a.Y);
        public static PointF Min(this PointF a, PointF b) => new PointF(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
        public static PointF Max(this PointF a, PointF b) => new PointF(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        public static PointF Clone(this PointF a) => a;
        public static PointF[] ClonePoints(this PointF[] a) => (PointF[])a?.Clone();
        /// <summary>
        /// Euclidean length of the vector.
        /// </summary>
        public static float NormSqr(this PointF a) => (float)Math.Sqrt((double)a.X * a.X + (double)a.Y * a.Y);
        /// <summary>
        /// Euclidean distance of the points.
        /// </summary>
        public static float NormSqr(this PointF a, PointF b) => a.Subtract(b).NormSqr();
        public static float NormMax(this PointF a) => Math.Max(Math.Abs(a.X), Math.Abs(a.Y));
        /// <summary>
        /// The vector scaled to the Euclidean length; the null vector stays null.
        /// </summary>
        public static PointF NormSqrTo(this PointF a, float Length)
        {
            float n = a.NormSqr();
            return n == 0 ? PointF.Empty : a.Multiply(Length / n);
        }
        /// <summary>
        /// The point Fraction of the way from a to b.
        /// </summary>
        public static PointF Combine(this PointF a, PointF b, float Fraction) => new PointF(a.X + (b.X - a.X) * Fraction, a.Y + (b.Y - a.Y) * Fraction);
        /// <summary>
        /// (a - Offset) stretched component-wise by Stretch.
        /// </summary>
        public static PointF Map(this PointF a, PointF Offset, PointF Stretch) => a.Subtract(Offset).Multiply(Stretch);
        /// <summary>
        /// Inverse of Map.
        /// </summary>
        public static PointF MapInv(this PointF a, PointF Offset, PointF Stretch) => a.Divide(Stretch).Add(Offset);
        public static RectangleF Map(this RectangleF r, PointF Offset, PointF Stretch) => RectangleF.FromLTRB(r.Left, r.Top, r.Right, r.Bottom).MapCorners(p => p.Map(Offset, Stretch));
        private static RectangleF MapCorners(this RectangleF r, Func<PointF, PointF> f)
        {
            PointF p1 = f(new PointF(r.Left, r.Top)), p2 = f(new PointF(r.Right, r.Bottom));
            return RectangleF.FromLTRB(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
        }
        /// <summary>
        /// True if both coordinates differ by at most Tolerance; a negative Tolerance is a relative
        /// one of 10^Tolerance (e.g. -3: 0.1 per cent of the larger magnitude).
        /// </summary>
        public static bool SameAs(this PointF a, PointF b, float Tolerance)
        {
            Func<float, float, bool> same = (u, v) => Math.Abs(u - v) <= (Tolerance >= 0 ? Tolerance : Math.Pow(10, Tolerance) * Math.Max(Math.Abs(u), Math.Abs(v)));
            return same(a.X, b.X) && same(a.Y, b.Y);
        }
        public static bool IsRegular(this PointF a) => !float.IsNaN(a.X) && !float.IsNaN(a.Y) && !float.IsInfinity(a.X) && !float.IsInfinity(a.Y);
        public static bool IsRegularAndPositive(this PointF a) => a.IsRegular() && a.X > 0 && a.Y > 0;
        public static bool IsRegularAndNonEmpty(this PointF a) => a.IsRegular() && !a.IsEmpty;
        public static bool IsRegular(this RectangleF r) => new PointF(r.X, r.Y).IsRegular() && new PointF(r.Width, r.Height).IsRegular();
        public static Point ToPoint(this PointF a) => new Point((int)Math.Round(a.X), (int)Math.Round(a.Y));
        public static PointF ToPointF(this Point a) => new PointF(a.X, a.Y);
        public static Size ToSize(this PointF a) => new Size((int)Math.Round(a.X), (int)Math.Round(a.Y));
        /// <summary>
        /// The point as tab separated text, with the unit cast's values where given.
        /// </summary>
        public static string ToCSV(this PointF a) => a.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" + a.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static string ToCSV(this PointF a, Basics.IUnitCast UnitCast) => UnitCast == null ? a.ToCSV() : UnitCast.FromSI(a.X).ToString(UnitCast.Format) + "\t" + UnitCast.FromSI(a.Y).ToString(UnitCast.Format) + "\t" + UnitCast.ShortName;
        /// <summary>
        /// "[x, y]" in the cast with its unit.
        /// </summary>
        public static string ToStringConverter_Point(this PointF a, Basics.IUnitCast UnitCast) => "[" + UnitCast.FromSI(a.X).ToString(UnitCast.Format) + ", " + UnitCast.FromSI(a.Y).ToString(UnitCast.Format) + "] " + UnitCast.ShortName;
        #endregion Vector geometry

        #region Lengths from resolution
        private const double MetrePerInch = 0.0254;
        /// <summary>
        /// Pixels to metres at the resolution (dots per inch) of each axis.
        /// </summary>
        public static PointF ToLength(this PointF a, PointF ResolutionDpi) => new PointF((float)(a.X * MetrePerInch / ResolutionDpi.X), (float)(a.Y * MetrePerInch / ResolutionDpi.Y));
        public static SizeF ToLength(this Size a, PointF ResolutionDpi) => new SizeF((float)(a.Width * MetrePerInch / ResolutionDpi.X), (float)(a.Height * MetrePerInch / ResolutionDpi.Y));
        public static RectangleF ToLength(this RectangleF r, PointF ResolutionDpi) => new RectangleF(new PointF(r.X, r.Y).ToLength(ResolutionDpi), new SizeF(new PointF(r.Width, r.Height).ToLength(ResolutionDpi).ToSizeF()));
        /// <summary>
        /// The absolute size in metres.
        /// </summary>
        public static SizeF ToSizeAbs(this Size a, PointF ResolutionDpi) => a.Abs().ToLength(ResolutionDpi);
        /// <summary>
        /// Metres to pixels at the resolution of each axis.
        /// </summary>
        public static PointF ToPixelFromLength(this PointF a, PointF ResolutionDpi) => new PointF((float)(a.X * ResolutionDpi.X / MetrePerInch), (float)(a.Y * ResolutionDpi.Y / MetrePerInch));
        public static SizeF ToPixelFromLength(this SizeF a, PointF ResolutionDpi) => new SizeF((float)(a.Width * ResolutionDpi.X / MetrePerInch), (float)(a.Height * ResolutionDpi.Y / MetrePerInch));
        public static RectangleF ToPixelFromLength(this RectangleF r, PointF ResolutionDpi) => new RectangleF(new PointF(r.X, r.Y).ToPixelFromLength(ResolutionDpi), new SizeF(r.Width, r.Height).ToPixelFromLength(ResolutionDpi));
        /// <summary>
        /// A point in the axis unit mode back to pixels, each coordinate relative to the
        /// envelope's extent on its axis.
        /// </summary>
        public static PointF ToPixelFromAxisUnit(this PointF a, AxisUnitModes AxisUnitMode, PointF ResolutionDpi, Rectangle Envelope)
        {
            return new PointF(
                (float)AxisUnitMode.FromAxisUnitValue(a.X, ResolutionDpi.X, new Basics.RangeScalar(Envelope.Left, Envelope.Right)),
                (float)AxisUnitMode.FromAxisUnitValue(a.Y, ResolutionDpi.Y, new Basics.RangeScalar(Envelope.Top, Envelope.Bottom)));
        }
        #endregion Lengths from resolution

        #region Sizes
        public static SizeF ToSizeF(this Size a) => new SizeF(a.Width, a.Height);
        public static SizeF ToSizeF(this PointF a) => new SizeF(a.X, a.Y);
        public static Size Max(this Size a, Size b) => new Size(Math.Max(a.Width, b.Width), Math.Max(a.Height, b.Height));
        public static Size Min(this Size a, Size b) => new Size(Math.Min(a.Width, b.Width), Math.Min(a.Height, b.Height));
        public static SizeF Max(this SizeF a, SizeF b) => new SizeF(Math.Max(a.Width, b.Width), Math.Max(a.Height, b.Height));
        public static SizeF Min(this SizeF a, SizeF b) => new SizeF(Math.Min(a.Width, b.Width), Math.Min(a.Height, b.Height));
        public static SizeF Abs(this SizeF a) => new SizeF(Math.Abs(a.Width), Math.Abs(a.Height));
        public static SizeF Inflate(this SizeF a, float Width, float Height) => new SizeF(a.Width + Width, a.Height + Height);
        public static Size Flip(this Size a) => new Size(a.Height, a.Width);
        public static Size Clone(this Size a) => a;
        public static int DimMax(this Size a) => Math.Max(a.Width, a.Height);
        public static int DimMin(this Size a) => Math.Min(a.Width, a.Height);
        public static float DimMin(this SizeF a) => Math.Min(a.Width, a.Height);
        /// <summary>
        /// Width divided by height.
        /// </summary>
        public static float AspectRatio(this Size a) => a.Height == 0 ? float.NaN : (float)a.Width / a.Height;
        #endregion Sizes

        #region Rectangles
        public static RectangleF ToRectangleF(this Rectangle r) => r;
        public static Rectangle ToRectangle(this RectangleF r) => Rectangle.Round(r);
        public static Rectangle ToRectangle(this Point Point, Size Size) => new Rectangle(Point, Size);
        public static RectangleF ToRectangle(this PointF Point, SizeF Size) => new RectangleF(Point, Size);
        /// <summary>
        /// A rectangle of the size whose point named by Alignment lies at Point.
        /// </summary>
        public static RectangleF ToRectangle(this PointF Point, SizeF Size, ContentAlignment Alignment)
        {
            float fx = Alignment == ContentAlignment.TopCenter || Alignment == ContentAlignment.MiddleCenter || Alignment == ContentAlignment.BottomCenter ? 0.5f : Alignment == ContentAlignment.TopRight || Alignment == ContentAlignment.MiddleRight || Alignment == ContentAlignment.BottomRight ? 1f : 0f;
            float fy = Alignment == ContentAlignment.MiddleLeft || Alignment == ContentAlignment.MiddleCenter || Alignment == ContentAlignment.MiddleRight ? 0.5f : Alignment == ContentAlignment.BottomLeft || Alignment == ContentAlignment.BottomCenter || Alignment == ContentAlignment.BottomRight ? 1f : 0f;
            return new RectangleF(Point.X - fx * Size.Width, Point.Y - fy * Size.Height, Size.Width, Size.Height);
        }
        /// <summary>
        /// The rectangle with non-negative width and height.
        /// </summary>
        public static Rectangle Normalize(this Rectangle r) => Rectangle.FromLTRB(Math.Min(r.Left, r.Right), Math.Min(r.Top, r.Bottom), Math.Max(r.Left, r.Right), Math.Max(r.Top, r.Bottom));
        public static RectangleF Normalize(this RectangleF r) => RectangleF.FromLTRB(Math.Min(r.Left, r.Right), Math.Min(r.Top, r.Bottom), Math.Max(r.Left, r.Right), Math.Max(r.Top, r.Bottom));
        /// <summary>
        /// The rectangle made smaller by Width on every side.
        /// </summary>
        public static Rectangle Shrink(this Rectangle r, int Width) => Rectangle.Inflate(r, -Width, -Width);
        public static Rectangle Deflate(this Rectangle r, int Width) => r.Shrink(Width);
        public static Rectangle Deflate(this Rectangle r, int Left, int Top, int Right, int Bottom) => Rectangle.FromLTRB(r.Left + Left, r.Top + Top, r.Right - Right, r.Bottom - Bottom);
        public static RectangleF Grow(this RectangleF r, float Width, float Height) => RectangleF.Inflate(r, Width, Height);
        public static RectangleF Grow(this RectangleF r, float Left, float Top, float Right, float Bottom) => RectangleF.FromLTRB(r.Left - Left, r.Top - Top, r.Right + Right, r.Bottom + Bottom);
        /// <summary>
        /// The part of the rectangle inside Bounds.
        /// </summary>
        public static Rectangle Restrict(this Rectangle r, Rectangle Bounds) => Rectangle.Intersect(r, Bounds);
        public static RectangleF Restrict(this RectangleF r, RectangleF Bounds) => RectangleF.Intersect(r, Bounds);
        public static Rectangle Shift(this Rectangle r, Point Offset) => new Rectangle(r.X + Offset.X, r.Y + Offset.Y, r.Width, r.Height);
        public static Rectangle Shift(this Rectangle r, int X, int Y) => new Rectangle(r.X + X, r.Y + Y, r.Width, r.Height);
        public static bool IsFullyEmpty(this Rectangle r) => r.Width == 0 || r.Height == 0;
        public static bool ContainsX(this Rectangle r, int X) => X >= r.Left && X < r.Right;
        public static float Area(this RectangleF r) => r.Width * r.Height;
        public static PointF Center(this RectangleF r) => new PointF(r.X + r.Width / 2, r.Y + r.Height / 2);
        public static Basics.IRangeScalar RangeX(this RectangleF r) => new Basics.RangeScalar(r.Left, r.Right);
        public static Basics.IRangeScalar RangeY(this RectangleF r) => new Basics.RangeScalar(r.Top, r.Bottom);
        public static PointF TopLeft(this RectangleF r) => new PointF(r.Left, r.Top);
        public static PointF TopCenter(this RectangleF r) => new PointF(r.Left + r.Width / 2, r.Top);
        public static PointF TopRight(this RectangleF r) => new PointF(r.Right, r.Top);
        public static PointF MiddleLeft(this RectangleF r) => new PointF(r.Left, r.Top + r.Height / 2);
        public static PointF MiddleCenter(this RectangleF r) => r.Center();
        public static PointF MiddleRight(this RectangleF r) => new PointF(r.Right, r.Top + r.Height / 2);
        public static PointF BottomLeft(this RectangleF r) => new PointF(r.Left, r.Bottom);
        public static PointF BottomCenter(this RectangleF r) => new PointF(r.Left + r.Width / 2, r.Bottom);
        public static PointF BottomRight(this RectangleF r) => new PointF(r.Right, r.Bottom);
        /// <summary>
        /// The rectangle of pixel indices covered (inclusive right and bottom edge) as an
        /// ordinary rectangle, and back.
        /// </summary>
        public static Rectangle ToIndexRectangle(this Rectangle r) => new Rectangle(r.X, r.Y, Math.Max(0, r.Width - 1), Math.Max(0, r.Height - 1));
        public static Rectangle FromIndexRectangle(this Rectangle r) => new Rectangle(r.X, r.Y, r.Width + 1, r.Height + 1);
        #endregion Rectangles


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
        public static void DrawLine(this Graphics Graphics, Pen Pen, Numerics.LineF Line) => Graphics.DrawLine(Pen, Line.p1, Line.p2);
        #endregion Graphics

        #region Bitmaps
        /// <summary>
        /// Statistics of the bitmaps per colour channel.
        /// </summary>
        public static Basics.ArrayOfAnyType<ColorChannel, Numerics.ArrayStatistics> ToStatistics(this IBitmapDbl[] Bitmaps) => BitmapExtensions.StatisticsOf(Bitmaps);
        #endregion Bitmaps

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
        /// <summary>
        /// Removes all items and returns them in their order (so they can be added elsewhere).
        /// </summary>
        public static ToolStripItem[] RemoveAll(this ToolStripItemCollection Items)
        {
            ToolStripItem[] removed = Items.Cast<ToolStripItem>().ToArray();
            Items.Clear();
            return removed;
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

        #region More geometry
        public static RectangleF ToRectangleF(this SizeF Size) => new RectangleF(PointF.Empty, Size);
        public static PointF ToPointF(this PointF Point) => Point;
        /// <summary>
        /// True if both coordinates are (nearly) zero.
        /// </summary>
        public static bool IsNearEmpty(this PointF Point, float Tolerance = 1e-6f) => Math.Abs(Point.X) <= Tolerance && Math.Abs(Point.Y) <= Tolerance;
        public static float DimMin(this PointF Point) => Math.Min(Point.X, Point.Y);
        public static float DimMax(this SizeF Size) => Math.Max(Size.Width, Size.Height);
        /// <summary>
        /// Each dimension at least Min.
        /// </summary>
        public static SizeF Max(this SizeF Size, float Min) => new SizeF(Math.Max(Size.Width, Min), Math.Max(Size.Height, Min));
        public static SizeF ToLength(this SizeF Size, PointF ResolutionDpi) => new SizeF((float)(Size.Width * MetrePerInch / ResolutionDpi.X), (float)(Size.Height * MetrePerInch / ResolutionDpi.Y));
        /// <summary>
        /// The square that encloses the size (edge = the larger dimension).
        /// </summary>
        public static Size ToSquareEnclosed(this Size Size) { int d = Math.Max(Size.Width, Size.Height); return new Size(d, d); }
        /// <summary>
        /// The size made smaller by Width on each side (2 * Width in each dimension).
        /// </summary>
        public static Size Deflate(this Size Size, int Width) => new Size(Size.Width - 2 * Width, Size.Height - 2 * Width);
        public static RectangleF Shrink(this RectangleF r, float Width) => RectangleF.Inflate(r, -Width, -Width);
        /// <summary>
        /// Grows the rectangle about its centre by the fractions of its width and height (-0.2
        /// keeps the central 80 %).
        /// </summary>
        public static RectangleF GrowRelative(this RectangleF r, float FactorX, float FactorY) => RectangleF.Inflate(r, 0.5f * FactorX * r.Width, 0.5f * FactorY * r.Height);
        /// <summary>
        /// Shrinks the rectangle about its centre by the fractions of its width and height (0.3
        /// keeps the central 70 %).
        /// </summary>
        public static RectangleF ShrinkRelative(this RectangleF r, float FactorX, float FactorY) => r.GrowRelative(-FactorX, -FactorY);
        /// <summary>
        /// Moves the rectangle (not resized) into Bounds; one larger than Bounds is put at their
        /// left or top edge.
        /// </summary>
        public static RectangleF RestrictLocation(this RectangleF r, RectangleF Bounds)
        {
            float x = Math.Max(Bounds.Left, Math.Min(r.Left, Bounds.Right - r.Width));
            float y = Math.Max(Bounds.Top, Math.Min(r.Top, Bounds.Bottom - r.Height));
            return new RectangleF(x, y, r.Width, r.Height);
        }
        public static RectangleF RestrictLocation(this RectangleF r, Rectangle Bounds) => r.RestrictLocation((RectangleF)Bounds);
        /// <summary>
        /// The smallest rectangle holding both (an empty one adds nothing).
        /// </summary>
        public static RectangleF ToEnvelope(this RectangleF a, RectangleF b)
        {
            if (a.Width <= 0 && a.Height <= 0) return b;
            if (b.Width <= 0 && b.Height <= 0) return a;
            return RectangleF.Union(a, b);
        }
        /// <summary>
        /// "x, y, width x height".
        /// </summary>
        public static string ToStringValue(this Rectangle r) => r.X + ", " + r.Y + ", " + r.Width + " x " + r.Height;
        /// <summary>
        /// Both coordinates converted from SI to the cast.
        /// </summary>
        public static PointF FromSI(this PointF Point, Basics.IUnitCast UnitCast) => new PointF((float)UnitCast.FromSI(Point.X), (float)UnitCast.FromSI(Point.Y));
        /// <summary>
        /// The vector in polar coordinates.
        /// </summary>
        public static PointPolarF ToPointPolarF(this PointF Point) => new PointPolarF(Point);
        /// <summary>
        /// The stretch factor as the image tools show it (e.g. "200 %").
        /// </summary>
        public static string ToStringConverter_StretchFactor(this PointF StretchFactor) => ImageToolBase.ToStringConverter_StretchFactor(StretchFactor);
        /// <summary>
        /// The envelope of the rectangle's corners taken from image coordinates into the
        /// coordinate system (CoordinateSystemF.FromOrg); the rectangle itself without a system.
        /// </summary>
        public static RectangleF FromRectangleImage(this RectangleF r, CoordinateSystemF CoordinateSystem)
        {
            if (CoordinateSystem == null) return r;
            PointF[] p = CoordinateSystem.FromOrg(new[] { r.TopLeft(), r.TopRight(), r.BottomLeft(), r.BottomRight() });
            float l = p.Min(px => px.X), t = p.Min(px => px.Y), rr = p.Max(px => px.X), b = p.Max(px => px.Y);
            return RectangleF.FromLTRB(l, t, rr, b);
        }
        /// <summary>
        /// Draws the text rotated by AngleDeg (clockwise) about Point, placed so that Point is
        /// the text's Alignment point; returns the size of the (unrotated) text.
        /// </summary>
        public static SizeF DrawString(this Graphics Graphics, string Text, Font Font, Brush Brush, PointF Point, float AngleDeg, ContentAlignment Alignment)
        {
            Text = Text ?? string.Empty;
            SizeF size = Graphics.MeasureString(Text, Font);
            float dx, dy;
            switch (Alignment)
            {
                case ContentAlignment.TopLeft: dx = 0; dy = 0; break;
                case ContentAlignment.TopCenter: dx = -size.Width / 2; dy = 0; break;
                case ContentAlignment.TopRight: dx = -size.Width; dy = 0; break;
                case ContentAlignment.MiddleLeft: dx = 0; dy = -size.Height / 2; break;
                case ContentAlignment.MiddleCenter: dx = -size.Width / 2; dy = -size.Height / 2; break;
                case ContentAlignment.MiddleRight: dx = -size.Width; dy = -size.Height / 2; break;
                case ContentAlignment.BottomLeft: dx = 0; dy = -size.Height; break;
                case ContentAlignment.BottomCenter: dx = -size.Width / 2; dy = -size.Height; break;
                default: dx = -size.Width; dy = -size.Height; break;
            }
            GraphicsState state = Graphics.Save();
            try
            {
                Graphics.TranslateTransform(Point.X, Point.Y);
                if (AngleDeg != 0) Graphics.RotateTransform(AngleDeg);
                Graphics.DrawString(Text, Font, Brush, dx, dy);
            }
            finally { Graphics.Restore(state); }
            return size;
        }
        /// <summary>
        /// The corners: top left, top right, bottom right, bottom left.
        /// </summary>
        public static PointF[] Points(this RectangleF r) => new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };
        public static string ToStringConverter_StretchFactor(this float StretchFactor) => ImageToolBase.ToStringConverter_StretchFactor(StretchFactor);
        /// <summary>
        /// The control's client area in screen coordinates.
        /// </summary>
        public static Rectangle RectangleScreen(this Control Control) => Control == null ? System.Drawing.Rectangle.Empty : Control.RectangleToScreen(Control.ClientRectangle);
        /// <summary>
        /// Raises the event: each handler whose target is a control with a window handle on
        /// another thread is called through that control's Invoke, the others directly.
        /// </summary>
        public static void InvokeSmart(this EventHandler Handler, object Sender, EventArgs Args)
        {
            if (Handler == null) return;
            foreach (EventHandler hx in Handler.GetInvocationList())
            {
                if (hx.Target is Control c && c.IsHandleCreated && !c.IsDisposed && c.InvokeRequired) c.Invoke(hx, Sender, Args);
                else hx(Sender, Args);
            }
        }
        /// <summary>
        /// The smallest rectangle holding the points (empty for none).
        /// </summary>
        public static RectangleF ToRectangleEnvelope(this PointF[] Points)
        {
            if (Points == null || Points.Length == 0) return RectangleF.Empty;
            float l = Points.Min(px => px.X), t = Points.Min(px => px.Y), r = Points.Max(px => px.X), b = Points.Max(px => px.Y);
            return RectangleF.FromLTRB(l, t, r, b);
        }
        #endregion More geometry

        #region Pixel formats
        public static int BitsPerPixel(this PixelFormat PixelFormat) => Image.GetPixelFormatSize(PixelFormat);
        /// <summary>
        /// Bits of one colour channel of a pixel (16 for 48 bpp RGB, 8 for 24 bpp RGB).
        /// </summary>
        public static int BitsPerColor(this PixelFormat PixelFormat)
        {
            switch (PixelFormat)
            {
                case PixelFormat.Format16bppGrayScale: return 16;
                case PixelFormat.Format48bppRgb: case PixelFormat.Format64bppArgb: case PixelFormat.Format64bppPArgb: return 16;
                case PixelFormat.Format16bppRgb555: return 5;
                case PixelFormat.Format16bppRgb565: return 5;
                case PixelFormat.Format1bppIndexed: return 1;
                case PixelFormat.Format4bppIndexed: return 4;
                default: return Math.Min(8, Image.GetPixelFormatSize(PixelFormat));
            }
        }
        #endregion Pixel formats

        #region Controls and nodes
        /// <summary>
        /// The first control below Control (depth first, Control itself excluded) that is a T.
        /// </summary>
        public static T FindChildOfType<T>(this Control Control) where T : class
        {
            if (Control == null) return null;
            foreach (Control cx in Control.Controls)
            {
                if (cx is T t) return t;
                T r = cx.FindChildOfType<T>();
                if (r != null) return r;
            }
            return null;
        }
        /// <summary>
        /// The nearest node that is a T, starting with the node itself and going up to the root.
        /// </summary>
        public static T ParentRoot<T>(this TreeNode Node) where T : TreeNode
        {
            for (TreeNode n = Node; n != null; n = n.Parent)
                if (n is T t) return t;
            return null;
        }
        /// <summary>
        /// Adds the items to the collection.
        /// </summary>
        public static void AddTo(this ToolStripItemCollection Collection, IEnumerable<ToolStripItem> Items) => Items.AddTo(Collection);
        #endregion Controls and nodes
    }
}
