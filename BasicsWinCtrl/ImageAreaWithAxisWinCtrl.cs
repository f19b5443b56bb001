/*
 * Shows an image area below a bar of six buttons, with tick-marked axes drawn on this control to
 * the left of and below the area. The constructor wires each button click to the area's
 * RelativeShift or RelativeRotate with Step or AngleStep, and re-raises the area's change events
 * as this control's own. Most properties pass straight through to the area. UpdateControl places
 * the area beside the axis margin and under the button bar whenever the image, stretch or size
 * changes, and OnPaint then labels the axes around it. For reports, DrawContentToBitmap draws only
 * the area's content, while DrawToBitmap paints the whole control tree.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
  /// <summary>
  /// An image area with its axes (pixels or millimetres, by AxisUnitMode, at the image's
  /// resolution) and the buttons that move and rotate the overlay step by step
  /// (CoordinateSystemToolDecelerate makes the steps small).
  /// </summary>
  public class ImageAreaWithAxisWinCtrl : BaseControl, IGraphicsContent, IGraphicsContentControl
  {
    /// <summary>
    /// Width kept left of the area for the vertical axis labels and height kept below it for the
    /// horizontal ones; UpdateControl and SizeFromContentSize both reserve it.
    /// </summary>
    private const int AxisMargin = 24;
    private readonly ImageAreaControl Area = new ImageAreaControl();
    private readonly FlowLayoutPanel ButtonBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 24, AutoSize = false };

    public ButtonWinCtrl ButtonMoveLeft    { get; } = new ButtonWinCtrl(Resources.Icons.PreDef.ArrowLeftGreen) { PushButtonMode = false };
    public ButtonWinCtrl ButtonMoveRight   { get; } = new ButtonWinCtrl(Resources.Icons.PreDef.ArrowRightGreen) { PushButtonMode = false };
    public ButtonWinCtrl ButtonMoveUp      { get; } = new ButtonWinCtrl(Resources.Icons.PreDef.ArrowUpGreen) { PushButtonMode = false };
    public ButtonWinCtrl ButtonMoveDown    { get; } = new ButtonWinCtrl(Resources.Icons.PreDef.ArrowDownGreen) { PushButtonMode = false };
    public ButtonWinCtrl ButtonRotateLeft  { get; } = new ButtonWinCtrl(Resources.Icons.Get("RotateLeft")) { PushButtonMode = false };
    public ButtonWinCtrl ButtonRotateRight { get; } = new ButtonWinCtrl(Resources.Icons.Get("RotateRight")) { PushButtonMode = false };

    public ImageAreaWithAxisWinCtrl()
    {
      // This first location ignores the button bar; UpdateControl moves the area below the bar
      // once SizeChanged fires.
      Area.Location = new Point(AxisMargin, 0);
      Controls.Add(Area);
      foreach (ButtonWinCtrl b in new[] { ButtonMoveLeft, ButtonMoveRight, ButtonMoveUp, ButtonMoveDown, ButtonRotateLeft, ButtonRotateRight })
      {
        b.Size = new Size(22, 22);
        ButtonBar.Controls.Add(b);
      }
      Controls.Add(ButtonBar);
      // RelativeShift takes image pixels, so one click moves the overlay by 1 pixel, or by 0.1
      // when CoordinateSystemToolDecelerate is set.
      ButtonMoveLeft.Click    += (s, e) => Area.RelativeShift(new PointF(-Step, 0));
      ButtonMoveRight.Click   += (s, e) => Area.RelativeShift(new PointF(Step, 0));
      ButtonMoveUp.Click      += (s, e) => Area.RelativeShift(new PointF(0, -Step));
      ButtonMoveDown.Click    += (s, e) => Area.RelativeShift(new PointF(0, Step));
      // RelativeRotate takes clockwise degrees, so the negative step turns the overlay
      // anticlockwise about the image centre.
      ButtonRotateLeft.Click  += (s, e) => Area.RelativeRotate(-AngleStep, Center);
      ButtonRotateRight.Click += (s, e) => Area.RelativeRotate(AngleStep, Center);
      // A new stretch changes the area's content size, so the layout is redone before the event is
      // passed on.
      Area.StretchFactorOverlayChanged += (s, e) => { UpdateControl(); StretchFactorOverlayChanged?.Invoke(this, EventArgs.Empty); };
      Area.ColorRangeChanged += (s, e) => ColorRangeChanged?.Invoke(this, EventArgs.Empty);
      Area.ColorMatrixBaseChanged += (s, e) => ColorMatrixBaseChanged?.Invoke(this, EventArgs.Empty);
      Area.CoordinateSystemChanged += (s, e) => CoordinateSystemChanged?.Invoke(this, EventArgs.Empty);
      Area.ImageChanged += (s, e) => UpdateControl();
      // Keeps the area's size in step with the client size.
      SizeChanged += (s, e) => UpdateControl();
    }

    /// <summary>The image area.</summary>
    public ImageAreaControl ClientControl => Area;
    public ImageAreaControl ImageAreaControl => Area;

    private float Step => CoordinateSystemToolDecelerate ? 0.1f : 1f;
    private float AngleStep => CoordinateSystemToolDecelerate ? 0.1f : 1f;
    /// <summary>
    /// The image centre in image pixels; for example, a 200×100 image gives (100, 50). With no
    /// image, the origin is used.
    /// </summary>
    private PointF Center => Area.Image == null ? PointF.Empty : new PointF(Area.Image.Width / 2f, Area.Image.Height / 2f);

    private bool CoordinateSystemToolDecelerate_;
    /// <summary>Small steps (0.1 pixel, 0.1°) for the move and rotate buttons instead of 1.</summary>
    public bool CoordinateSystemToolDecelerate
    {
      get { return CoordinateSystemToolDecelerate_; }
      // The event is raised only when the value really changes.
      set { if (CoordinateSystemToolDecelerate_ == value) return; CoordinateSystemToolDecelerate_ = value; CoordinateSystemToolDecelerateChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler CoordinateSystemToolDecelerateChanged;

    private AxisUnitModes AxisUnitMode_ = AxisUnitModes.Pixel;
    public AxisUnitModes AxisUnitMode
    {
      get { return AxisUnitMode_; }
      // Repaints because the axis labels are drawn in the unit chosen here.
      set { if (AxisUnitMode_ == value) return; AxisUnitMode_ = value; Invalidate(); AxisUnitModeChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler AxisUnitModeChanged;

    /// <summary>Resolution (dpi) the millimetre axes are computed with.</summary>
    public PointF ResolutionDpi { get; set; } = BitmapManaged.ResolutionDpiDefault;

    /// <summary>Axis origin in image pixels.</summary>
    public PointF AxisOffset { get; set; }

    public Image Image { get { return Area.Image; } set { Area.Image = value; } }
    public Image ImageOverlay { get { return Area.ImageOverlay; } set { Area.ImageOverlay = value; } }

    public PointF StretchFactorOverlay { get { return Area.StretchFactorOverlay; } set { Area.StretchFactorOverlay = value; } }
    public event EventHandler StretchFactorOverlayChanged;

    /// <summary>Ratio of the image's display scale to the overlay's (their resolutions' ratio).</summary>
    public PointF StretchFactorRatioImageVsImageOverlay { get; set; } = new PointF(1f, 1f);

    public ColorRange ColorRange { get { return Area.ColorRange; } set { Area.ColorRange = value; } }
    public event EventHandler ColorRangeChanged;
    public ColorMatrix ColorMatrixBase { get { return Area.ColorMatrixBase; } set { Area.ColorMatrixBase = value; } }
    public event EventHandler ColorMatrixBaseChanged;
    public CoordinateSystemF CoordinateSystem { get { return Area.CoordinateSystem; } set { Area.CoordinateSystem = value; } }
    public event EventHandler CoordinateSystemChanged;

    /// <summary>
    /// The area's grid flags are plain properties that do not repaint, so the area is invalidated
    /// here.
    /// </summary>
    public bool ShowHorizontalGrid { get { return Area.ShowHorizontalGrid; } set { Area.ShowHorizontalGrid = value; Area.Invalidate(); } }
    public bool ShowVerticalGrid { get { return Area.ShowVerticalGrid; } set { Area.ShowVerticalGrid = value; Area.Invalidate(); } }
    public float ImageOverlayOpacity { get { return Area.ImageOverlayOpacity; } set { Area.ImageOverlayOpacity = value; } }

    /// <summary>Places the area beside the axes and below the buttons.</summary>
    public void UpdateControl()
    {
      int top = ButtonBar.Visible ? ButtonBar.Height : 0;
      Area.Location = new Point(AxisMargin, top);
      // Math.Max keeps the area at least 1×1 when the client is smaller than the margins. For
      // example, a 300×200 client with a visible 24-pixel bar gives a 276×152 area at (24, 24).
      Area.Size = new Size(Math.Max(1, ClientSize.Width - AxisMargin), Math.Max(1, ClientSize.Height - top - AxisMargin));
      Invalidate();
    }

    public Size ContentSize => Area.ContentSize;

    /// <summary>
    /// This is the inverse of UpdateControl's layout; for example, 400×300 content with the bar
    /// visible needs a 424×348 control.
    /// </summary>
    public Size SizeFromContentSize(Size ContentSize)
    { return new Size(ContentSize.Width + AxisMargin, ContentSize.Height + AxisMargin + (ButtonBar.Visible ? ButtonBar.Height : 0)); }

    /// <summary>
    /// Draws only the area's image, overlay, grid, cross and selectors, without axes, buttons or
    /// Paint handlers. The origin is shifted to the bound's corner and drawing is clipped to the
    /// bound.
    /// </summary>
    public void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
    {
      using (Graphics G = Graphics.FromImage(Bitmap))
      {
        G.SetClip(BitmapTargetBound);
        G.TranslateTransform(BitmapTargetBound.X, BitmapTargetBound.Y);
        Area.DrawContent(G);
      }
    }

    /// <summary>
    /// Draws the view as shown on screen (axes, buttons and the image area with what its Paint
    /// handlers draw over it) into the bitmap at the bound's location, cut to the bound. Unlike
    /// Control.DrawToBitmap under Mono, which paints the control alone, the child controls are
    /// painted too.
    /// </summary>
    public new void DrawToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
    {
      using (Graphics G = Graphics.FromImage(Bitmap))
      {
        G.SetClip(BitmapTargetBound);
        G.TranslateTransform(BitmapTargetBound.X, BitmapTargetBound.Y);
        PaintWithChildren(this, G);
      }
    }

    /// <summary>Paints the control and then its visible children, back to front, each at its place.</summary>
    private void PaintWithChildren(Control C, Graphics G)
    {
      // Saving and restoring the state keeps a control's paint transforms and clip from carrying
      // over to its children.
      System.Drawing.Drawing2D.GraphicsState S = G.Save();
      PaintEventArgs e = new PaintEventArgs(G, C.ClientRectangle);
      InvokePaintBackground(C, e);
      InvokePaint(C, e);
      G.Restore(S);
      // In Windows Forms, index 0 is the front of the z-order, so going from the last index down
      // paints the back controls first and the front ones over them.
      for (int i = C.Controls.Count - 1; i >= 0; i--)
      {
        Control c = C.Controls[i];
        if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
        S = G.Save();
        // A child's Left and Top are relative to its parent's client area, so they are added to
        // the parent's translation.
        G.TranslateTransform(c.Left, c.Top);
        G.IntersectClip(new Rectangle(0, 0, c.Width, c.Height));
        PaintWithChildren(c, G);
        G.Restore(S);
      }
    }

    /// <summary>
    /// Millimetres are pixels / dpi · 25.4; for example, 300 pixels at 150 dpi shows "50.8". A
    /// resolution of zero or less falls back to the pixel count.
    /// </summary>
    private string AxisLabel(float Pixel, float Dpi)
    { return AxisUnitMode_ == AxisUnitModes.Pixel || Dpi <= 0 ? Pixel.ToString("0") : (Pixel / Dpi * 25.4).ToString("0.#"); }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      PointF sf = Area.StretchFactorOverlay;
      using (Brush B = new SolidBrush(ForeColor))
      using (Pen P = new Pen(ForeColor))
      {
        // The step is in image pixels so that ticks fall 100 display pixels apart; at a stretch of
        // 2 it is 50, giving labels 0, 50, 100 and so on.
        float step = 100f / sf.X;
        for (float x = 0; x * sf.X < Area.Width; x += step)
        {
          float px = Area.Left + x * sf.X;
          e.Graphics.DrawLine(P, px, Area.Bottom, px, Area.Bottom + 4);
          // Labels count from AxisOffset, so the tick at that image pixel reads 0.
          e.Graphics.DrawString(AxisLabel(x - AxisOffset.X, ResolutionDpi.X), Font, B, px, Area.Bottom + 4);
        }
        // The vertical axis reuses the step taken from the X stretch, so its ticks are
        // 100·sf.Y/sf.X display pixels apart.
        for (float y = 0; y * sf.Y < Area.Height; y += step)
        {
          float py = Area.Top + y * sf.Y;
          e.Graphics.DrawLine(P, Area.Left - 4, py, Area.Left, py);
          e.Graphics.DrawString(AxisLabel(y - AxisOffset.Y, ResolutionDpi.Y), Font, B, 0, py);
        }
        // The unit name sits at the bottom left, under the vertical axis labels.
        e.Graphics.DrawString(AxisUnitMode_ == AxisUnitModes.Pixel ? "pixel" : "mm", Font, B, 0, Area.Bottom + 4);
      }
    }
  }
}
