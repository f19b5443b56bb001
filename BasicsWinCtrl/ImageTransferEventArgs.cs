using System;

namespace BasicsWinCtrl
{
  /// <summary>An image handed over by an acquisition source (scanner).</summary>
  public class ImageTransferEventArgs : EventArgs
  {
    public BitmapManaged BitmapManaged { get; set; }
  }
}
