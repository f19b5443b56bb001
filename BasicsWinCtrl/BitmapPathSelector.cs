/*
 * Holds a polyline in image pixel coordinates, with the width of the band around it, its type,
 * shape, colour and display scale. From these it derives evenly spaced sample points and an
 * enclosing rectangle. Drawing scales the vertices by StretchFactor for the control's display.
 * Serialization stores only the vertices, band width, path type and shape, under numbered keys
 * after the prefix. Colour, scale, the dragging flag and the client control keep whatever values
 * the object already had when it is deserialized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using Numerics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// A path drawn on an image (in image pixels), e.g. a profile line, with the width of the band
  /// around it that is averaged.
  /// </summary>
  [Serializable]
  public class BitmapPathSelector : IRecurSerializable, ICloneable
  {
    public enum PathTypes { Line = 0, Envelope, Ray }
    public enum Shapes { Line = 0, FillOval, Rectangle }

    public PolygonF  Path            { get; set; }
    /// <summary>Width (pixels) of the band around the path.</summary>
    public float     PathRangeWidth  { get; set; } = 1f;
    public PathTypes PathType        { get; set; } = PathTypes.Line;
    public Shapes    Shape           { get; set; } = Shapes.Line;
    public PointF    StretchFactor   { get; set; } = new PointF(1f, 1f);
    public bool      PathDraggingAllowed { get; set; } = true;
    public Color     PathColor       { get; set; } = Color.Yellow;
    /// <summary>The control the path is shown on.</summary>
    [NonSerialized] private Control ClientControl_;
    public Control   ClientControl   { get { return ClientControl_; } set { ClientControl_ = value; } }

    public BitmapPathSelector() { }

    public BitmapPathSelector(BitmapPathSelector From)
    {
      // The path is copied through its ICloneable.Clone rather than shared by reference. The
      // client control reference is shared between the copies.
      Path = From.Path != null ? (PolygonF)((ICloneable)From.Path).Clone() : null;
      PathRangeWidth = From.PathRangeWidth; PathType = From.PathType; Shape = From.Shape; StretchFactor = From.StretchFactor;
      PathDraggingAllowed = From.PathDraggingAllowed; PathColor = From.PathColor; ClientControl_ = From.ClientControl_;
    }

    /// <summary>
    /// A null path or null point array yields an empty array, so the members below need no null
    /// checks of their own.
    /// </summary>
    private PointF[] Vertices => Path == null || Path.Points == null ? new PointF[0] : Path.Points;

    /// <summary>The path's points one pixel apart along each segment.</summary>
    public PointF[] PathPointsPixel
    {
      get
      {
        PointF[] V = Vertices;
        List<PointF> L = new List<PointF>();
        for (int i = 0; i + 1 < V.Length; i++)
        {
          float dx = V[i + 1].X - V[i].X, dy = V[i + 1].Y - V[i].Y;
          // Each segment gets ceil(length) steps, at least one. A segment from (0,0) to (3,4) has
          // length 5 and yields (0,0), (0.6,0.8), ... (2.4,3.2). Its end point comes from the next
          // segment or from the line after the loop. A zero-length segment adds its start point
          // once.
          int n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy)));
          for (int k = 0; k < n; k++) L.Add(new PointF(V[i].X + dx * k / n, V[i].Y + dy * k / n));
        }
        // The last vertex ends the list. A single vertex gives a one-point array, and no vertices
        // give an empty one.
        if (V.Length > 0) L.Add(V[V.Length - 1]);
        return L.ToArray();
      }
    }

    /// <summary>The rectangle enclosing the path and its band.</summary>
    public RectangleF PathEnvelope
    {
      get
      {
        PointF[] V = Vertices;
        if (V.Length == 0) return RectangleF.Empty;
        float l = float.MaxValue, t = float.MaxValue, r = float.MinValue, b = float.MinValue;
        foreach (PointF p in V) { l = Math.Min(l, p.X); t = Math.Min(t, p.Y); r = Math.Max(r, p.X); b = Math.Max(b, p.Y); }
        // Half the band width pads each side. For example, vertices (10,20) and (30,25) with width
        // 4 give left 8, top 18, right 32, bottom 27.
        float w = PathRangeWidth / 2;
        return RectangleF.FromLTRB(l - w, t - w, r + w, b + w);
      }
    }

    /// <summary>Draws the path onto a display of the image scaled by StretchFactor.</summary>
    public void Draw(Graphics Graphics)
    {
      PointF[] V = Array.ConvertAll(Vertices, p => new PointF(p.X * StretchFactor.X, p.Y * StretchFactor.Y));
      // DrawLines needs at least two points, so an empty or single-vertex path draws nothing.
      if (V.Length < 2) return;
      // The pen width is the band width scaled by the horizontal factor only, and never thinner
      // than one display pixel.
      using (Pen P = new Pen(PathColor, Math.Max(1f, PathRangeWidth * StretchFactor.X)))
        Graphics.DrawLines(P, V);
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // Key 0 holds a constant 0 that SetObjectData does not read. Keys 1 and 2 carry parallel X
      // and Y arrays.
      info.AddValue(prefix + "0", 0);
      PointF[] V = Vertices;
      info.AddValue(prefix + "1", Array.ConvertAll(V, p => p.X));
      info.AddValue(prefix + "2", Array.ConvertAll(V, p => p.Y));
      info.AddValue(prefix + "3", PathRangeWidth);
      info.AddValue(prefix + "4", (int)PathType);
      info.AddValue(prefix + "5", (int)Shape);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // X and Y are paired by index, and the point count is taken from the X array.
      float[] x = (float[])info.GetValue(prefix + "1", typeof(float[])), y = (float[])info.GetValue(prefix + "2", typeof(float[]));
      PointF[] V = new PointF[x.Length];
      for (int i = 0; i < V.Length; i++) V[i] = new PointF(x[i], y[i]);
      // The restored path is always open, because whether the path was closed is not stored.
      Path = new PolygonF(V) { Closed = false };
      PathRangeWidth = info.GetSingle(prefix + "3");
      PathType = (PathTypes)info.GetInt32(prefix + "4");
      Shape = (Shapes)info.GetInt32(prefix + "5");
    }

    public object Clone()
    { return new BitmapPathSelector(this); }
  }
}
