using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// A region drawn on an image: its frame (in image pixels), shape and purpose (region type), an
  /// optional value with its unit (e.g. the dose a calibration patch received) and its display
  /// attributes.
  /// </summary>
  [Serializable]
  public class BitmapRegionSelector : ObjectBaseExceptionRequester, IRecurSerializable, ICloneable
  {
    /// <summary>Purpose of a region.</summary>
    public enum RegionTypes
    {
      None = 0, Frame, Rectangle, Ellipse, FreeForm, Analysis, AverageLine, AverageRectangle,
      Calibration, CalibrationRefPatch, CalibrationRegion, RectangleCalibration, Dose_Calibration, DoseReferenceCalibration,
      Consistency, ConsistencyRegion, RectangleDoseMetric, RectangleDoseMetricConsistency, DoseRegion,
      ContentRegion, FlatnessSymmetry, LateralReference, MaskIn, NoEntry, Off, Radiation, RadiationAbsorbedDose,
      RectangleInside, RegionOfInterest, TreatmentFieldMlcMovement, Valid, VolumeOfInterest,
    }

    /// <summary>Outline of a region inside its frame.</summary>
    public enum Shapes { Rectangle = 0, Square, Ellipse, Circle, FillOval, Line, OrthogonalCross, DoubleTriangle, Oval = Ellipse, ellipse = Ellipse }

    /// <summary>Smallest frame size a user may draw, in pixels.</summary>
    public static readonly SizeF FrameSizeMinDefault = new SizeF(3f, 3f);

    private RectangleF Frame_;
    private Shapes     Shape_ = Shapes.Rectangle;

    public RegionTypes RegionType { get; set; } = RegionTypes.Rectangle;
    public string      Name       { get; set; } = string.Empty;
    public string      Text       { get; set; } = string.Empty;
    public double      UnitValue  { get; set; } = double.NaN;
    public IUnitId     UnitId     { get; set; }
    public bool        Enabled    { get; set; } = true;
    /// <summary>Whether the user has selected this region (drawn highlighted).</summary>
    public bool        Selected { get; set; }
    /// <summary>Whether the region is selected (callers use the method form).</summary>
    public bool        IsSelected() => Selected;
    public Color       FrameColor { get; set; } = Color.Yellow;
    public Guid        FrameId    { get; set; } = Guid.NewGuid();
    /// <summary>Display scale of the image the region is drawn on (display pixels per image pixel).</summary>
    public PointF      StretchFactor { get; set; } = new PointF(1f, 1f);
    public bool        FrameDraggingAllowed { get; set; } = true;
    /// <summary>The frame in the client coordinates of the control it is shown on.</summary>
    public RectangleF  FrameClientControl => new RectangleF(Frame_.X * StretchFactor.X, Frame_.Y * StretchFactor.Y, Frame_.Width * StretchFactor.X, Frame_.Height * StretchFactor.Y);

    public BitmapRegionSelector() { }

    public BitmapRegionSelector(RegionTypes RegionType) { this.RegionType = RegionType; }

    /// <summary>The control the region is shown on.</summary>
    [NonSerialized] private Control ClientControl_;
    public Control ClientControl { get { return ClientControl_; } set { ClientControl_ = value; } }

    /// <summary>The transform from image pixels into the displayed coordinates; null if they are the same.</summary>
    public CoordinateSystemF CoordinateTransition { get; set; }

    /// <summary>Whether the mouse cursor changes only inside the frame.</summary>
    public bool CursorControlInFrameOnly { get; set; } = true;

    public BitmapRegionSelector(BitmapRegionSelector From) : base(From)
    {
      Frame_ = From.Frame_; Shape_ = From.Shape_; RegionType = From.RegionType; Name = From.Name; Text = From.Text;
      UnitValue = From.UnitValue; UnitId = From.UnitId; Enabled = From.Enabled; Selected = From.Selected;
      FrameColor = From.FrameColor; FrameId = From.FrameId; StretchFactor = From.StretchFactor; FrameDraggingAllowed = From.FrameDraggingAllowed;
      CoordinateTransition = From.CoordinateTransition; CursorControlInFrameOnly = From.CursorControlInFrameOnly;
    }

    public RectangleF Frame
    {
      get { return Frame_; }
      set { if (Frame_ == value) return; Frame_ = value; FrameChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler FrameChanged;

    public Shapes Shape
    {
      get { return Shape_; }
      set { if (Shape_ == value) return; Shape_ = value; ShapeChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler ShapeChanged;

    public bool IsEmpty => Frame_.Width <= 0 || Frame_.Height <= 0;

    /// <summary>True if the point (image pixels) lies inside the region's shape.</summary>
    public bool InSelector(PointF Point)
    { return InSelector(Point, Normalized(Frame_)); }

    /// <summary>True if the point lies inside the shape drawn in the given frame.</summary>
    public bool InSelector(PointF Point, RectangleF Frame)
    {
      if (Frame.Width <= 0 || Frame.Height <= 0) return false;
      float cx = Frame.X + Frame.Width / 2, cy = Frame.Y + Frame.Height / 2;
      float dx = (Point.X + 0.5f - cx) / (Frame.Width / 2), dy = (Point.Y + 0.5f - cy) / (Frame.Height / 2);
      switch (Shape_)
      {
        case Shapes.Ellipse:
        case Shapes.Circle:
        case Shapes.FillOval:        return dx * dx + dy * dy <= 1f;
        case Shapes.DoubleTriangle:  return Math.Abs(dx) <= 1f && Math.Abs(dy) <= Math.Abs(dx);
        case Shapes.OrthogonalCross: return (Math.Abs(dx) <= 1f && Math.Abs(dy) <= 1f / 3) || (Math.Abs(dy) <= 1f && Math.Abs(dx) <= 1f / 3);
        case Shapes.Line:            return Math.Abs(dy) <= 1f / Math.Max(1f, Frame.Height / 2) && Math.Abs(dx) <= 1f;
        default:                     return Frame.Contains(Point.X + 0.5f, Point.Y + 0.5f);
      }
    }

    /// <summary>Whether the pixel position (X, Y) lies in the region (form for Func&lt;float, float, bool&gt; indicators).</summary>
    public bool InSelector(float X, float Y) { return InSelector(new PointF(X, Y)); }
    public bool InSelector(float X, float Y, RectangleF Frame) { return InSelector(new PointF(X, Y), Frame); }
    public bool InSelector(int X, int Y, RectangleF Frame)     { return InSelector(new PointF(X, Y), Frame); }

    private static RectangleF Normalized(RectangleF R)
    { return RectangleF.FromLTRB(Math.Min(R.Left, R.Right), Math.Min(R.Top, R.Bottom), Math.Max(R.Left, R.Right), Math.Max(R.Top, R.Bottom)); }

    /// <summary>A copy moved by the offset.</summary>
    public BitmapRegionSelector Shifted(PointF Offset)
    {
      BitmapRegionSelector C = new BitmapRegionSelector(this);
      C.Frame_ = new RectangleF(Frame_.X + Offset.X, Frame_.Y + Offset.Y, Frame_.Width, Frame_.Height);
      return C;
    }

    /// <summary>A copy whose frame is the bounding box of the mapped corners.</summary>
    public BitmapRegionSelector Mapped(Func<PointF, PointF> Map)
    {
      PointF a = Map(Frame_.Location), b = Map(new PointF(Frame_.Right, Frame_.Bottom));
      BitmapRegionSelector C = new BitmapRegionSelector(this);
      C.Frame_ = RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
      return C;
    }

    /// <summary>Draws the outline onto a display of the image scaled by StretchFactor.</summary>
    public void Draw(Graphics Graphics)
    {
      RectangleF R = Normalized(FrameClientControl);
      using (Pen P = new Pen(Selected ? Color.Red : FrameColor, Selected ? 2f : 1f) { DashStyle = Enabled ? DashStyle.Solid : DashStyle.Dot })
      {
        switch (Shape_)
        {
          case Shapes.Ellipse:
          case Shapes.Circle:
          case Shapes.FillOval: Graphics.DrawEllipse(P, R); break;
          case Shapes.Line:     Graphics.DrawLine(P, R.Left, R.Top + R.Height / 2, R.Right, R.Top + R.Height / 2); break;
          default:              Graphics.DrawRectangle(P, R.X, R.Y, R.Width, R.Height); break;
        }
        if (!string.IsNullOrEmpty(Text))
          using (Brush B = new SolidBrush(P.Color))
            Graphics.DrawString(Text, SystemFonts.DefaultFont, B, R.Location);
      }
    }

    /// <summary>Adds the shape and enable options of the region to a menu.</summary>
    public void AddMenuItem_Options(ToolStripItemCollection Items)
    {
      foreach (Shapes sx in new[] { Shapes.Rectangle, Shapes.Ellipse })
      {
        Shapes s = sx;
        Items.Add(new ToolStripMenuItem(s.ToString(), null, (o, e) => Shape = s) { Checked = Shape_ == s });
      }
      Items.Add(new ToolStripMenuItem("Enabled", null, (o, e) => Enabled = !Enabled) { Checked = Enabled });
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", new[] { Frame_.X, Frame_.Y, Frame_.Width, Frame_.Height });
      info.AddValue(prefix + "2", (int)Shape_);
      info.AddValue(prefix + "3", (int)RegionType);
      info.AddValue(prefix + "4", Name);
      info.AddValue(prefix + "5", Text);
      info.AddValue(prefix + "6", UnitValue);
      info.AddValue(prefix + "7", UnitId);
      info.AddValue(prefix + "8", Enabled);
      info.AddValue(prefix + "9", FrameColor.ToArgb());
      info.AddValue(prefix + "10", FrameId.ToString());
      info.AddValue(prefix + "11", Selected);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      float[] f = (float[])info.GetValue(prefix + "1", typeof(float[]));
      Frame_ = new RectangleF(f[0], f[1], f[2], f[3]);
      Shape_ = (Shapes)info.GetInt32(prefix + "2");
      RegionType = (RegionTypes)info.GetInt32(prefix + "3");
      Name = info.GetString(prefix + "4");
      Text = info.GetString(prefix + "5");
      UnitValue = info.GetDouble(prefix + "6");
      UnitId = info.GetValue(prefix + "7", typeof(IUnitId)) as IUnitId;
      Enabled = info.GetBoolean(prefix + "8");
      FrameColor = Color.FromArgb(info.GetInt32(prefix + "9"));
      FrameId = new Guid(info.GetString(prefix + "10"));
      Selected = info.GetValue<bool>(prefix + "11");   // false when written before the field existed
    }

    public virtual object Clone()
    { return new BitmapRegionSelector(this); }

    public override string ToString()
    { return RegionType.DisplayName() + " " + Frame_; }
  }
}
