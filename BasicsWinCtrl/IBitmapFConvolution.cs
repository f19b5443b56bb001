using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// A filter over the neighbourhood of each pixel of a float image.
  /// </summary>
  public interface IBitmapFConvolution : ICloneable, IComparable
  {
    string Name        { get; }
    string ToolTipText { get; }
    Icon   Icon        { get; }
    /// <summary>Writes the filtered Source into Target (same size; Source is not changed).</summary>
    void Convolve(IBitmapF Source, IBitmapF Target);
  }
}
