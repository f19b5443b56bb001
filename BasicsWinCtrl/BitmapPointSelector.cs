/*
 * Represents one marker point in image pixel coordinates, with a type, name, label text, colour
 * and pointer style. Draw maps the point through the display scale and paints a fixed-size pointer
 * glyph plus the label. Serialization stores every property under numbered keys after the prefix.
 * The copy constructor and Clone copy all of them value by value.
 */
using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// A point marked on an image (in image pixels): fiducial, isocentre, template centre, ...
  /// </summary>
  [Serializable]
  public class BitmapPointSelector : IRecurSerializable, ICloneable
  {
    /// <summary>Kind of point; flags, so that point sets can be filtered by a mask.</summary>
    [Flags]
    public enum PointTypes
    {
      /// <summary>
      /// Each type is its own bit, so a mask such as Fiducial | Isocenter selects several types
      /// with one AND. None (0) matches no mask.
      /// </summary>
      None = 0, Point = 1, Float = 2, Fiducial = 4, Isocenter = 8, IsoCenterMachine = 16, CenterCross = 32,
      MidPointBit = 64, RegistrationTemplate = 128, RegistrationTestFiducial = 256, template_center = 512,
    }

    /// <summary>How a point is drawn.</summary>
    public enum PointerStyles { Cross, CrossCircle, Circle, Square, Diamond }

    public PointF        Point        { get; set; }
    public PointTypes    PointType    { get; set; } = PointTypes.Point;
    public string        Name         { get; set; } = string.Empty;
    public string        Text         { get; set; } = string.Empty;
    public Color         PointerColor { get; set; } = Color.Red;
    public PointerStyles PointerStyle { get; set; } = PointerStyles.Cross;

    public BitmapPointSelector() { }

    public BitmapPointSelector(BitmapPointSelector From)
    {
      Point = From.Point; PointType = From.PointType; Name = From.Name; Text = From.Text;
      PointerColor = From.PointerColor; PointerStyle = From.PointerStyle;
    }

    /// <summary>Draws the pointer onto a display of the image scaled by StretchFactor.</summary>
    public void Draw(Graphics Graphics, PointF StretchFactor)
    {
      // r is the glyph's half-size in display pixels, so a pointer stays 10 pixels across at any
      // zoom while its position scales.
      float x = Point.X * StretchFactor.X, y = Point.Y * StretchFactor.Y, r = 5f;
      using (Pen P = new Pen(PointerColor))
      {
        switch (PointerStyle)
        {
          case PointerStyles.Circle:      Graphics.DrawEllipse(P, x - r, y - r, 2 * r, 2 * r); break;
          case PointerStyles.Square:      Graphics.DrawRectangle(P, x - r, y - r, 2 * r, 2 * r); break;
          case PointerStyles.Diamond:     Graphics.DrawPolygon(P, new[] { new PointF(x, y - r), new PointF(x + r, y), new PointF(x, y + r), new PointF(x - r, y) }); break;
          // CrossCircle draws the circle and then falls into the default case to add the cross.
          case PointerStyles.CrossCircle: Graphics.DrawEllipse(P, x - r, y - r, 2 * r, 2 * r); goto default;
          // Cross and any unlisted style draw a plus sign with arms of length r.
          default:                        Graphics.DrawLine(P, x - r, y, x + r, y); Graphics.DrawLine(P, x, y - r, x, y + r); break;
        }
        // The label sits below and to the right of the glyph, offset by r in both directions.
        if (!string.IsNullOrEmpty(Text))
          using (Brush B = new SolidBrush(PointerColor))
            Graphics.DrawString(Text, SystemFonts.DefaultFont, B, x + r, y + r);
      }
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      // The point is stored as a two-element float array, X then Y, which SetObjectData reads back
      // by index.
      info.AddValue(prefix + "1", new[] { Point.X, Point.Y });
      info.AddValue(prefix + "2", (int)PointType);
      info.AddValue(prefix + "3", Name);
      info.AddValue(prefix + "4", Text);
      // The colour round-trips through its 32-bit ARGB value, so a named colour comes back unnamed
      // with the same components.
      info.AddValue(prefix + "5", PointerColor.ToArgb());
      info.AddValue(prefix + "6", (int)PointerStyle);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      float[] p = (float[])info.GetValue(prefix + "1", typeof(float[]));
      Point = new PointF(p[0], p[1]);
      PointType = (PointTypes)info.GetInt32(prefix + "2");
      Name = info.GetString(prefix + "3");
      Text = info.GetString(prefix + "4");
      PointerColor = Color.FromArgb(info.GetInt32(prefix + "5"));
      PointerStyle = (PointerStyles)info.GetInt32(prefix + "6");
    }

    public object Clone()
    { return new BitmapPointSelector(this); }

    /// <summary>
    /// A list box shows points through this, for example "Isocenter (120.3, 64.0)".
    /// </summary>
    public override string ToString()
    { return PointType + " (" + Point.X.ToString("F1") + ", " + Point.Y.ToString("F1") + ")"; }
  }
}
