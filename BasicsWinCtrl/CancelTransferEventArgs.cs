using System.ComponentModel;

namespace BasicsWinCtrl
{
  /// <summary>An acquisition about to start with the image info it will give; Cancel stops it.</summary>
  public class CancelTransferEventArgs : CancelEventArgs
  {
    public ImageInfo ImageInfo { get; set; }
  }
}
