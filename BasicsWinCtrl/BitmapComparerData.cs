/*
 * Holds a double value per pixel for each of R, G and B in row-major arrays, along with
 * per-channel names, ranges and units. Ranges start unset. ToBitmapManaged can fit them with
 * AutoRange, scales the values into a 16-bit image with alpha, and writes names, ranges and units
 * into that image's info. A NaN value marks a pixel without value.
 */
using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// The result of a comparison: per colour channel the compared quantity of each pixel, with the
  /// channels' names, ranges and units; pixels outside the compared region are NaN.
  /// </summary>
  public class BitmapComparerData
  {
    private static readonly ColorChannel[] RGB = { ColorChannel.R, ColorChannel.G, ColorChannel.B };

    public string Name { get; set; } = "Comparison map";
    public Size Size { get; private set; }
    public PointF Resolution { get; set; }
    public ArrayOfAnyType<ColorChannel, double[]> Values { get; private set; }
    public ArrayOfAnyType<ColorChannel, string> NameColorChannel { get; set; }
    public ArrayOfAnyType<ColorChannel, IRangeScalar> Range { get; set; }
    public ArrayOfAnyType<ColorChannel, IUnitId> UnitId { get; set; }

    public BitmapComparerData(Size Size, PointF Resolution)
    {
      this.Size = Size;
      this.Resolution = Resolution;
      // Each channel gets its own zero-filled array of Width * Height values.
      Values = new ArrayOfAnyType<ColorChannel, double[]>(RGB, Array.ConvertAll(RGB, ccx => new double[Size.Width * Size.Height]));
      NameColorChannel = new ArrayOfAnyType<ColorChannel, string>(RGB, Array.ConvertAll(RGB, ccx => ColorChannelExtensions.DisplayNameOf(ccx)));
      // All ranges start null, meaning unset.
      Range = new ArrayOfAnyType<ColorChannel, IRangeScalar>(RGB, new IRangeScalar[3]);
      UnitId = new ArrayOfAnyType<ColorChannel, IUnitId>(RGB, Array.ConvertAll(RGB, ccx => (IUnitId)Basics.UnitId.Reduced));
    }

    /// <summary>
    /// The map as an image: values scaled by the channel ranges (AutoRange fits unset ranges to
    /// the values); with MarkOutside pixels without value get alpha 0.
    /// </summary>
    public BitmapManaged ToBitmapManaged(bool AutoRange, bool MarkOutside)
    {
      // Fitting writes into this object's Range, so later calls reuse the fitted ranges instead of
      // refitting.
      foreach (ColorChannel c in RGB)
        if (Range[c] == null && AutoRange)
        {
          double min = double.PositiveInfinity, max = double.NegativeInfinity;
          foreach (double v in Values[c]) if (!double.IsNaN(v) && !double.IsInfinity(v)) { min = Math.Min(min, v); max = Math.Max(max, v); }
          // If all finite values are 5, min equals max, giving range 5..6. If there are no finite
          // values, min stays +∞ above max, giving 0..1.
          Range[c] = min < max ? new RangeScalar(min, max) : new RangeScalar(min <= max ? min : 0, min <= max ? min + 1 : 1);
        }
      Bitmap64 B = new Bitmap64(Size, Resolution, true);
      const double m = Color64.ColorChannelMax;
      for (int y = 0; y < Size.Height; y++)
        for (int x = 0; x < Size.Width; x++)
        {
          int i = y * Size.Width + x;
          Func<ColorChannel, ushort> Q = c =>
          {
            IRangeScalar r = Range[c];
            double v = Values[c][i];
            // NaN gives 0. A null or single-point range treats v as already on [0,1]. With range
            // 2..4, v = 3 gives 0.5 · ColorChannelMax.
            return double.IsNaN(v) ? (ushort)0 : Color64.Clip(r == null || r.Max == r.Min ? v * m : (v - r.Min) / (r.Max - r.Min) * m);
          };
          // A pixel counts as outside only when all three channels are NaN; one NaN channel just
          // reads 0 in an opaque pixel.
          bool outside = MarkOutside && double.IsNaN(Values[ColorChannel.R][i]) && double.IsNaN(Values[ColorChannel.G][i]) && double.IsNaN(Values[ColorChannel.B][i]);
          B[x, y] = new Color64 { A = outside ? (ushort)0 : Color64.ColorChannelMax, R = Q(ColorChannel.R), G = Q(ColorChannel.G), B = Q(ColorChannel.B) };
        }
      BitmapManaged M = new BitmapManaged(Name);
      M.Bitmap64 = B;
      M.ImageContext.ImageInfo.Name = new ArrayOfAnyType<ColorChannel, string>(RGB, Array.ConvertAll(RGB, c => NameColorChannel[c]));
      // Still-unset ranges are recorded as 0..1, matching the unscaled v · ColorChannelMax path
      // above.
      M.ImageContext.ImageInfo.Range = new ArrayOfAnyType<ColorChannel, IRangeScalar>(RGB, Array.ConvertAll(RGB, c => Range[c] ?? RangeScalar.Zero2One));
      M.ImageContext.ImageInfo.UnitId = new ArrayOfAnyType<ColorChannel, IUnitId>(RGB, Array.ConvertAll(RGB, c => UnitId[c]));
      return M;
    }
  }
}
