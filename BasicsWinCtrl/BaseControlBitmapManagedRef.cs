using System;

namespace BasicsWinCtrl
{
  /// <summary>Base of the controls that show or analyse one image.</summary>
  public class BaseControlBitmapManagedRef : BaseControl, IBitmapManagedRef
  {
    private BitmapManaged BitmapManaged_;

    /// <summary>
    /// The image; replacing it and changes of its pixels are passed on as BitmapManagedChanged
    /// and BitmapManagedBitmapChanged.
    /// </summary>
    public virtual BitmapManaged BitmapManaged
    {
      get { return BitmapManaged_; }
      set
      {
        if (BitmapManaged_ != null) BitmapManaged_.BitmapChanged -= BitmapManaged_BitmapChanged;
        BitmapManaged_ = value;
        if (BitmapManaged_ != null) BitmapManaged_.BitmapChanged += BitmapManaged_BitmapChanged;
        BitmapManagedChanged?.Invoke(this, EventArgs.Empty);
        BitmapManagedBitmapChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    private void BitmapManaged_BitmapChanged(object sender, EventArgs e)
    {
      BitmapManagedChanged?.Invoke(this, EventArgs.Empty);
      BitmapManagedBitmapChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised when another image is assigned or the image's pixels change.</summary>
    public event EventHandler BitmapManagedChanged;

    /// <summary>
    /// Raised when the bitmap shown changes: another image is assigned or the image's pixels
    /// change (derived controls rebuild their data on it).
    /// </summary>
    public event EventHandler BitmapManagedBitmapChanged;
  }
}
