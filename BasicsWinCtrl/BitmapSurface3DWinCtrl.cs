/*
 * Draws one colour channel of the managed image as an oblique wire-grid surface. It samples every
 * GridStep-th pixel and raises each grid node by its channel value, scaled between the sampled
 * minimum and maximum. OnPaint draws the surface below the label, and DrawContentToBitmap draws
 * the same picture into a rectangle of a caller's bitmap. The channel, axis unit and grid step are
 * serialized. Setting the channel or the axis unit repaints the control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Shows one colour channel of an image as a surface: the values (in the channel's range) as
  /// heights of an oblique wire grid, with the axes in pixels or millimetres.
  /// </summary>
  public class BitmapSurface3DWinCtrl : BaseControlBitmapManagedRef, IRecurSerializable, IGraphicsContent, IGraphicsContentControl
  {
    public ControlArrayWinCtrl ButtonBarWinCtrl { get; } = new ControlArrayWinCtrl(Orientation.Horizontal) { Dock = DockStyle.Top, Height = 24 };
    public Label Label { get; } = new Label { Dock = DockStyle.Top, Height = 18, TextAlign = ContentAlignment.MiddleCenter };
    /// <summary>
    /// Spacing in image pixels between grid nodes. It is the loop increment, so it must be
    /// positive.
    /// </summary>
    public int GridStep { get; set; } = 8;

    public BitmapSurface3DWinCtrl()
    {
      DoubleBuffered = true;
      ResizeRedraw = true;
      BackColor = Color.White;
      Controls.Add(Label);
      Controls.Add(ButtonBarWinCtrl);
      // Any change of image repaints the surface.
      BitmapManagedChanged += (s, e) => Invalidate();
    }

    private ColorChannel ColorChannel_ = ColorChannel.RGB;
    /// <summary>The channel shown (derived channels as their [0,1] value).</summary>
    public ColorChannel ColorChannel
    {
      get { return ColorChannel_; }
      set { ColorChannel_ = value; Invalidate(); }
    }
    public bool ColorChannelUserChangeable { get; set; } = true;

    private AxisUnitModes AxisUnitMode_ = AxisUnitModes.Pixel;
    public AxisUnitModes AxisUnitMode
    {
      get { return AxisUnitMode_; }
      set { if (AxisUnitMode_ == value) return; AxisUnitMode_ = value; Invalidate(); AxisUnitModeChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler AxisUnitModeChanged;

    private void DrawSurface(Graphics G, Rectangle Bounds)
    {
      BitmapManaged B = BitmapManaged;
      if (B.IsNullOrEmpty()) return;
      IBitmap64 P = B.Bitmap64;
      Size S = P.Size;
      Func<Color64, double> F = ColorChannel_.ToColor64Filter();
      double min = double.MaxValue, max = double.MinValue;
      // The range comes from the grid nodes only, the same samples that are drawn, so pixels
      // between nodes do not affect the height scale.
      for (int y = 0; y < S.Height; y += GridStep) for (int x = 0; x < S.Width; x += GridStep) { double v = F(P[x, y]); min = Math.Min(min, v); max = Math.Max(max, v); }
      // For a flat image, where max equals min, or a NaN range, the range is widened by one so the
      // division below stays finite and the surface lies at base height.
      if (!(max > min)) max = min + 1;
      // The image width spans 60% of the bounds' width, its depth 40% of the height, and the value
      // range up to 45% of the height.
      float sx = Bounds.Width * 0.6f / S.Width, sy = Bounds.Height * 0.4f / S.Height, sz = Bounds.Height * 0.45f;
      // Rows recede up and to the right: node (x, y) shifts right by 0.7·y·sy and up by y·sy plus
      // its scaled value, above a 20-pixel bottom margin. For example, with sx = sy = 1, sz = 90
      // and a mid-range value, node (10, 20) lands at left + 24, bottom − 85.
      Func<int, int, PointF> M = (x, y) => new PointF(Bounds.Left + x * sx + y * sy * 0.7f, Bounds.Bottom - 20 - y * sy - (float)((F(P[x, y]) - min) / (max - min) * sz));
      // R, G and B draw in their own colour, and every other channel draws in black.
      Color c = ColorChannel_ == ColorChannel.R ? Color.Red : ColorChannel_ == ColorChannel.G ? Color.Green : ColorChannel_ == ColorChannel.B ? Color.Blue : Color.Black;
      using (Pen Pe = new Pen(c))
        for (int y = 0; y < S.Height; y += GridStep)
          for (int x = 0; x < S.Width; x += GridStep)
          {
            // A node links to its right and lower neighbours only while that neighbour lies inside
            // the image. With width 100 and step 8, the last node at x = 96 gets no line to the
            // right.
            if (x + GridStep < S.Width) G.DrawLine(Pe, M(x, y), M(x + GridStep, y));
            if (y + GridStep < S.Height) G.DrawLine(Pe, M(x, y), M(x, y + GridStep));
          }
      // The millimetre width treats the horizontal resolution as dots per inch. For example, 600
      // pixels at 150 dpi reads "0 - 102 mm".
      float w = AxisUnitMode_ == AxisUnitModes.Pixel ? S.Width : S.Width / B.Resolution.X * 25.4f;
      using (Brush Br = new SolidBrush(ForeColor))
        G.DrawString("0 - " + w.ToString("0") + (AxisUnitMode_ == AxisUnitModes.Pixel ? " pixel" : " mm"), Font, Br, Bounds.Left, Bounds.Bottom - 16);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      // The surface starts under the label. Math.Max keeps its height at least 1 when the control
      // is no taller than the bars.
      int top = Label.Bottom;
      DrawSurface(e.Graphics, new Rectangle(0, top, ClientSize.Width, Math.Max(1, ClientSize.Height - top)));
    }

    public Size ContentSize => new Size(ClientSize.Width, Math.Max(1, ClientSize.Height - Label.Bottom));
    /// <summary>
    /// Adds the button bar and label heights to the content height to give the control size that
    /// holds that content.
    /// </summary>
    public Size SizeFromContentSize(Size ContentSize) { return new Size(ContentSize.Width, ContentSize.Height + ButtonBarWinCtrl.Height + Label.Height); }

    public void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
    {
      using (Graphics G = Graphics.FromImage(Bitmap))
      {
        // Clipping keeps the surface and its axis text inside the target rectangle of the caller's
        // bitmap.
        G.SetClip(BitmapTargetBound);
        DrawSurface(G, BitmapTargetBound);
      }
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", (int)ColorChannel_);
      info.AddValue(prefix + "2", (int)AxisUnitMode_);
      info.AddValue(prefix + "3", GridStep);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // Setting the properties rather than the fields repaints the control, and an axis unit
      // change also raises AxisUnitModeChanged.
      ColorChannel = (ColorChannel)info.GetInt32(prefix + "1");
      AxisUnitMode = (AxisUnitModes)info.GetInt32(prefix + "2");
      GridStep = info.GetInt32(prefix + "3");
    }
  }
}
