/*
 * Displays a set of images as a scrollable strip of clickable thumbnails and highlights the
 * selected one. The constructor subscribes to the base class's array-change and selection events
 * before it assigns the array, so a change event raised by that assignment already reaches
 * UpdateThumbnails. UpdateThumbnails rebuilds every PictureBox and then calls UpdateSelection to
 * recolour the backgrounds. A thumbnail click writes BitmapManagedSelectedIndex, whose change
 * event runs UpdateSelection again. Panel child order matches array order, and
 * ContextMenuStrip_SenderToIndex relies on this to map a menu back to an image index.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Shows the images of a set as thumbnails in a row (or column); a click selects one.</summary>
  public class BitmapManagedSelectorWinCtrl : BaseControlBitmapManagedArrayRef
  {
    /// <summary>
    /// With WrapContents false, all thumbnails stay in a single row or column, and AutoScroll adds
    /// a scroll bar when they exceed the control.
    /// </summary>
    private readonly FlowLayoutPanel Panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false };
    public Size ThumbnailSize { get; set; } = new Size(64, 64);

    public BitmapManagedSelectorWinCtrl(Orientation Orientation, BitmapManaged[] BitmapManagedArray)
    {
      // Horizontal lays the thumbnails out left to right; any other orientation lays them out top
      // to bottom.
      Panel.FlowDirection = Orientation == Orientation.Horizontal ? FlowDirection.LeftToRight : FlowDirection.TopDown;
      Controls.Add(Panel);
      BitmapManagedArrayChange += (s, e) => UpdateThumbnails();
      BitmapManagedSelectedIndexChanged += (s, e) => UpdateSelection();
      // A null array is replaced by an empty one, which gives no thumbnails.
      this.BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(BitmapManagedArray ?? new BitmapManaged[0]);
    }

    private void UpdateThumbnails()
    {
      // Old boxes are removed before the new ones are added, so panel index i equals array index
      // i.
      Panel.Controls.Clear();
      BitmapManaged[] A = ~BitmapManagedArray;
      for (int i = 0; i < A.Length; i++)
      {
        // The loop variable is copied so that each click handler captures its own index rather
        // than the final value of i.
        int ix = i;
        // A null or empty entry gets a blank bordered box, so positions stay aligned with the
        // array; other entries are rendered at ThumbnailSize and zoomed to fit.
        PictureBox P = new PictureBox { Size = ThumbnailSize, SizeMode = PictureBoxSizeMode.Zoom, Image = A[i].IsNotNullOrEmpty() ? A[i].BitmapUserSize(ThumbnailSize) : null, BorderStyle = BorderStyle.FixedSingle };
        P.Click += (s, e) => BitmapManagedSelectedIndex = ix;
        P.ContextMenuStrip = ContextMenuStripNew((s, e) => ContextMenuStrip_Image_Opening?.Invoke(s, e));
        // Channel masking runs only when some channel is hidden; full RGB shows the thumbnail
        // unchanged.
        if (P.Image != null && ColorChannels_ != ColorsRGB.RGB) P.Image = Channels(P.Image, ColorChannels_);
        ToolTip_Set(P, A[i] != null ? A[i].Name : "empty");
        Panel.Controls.Add(P);
      }
      UpdateSelection();
    }

    private ColorsRGB ColorChannels_ = ColorsRGB.RGB;
    /// <summary>The colour channels the thumbnails show.</summary>
    public ColorsRGB ColorChannels
    {
      get { return ColorChannels_; }
      // Changing the channels rebuilds all thumbnails, because masking is applied while they are
      // created.
      set { ColorChannels_ = value; UpdateThumbnails(); }
    }

    public event CancelEventHandler ContextMenuStrip_Image_Opening;

    /// <summary>Index of the image whose thumbnail opened the context menu (the menu or the thumbnail as sender), -1 if none.</summary>
    public int ContextMenuStrip_SenderToIndex(object Sender)
    {
      // A ContextMenuStrip sender resolves to the control the menu opened on; any other sender is
      // used as a control directly, and a non-control gives -1.
      Control C = Sender is ContextMenuStrip ? ((ContextMenuStrip)Sender).SourceControl : Sender as Control;
      return C == null ? -1 : Panel.Controls.IndexOf(C);
    }

    /// <summary>Shows the selected image's name and size as tool tip of the control.</summary>
    public void UpdateBitmapManagedSelectedToolTip()
    {
      BitmapManaged B = BitmapManagedSelected;
      ToolTip_Caption = B == null ? "No image selected" : B.Name + (B.IsEmpty ? " (empty)" : " (" + B.Size.Width + " x " + B.Size.Height + ")");
    }

    private readonly ToolTip Tip = new ToolTip();
    private void ToolTip_Set(Control C, string Text) { Tip.SetToolTip(C, Text); }

    /// <summary>
    /// Draws the image into a new bitmap through a diagonal colour matrix: R, G and B each keep
    /// factor 1 if the set contains that channel and get 0 otherwise, and alpha is unchanged. For
    /// example, a set holding only G turns the pixel (200, 100, 50) into (0, 100, 0).
    /// </summary>
    private static Image Channels(Image I, ColorsRGB C)
    {
      Bitmap B = new Bitmap(I.Width, I.Height);
      using (Graphics G = Graphics.FromImage(B))
      using (System.Drawing.Imaging.ImageAttributes A = new System.Drawing.Imaging.ImageAttributes())
      {
        A.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[] {
          new float[] { C.Contains(ColorChannel.R) ? 1 : 0, 0, 0, 0, 0 }, new float[] { 0, C.Contains(ColorChannel.G) ? 1 : 0, 0, 0, 0 },
          new float[] { 0, 0, C.Contains(ColorChannel.B) ? 1 : 0, 0, 0 }, new float[] { 0, 0, 0, 1, 0 }, new float[] { 0, 0, 0, 0, 1 } }));
        G.DrawImage(I, new Rectangle(0, 0, I.Width, I.Height), 0, 0, I.Width, I.Height, GraphicsUnit.Pixel, A);
      }
      return B;
    }

    /// <summary>
    /// Highlights the box whose panel index equals the selected index; an index of -1 or out of
    /// range leaves every box in the normal colour.
    /// </summary>
    private void UpdateSelection()
    {
      for (int i = 0; i < Panel.Controls.Count; i++)
        Panel.Controls[i].BackColor = i == BitmapManagedSelectedIndex ? SystemColors.Highlight : SystemColors.Control;
    }
  }
}
