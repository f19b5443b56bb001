/*
 * Lays out the images one after another along the chosen orientation, each scaled by a stretch
 * factor, and draws them in a scrolling control with a frame around the marked one. Setting the
 * images, the factor, the fit mode or the visible range first recomputes the factor where a fit
 * mode is active, then the scroll size, and then repaints. Layout_ alone computes the image
 * rectangles. Painting, hit testing and the scroll size each call it afresh, so they agree with
 * the current factor and first visible index. The settings are kept through GetObjectData and
 * SetObjectData under prefixed keys.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Shows a row (or column) of images, e.g. the pages of a report, scaled by BitmapStretchFactor
  /// or fitted by BitmapAutoFitMode; a click marks an image (MarkUnmarkOnClick).
  /// </summary>
  public class ImageArrayWinCtrl : BaseControl, IRecurSerializable
  {
    /// <summary>How marked images are framed.</summary>
    public class Marker
    {
      /// <summary>
      /// When true, OnPaint frames every drawn image, not only the marked one.
      /// </summary>
      public bool  MarkerFramePermanent { get; set; }
      public int   MarkerFrameWidth { get; set; } = 2;
      public Color MarkerColor { get; set; } = Color.Orange;
      /// <summary>Whether an image is marked (the last one clicked).</summary>
      public bool  IsMarked { get; set; }
      /// <summary>
      /// Stays -1 while nothing is marked; OnMouseClick keeps it in step with IsMarked.
      /// </summary>
      public int   MarkedIndex { get; set; } = -1;
    }

    /// <summary>
    /// Pixels left between neighbouring images along the orientation; this gap is not scaled with
    /// the images.
    /// </summary>
    private const int Gap = 4;
    private Bitmap[] BitmapArray_ = new Bitmap[0];
    private readonly Orientation Orientation;

    public ImageArrayWinCtrl(Orientation Orientation) : this(Orientation, new Bitmap[0]) { }

    public ImageArrayWinCtrl(Orientation Orientation, Bitmap[] Bitmaps)
    {
      this.Orientation = Orientation;
      DoubleBuffered = true;
      ResizeRedraw = true;
      AutoScroll = true;
      BitmapArray = Bitmaps;
      // The handler clears and refills the items each time it runs, one per auto-fit mode, passing
      // whether that mode is the current one, so the menu follows BitmapAutoFitMode.
      // ContextMenuStrip_Image_Opening is raised last, so subscribers can add items after these.
      ContextMenuStrip = ContextMenuStripNew((s, e) =>
      {
        ToolStripItemCollection I = (s as ContextMenuStrip).Items;
        I.Clear();
        foreach (BitmapManagedTool_AutoFitModes m in (BitmapManagedTool_AutoFitModes[])Enum.GetValues(typeof(BitmapManagedTool_AutoFitModes)))
        {
          BitmapManagedTool_AutoFitModes mm = m;
          I.Add(ToolStripMenuItemNew(m.DisplayName(), (ss, ee) => BitmapAutoFitMode = mm, BitmapAutoFitMode == m));
        }
        ContextMenuStrip_Image_Opening?.Invoke(s, e);
      });
    }

    public Marker MarkerWinCtrl { get; } = new Marker();
    public bool MarkUnmarkOnClick { get; set; } = true;
    /// <summary>All images scaled to the size of the first one.</summary>
    public bool BitmapEvenlySized { get; set; }
    public int BitmapFirstVisible { get; private set; }
    /// <summary>
    /// Stays int.MaxValue until BitmapsVisible is called, so the fit shares the client area among
    /// all images from the first visible one on.
    /// </summary>
    private int BitmapsVisibleCount = int.MaxValue;

    public Bitmap[] BitmapArray
    {
      get { return BitmapArray_; }
      // Null becomes an empty array. The fit runs first because it may change the factor.
      // UpdateScroll is still called, because new images change the layout even when the factor
      // stays the same.
      set { BitmapArray_ = value ?? new Bitmap[0]; UpdateBitmapAutoFitImage(BitmapAutoFitMode_); UpdateScroll(); Invalidate(); }
    }

    private PointF BitmapStretchFactor_ = new PointF(1f, 1f);
    public PointF BitmapStretchFactor
    {
      get { return BitmapStretchFactor_; }
      // Equal or non-positive values are ignored, so the event fires only on a real change and a
      // zero or negative scale never reaches the layout.
      set { if (value == BitmapStretchFactor_ || value.X <= 0 || value.Y <= 0) return; BitmapStretchFactor_ = value; UpdateScroll(); Invalidate(); BitmapStretchFactorChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler BitmapStretchFactorChanged;

    private BitmapManagedTool_AutoFitModes BitmapAutoFitMode_ = BitmapManagedTool_AutoFitModes.None;
    public BitmapManagedTool_AutoFitModes BitmapAutoFitMode
    {
      get { return BitmapAutoFitMode_; }
      set { if (BitmapAutoFitMode_ == value) return; BitmapAutoFitMode_ = value; UpdateBitmapAutoFitImage(value); BitmapAutoFitModeChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler BitmapAutoFitModeChanged;

    public event CancelEventHandler ContextMenuStrip_Image_Opening;

    /// <summary>Shows Count images from First on (the others scrolled away).</summary>
    public void BitmapsVisible(int First, int Count)
    {
      // Clamped into the array: with 5 images, First 9 becomes 4 and First -2 becomes 0; an empty
      // array gives 0. A Count below 1 becomes 1.
      BitmapFirstVisible = Math.Max(0, Math.Min(First, BitmapArray_.Length - 1));
      BitmapsVisibleCount = Math.Max(1, Count);
      // Count only enters the fit calculation; Layout_ still places every image from the first
      // visible one on.
      UpdateBitmapAutoFitImage(BitmapAutoFitMode_);
      Invalidate();
    }

    /// <summary>Display scale of the image at the index.</summary>
    public PointF BitmapStretchFactorAt(int Index)
    {
      if (!BitmapEvenlySized || Index <= 0 || Index >= BitmapArray_.Length || BitmapArray_[0] == null || BitmapArray_[Index] == null) return BitmapStretchFactor_;
      // Scales this image to the drawn size of the first one: first 1000x800, this one 500x400 and
      // factor 1 give 2 by 2, so both are drawn 1000x800.
      return new PointF(BitmapStretchFactor_.X * BitmapArray_[0].Width / BitmapArray_[Index].Width, BitmapStretchFactor_.Y * BitmapArray_[0].Height / BitmapArray_[Index].Height);
    }

    /// <summary>Sets the scale that fits the visible images into the control by the mode.</summary>
    public void UpdateBitmapAutoFitImage(BitmapManagedTool_AutoFitModes AutoFitMode)
    {
      Bitmap B = BitmapFirstVisible < BitmapArray_.Length ? BitmapArray_[BitmapFirstVisible] : null;
      if (B == null || AutoFitMode == BitmapManagedTool_AutoFitModes.None) return;
      int n = Math.Min(BitmapsVisibleCount, BitmapArray_.Length - BitmapFirstVisible);
      // Splits the client area evenly along the orientation: horizontal, width 900 and n 3 give a
      // slot 300 wide at full height.
      Size Client = Orientation == Orientation.Horizontal ? new Size(ClientSize.Width / Math.Max(1, n), ClientSize.Height) : new Size(ClientSize.Width, ClientSize.Height / Math.Max(1, n));
      // Only the first visible image's size is fitted, and the resulting factor is used for both
      // axes.
      float f = AutoFitMode.StretchFactor(B.Size, Client, BitmapStretchFactor_.X);
      BitmapStretchFactor = new PointF(f, f);
    }

    private Rectangle[] Layout_()
    {
      Rectangle[] R = new Rectangle[BitmapArray_.Length];
      int p = 0;
      for (int i = 0; i < R.Length; i++)
      {
        Bitmap B = BitmapArray_[i];
        // Null images and those before the first visible one get Rectangle.Empty. They take no
        // space, OnPaint skips them and no point hits them.
        if (B == null || i < BitmapFirstVisible) { R[i] = Rectangle.Empty; continue; }
        PointF s = BitmapStretchFactorAt(i);
        Size S = new Size((int)(B.Width * s.X), (int)(B.Height * s.Y));
        R[i] = Orientation == Orientation.Horizontal ? new Rectangle(p, 0, S.Width, S.Height) : new Rectangle(0, p, S.Width, S.Height);
        p += (Orientation == Orientation.Horizontal ? S.Width : S.Height) + Gap;
      }
      return R;
    }

    private void UpdateScroll()
    {
      Rectangle U = Rectangle.Empty;
      foreach (Rectangle r in Layout_()) U = Rectangle.Union(U, r);
      AutoScrollMinSize = U.Size;
    }

    /// <summary>Index of the image under the client point, -1 if none.</summary>
    public int HitTestImageIndex(Point ClientPoint)
    {
      // AutoScrollPosition is negative once scrolled, so subtracting it turns a client point into
      // layout coordinates: scrolled 100 to the right, client x 10 becomes 110.
      Point p = new Point(ClientPoint.X - AutoScrollPosition.X, ClientPoint.Y - AutoScrollPosition.Y);
      Rectangle[] R = Layout_();
      for (int i = 0; i < R.Length; i++) if (R[i].Contains(p)) return i;
      return -1;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
      base.OnMouseClick(e);
      if (!MarkUnmarkOnClick || e.Button != MouseButtons.Left) return;
      int i = HitTestImageIndex(e.Location);
      // This is a toggle. Clicking image 2 while nothing is marked marks it, and clicking it again
      // unmarks it. Clicking image 3 moves the mark there, and clicking outside any image clears
      // it.
      MarkerWinCtrl.IsMarked = i >= 0 && !(MarkerWinCtrl.IsMarked && MarkerWinCtrl.MarkedIndex == i);
      MarkerWinCtrl.MarkedIndex = MarkerWinCtrl.IsMarked ? i : -1;
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      // Shifts drawing by the scroll offset, so the layout rectangles are drawn unchanged,
      // matching the conversion in HitTestImageIndex.
      e.Graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
      Rectangle[] R = Layout_();
      for (int i = 0; i < R.Length; i++)
      {
        if (R[i].IsEmpty) continue;
        e.Graphics.DrawImage(BitmapArray_[i], R[i]);
        if (MarkerWinCtrl.MarkerFramePermanent || (MarkerWinCtrl.IsMarked && MarkerWinCtrl.MarkedIndex == i))
          using (Pen P = new Pen(MarkerWinCtrl.MarkerColor, MarkerWinCtrl.MarkerFrameWidth))
            e.Graphics.DrawRectangle(P, R[i]);
      }
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // Key 0 holds a constant 0 that SetObjectData does not read.
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", new[] { BitmapStretchFactor_.X, BitmapStretchFactor_.Y });
      info.AddValue(prefix + "2", (int)BitmapAutoFitMode_);
      info.AddValue(prefix + "3", BitmapEvenlySized);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      float[] s = (float[])info.GetValue(prefix + "1", typeof(float[]));
      // This goes through the property setters. A non-positive factor is ignored. If the restored
      // fit mode differs from the current one and is not None, the factor is then recomputed from
      // the current client size, replacing the restored one.
      BitmapStretchFactor = new PointF(s[0], s[1]);
      BitmapAutoFitMode = (BitmapManagedTool_AutoFitModes)info.GetInt32(prefix + "2");
      BitmapEvenlySized = info.GetBoolean(prefix + "3");
    }
  }
}
