/*
 * Keeps an array of images with a selected index and turns changes into events. Assigning the
 * array moves the BitmapChanged subscriptions from the old images to the new ones, brings an index
 * past the end back into range and raises BitmapManagedArrayChange. A pixel change in any image is
 * raised again as BitmapChanged, with that image's position.
 */
using System;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Base of the controls that show a set of images, one of them selected.</summary>
  public class BaseControlBitmapManagedArrayRef : BaseControl, IBitmapManagedArrayRef
  {
    private ArrayReadOnlyScalar<BitmapManaged> BitmapManagedArray_ = new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[0]);

    public virtual ArrayReadOnlyScalar<BitmapManaged> BitmapManagedArray
    {
      get { return BitmapManagedArray_; }
      set
      {
        // The old images are unsubscribed first, so a replaced image no longer raises
        // BitmapChanged through this control; null entries are skipped here and below.
        foreach (BitmapManaged bmx in ~BitmapManagedArray_) if (bmx != null) bmx.BitmapChanged -= Bitmap_BitmapChanged;
        BitmapManagedArray_ = value ?? new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[0]);
        foreach (BitmapManaged bmx in ~BitmapManagedArray_) if (bmx != null) bmx.BitmapChanged += Bitmap_BitmapChanged;
        // Only an index past the end is corrected, to the last image or to 0 when the set is
        // empty: new length 3 with index 5 gives 2. This may raise
        // BitmapManagedSelectedIndexChanged before BitmapManagedArrayChange.
        if (BitmapManagedSelectedIndex_ >= BitmapManagedArray_.Length) BitmapManagedSelectedIndex = Math.Max(0, BitmapManagedArray_.Length - 1);
        BitmapManagedArrayChange?.Invoke(this, EventArgs.Empty);
      }
    }

    public virtual string[] BitmapManagedArrayNameDefault => new string[0];

    private int BitmapManagedSelectedIndex_;
    public int BitmapManagedSelectedIndex
    {
      get { return BitmapManagedSelectedIndex_; }
      set
      {
        if (BitmapManagedSelectedIndex_ == value) return;
        BitmapManagedSelectedIndex_ = value;
        BitmapManagedSelectedIndexChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    /// <summary>The selected image, null if the index is outside the set.</summary>
    public BitmapManaged BitmapManagedSelected
      => BitmapManagedSelectedIndex_ >= 0 && BitmapManagedSelectedIndex_ < BitmapManagedArray_.Length ? BitmapManagedArray_[BitmapManagedSelectedIndex_] : null;

    /// <summary>
    /// Array.IndexOf gives -1 when the sender is not in the current array.
    /// </summary>
    private void Bitmap_BitmapChanged(object sender, EventArgs e)
    { BitmapChanged?.Invoke(this, new EventArgsWithIndex(Array.IndexOf(~BitmapManagedArray_, sender as BitmapManaged))); }

    public event EventHandlerWithIndex BitmapChanged;
    public event EventHandler BitmapManagedArrayChange;
    public event EventHandler BitmapManagedSelectedIndexChanged;
  }
}
