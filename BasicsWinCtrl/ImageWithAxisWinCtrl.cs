using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>An image view with axes in pixels or millimetres (AxisUnitMode, at ResolutionDpi) from AxisOffset.</summary>
  public class ImageWithAxisWinCtrl : ImageWinCtrl
  {
    private const int AxisMargin = 20;

    public ImageWithAxisWinCtrl()
    {
      Padding = new Padding(AxisMargin, 0, 0, AxisMargin);
      ButtonGrid.Click += (s, e) => UseImageCoordinates = !UseImageCoordinates;
    }

    private AxisUnitModes AxisUnitMode_ = AxisUnitModes.Pixel;
    public AxisUnitModes AxisUnitMode
    {
      get { return AxisUnitMode_; }
      set { if (AxisUnitMode_ == value) return; AxisUnitMode_ = value; Invalidate(); AxisUnitModeChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler AxisUnitModeChanged;

    /// <summary>Axis origin in image pixels.</summary>
    public PointF AxisOffset { get; set; }
    public PointF ResolutionDpi { get; set; } = BitmapManaged.ResolutionDpiDefault;

    /// <summary>The colour channels shown.</summary>
    public ColorsRGB ColorChannels
    {
      get { return Area.ChannelsShown; }
      set { if (Area.ChannelsShown == value) return; Area.ChannelsShown = value; ColorChannelsChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler ColorChannelsChanged;
    public bool Gray { get { return Area.Gray; } set { Area.Gray = value; } }
    public bool Invert { get { return Area.Invert; } set { Area.Invert = value; } }

    public ColorRange ColorRange { get { return Area.ColorRange; } set { Area.ColorRange = value; ColorRangeChanged?.Invoke(this, EventArgs.Empty); } }
    public event EventHandler ColorRangeChanged;

    /// <summary>The image area (client coordinates of the shown image).</summary>
    public ImageAreaControl ClientControl => Area;
    public Control ImageWinCtrl => Area;

    private bool UseImageCoordinates_ = true;
    /// <summary>Axes in the image's own coordinates, or (false) in those of its source's full frame.</summary>
    public bool UseImageCoordinates
    {
      get { return UseImageCoordinates_; }
      set { if (UseImageCoordinates_ == value) return; UseImageCoordinates_ = value; UpdateAxisOffset(); UseImageCoordinatesChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler UseImageCoordinatesChanged;

    /// <summary>True while the axes are in source coordinates (a source frame is known and chosen).</summary>
    public bool CoordinateRegionUsed => !UseImageCoordinates_ && SourceFullFrame.Width > 0;

    private Rectangle SourceFullFrame;
    private Func<Point, Point> PointToSource;

    /// <summary>Shows the image with its place in its source's full frame (converting image points to source points and back).</summary>
    public void ImageWithCoordinates(Bitmap Bitmap, Rectangle SourceFullFrame, Func<Point, Point> PointToSource, Func<Point, Point> PointToImage)
    {
      this.SourceFullFrame = SourceFullFrame;
      this.PointToSource = PointToSource;
      Image = Bitmap;
      UpdateAxisOffset();
    }

    private void UpdateAxisOffset()
    {
      Point o = !UseImageCoordinates_ && PointToSource != null ? PointToSource(Point.Empty) : Point.Empty;
      AxisOffset = new PointF(-o.X, -o.Y);
      Invalidate();
    }

    /// <summary>The button that switches between image and source coordinates.</summary>
    public ButtonWinCtrl ButtonGrid { get; } = new ButtonWinCtrl(Resources.Icons.PreDef.CoordinateFilm) { PushButtonMode = false, Size = new Size(22, 22) };

    /// <summary>Adds the display options (coordinates, grey, inverted) to a menu; returns the number of items added.</summary>
    public int AddMenuItem_OptionsChart(ToolStripItemCollection Items)
    {
      Items.Add(ToolStripMenuItemNew("Image coordinates", (s, e) => UseImageCoordinates = !UseImageCoordinates, UseImageCoordinates));
      Items.Add(ToolStripMenuItemNew("Gray", (s, e) => Gray = !Gray, Gray));
      Items.Add(ToolStripMenuItemNew("Inverted", (s, e) => Invert = !Invert, Invert));
      return 3;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      PointF sf = StretchFactor;
      using (Brush B = new SolidBrush(ForeColor))
      {
        float step = 100f / Math.Max(0.01f, sf.X);
        for (float x = 0; x * sf.X < ClientSize.Width - AxisMargin; x += step)
        {
          float v = x - AxisOffset.X;
          e.Graphics.DrawString(AxisUnitMode_ == AxisUnitModes.Pixel ? v.ToString("0") : (v / ResolutionDpi.X * 25.4f).ToString("0.#"), Font, B, AxisMargin + x * sf.X, ClientSize.Height - AxisMargin);
        }
        for (float y = 0; y * sf.Y < ClientSize.Height - AxisMargin; y += step)
        {
          float v = y - AxisOffset.Y;
          e.Graphics.DrawString(AxisUnitMode_ == AxisUnitModes.Pixel ? v.ToString("0") : (v / ResolutionDpi.Y * 25.4f).ToString("0.#"), Font, B, 0, y * sf.Y);
        }
      }
    }

    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      base.GetObjectData(prefix + "_0", info, context);
      info.AddValue(prefix + "_1", (int)AxisUnitMode_);
    }

    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      base.SetObjectData(prefix + "_0", info, context);
      AxisUnitMode = (AxisUnitModes)info.GetInt32(prefix + "_1");
    }
  }
}
