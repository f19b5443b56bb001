using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Base of the report documentors. Holds the page and image layout parameters and lays out the
    /// report pages: a header with logo, title and date, the tables, the images in a grid, and a
    /// footer with the user text and the page number; the finished pages go to a document writer.
    /// </summary>
    /// <remarks>
    /// Sizes of <see cref="PageSize"/> and <see cref="PageMargin"/> are in hundredths of an inch, the
    /// unit of the printer settings; pages are drawn at <see cref="PageResolutionDpi"/>.
    /// </remarks>
    public abstract class DocumentorBase : ObjectBaseChangeableModifiableExceptionRequester, IDocumentorParameter, IRecurSerializable
    {
        private const int ClassVersion = 0;

        /// <summary>Resolution at which the pages are drawn, in dots per inch.</summary>
        public const float PageResolutionDpi = 150;

        /// <summary>A4 portrait in hundredths of an inch.</summary>
        static readonly Size PageSizeDefault = new Size(827, 1169);
        static readonly Padding PageMarginDefault = new Padding(50);
        static readonly Size DocumentImageBlockSizeDefault = new Size(2, 2);
        const float DocumentImageOriginFactorDefault = 1.5f;

        /// <summary>Tables in single page mode are shrunk down to this font scale at most.</summary>
        const float TableScaleMin = 0.3f;
        /// <summary>Gap between the blocks of a page, in pixels.</summary>
        const int Gap = 12;

        #region constructor

        protected DocumentorBase()
        {
        }

        #endregion constructor

        #region IRecurSerializable

        /// <summary>
        /// Keys are the prefix plus "_" plus a fixed number; the logo is written as PNG bytes.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + 0.ToString(), ClassVersion);
            info.AddValue(prefix + 1.ToString(), BitmapToPng(CustomerLogo_));
            info.AddValue(prefix + 2.ToString(), PageSize_.Width);
            info.AddValue(prefix + 3.ToString(), PageSize_.Height);
            info.AddValue(prefix + 4.ToString(), new int[] { PageMargin_.Left, PageMargin_.Top, PageMargin_.Right, PageMargin_.Bottom });
            info.AddValue(prefix + 5.ToString(), PageForceSingle_);
            info.AddValue(prefix + 6.ToString(), DocumentImageKeepAspectRatio_);
            info.AddValue(prefix + 7.ToString(), DocumentImageBlockSizePreferred_.Width);
            info.AddValue(prefix + 8.ToString(), DocumentImageBlockSizePreferred_.Height);
            info.AddValue(prefix + 9.ToString(), DocumentImageOriginFactor_);
            info.AddValue(prefix + 10.ToString(), TextUserDef_);
        }

        /// <summary>
        /// Reads the keys written by GetObjectData into the fields, so loading raises no
        /// DataModified; the loaded state counts as unchanged.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            int classVersion = info.GetInt32(prefix + 0.ToString());
            CustomerLogo_ = PngToBitmap(info.GetValue(prefix + 1.ToString(), typeof(byte[])) as byte[]);
            PageSize_ = new Size(info.GetInt32(prefix + 2.ToString()), info.GetInt32(prefix + 3.ToString()));
            int[] Margin = info.GetValue(prefix + 4.ToString(), typeof(int[])) as int[];
            PageMargin_ = Margin != null && Margin.Length == 4 ? new Padding(Margin[0], Margin[1], Margin[2], Margin[3]) : PageMarginDefault;
            PageForceSingle_ = info.GetBoolean(prefix + 5.ToString());
            DocumentImageKeepAspectRatio_ = info.GetBoolean(prefix + 6.ToString());
            DocumentImageBlockSizePreferred_ = new Size(info.GetInt32(prefix + 7.ToString()), info.GetInt32(prefix + 8.ToString()));
            DocumentImageOriginFactor_ = info.GetSingle(prefix + 9.ToString());
            TextUserDef_ = info.GetValue(prefix + 10.ToString(), typeof(string[])) as string[];
            DataChanged = false;
        }

        static byte[] BitmapToPng(Bitmap Bitmap)
        {
            if (Bitmap == null) return null;
            using (MemoryStream ms = new MemoryStream())
            {
                Bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        static Bitmap PngToBitmap(byte[] Data)
        {
            if (Data == null || Data.Length == 0) return null;
            using (MemoryStream ms = new MemoryStream(Data))
            using (Bitmap Bitmap = new Bitmap(ms))
                return new Bitmap(Bitmap);
        }

        #endregion IRecurSerializable

        #region IDocumentorParameter

        Bitmap CustomerLogo_ = null;

        public Bitmap CustomerLogo
        {
            get { return CustomerLogo_; }
            set
            {
                if (CustomerLogo_ == value) return;
                CustomerLogo_ = value;
                DataChanged = true;
            }
        }

        Size PageSize_ = PageSizeDefault;

        /// <summary>Page size in hundredths of an inch; an empty or negative size falls back to A4.</summary>
        public Size PageSize
        {
            get { return PageSize_; }
            set
            {
                if (value.Width <= 0 || value.Height <= 0) value = PageSizeDefault;
                if (PageSize_ == value) return;
                PageSize_ = value;
                DataChanged = true;
            }
        }

        Padding PageMargin_ = PageMarginDefault;

        /// <summary>Page margins in hundredths of an inch.</summary>
        public Padding PageMargin
        {
            get { return PageMargin_; }
            set
            {
                if (PageMargin_ == value) return;
                PageMargin_ = value;
                DataChanged = true;
            }
        }

        bool PageForceSingle_ = false;

        public bool PageForceSingle
        {
            get { return PageForceSingle_; }
            set
            {
                if (PageForceSingle_ == value) return;
                PageForceSingle_ = value;
                DataChanged = true;
            }
        }

        bool DocumentImageKeepAspectRatio_ = true;

        public bool DocumentImageKeepAspectRatio
        {
            get { return DocumentImageKeepAspectRatio_; }
            set
            {
                if (DocumentImageKeepAspectRatio_ == value) return;
                DocumentImageKeepAspectRatio_ = value;
                DataChanged = true;
            }
        }

        Size DocumentImageBlockSizePreferred_ = DocumentImageBlockSizeDefault;

        /// <summary>Images per row and rows per page, each kept within 1 and its maximum.</summary>
        public Size DocumentImageBlockSizePreferred
        {
            get { return DocumentImageBlockSizePreferred_; }
            set
            {
                value = new Size(Math.Max(1, Math.Min(DocumentImagesPerRowMax, value.Width)), Math.Max(1, Math.Min(DocumentImagesPerColumnMax, value.Height)));
                if (DocumentImageBlockSizePreferred_ == value) return;
                DocumentImageBlockSizePreferred_ = value;
                DataChanged = true;
            }
        }

        float DocumentImageOriginFactor_ = DocumentImageOriginFactorDefault;

        /// <summary>Oversize factor of image origination; values below 1 are raised to 1.</summary>
        public float DocumentImageOriginFactor
        {
            get { return DocumentImageOriginFactor_; }
            set
            {
                value = Math.Max(1, value);
                if (DocumentImageOriginFactor_ == value) return;
                DocumentImageOriginFactor_ = value;
                DataChanged = true;
            }
        }

        public int DocumentImagesPerRowMax { get { return 4; } }

        public int DocumentImagesPerColumnMax { get { return 4; } }

        string[] TextUserDef_ = new string[0];

        /// <summary>Footer text lines printed on every page.</summary>
        public string[] TextUserDef
        {
            get { return TextUserDef_; }
            set
            {
                if (TextUserDef_ == value || (TextUserDef_ != null && value != null && TextUserDef_.SequenceEqual(value))) return;
                TextUserDef_ = value;
                DataChanged = true;
            }
        }

        #endregion IDocumentorParameter

        #region memory blocks

        /// <summary>
        /// Assigns a settings block and reports a modification only when its bytes differ, so copying
        /// the same settings again while a report is generated starts no further rebuild.
        /// </summary>
        protected void MemAssign(ref byte[] Mem, byte[] value)
        {
            if (Mem == value || (Mem != null && value != null && Mem.SequenceEqual(value))) return;
            Mem = value;
            DataChanged = true;
        }

        /// <summary>
        /// Draws a report image through a view control: the control is restored from its settings
        /// block (or created with its defaults), sized so that its content has the requested size,
        /// given its data, updated at once and drawn into a new bitmap.
        /// </summary>
        protected static Bitmap DrawControl<T>(byte[] Mem, Size ContentSize, Action<T> AssignData) where T : Control, IGraphicsContentControl, new()
        {
            T Control = (Mem != null ? RecurSerializable.DeserializeFromMem(Mem) as T : null) ?? new T();
            try
            {
                IGraphicsContent GraphicsContent = Control as IGraphicsContent;
                Control.Size = GraphicsContent != null ? GraphicsContent.SizeFromContentSize(ContentSize) : ContentSize;
                AssignData(Control);
                Bitmap Bitmap = new Bitmap(ContentSize.Width, ContentSize.Height, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(Bitmap)) g.Clear(Color.White);
                Control.DrawContentToBitmap(Bitmap, new Rectangle(Point.Empty, ContentSize));
                return Bitmap;
            }
            finally
            {
                Control.Dispose();
            }
        }

        /// <summary>An image of the report: its caption and the method drawing it at a given size.</summary>
        protected static (string Caption, Func<Size, Bitmap> Draw) DocumentImage(string Caption, Func<Size, Bitmap> Draw)
        {
            return (Caption, Draw);
        }

        #endregion memory blocks

        #region report items

        /// <summary>All items of the report enumeration: the default choice.</summary>
        protected static EnumSet<T> DocumentImagesAll<T>() where T : struct
        {
            return new EnumSet<T>((T[])Enum.GetValues(typeof(T)));
        }

        /// <summary>Sets the chosen report items (null chooses none); only a different choice is a modification.</summary>
        protected void DocumentImagesAssign<T>(ref EnumSet<T> DocumentImages, EnumSet<T> value) where T : struct
        {
            if (value == null) value = new EnumSet<T>(new T[0]);
            if (value.ToArray().SequenceEqual(DocumentImages.ToArray())) return;
            DocumentImages = value;
            DataChanged = true;
        }

        /// <summary>The chosen report items in the order of their enumeration, the order of the report.</summary>
        protected static IEnumerable<T> DocumentImagesOrdered<T>(EnumSet<T> DocumentImages) where T : struct
        {
            return ((T[])Enum.GetValues(typeof(T))).Where(DocumentImages.Contains);
        }

        #endregion report items

        #region ParameterPanel

        BaseControl ParameterPanel_;

        /// <summary>Parameter control of this documentor, made on first use.</summary>
        public BaseControl ParameterPanel
        {
            get
            {
                if (ParameterPanel_ == null) ParameterPanel_ = ParameterPanelNew();
                return ParameterPanel_;
            }
        }

        /// <summary>A new parameter control of this documentor.</summary>
        protected abstract BaseControl ParameterPanelNew();

        #endregion ParameterPanel

        #region page layout

        /// <summary>
        /// Lays out the report and hands its pages to the writer. Tables come first, each with its
        /// caption and its first row as column titles; the images follow in a grid of
        /// DocumentImageBlockSizePreferred cells per page. With PageForceSingle everything goes on
        /// one page: tables shrink to at most half of the page when images follow, and the images
        /// share the rest.
        /// </summary>
        /// <returns>Number of pages written.</returns>
        protected int CreatePages(DocumentWriter DocumentWriter, string Title, string[] HeaderLines,
            IList<(string Caption, string[][] Rows)> Tables, IList<(string Caption, Func<Size, Bitmap> Draw)> Images)
        {
            if (DocumentWriter == null) throw new ArgumentNullException("DocumentWriter");
            Tables = Tables ?? new (string, string[][])[0];
            Images = Images ?? new (string, Func<Size, Bitmap>)[0];

            float px = PageResolutionDpi / 100f;
            Size PagePx = new Size(Math.Max(1, (int)Math.Round(PageSize.Width * px)), Math.Max(1, (int)Math.Round(PageSize.Height * px)));
            Rectangle Area = Rectangle.FromLTRB((int)Math.Round(PageMargin.Left * px), (int)Math.Round(PageMargin.Top * px),
                                                PagePx.Width - (int)Math.Round(PageMargin.Right * px), PagePx.Height - (int)Math.Round(PageMargin.Bottom * px));
            if (Area.Width < 4 * Gap || Area.Height < 8 * Gap)
                throw new ArgumentException(GetType().Name + ".Create: Page margins leave no room on a page of " + PageSize.Width + " x " + PageSize.Height + ".");

            string[] Footer = (TextUserDef ?? new string[0]).Select(sx => (sx ?? string.Empty).TrimEnd('\r', '\n')).ToArray();
            List<Bitmap> Pages = new List<Bitmap>();

            using (Font FontTitle = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold, GraphicsUnit.Point))
            using (Font FontText = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular, GraphicsUnit.Point))
            {
                int LineText = (int)Math.Ceiling(FontText.GetHeight(PageResolutionDpi));
                int FooterHeight = (Footer.Length + 1) * LineText;

                Graphics g = null;
                Rectangle Content = Rectangle.Empty;
                int y = 0;
                Action NewPage = () =>
                {
                    if (g != null) g.Dispose();
                    Bitmap Page = new Bitmap(PagePx.Width, PagePx.Height, PixelFormat.Format24bppRgb);
                    Page.SetResolution(PageResolutionDpi, PageResolutionDpi);
                    Pages.Add(Page);
                    g = Graphics.FromImage(Page);
                    g.Clear(Color.White);
                    g.TextRenderingHint = TextRenderingHint.AntiAlias;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    int HeaderBottom = DrawHeader(g, Area, Title, HeaderLines, FontTitle, FontText);
                    Content = Rectangle.FromLTRB(Area.Left, HeaderBottom + Gap, Area.Right, Area.Bottom - FooterHeight - Gap);
                    // Nothing of the content reaches into the footer, not even a shrunk single page.
                    g.SetClip(Content);
                    y = Content.Top;
                };

                try
                {
                    NewPage();

                    // Tables
                    float TableScale = 1;
                    if (PageForceSingle && Tables.Count > 0)
                    {
                        float Needed = Tables.Sum(tx => TableHeight(g, tx.Rows, FontText, 1) + Gap);
                        float Available = Content.Height * (Images.Count > 0 ? 0.5f : 1f);
                        TableScale = Math.Max(TableScaleMin, Math.Min(1, Available / Math.Max(1, Needed)));
                    }
                    using (Font FontTable = new Font(FontText.FontFamily, FontText.SizeInPoints * TableScale, FontStyle.Regular, GraphicsUnit.Point))
                    using (Font FontTableBold = new Font(FontText.FontFamily, FontText.SizeInPoints * TableScale, FontStyle.Bold, GraphicsUnit.Point))
                    {
                        int LineTable = (int)Math.Ceiling(FontTable.GetHeight(PageResolutionDpi));
                        foreach (var Table in Tables)
                        {
                            string[][] Rows = (Table.Rows ?? new string[0][]).Select(rx => rx ?? new string[0]).ToArray();
                            float[] Widths = ColumnWidths(g, Rows, FontTable, FontTableBold, Content.Width);
                            if (!PageForceSingle && y + 2 * LineTable > Content.Bottom && y > Content.Top) NewPage();
                            g.DrawString(Table.Caption ?? string.Empty, FontTableBold, Brushes.Black, Content.Left, y);
                            y += LineTable;
                            for (int r = 0; r < Rows.Length; r++)
                            {
                                if (!PageForceSingle && y + LineTable > Content.Bottom)
                                {
                                    NewPage();
                                    g.DrawString((Table.Caption ?? string.Empty) + " (continued)", FontTableBold, Brushes.Black, Content.Left, y);
                                    y += LineTable;
                                }
                                float x = Content.Left;
                                for (int c = 0; c < Rows[r].Length && c < Widths.Length; c++)
                                {
                                    RectangleF Cell = new RectangleF(x, y, Widths[c], LineTable);
                                    g.DrawString(Rows[r][c] ?? string.Empty, r == 0 ? FontTableBold : FontTable, Brushes.Black, Cell);
                                    x += Widths[c];
                                }
                                y += LineTable;
                                if (r == 0) g.DrawLine(Pens.Gray, Content.Left, y - 1, Content.Right, y - 1);
                            }
                            y += Gap;
                        }
                    }

                    // Images
                    int n = Images.Count;
                    if (n > 0)
                    {
                        int Columns = Math.Max(1, Math.Min(DocumentImagesPerRowMax, DocumentImageBlockSizePreferred.Width));
                        int RowsPerPage = Math.Max(1, Math.Min(DocumentImagesPerColumnMax, DocumentImageBlockSizePreferred.Height));
                        int CellWidth, CellHeight;
                        if (PageForceSingle)
                        {
                            Columns = Math.Min(n, Columns);
                            int RowsNeeded = (n + Columns - 1) / Columns;
                            CellWidth = Content.Width / Columns;
                            CellHeight = Math.Max(1, (Content.Bottom - y) / RowsNeeded);
                        }
                        else
                        {
                            CellWidth = Content.Width / Columns;
                            CellHeight = Content.Height / RowsPerPage;
                        }
                        for (int i = 0; i < n; )
                        {
                            if (!PageForceSingle && y + CellHeight > Content.Bottom && y > Content.Top) NewPage();
                            for (int c = 0; c < Columns && i < n; c++, i++)
                                DrawImageCell(g, new Rectangle(Content.Left + c * CellWidth, y, CellWidth, CellHeight), Images[i], FontText);
                            y += CellHeight;
                        }
                    }
                }
                finally
                {
                    if (g != null) g.Dispose();
                }

                // Footers, now that the number of pages is known.
                for (int p = 0; p < Pages.Count; p++)
                    using (Graphics gp = Graphics.FromImage(Pages[p]))
                    {
                        gp.TextRenderingHint = TextRenderingHint.AntiAlias;
                        int yFooter = Area.Bottom - FooterHeight;
                        gp.DrawLine(Pens.Gray, Area.Left, yFooter - Gap / 2, Area.Right, yFooter - Gap / 2);
                        foreach (string Line in Footer)
                        {
                            gp.DrawString(Line, FontText, Brushes.Black, Area.Left, yFooter);
                            yFooter += LineText;
                        }
                        string PageText = "page " + (p + 1).ToString() + " / " + Pages.Count.ToString();
                        SizeF PageTextSize = gp.MeasureString(PageText, FontText);
                        gp.DrawString(PageText, FontText, Brushes.Black, Area.Right - PageTextSize.Width, yFooter);
                    }
            }

            foreach (Bitmap Page in Pages) DocumentWriter.PageAdd(Page);
            return Pages.Count;
        }

        /// <summary>Logo at the top left, title and header lines beside it, date at the right; returns the bottom of the header.</summary>
        int DrawHeader(Graphics g, Rectangle Area, string Title, string[] HeaderLines, Font FontTitle, Font FontText)
        {
            int Bottom = Area.Top;
            int xText = Area.Left;
            Bitmap Logo = CustomerLogo;
            if (Logo != null && Logo.Width > 0 && Logo.Height > 0)
            {
                Rectangle LogoBox = new Rectangle(Area.Left, Area.Top, Area.Width / 4, (int)(0.6f * PageResolutionDpi));
                Rectangle LogoRect = FitInto(Logo.Size, LogoBox);
                LogoRect.X = LogoBox.X;
                LogoRect.Y = LogoBox.Y;
                g.DrawImage(Logo, LogoRect);
                xText = LogoRect.Right + Gap;
                Bottom = LogoRect.Bottom;
            }
            string Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            SizeF DateSize = g.MeasureString(Date, FontText);
            g.DrawString(Date, FontText, Brushes.Black, Area.Right - DateSize.Width, Area.Top);
            float yText = Area.Top;
            g.DrawString(Title ?? string.Empty, FontTitle, Brushes.Black, new RectangleF(xText, yText, Area.Right - DateSize.Width - Gap - xText, FontTitle.GetHeight(PageResolutionDpi)));
            yText += FontTitle.GetHeight(PageResolutionDpi);
            foreach (string Line in HeaderLines ?? new string[0])
            {
                g.DrawString(Line ?? string.Empty, FontText, Brushes.Black, xText, yText);
                yText += FontText.GetHeight(PageResolutionDpi);
            }
            Bottom = Math.Max(Bottom, (int)Math.Ceiling(yText)) + Gap / 2;
            g.DrawLine(Pens.Gray, Area.Left, Bottom, Area.Right, Bottom);
            return Bottom;
        }

        /// <summary>Caption on top, the image below it in the remaining cell; a failed image leaves its message in the cell.</summary>
        void DrawImageCell(Graphics g, Rectangle Cell, (string Caption, Func<Size, Bitmap> Draw) Image, Font FontText)
        {
            Cell.Inflate(-Gap / 2, -Gap / 2);
            int LineText = (int)Math.Ceiling(FontText.GetHeight(PageResolutionDpi));
            g.DrawString(Image.Caption ?? string.Empty, FontText, Brushes.Black, new RectangleF(Cell.Left, Cell.Top, Cell.Width, LineText));
            Rectangle Target = Rectangle.FromLTRB(Cell.Left, Cell.Top + LineText, Cell.Right, Cell.Bottom);
            if (Target.Width < 1 || Target.Height < 1) return;
            Size DrawSize = new Size(Math.Max(1, (int)(Target.Width * DocumentImageOriginFactor)), Math.Max(1, (int)(Target.Height * DocumentImageOriginFactor)));
            try
            {
                using (Bitmap Bitmap = Image.Draw(DrawSize))
                {
                    if (Bitmap == null) return;
                    Rectangle Place = DocumentImageKeepAspectRatio ? FitInto(Bitmap.Size, Target) : Target;
                    g.DrawImage(Bitmap, Place);
                    g.DrawRectangle(Pens.LightGray, Place);
                }
            }
            catch (Exception ex)
            {
                g.DrawRectangle(Pens.LightGray, Target);
                g.DrawString("Image not available: " + ex.Message, FontText, Brushes.DarkRed, Target);
            }
        }

        /// <summary>Largest rectangle of the given aspect ratio centred in Box.</summary>
        static Rectangle FitInto(Size Size, Rectangle Box)
        {
            double f = Math.Min(Box.Width / (double)Math.Max(1, Size.Width), Box.Height / (double)Math.Max(1, Size.Height));
            int w = Math.Max(1, (int)(Size.Width * f)), h = Math.Max(1, (int)(Size.Height * f));
            return new Rectangle(Box.Left + (Box.Width - w) / 2, Box.Top + (Box.Height - h) / 2, w, h);
        }

        /// <summary>Height of a table with its caption line at the given font scale.</summary>
        static float TableHeight(Graphics g, string[][] Rows, Font FontText, float Scale)
        {
            return (1 + (Rows == null ? 0 : Rows.Length)) * (float)Math.Ceiling(FontText.GetHeight(PageResolutionDpi) * Scale);
        }

        /// <summary>Widest text of each column plus a gap, shrunk evenly when the table is wider than the page.</summary>
        static float[] ColumnWidths(Graphics g, string[][] Rows, Font Font, Font FontBold, int Width)
        {
            int nColumns = Rows.Length == 0 ? 0 : Rows.Max(rx => rx.Length);
            float[] Widths = new float[nColumns];
            for (int r = 0; r < Rows.Length; r++)
                for (int c = 0; c < Rows[r].Length; c++)
                    Widths[c] = Math.Max(Widths[c], g.MeasureString(Rows[r][c] ?? string.Empty, r == 0 ? FontBold : Font).Width + Gap);
            float Sum = Widths.Sum();
            if (Sum > Width) for (int c = 0; c < nColumns; c++) Widths[c] *= Width / Sum;
            return Widths;
        }

        #endregion page layout
    }
}
