using System;

namespace BasicsWinCtrl
{
  /// <summary>Holder of a comparison mapping.</summary>
  public interface IBitmapComparerMappingRef
  {
    IBitmapComparerMapping BitmapComparerMapping { get; set; }
    event EventHandler BitmapComparerMappingChanged;
  }
}
