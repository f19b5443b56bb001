using System;

namespace BasicsWinCtrl
{
  /// <summary>Base of the controls that show or analyse one image.</summary>
  public class BaseControlBitmapManagedRef : BaseControl, IBitmapManagedRef
  {
    private BitmapManaged BitmapManaged_;

    /// <summary>The image; its changes are passed on as BitmapManagedChanged.</summary>
    public virtual BitmapManaged BitmapManaged
    {
      get { return BitmapManaged_; }
      set
      {
        if (BitmapManaged_ != null) BitmapManaged_.BitmapChanged -= BitmapManaged_BitmapChanged;
        BitmapManaged_ = value;
        if (BitmapManaged_ != null) BitmapManaged_.BitmapChanged += BitmapManaged_BitmapChanged;
        BitmapManagedChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    private void BitmapManaged_BitmapChanged(object sender, EventArgs e)
    { BitmapManagedChanged?.Invoke(this, EventArgs.Empty); }

    public event EventHandler BitmapManagedChanged;
  }
}
