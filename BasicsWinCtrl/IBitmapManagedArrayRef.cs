using System;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Holder of a set of images, one of them selected.
  /// </summary>
  public interface IBitmapManagedArrayRef
  {
    ArrayReadOnlyScalar<BitmapManaged> BitmapManagedArray { get; }
    /// <summary>The images' default names, one per slot.</summary>
    string[] BitmapManagedArrayNameDefault { get; }
    int BitmapManagedSelectedIndex { get; set; }

    /// <summary>An image of the set changed; the index tells which.</summary>
    event EventHandlerWithIndex BitmapChanged;
    /// <summary>The set itself was replaced.</summary>
    event EventHandler BitmapManagedArrayChange;
    event EventHandler BitmapManagedSelectedIndexChanged;
  }
}
