using System;
using System.Linq;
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
        public static void AddColor(this ISerializationInfo info, string name, Color value) => info.AddValue(name, value.ToArgb());
        public static Color GetColor(this ISerializationInfo info, string name) => Color.FromArgb(info.GetInt32(name));

        public static void AddPoint(this ISerializationInfo info, string name, Point value) => info.AddValue(name, new[] { value.X, value.Y });
        public static Point GetPoint(this ISerializationInfo info, string name)
        {
            int[] v = (int[])info.GetValue(name, typeof(int[]));
            return new Point(v[0], v[1]);
        }
        public static void AddPointF(this ISerializationInfo info, string name, PointF value) => info.AddValue(name, new[] { value.X, value.Y });
        public static PointF GetPointF(this ISerializationInfo info, string name)
        {
            float[] v = (float[])info.GetValue(name, typeof(float[]));
            return new PointF(v[0], v[1]);
        }
        public static void AddSize(this ISerializationInfo info, string name, Size value) => info.AddValue(name, new[] { value.Width, value.Height });
        public static Size GetSize(this ISerializationInfo info, string name)
        {
            int[] v = (int[])info.GetValue(name, typeof(int[]));
            return new Size(v[0], v[1]);
        }
        public static void AddSizeF(this ISerializationInfo info, string name, SizeF value) => info.AddValue(name, new[] { value.Width, value.Height });
        public static SizeF GetSizeF(this ISerializationInfo info, string name)
        {
            float[] v = (float[])info.GetValue(name, typeof(float[]));
            return new SizeF(v[0], v[1]);
        }
        public static void AddRectangleF(this ISerializationInfo info, string name, RectangleF value) => info.AddValue(name, new[] { value.X, value.Y, value.Width, value.Height });
        public static RectangleF GetRectangleF(this ISerializationInfo info, string name)
        {
            float[] v = (float[])info.GetValue(name, typeof(float[]));
            return new RectangleF(v[0], v[1], v[2], v[3]);
        }
        /// <summary>
        /// A line as its end points and its enable flag (1 enabled, 0 excluded).
        /// </summary>
        public static void AddLineF(this ISerializationInfo info, string name, LineF value) => info.AddValue(name, new[] { value.p1.X, value.p1.Y, value.p2.X, value.p2.Y, value.Enable ? 1f : 0f });
        public static LineF GetLineF(this ISerializationInfo info, string name)
        {
            float[] v = (float[])info.GetValue(name, typeof(float[]));
            return new LineF(v[0], v[1], v[2], v[3]) { Enable = v.Length < 5 || v[4] != 0f };
        }
        /// <summary>
        /// Points as x0, y0, x1, y1, ... (null is stored as no value and read back as null).
        /// </summary>
        public static void AddPointFArr(this ISerializationInfo info, string name, PointF[] value)
        {
            info.AddValue(name, value == null ? null : value.SelectMany(px => new[] { px.X, px.Y }).ToArray());
        }
        public static PointF[] GetPointFArr(this ISerializationInfo info, string name)
        {
            object o = info.GetValue(name, typeof(float[]));
            if (o is PointF[] pa) return pa;
            if (!(o is float[] v)) return null;
            var r = new PointF[v.Length / 2];
            for (int i = 0; i < r.Length; i++) r[i] = new PointF(v[2 * i], v[2 * i + 1]);
            return r;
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
