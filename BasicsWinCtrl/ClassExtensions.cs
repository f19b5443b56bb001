using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Conversions of image axis values between pixels and the AxisUnitModes, and helpers of the
    /// program's controls.
    /// </summary>
    public static class ClassExtensions
    {
        #region AxisUnitModes
        /// <summary>
        /// Metres per pixel at the resolution (dots per inch).
        /// </summary>
        private static double MetrePerPixel(double ResolutionDpi) => 0.0254 / ResolutionDpi;

        /// <summary>
        /// A pixel coordinate in the mode: Pixel keeps it, Length gives metres, Position gives
        /// metres from the centre of the reference range (pixels; without one like Length).
        /// </summary>
        public static double ToAxisUnitValue(this AxisUnitModes AxisUnitMode, double Value_pix, double ResolutionDpi, IRangeScalar ReferenceRange)
        {
            switch (Normalize(AxisUnitMode))
            {
                case AxisUnitModes.Length: return Value_pix * MetrePerPixel(ResolutionDpi);
                case AxisUnitModes.Position: return (Value_pix - (ReferenceRange == null ? 0.0 : (ReferenceRange.Min + ReferenceRange.Max) / 2)) * MetrePerPixel(ResolutionDpi);
                default: return Value_pix;
            }
        }
        /// <summary>
        /// The pixel coordinate of a value in the mode (inverse of ToAxisUnitValue).
        /// </summary>
        public static double FromAxisUnitValue(this AxisUnitModes AxisUnitMode, double Value, double ResolutionDpi, IRangeScalar ReferenceRange)
        {
            switch (Normalize(AxisUnitMode))
            {
                case AxisUnitModes.Length: return Value / MetrePerPixel(ResolutionDpi);
                case AxisUnitModes.Position: return Value / MetrePerPixel(ResolutionDpi) + (ReferenceRange == null ? 0.0 : (ReferenceRange.Min + ReferenceRange.Max) / 2);
                default: return Value;
            }
        }
        public static IRangeScalar ToAxisUnitValue(this AxisUnitModes AxisUnitMode, IRangeScalar Range_pix, double ResolutionDpi, IRangeScalar ReferenceRange)
        {
            if (Range_pix == null) return null;
            return new RangeScalar(AxisUnitMode.ToAxisUnitValue(Range_pix.Min, ResolutionDpi, ReferenceRange), AxisUnitMode.ToAxisUnitValue(Range_pix.Max, ResolutionDpi, ReferenceRange));
        }
        public static IRangeScalar FromAxisUnitValue(this AxisUnitModes AxisUnitMode, IRangeScalar Range, double ResolutionDpi, IRangeScalar ReferenceRange)
        {
            if (Range == null) return null;
            return new RangeScalar(AxisUnitMode.FromAxisUnitValue(Range.Min, ResolutionDpi, ReferenceRange), AxisUnitMode.FromAxisUnitValue(Range.Max, ResolutionDpi, ReferenceRange));
        }
        /// <summary>
        /// An area in square pixels in the mode: Pixel keeps it, the others give square metres.
        /// </summary>
        public static double ToAreaAxisUnitValue(this AxisUnitModes AxisUnitMode, double Area_pix2, double ResolutionDpi, IRangeScalar ReferenceRange)
        {
            if (Normalize(AxisUnitMode) == AxisUnitModes.Pixel) return Area_pix2;
            double m = MetrePerPixel(ResolutionDpi);
            return Area_pix2 * m * m;
        }
        public static IUnitId ToUnitId(this AxisUnitModes AxisUnitMode) => Normalize(AxisUnitMode) == AxisUnitModes.Pixel ? UnitId.Pixel : UnitId.Length;
        public static IUnitId ToAreaUnitId(this AxisUnitModes AxisUnitMode) => Normalize(AxisUnitMode) == AxisUnitModes.Pixel ? UnitId.Pixel : UnitId.Area;
        public static string DisplayName(this AxisUnitModes AxisUnitMode)
        {
            switch (Normalize(AxisUnitMode))
            {
                case AxisUnitModes.Length: return "length";
                case AxisUnitModes.Position: return "position";
                default: return "pixel";
            }
        }
        public static Icon ToIcon(this AxisUnitModes AxisUnitMode)
        {
            switch (Normalize(AxisUnitMode))
            {
                case AxisUnitModes.Length: return Resources.Icons.PreDef.LineWidth;
                case AxisUnitModes.Position: return Resources.Icons.PreDef.CoordinateFilm;
                default: return Resources.Icons.PreDef.ResolutionDotsSalmon;
            }
        }
        public static Icon ToAreaIcon(this AxisUnitModes AxisUnitMode)
        {
            return Normalize(AxisUnitMode) == AxisUnitModes.Pixel ? Resources.Icons.PreDef.ResolutionDotsSalmon : Resources.Icons.PreDef.FrameShapeRectangle;
        }
        private static AxisUnitModes Normalize(AxisUnitModes AxisUnitMode)
        {
            switch (AxisUnitMode)
            {
                case AxisUnitModes.Length: return AxisUnitModes.Length;
                case AxisUnitModes.Position: return AxisUnitModes.Position;
                default: return AxisUnitModes.Pixel;
            }
        }
        /// <summary>
        /// A point (pixels) in the mode, each coordinate relative to the envelope's extent on its
        /// axis.
        /// </summary>
        public static PointF ToAxisUnit(this PointF Point, AxisUnitModes AxisUnitMode, PointF ResolutionDpi, RectangleF Envelope)
        {
            return new PointF(
                (float)AxisUnitMode.ToAxisUnitValue(Point.X, ResolutionDpi.X, new RangeScalar(Envelope.Left, Envelope.Right)),
                (float)AxisUnitMode.ToAxisUnitValue(Point.Y, ResolutionDpi.Y, new RangeScalar(Envelope.Top, Envelope.Bottom)));
        }
        public static Numerics.LineF ToAxisUnit(this Numerics.LineF Line, AxisUnitModes AxisUnitMode, PointF ResolutionDpi, RectangleF Envelope)
        {
            PointF p1 = Line.p1.ToAxisUnit(AxisUnitMode, ResolutionDpi, Envelope), p2 = Line.p2.ToAxisUnit(AxisUnitMode, ResolutionDpi, Envelope);
            return new Numerics.LineF(p1.X, p1.Y, p2.X, p2.Y) { Enable = Line.Enable };
        }
        #endregion AxisUnitModes

        #region Enums
        /// <summary>
        /// The value's name for the user: words of its name in lower case ("AlwaysAdd" gives
        /// "always add").
        /// </summary>
        public static string DisplayName(this Enum Value)
        {
            string n = Value.ToString();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if (c == '_') { sb.Append(' '); continue; }
                if (i > 0 && char.IsUpper(c) && char.IsLower(n[i - 1])) sb.Append(' ');
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
        /// <summary>
        /// The Description attribute of the value, or the empty string.
        /// </summary>
        public static string Description(this Enum Value)
        {
            System.Reflection.FieldInfo fi = Value.GetType().GetField(Value.ToString());
            return fi?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).Length > 0 ? ((System.ComponentModel.DescriptionAttribute)fi.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)[0]).Description : string.Empty;
        }
        /// <summary>
        /// The icon of the value's DisplayIconAttribute, or the empty icon, at the size.
        /// </summary>
        public static Bitmap ToImage(this Enum Value, IconSize IconSize)
        {
            System.Reflection.FieldInfo fi = Value.GetType().GetField(Value.ToString());
            DisplayIconAttribute dia = fi?.GetCustomAttributes(typeof(DisplayIconAttribute), false).Length > 0 ? (DisplayIconAttribute)fi.GetCustomAttributes(typeof(DisplayIconAttribute), false)[0] : null;
            return (dia != null ? dia.Icon : Resources.Icons.PreDef.Empty).ToBitmap(IconSize);
        }
        public static bool IsDefined(this Enum Value) => Enum.IsDefined(Value.GetType(), Value);
        #endregion Enums

        #region Bitmaps
        public static string DisplayName(this ColorChannel ColorChannel) => ColorChannelExtensions.DisplayNameOf(ColorChannel);

        /// <summary>
        /// The selected bitmap of the array, or null.
        /// </summary>
        public static BitmapManaged BitmapManagedSelected(this IBitmapManagedArrayRef Ref)
        {
            if (Ref == null) return null;
            BitmapManaged[] a = ~Ref.BitmapManagedArray;
            int i = Ref.BitmapManagedSelectedIndex;
            return a != null && i >= 0 && i < a.Length ? a[i] : null;
        }

        /// <summary>
        /// The display colour of a colour channel (black for channels without a single colour).
        /// </summary>
        public static Color ToColor(this ColorChannel ColorChannel)
        {
            switch (ColorChannel)
            {
                case ColorChannel.R: case ColorChannel.InR: return Color.Red;
                case ColorChannel.G: case ColorChannel.InG: return Color.Green;
                case ColorChannel.B: case ColorChannel.InB: return Color.Blue;
                case ColorChannel.A: return Color.Gray;
                case ColorChannel.CalculationMethodA: return Color.Olive;
                default: return Color.Black;
            }
        }

        /// <summary>
        /// Icon of the colour ratio taken relative to the channel (the empty icon for none).
        /// </summary>
        public static Icon ToIconColorRatio(this ColorChannel ColorChannel)
        {
            if (ColorChannel == ColorChannel.none) return Resources.Icons.PreDef.Empty;
            return Resources.Icons.Get("ColorRatio" + ColorChannel.ToString());
        }

        /// <summary>
        /// Statistics of one channel's values in [0,1] of the pixels inside Frame.
        /// </summary>
        public static Numerics.ArrayStatistics Statistics(IBitmap64 Bitmap64, ColorChannel ColorChannel, Rectangle Frame)
        {
            if (Bitmap64 == null) throw new ArgumentNullException(nameof(Bitmap64));
            return Bitmap64.Statistics(ColorChannel.ToColor64Filter(), Frame);
        }

        /// <summary>
        /// True for null or an image without pixels (static form, see BitmapManagedExtensions).
        /// </summary>
        public static bool IsNullOrEmpty(BitmapManaged BitmapManaged) => BitmapManagedExtensions.IsNullOrEmpty(BitmapManaged);
        #endregion Bitmaps

        #region Controls
        /// <summary>
        /// The index extent of a matrix: width = GetLength(0), height = GetLength(1).
        /// </summary>
        public static Size IndexSize<T>(this T[,] Array) => Array == null ? Size.Empty : new Size(Array.GetLength(0), Array.GetLength(1));
        /// <summary>
        /// The control's bounds in its parent's coordinates.
        /// </summary>
        public static Rectangle Rectangle(this System.Windows.Forms.Control Control) => Control == null ? System.Drawing.Rectangle.Empty : Control.Bounds;
        #endregion Controls

        #region Types
        /// <summary>
        /// Text of a property value as the property grids show it (see Basics.ClassExtensions.FormatterToString).
        /// </summary>
        public static string FormatterToString(Type PropertyType, string PropertyName, object Value) => Basics.ClassExtensions.FormatterToString(PropertyType, PropertyName, Value);

        /// <summary>
        /// The Description attribute of a type, or the empty string.
        /// </summary>
        public static string Description(Type Type) => Description(Type, string.Empty);

        /// <summary>
        /// The Description attribute of a type, or Default where it has none (or an empty one).
        /// </summary>
        public static string Description(Type Type, string Default)
        {
            string d = Type == null ? null : Basics.ClassExtensions.Description(Type);
            return string.IsNullOrEmpty(d) ? Default : d;
        }
        #endregion Types
    }
}
