/*
 * Linear filter defined by a kernel. Mean and Gauss build kernels without normalising them,
 * because Apply divides each sum by the weights that actually contributed. Serialization flattens
 * the kernel, and CompareTo orders by name and then kernel contents.
 */
using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// A linear filter given by its kernel: each pixel becomes the kernel-weighted mean of its
  /// neighbourhood. Excluded pixels (alpha 0) and pixels outside the image do not contribute.
  /// Empty is the identity.
  /// </summary>
  [Serializable]
  public class BitmapFilter : IRecurSerializable, ICloneable, IComparable
  {
    public string Name { get; set; }
    public float[,] Kernel { get; private set; }
    [NonSerialized] private Icon Icon_;
    public Icon Icon
    {
      // The icon is looked up once and cached. A one-row kernel gets the empty icon; others are
      // looked up by "Filter" plus the name without spaces.
      get { return Icon_ ?? (Icon_ = Kernel.GetLength(0) <= 1 ? Resources.Icons.PreDef.Empty : Resources.Icons.Get("Filter" + Name.Replace(" ", ""))); }
      set { Icon_ = value; }
    }

    public BitmapFilter() : this("None", new float[,] { { 1 } }) { }

    public BitmapFilter(string Name, float[,] Kernel)
    {
      this.Name = Name;
      // The kernel is cloned, so later changes to the caller's array do not reach the filter.
      this.Kernel = (float[,])Kernel.Clone();
    }

    public BitmapFilter(BitmapFilter From) : this(From.Name, From.Kernel) { Icon_ = From.Icon_; }

    /// <summary>
    /// Each access builds a new identity instance, so changing one does not affect others.
    /// </summary>
    public static BitmapFilter Empty => new BitmapFilter();

    /// <summary>Box filter of the odd size n x n.</summary>
    public static BitmapFilter Mean(int n)
    {
      float[,] K = new float[n, n];
      for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) K[i, j] = 1;
      return new BitmapFilter("Mean " + n + "x" + n, K);
    }

    /// <summary>Gaussian filter of the standard deviation (pixels), cut at 3 sigma.</summary>
    public static BitmapFilter Gauss(double Sigma)
    {
      // Radius is ceil(3σ), at least 1: σ 1 gives r 3 and a 7x7 kernel; σ 0.2 still gives 3x3.
      int r = Math.Max(1, (int)Math.Ceiling(3 * Sigma)), n = 2 * r + 1;
      float[,] K = new float[n, n];
      for (int i = 0; i < n; i++)
        for (int j = 0; j < n; j++)
          K[i, j] = (float)Math.Exp(-((i - r) * (i - r) + (j - r) * (j - r)) / (2 * Sigma * Sigma));
      return new BitmapFilter("Gauss σ=" + Sigma + " px", K);
    }

    /// <summary>
    /// A 1x1 kernel with a nonzero weight gives k·c / k = c, the pixel itself.
    /// </summary>
    public bool IsEmpty => Kernel.GetLength(0) <= 1 && Kernel.GetLength(1) <= 1;

    /// <summary>Writes the filtered Source into Target (same size).</summary>
    public void Apply(IBitmapF Source, IBitmapF Target)
    {
      // Kernel rows are y and columns x. The anchor is at the integer half, so an even height 4
      // (ry 2) covers rows y−2 to y+1.
      int kh = Kernel.GetLength(0), kw = Kernel.GetLength(1), ry = kh / 2, rx = kw / 2;
      Size S = Source.Size;
      ColorF[] Copy = new ColorF[S.Width * S.Height];
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
          Copy[y * S.Width + x] = Source[x, y];
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
        {
          ColorF c0 = Copy[y * S.Width + x];
          if (c0.A == 0) { Target[x, y] = c0; continue; }
          double r = 0, g = 0, b = 0, w = 0;
          for (int j = 0; j < kh; j++)
          {
            int yy = y + j - ry;
            // Rows and columns outside the image are skipped rather than padded; the division by w
            // renormalises the remaining weights at the border.
            if (yy < 0 || yy >= S.Height) continue;
            for (int i = 0; i < kw; i++)
            {
              int xx = x + i - rx;
              if (xx < 0 || xx >= S.Width) continue;
              ColorF c = Copy[yy * S.Width + xx];
              if (c.A == 0) continue;
              double k = Kernel[j, i];
              r += k * c.R; g += k * c.G; b += k * c.B; w += k;
            }
          }
          // A zero weight sum, possible with kernels holding zeros or negatives, keeps the
          // original pixel.
          Target[x, y] = w != 0 ? ColorF.FromArgb(c0.A, (float)(r / w), (float)(g / w), (float)(b / w)) : c0;
        }
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // Field "_0" is a version number; SetObjectData does not read it.
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", Name);
      info.AddValue(prefix + "2", new[] { Kernel.GetLength(0), Kernel.GetLength(1) });
      float[] k = new float[Kernel.Length];
      // The kernel is flattened row by row; BlockCopy counts bytes, hence the factor
      // sizeof(float).
      Buffer.BlockCopy(Kernel, 0, k, 0, k.Length * sizeof(float));
      info.AddValue(prefix + "3", k);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      Name = info.GetString(prefix + "1");
      int[] d = (int[])info.GetValue(prefix + "2", typeof(int[]));
      float[] k = (float[])info.GetValue(prefix + "3", typeof(float[]));
      Kernel = new float[d[0], d[1]];
      Buffer.BlockCopy(k, 0, Kernel, 0, k.Length * sizeof(float));
      // Cleared so the icon is derived again from the newly read name and kernel.
      Icon_ = null;
    }

    public object Clone()
    { return new BitmapFilter(this); }

    /// <summary>Filters compare by name and kernel.</summary>
    public int CompareTo(object obj)
    {
      BitmapFilter F = obj as BitmapFilter;
      // Anything that is not a BitmapFilter, null included, sorts before this filter.
      if (F == null) return 1;
      int c = string.Compare(Name, F.Name, StringComparison.Ordinal);
      if (c != 0) return c;
      // After the name come the element count, the row count, and then the weights row by row.
      c = Kernel.Length.CompareTo(F.Kernel.Length);
      if (c != 0) return c;
      c = Kernel.GetLength(0).CompareTo(F.Kernel.GetLength(0));
      if (c != 0) return c;
      for (int j = 0; j < Kernel.GetLength(0); j++)
        for (int i = 0; i < Kernel.GetLength(1); i++)
          if ((c = Kernel[j, i].CompareTo(F.Kernel[j, i])) != 0) return c;
      return 0;
    }

    public override string ToString()
    { return Name; }
  }
}
