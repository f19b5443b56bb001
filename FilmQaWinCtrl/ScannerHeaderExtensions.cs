using System;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Validity of scanner data and conversion of an image's source info to the scanner data of
  /// this library.
  /// </summary>
  public static class ScannerHeaderExtensions
  {
    public static bool IsNotNullAndValid(this ScannerHeader ScannerHeader)
    {
      return ScannerHeader != null && ScannerHeader.IsValid;
    }

    public static bool IsNullOrNotValid(this ScannerHeader ScannerHeader)
    {
      return !ScannerHeader.IsNotNullAndValid();
    }

    /// <summary>
    /// The scanner data held by the source info; null for null.
    /// </summary>
    public static ScannerHeader ToScannerHeader(this SourceInfo SourceInfo)
    {
      if (SourceInfo == null) return null;
      ScannerHeader sh = new ScannerHeader()
      {
        Manufacturer = SourceInfo.Manufacturer,
        ProductName = SourceInfo.ProductName,
        FrameWidth = SourceInfo.FrameWidth,
        FrameHeight = SourceInfo.FrameHeight,
        FullFrameWidth = SourceInfo.FullFrameWidth,
        FullFrameHeight = SourceInfo.FullFrameHeight,
      };
      sh.DataChanged = false;
      return sh;
    }
  }
}
