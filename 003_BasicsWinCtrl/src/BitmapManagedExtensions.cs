using System;

namespace BasicsWinCtrl
{
  public static class BitmapManagedExtensions
  {
    public static bool IsNullOrEmpty(this BitmapManaged BitmapManaged)
    { return BitmapManaged == null || BitmapManaged.IsEmpty; }

    public static bool IsNotNullOrEmpty(this BitmapManaged BitmapManaged)
    { return !BitmapManaged.IsNullOrEmpty(); }

    /// <summary>Number of null or empty images.</summary>
    public static int CountEmptyBitmaps(this BitmapManaged[] Bitmaps)
    { return Bitmaps == null ? 0 : Array.FindAll(Bitmaps, bmx => bmx.IsNullOrEmpty()).Length; }

    public static int CountNoneEmptyBitmaps(this BitmapManaged[] Bitmaps)
    { return Bitmaps == null ? 0 : Array.FindAll(Bitmaps, bmx => bmx.IsNotNullOrEmpty()).Length; }
  }
}
