using System;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Compares two images of the same size pixel by pixel (e.g. a dose map with the planned dose)
  /// and gives the comparison map. Treatment objects, tool panels and report templates save the
  /// mapping with their own data, so it is serializable.
  /// </summary>
  public interface IBitmapComparerMapping : IExceptionRequester, ICloneable, IRecurSerializable
  {
    string DisplayName { get; }
    /// <summary>The control that edits the mapping's parameters.</summary>
    BaseControl ParameterPanel { get; }
    bool SameAs(IBitmapComparerMapping Other);

    /// <summary>
    /// The comparison of Registrant with Reference (pixel values scaled to their quantities by the
    /// channel ranges), inside the region's frame if given; null if cancelled.
    /// </summary>
    BitmapComparerData Map(IBitmapF Reference, ArrayOfAnyType<ColorChannel, IRangeScalar> RangeReference,
                           IBitmapF Registrant, ArrayOfAnyType<ColorChannel, IRangeScalar> RangeRegistrant,
                           BitmapRegionSelector Region, Func<bool> CancelledTest);
  }
}
