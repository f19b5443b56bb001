/*
 * Median smoothing of a float image. The pixels are copied to a flat buffer, then for each
 * included pixel the included values of its clipped square window are collected per channel and
 * the median of each is taken. MedianMode fixes the window and is the only serialized state.
 */
using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Median filter: each channel of a pixel becomes the median of the channel in the square window
  /// around it; the mode names the window width in pixels (an even width n uses n + 1).
  /// Excluded pixels (alpha 0) do not contribute.
  /// </summary>
  [Serializable]
  public class BitmapFConvolution_Median : IBitmapFConvolution, IRecurSerializable
  {
    public enum MedianModes { MedianPixel3 = 3, MedianPixel6 = 6, MedianPixel10 = 10, MedianPixel14 = 14 }

    public MedianModes MedianMode { get; private set; }

    public BitmapFConvolution_Median() : this(MedianModes.MedianPixel3) { }

    public BitmapFConvolution_Median(MedianModes MedianMode)
    { this.MedianMode = MedianMode; }

    /// <summary>
    /// Radius by integer division: modes 3, 6, 10, 14 give 1, 3, 5, 7, i.e. windows of 3, 7, 11 and
    /// 15 pixels.
    /// </summary>
    private int Radius => (int)MedianMode / 2;

    public string Name        => "Median " + (2 * Radius + 1) + "x" + (2 * Radius + 1);
    public string ToolTipText => "Median of the " + (2 * Radius + 1) + "x" + (2 * Radius + 1) + " pixels around each pixel.";
    public Icon   Icon        => Resources.Icons.Get("FilterMedian");

    public void Convolve(IBitmapF Source, IBitmapF Target)
    {
      Size S = Source.Size;
      int r = Radius;
      ColorF[] Copy = new ColorF[S.Width * S.Height];
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
          Copy[y * S.Width + x] = Source[x, y];
      // Sized for a full window and reused for every pixel; only the first n entries are valid
      // each time.
      float[] R = new float[(2 * r + 1) * (2 * r + 1)], G = new float[R.Length], B = new float[R.Length];
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
        {
          ColorF c0 = Copy[y * S.Width + x];
          if (c0.A == 0) { Target[x, y] = c0; continue; }
          int n = 0;
          for (int yy = Math.Max(0, y - r); yy <= Math.Min(S.Height - 1, y + r); yy++)
            for (int xx = Math.Max(0, x - r); xx <= Math.Min(S.Width - 1, x + r); xx++)
            {
              ColorF c = Copy[yy * S.Width + xx];
              if (c.A == 0) continue;
              // The centre pixel is included, so n is at least 1 when Median runs.
              R[n] = c.R; G[n] = c.G; B[n] = c.B; n++;
            }
          Target[x, y] = ColorF.FromArgb(c0.A, Median(R, n), Median(G, n), Median(B, n));
        }
    }

    private static float Median(float[] V, int n)
    {
      // Sorts only the first n entries in place. For an even count the two middle values are
      // averaged: 0.1, 0.2, 0.4, 0.9 gives 0.3.
      Array.Sort(V, 0, n);
      return n % 2 == 1 ? V[n / 2] : (V[n / 2 - 1] + V[n / 2]) / 2;
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    { info.AddValue(prefix + "_0", (int)MedianMode); }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    { MedianMode = (MedianModes)info.GetInt32(prefix + "_0"); }

    public object Clone() { return new BitmapFConvolution_Median(MedianMode); }

    public int CompareTo(object obj)
    {
      BitmapFConvolution_Median C = obj as BitmapFConvolution_Median;
      // Modes compare by their numeric value, i.e. by window size.
      return C == null ? string.Compare(GetType().Name, obj == null ? string.Empty : obj.GetType().Name, StringComparison.Ordinal) : MedianMode.CompareTo(C.MedianMode);
    }

    public override string ToString() { return Name; }
  }
}
