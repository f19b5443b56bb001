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
