using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;
using Numerics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Stores System.Drawing values in an ISerializationInfo as plain numbers (the binary store
    /// takes framework types only), and puts IRecurSerializable objects on and takes them from a
    /// data object (clipboard, drag and drop) as RecurSerializable bytes.
    /// </summary>
    public static class RecurSerializableDrawing
    {
        #region ISerializationInfo
        public static void AddColor(this ISerializationInfo info, string name, Color Color) => info.AddValue(name, Color.ToArgb());
        public static Color GetColor(this ISerializationInfo info, string name) => Color.FromArgb(info.GetInt32(name));

        public static void AddPoint(this ISerializationInfo info, string name, Point Point) => info.AddValue(name, new[] { Point.X, Point.Y });
        public static Point GetPoint(this ISerializationInfo info, string name)
        {
            int[] v = (int[])info.GetValue(name, typeof(int[]));
            return new Point(v[0], v[1]);
        }
        public static void AddPointF(this ISerializationInfo info, string name, PointF Point) => info.AddValue(name, new[] { Point.X, Point.Y });
        public static PointF GetPointF(this ISerializationInfo info, string name)
        {
            float[] v = (float[])info.GetValue(name, typeof(float[]));
            return new PointF(v[0], v[1]);
        }
        public static void AddSize(this ISerializationInfo info, string name, Size Size) => info.AddValue(name, new[] { Size.Width, Size.Height });
        public static Size GetSize(this ISerializationInfo info, string name)
        {
            int[] v = (int[])info.GetValue(name, typeof(int[]));
            return new Size(v[0], v[1]);
        }
        public static void AddSizeF(this ISerializationInfo info, string name, SizeF Size) => info.AddValue(name, new[] { Size.Width, Size.Height });
        public static SizeF GetSizeF(this ISerializationInfo info, string name)
        {
            float[] v = (float[])info.GetValue(name, typeof(float[]));
            return new SizeF(v[0], v[1]);
        }
        public static void AddRectangleF(this ISerializationInfo info, string name, RectangleF Rectangle) => info.AddValue(name, new[] { Rectangle.X, Rectangle.Y, Rectangle.Width, Rectangle.Height });
        public static RectangleF GetRectangleF(this ISerializationInfo info, string name)
        {
            float[] v = (float[])info.GetValue(name, typeof(float[]));
            return new RectangleF(v[0], v[1], v[2], v[3]);
        }
        /// <summary>
        /// A line as its end points and its enable flag (1 enabled, 0 excluded).
        /// </summary>
        public static void AddLineF(this ISerializationInfo info, string name, LineF Line) => info.AddValue(name, new[] { Line.p1.X, Line.p1.Y, Line.p2.X, Line.p2.Y, Line.Enable ? 1f : 0f });
        public static LineF GetLineF(this ISerializationInfo info, string name)
        {
            float[] v = (float[])info.GetValue(name, typeof(float[]));
            return new LineF(v[0], v[1], v[2], v[3]) { Enable = v.Length < 5 || v[4] != 0f };
        }
        #endregion ISerializationInfo

        #region Data objects
        /// <summary>
        /// Puts the object on the data object under Format, serialized with RecurSerializable.
        /// </summary>
        public static void SetRecurSerializable(this IDataObject DataObject, string Format, object Object)
        {
            DataObject.SetData(Format, RecurSerializable.SerializeToMem(Object));
        }
        /// <summary>
        /// The object stored under Format, or null when there is none.
        /// </summary>
        public static object GetRecurSerializable(this IDataObject DataObject, string Format)
        {
            if (DataObject == null || !DataObject.GetDataPresent(Format)) return null;
            return DataObject.GetData(Format) is byte[] bytes ? RecurSerializable.DeserializeFromMem(bytes) : null;
        }
        /// <summary>
        /// The array stored under Format, or null when there is none.
        /// </summary>
        public static Array GetRecurSerializableArray(this IDataObject DataObject, string Format)
        {
            return GetRecurSerializable(DataObject, Format) as Array;
        }
        #endregion Data objects
    }
}
