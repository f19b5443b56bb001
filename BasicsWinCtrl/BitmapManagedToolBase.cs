using System;
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Base of the image editor's tool panels: the image they work on (kept up to date through its
  /// change events) and the editor's image area they draw on.
  /// </summary>
  public abstract class BitmapManagedToolBase : ImageToolBase
  {
    private BitmapManaged BitmapManaged_;

    protected BitmapManagedToolBase()
    {
      Dock = DockStyle.Fill;
    }

    public BitmapManaged BitmapManaged
    {
      get { return BitmapManaged_; }
      set
      {
        if (BitmapManaged_ != null) { BitmapManaged_.BitmapChanged -= Changed; BitmapManaged_.FramesChanged -= Changed; BitmapManaged_.FiducialsChanged -= Changed; }
        BitmapManaged_ = value;
        if (BitmapManaged_ != null) { BitmapManaged_.BitmapChanged += Changed; BitmapManaged_.FramesChanged += Changed; BitmapManaged_.FiducialsChanged += Changed; }
        UpdateData();
      }
    }

    private void Changed(object sender, EventArgs e) { UpdateData(); }

    /// <summary>The editor's image area, for tools that work with the mouse on the image.</summary>
    public ImageAreaControl ImageArea { get; set; }

    /// <summary>Shows the image's current data.</summary>
    protected abstract void UpdateData();

    /// <summary>A mouse click on the image at the image point; true if the tool used it.</summary>
    public virtual bool ImageClick(PointF ImagePoint, MouseButtons Button) { return false; }

    /// <summary>A mouse drag on the image from one image point to another; true if the tool used it.</summary>
    public virtual bool ImageDrag(PointF From, PointF To) { return false; }
  }
}
