using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
  /// <summary>
  /// The drawing area of an image: the image scaled by StretchFactor, an overlay image placed by
  /// the coordinate system (original image coordinates into the overlay's) with its opacity, the
  /// displayed value range and colour matrix, grid lines, a centre cross, and the regions, points
  /// and paths drawn on it. Dragging with the left mouse button moves the overlay when
  /// OverlayDraggingAllowed.
  /// </summary>
  public class ImageAreaControl : BaseControl
  {
    public ImageAreaControl()
    {
      DoubleBuffered = true;
      ResizeRedraw = true;
      BackColor = Color.Black;
    }

    #region Images

    private Image Image_;
    /// <summary>The image shown (display pixels = image pixels · StretchFactor).</summary>
    public Image Image
    {
      get { return Image_; }
      set { Image_ = value; RenderCache = null; Invalidate(); ImageChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler ImageChanged;

    private Image ImageOverlay_;
    /// <summary>The image drawn over Image through CoordinateSystem with ImageOverlayOpacity.</summary>
    public Image ImageOverlay
    {
      get { return ImageOverlay_; }
      set { ImageOverlay_ = value; OverlayCache = null; Invalidate(); }
    }

    private float ImageOverlayOpacity_ = 0.5f;
    public float ImageOverlayOpacity
    {
      get { return ImageOverlayOpacity_; }
      set { ImageOverlayOpacity_ = Math.Max(0f, Math.Min(1f, value)); OverlayCache = null; Invalidate(); }
    }

    private ColorRange ColorRange_;
    /// <summary>The channel value ranges ([0,1] scale) spread over the display range; null shows the values as they are.</summary>
    public ColorRange ColorRange
    {
      get { return ColorRange_; }
      set { ColorRange_ = value; RenderCache = null; OverlayCache = null; Invalidate(); ColorRangeChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler ColorRangeChanged;

    private ColorMatrix ColorMatrixBase_;
    /// <summary>The colour matrix the image is shown with; null shows its colours.</summary>
    public ColorMatrix ColorMatrixBase
    {
      get { return ColorMatrixBase_; }
      set { ColorMatrixBase_ = value; RenderCache = null; OverlayCache = null; Invalidate(); ColorMatrixBaseChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler ColorMatrixBaseChanged;

    private ColorsRGB ChannelsShown_ = ColorsRGB.RGB;
    /// <summary>The colour channels shown; the others are black (Gray shows their mean as grey).</summary>
    public ColorsRGB ChannelsShown
    {
      get { return ChannelsShown_; }
      set { ChannelsShown_ = value; RenderCache = null; OverlayCache = null; Invalidate(); }
    }

    private bool Gray_, Invert_;
    public bool Gray { get { return Gray_; } set { Gray_ = value; RenderCache = null; OverlayCache = null; Invalidate(); } }
    public bool Invert { get { return Invert_; } set { Invert_ = value; RenderCache = null; OverlayCache = null; Invalidate(); } }

    public InterpolationMode InterpolationMode { get; set; } = InterpolationMode.NearestNeighbor;

    private Bitmap RenderCache, OverlayCache;

    /// <summary>The image with the colour range and matrix applied.</summary>
    private Bitmap Rendered(Image I, ref Bitmap Cache, float Opacity)
    {
      if (I == null) return null;
      if (Cache != null) return Cache;
      Bitmap B = new Bitmap(I.Width, I.Height, PixelFormat.Format32bppArgb);
      // Under Mono a colour matrix's opacity darkens an image without alpha channel (such as
      // BitmapManaged.Bitmap) but leaves it opaque, so such an image is given one first.
      Image S = Image.IsAlphaPixelFormat(I.PixelFormat) ? I : new Bitmap(I.Width, I.Height, PixelFormat.Format32bppArgb);
      if (S != I)
        using (Graphics GS = Graphics.FromImage(S)) GS.DrawImage(I, new Rectangle(0, 0, I.Width, I.Height));
      using (Graphics G = Graphics.FromImage(B))
      using (ImageAttributes A = new ImageAttributes())
      {
        ColorMatrix M = ColorMatrixBase_ != null ? ColorMatrixBase_ : new ColorMatrix();
        float[][] E = new float[5][];
        for (int i = 0; i < 5; i++) { E[i] = new float[5]; for (int j = 0; j < 5; j++) E[i][j] = M[i, j]; }
        // window: v' = (v - min) / (max - min) per channel
        Action<int, BasicsRange> W = (c, r) => { if (r == null) return; for (int i = 0; i < 5; i++) E[i][c] = E[i][c] * r.Scale; E[4][c] += -r.Min * r.Scale; };
        if (ColorRange_ != null)
        {
          W(0, BasicsRange.Of(ColorRange_.RangeR)); W(1, BasicsRange.Of(ColorRange_.RangeG)); W(2, BasicsRange.Of(ColorRange_.RangeB));
        }
        // channels shown: the others dropped, or all replaced by the mean of those shown (Gray)
        float[] keep = { ChannelsShown_.Contains(ColorChannel.R) ? 1 : 0, ChannelsShown_.Contains(ColorChannel.G) ? 1 : 0, ChannelsShown_.Contains(ColorChannel.B) ? 1 : 0 };
        float n = Math.Max(1, keep[0] + keep[1] + keep[2]);
        float[][] C = new float[5][];
        for (int i = 0; i < 5; i++) C[i] = (float[])E[i].Clone();
        for (int i = 0; i < 5; i++)
          for (int c = 0; c < 3; c++)
            E[i][c] = Gray_ ? (C[i][0] * keep[0] + C[i][1] * keep[1] + C[i][2] * keep[2]) / n : C[i][c] * keep[c];
        if (Invert_)
          for (int c = 0; c < 3; c++) { for (int i = 0; i < 4; i++) E[i][c] = -E[i][c]; E[4][c] = 1 - E[4][c]; }
        E[3][3] *= Opacity;
        A.SetColorMatrix(new ColorMatrix(E));
        G.DrawImage(S, new Rectangle(0, 0, I.Width, I.Height), 0, 0, I.Width, I.Height, GraphicsUnit.Pixel, A);
      }
      if (S != I) S.Dispose();
      return Cache = B;
    }

    /// <summary>A range as offset and scale of the colour matrix.</summary>
    private class BasicsRange
    {
      public float Min, Scale;
      public static BasicsRange Of(Basics.IRangeScalar R)
      { return R == null || R.Max == R.Min ? null : new BasicsRange { Min = (float)R.Min, Scale = (float)(1 / (R.Max - R.Min)) }; }
    }

    #endregion

    #region Geometry

    private PointF StretchFactorOverlay_ = new PointF(1f, 1f);
    /// <summary>Display pixels per image pixel.</summary>
    public PointF StretchFactorOverlay
    {
      get { return StretchFactorOverlay_; }
      set
      {
        if (value.X <= 0 || value.Y <= 0 || value == StretchFactorOverlay_) return;
        StretchFactorOverlay_ = value;
        Invalidate();
        StretchFactorOverlayChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler StretchFactorOverlayChanged;

    private CoordinateSystemF CoordinateSystem_ = new CoordinateSystemF();
    /// <summary>The transform from the image's coordinates into the overlay's.</summary>
    public CoordinateSystemF CoordinateSystem
    {
      get { return CoordinateSystem_; }
      set { CoordinateSystem_ = value ?? new CoordinateSystemF(); Invalidate(); CoordinateSystemChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler CoordinateSystemChanged;

    /// <summary>Moves the overlay by the shift (image pixels).</summary>
    public void RelativeShift(PointF Shift)
    {
      CoordinateSystem_.ShiftSystem(new PointF(-Shift.X, -Shift.Y));
      Invalidate();
      CoordinateSystemChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Rotates the overlay by the angle (degrees, clockwise) about the point (image pixels).</summary>
    public void RelativeRotate(float AngleDeg, PointF Center)
    {
      Matrix M = CoordinateSystem_.Matrix;
      M.RotateAt(-AngleDeg, CoordinateSystem_.FromOrg(Center), MatrixOrder.Append);
      CoordinateSystem = new CoordinateSystemF(M);
    }

    public bool OverlayDraggingAllowed { get; set; } = true;
    public bool ShowHorizontalGrid { get; set; }
    public bool ShowVerticalGrid { get; set; }
    /// <summary>Grid spacing in image pixels.</summary>
    public float GridSpacing { get; set; } = 50f;
    public bool CenterCrossVisible { get; set; }
    public PointF CenterCrossLocation { get; set; }
    public bool ToolTip_Assign { get; set; } = true;

    public BitmapRegionSelector[] Frames { get; set; } = new BitmapRegionSelector[0];
    public BitmapPointSelector[]  Points { get; set; } = new BitmapPointSelector[0];
    public BitmapPathSelector[]   Paths  { get; set; } = new BitmapPathSelector[0];

    /// <summary>The image point (image pixels) under a client point.</summary>
    public PointF ClientToImage(Point P)
    { return new PointF(P.X / StretchFactorOverlay_.X, P.Y / StretchFactorOverlay_.Y); }

    /// <summary>Client size showing the whole image.</summary>
    public Size ContentSize => Image_ == null ? Size.Empty : new Size((int)Math.Ceiling(Image_.Width * StretchFactorOverlay_.X), (int)Math.Ceiling(Image_.Height * StretchFactorOverlay_.Y));

    #endregion

    #region Painting and mouse

    /// <summary>Draws the image, overlay, grid, cross and selectors in display coordinates.</summary>
    public void DrawContent(Graphics G)
    {
      G.InterpolationMode = InterpolationMode;
      G.PixelOffsetMode = PixelOffsetMode.Half;
      Bitmap I = Rendered(Image_, ref RenderCache, 1f);
      if (I != null) G.DrawImage(I, 0, 0, I.Width * StretchFactorOverlay_.X, I.Height * StretchFactorOverlay_.Y);
      Bitmap O = Rendered(ImageOverlay_, ref OverlayCache, ImageOverlayOpacity_);
      if (O != null && CoordinateSystem_.IsRegular)
      {
        GraphicsState S = G.Save();
        G.ScaleTransform(StretchFactorOverlay_.X, StretchFactorOverlay_.Y);
        Matrix Inv = CoordinateSystem_.Matrix;
        Inv.Invert();
        G.MultiplyTransform(Inv);
        G.DrawImage(O, 0, 0, O.Width, O.Height);
        G.Restore(S);
      }
      float w = Image_ != null ? Image_.Width * StretchFactorOverlay_.X : ClientSize.Width, h = Image_ != null ? Image_.Height * StretchFactorOverlay_.Y : ClientSize.Height;
      using (Pen P = new Pen(Color.FromArgb(128, Color.Gray)))
      {
        if (ShowVerticalGrid && GridSpacing > 0)
          for (float x = 0; x < w; x += GridSpacing * StretchFactorOverlay_.X) G.DrawLine(P, x, 0, x, h);
        if (ShowHorizontalGrid && GridSpacing > 0)
          for (float y = 0; y < h; y += GridSpacing * StretchFactorOverlay_.Y) G.DrawLine(P, 0, y, w, y);
      }
      if (CenterCrossVisible)
        using (Pen P = new Pen(Color.Red))
        {
          float x = CenterCrossLocation.X * StretchFactorOverlay_.X, y = CenterCrossLocation.Y * StretchFactorOverlay_.Y;
          G.DrawLine(P, x - 8, y, x + 8, y);
          G.DrawLine(P, x, y - 8, x, y + 8);
        }
      foreach (BitmapRegionSelector f in Frames ?? new BitmapRegionSelector[0]) if (f != null) { f.StretchFactor = StretchFactorOverlay_; f.Draw(G); }
      foreach (BitmapPathSelector p in Paths ?? new BitmapPathSelector[0]) if (p != null) { p.StretchFactor = StretchFactorOverlay_; p.Draw(G); }
      foreach (BitmapPointSelector p in Points ?? new BitmapPointSelector[0]) if (p != null) p.Draw(G, StretchFactorOverlay_);
    }

    /// <summary>Draws the content, then raises Paint, so that what the handlers draw lies over the image.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
      GraphicsState S = e.Graphics.Save();
      DrawContent(e.Graphics);
      e.Graphics.Restore(S);
      base.OnPaint(e);
    }

    private Point DragStart;
    private bool Dragging;

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      if (e.Button == MouseButtons.Left && OverlayDraggingAllowed && ImageOverlay_ != null) { DragStart = e.Location; Dragging = true; }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      if (!Dragging) return;
      RelativeShift(new PointF((e.X - DragStart.X) / StretchFactorOverlay_.X, (e.Y - DragStart.Y) / StretchFactorOverlay_.Y));
      DragStart = e.Location;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      Dragging = false;
    }

    #endregion
  }
}
