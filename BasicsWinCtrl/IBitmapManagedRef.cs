using System;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Holder of one image.
  /// </summary>
  public interface IBitmapManagedRef
  {
    BitmapManaged BitmapManaged { get; set; }
    event EventHandler BitmapManagedChanged;
  }
}
