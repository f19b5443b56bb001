/*
 * Adapts a linear BitmapFilter to the convolution interface. Filtering, naming, the icon and
 * serialization are all handed to the wrapped filter, so this class holds nothing but that filter.
 */
using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>The convolution of a linear BitmapFilter.</summary>
  [Serializable]
  public class BitmapFConvolution_BitmapFilter : IBitmapFConvolution, IRecurSerializable
  {
    public BitmapFilter BitmapFilter { get; private set; }

    public BitmapFConvolution_BitmapFilter() : this(BitmapFilter.Empty) { }

    public BitmapFConvolution_BitmapFilter(BitmapFilter BitmapFilter)
    { this.BitmapFilter = BitmapFilter ?? BitmapFilter.Empty; }

    public string Name        => BitmapFilter.Name;
    /// <summary>
    /// GetLength(1) is the kernel's column count, so the text reads width x height.
    /// </summary>
    public string ToolTipText => "Linear filter '" + BitmapFilter.Name + "', kernel " + BitmapFilter.Kernel.GetLength(1) + "x" + BitmapFilter.Kernel.GetLength(0) + ".";
    public Icon   Icon        => BitmapFilter.Icon;

    public void Convolve(IBitmapF Source, IBitmapF Target)
    { BitmapFilter.Apply(Source, Target); }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    { BitmapFilter.GetObjectData(prefix + "_0", info, context); }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // A fresh filter is filled from the stored fields instead of changing the one held, which
      // may be shared with other users.
      BitmapFilter = new BitmapFilter();
      BitmapFilter.SetObjectData(prefix + "_0", info, context);
    }

    public object Clone()
    { return new BitmapFConvolution_BitmapFilter((BitmapFilter)BitmapFilter.Clone()); }

    public int CompareTo(object obj)
    {
      BitmapFConvolution_BitmapFilter C = obj as BitmapFConvolution_BitmapFilter;
      return C == null ? string.Compare(GetType().Name, obj == null ? string.Empty : obj.GetType().Name, StringComparison.Ordinal) : BitmapFilter.CompareTo(C.BitmapFilter);
    }

    public override string ToString() { return Name; }
  }
}
