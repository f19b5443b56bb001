/*
 * Displays an image inside an auto-scrolling panel. The inner area is resized to its content size
 * whenever the image or the display scale changes, so the panel scrolls when the scaled image is
 * larger than it. The scale itself lives in the inner area. A fit mode other than None recomputes
 * the scale from the panel's client size on every image assignment and panel resize. A context
 * menu, rebuilt each time it opens, offers the predefined scales, and mouse moves produce a tool
 * tip in image pixels that handlers may rewrite.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Shows an image scaled by StretchFactor (or fitted by AutoFitMode), scrolled when larger than
  /// the control, with an optional centre cross.
  /// </summary>
  public class ImageWinCtrl : BaseControl, IRecurSerializable, IGraphicsContent, IGraphicsContentControl
  {
    /// <summary>The display scales offered to the user.</summary>
    public static readonly float[] StretchFactorPreDef = { 0.1f, 0.25f, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f, 4f, 8f };

    protected readonly ImageAreaControl Area = new ImageAreaControl();
    private readonly Panel Scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

    public ImageWinCtrl()
    {
      Scroller.Controls.Add(Area);
      Controls.Add(Scroller);
      // Resizing the area on every scale change, whatever its source, keeps the scroll range in
      // step with the scaled image.
      Area.StretchFactorOverlayChanged += (s, e) => { UpdateAreaSize(); StretchFactorChanged?.Invoke(this, EventArgs.Empty); };
      // A panel resize refits the image; with fit mode None nothing changes.
      Scroller.SizeChanged += (s, e) => ApplyAutoFit();
      Area.MouseMove += (s, e) =>
      {
        PointF p = Area.ClientToImage(e.Location);
        // The default text rounds to whole pixels, e.g. (12.6, 3.2) shows as "(13, 3)"; handlers
        // may replace it before it is stored.
        ImageToolTipEventArgs A = new ImageToolTipEventArgs(p, "(" + p.X.ToString("0") + ", " + p.Y.ToString("0") + ")");
        ToolTipTextAtImageChanging?.Invoke(this, A);
        ToolTipText = A.ToolTipText;
      };
      Area.ContextMenuStrip = ContextMenuStripNew((s, e) =>
      {
        ToolStripItemCollection I = (s as ContextMenuStrip).Items;
        // Items are rebuilt on every opening so the check mark follows the current scale; the mark
        // compares X exactly with each predefined value.
        I.Clear();
        foreach (float f in StretchFactorPreDef)
        {
          float ff = f;
          // The fit mode is set to None before the scale, so a later panel resize does not
          // overwrite the chosen scale. Labels are percent texts, e.g. 0.25 gives "25 %".
          I.Add(ToolStripMenuItemNew(ImageToolBase.ToStringConverter_StretchFactor(f), (ss, ee) => { AutoFitMode = BitmapManagedTool_AutoFitModes.None; StretchFactor = new PointF(ff, ff); }, StretchFactor.X == f));
        }
        ContextMenuStrip_Opening?.Invoke(s, e);
      });
      ButtonStretchFactor = new ButtonWinCtrl(Resources.Icons.PreDef.ImageOriginal) { PushButtonMode = false, Size = new Size(22, 22) };
      // Opens the same menu as a right click on the image, just below the button.
      ButtonStretchFactor.Click += (s, e) => Area.ContextMenuStrip.Show(ButtonStretchFactor, 0, ButtonStretchFactor.Height);
    }

    public Image Image
    {
      get { return Area.Image; }
      // The area is resized here too, since a new image can change the content size without any
      // change of scale.
      set { Area.Image = value; ApplyAutoFit(); UpdateAreaSize(); }
    }

    public PointF StretchFactor
    {
      get { return Area.StretchFactorOverlay; }
      set { Area.StretchFactorOverlay = value; }
    }
    public event EventHandler StretchFactorChanged;

    private BitmapManagedTool_AutoFitModes AutoFitMode_ = BitmapManagedTool_AutoFitModes.None;
    public BitmapManagedTool_AutoFitModes AutoFitMode
    {
      get { return AutoFitMode_; }
      // Only a real change refits and raises AutoFitModeChanged; switching to None keeps the
      // present scale.
      set { if (AutoFitMode_ == value) return; AutoFitMode_ = value; ApplyAutoFit(); AutoFitModeChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler AutoFitModeChanged;

    /// <summary>The button that opens the display scale menu (for the owner's button bar).</summary>
    public ButtonWinCtrl ButtonStretchFactor { get; private set; }

    public bool CenterCrossVisible { get { return Area.CenterCrossVisible; } set { Area.CenterCrossVisible = value; Area.Invalidate(); } }
    /// <summary>Whether the centre cross follows CenterCrossLocation (else the image centre).</summary>
    public bool CenterCrossEnabled { get; set; }
    public PointF CenterCrossLocation
    {
      // Unless enabled, the reported location is the image centre, e.g. (50.5, 25) for a 101×50
      // image; the stored location is returned when enabled or when there is no image.
      get { return CenterCrossEnabled || Area.Image == null ? Area.CenterCrossLocation : new PointF(Area.Image.Width / 2f, Area.Image.Height / 2f); }
      // The value is stored even while disabled and is reported once CenterCrossEnabled is set.
      set { Area.CenterCrossLocation = value; Area.Invalidate(); }
    }
    public string CenterCrossName { get; set; } = "centre";

    /// <summary>The tool tip shown at the mouse position, changeable by ToolTipTextAtImageChanging.</summary>
    public string ToolTipText { get; private set; }
    public event EventHandler<ImageToolTipEventArgs> ToolTipTextAtImageChanging;
    public event System.ComponentModel.CancelEventHandler ContextMenuStrip_Opening;

    private void ApplyAutoFit()
    {
      if (Area.Image == null || AutoFitMode_ == BitmapManagedTool_AutoFitModes.None) return;
      // Both axes get the single factor computed from image and panel sizes, with the present X
      // scale passed in.
      float f = AutoFitMode_.StretchFactor(Area.Image.Size, Scroller.ClientSize, StretchFactor.X);
      StretchFactor = new PointF(f, f);
    }

    private void UpdateAreaSize()
    {
      Size S = Area.ContentSize;
      // Size.IsEmpty holds only for 0×0; the area then takes the panel's client size, which gives
      // no scroll range.
      Area.Size = S.IsEmpty ? Scroller.ClientSize : S;
      Area.Invalidate();
    }

    public Size ContentSize => Area.ContentSize;
    /// <summary>
    /// Nothing is added around the content, so the size is returned unchanged.
    /// </summary>
    public Size SizeFromContentSize(Size ContentSize) { return ContentSize; }

    public void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
    {
      using (Graphics G = Graphics.FromImage(Bitmap))
      {
        G.SetClip(BitmapTargetBound);
        // Clip and translation put the content origin at the target's top-left, e.g. a target at
        // (10, 20) draws content point (0, 0) at bitmap pixel (10, 20).
        G.TranslateTransform(BitmapTargetBound.X, BitmapTargetBound.Y);
        Area.DrawContent(G);
      }
    }

    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // Key 0 is written as a constant 0 and is not read back by SetObjectData.
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", new[] { StretchFactor.X, StretchFactor.Y });
      info.AddValue(prefix + "2", (int)AutoFitMode_);
      info.AddValue(prefix + "3", CenterCrossVisible);
    }

    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      float[] s = (float[])info.GetValue(prefix + "1", typeof(float[]));
      // The scale is restored before the fit mode; a restored mode other than None that differs
      // from the present one refits and overrides this scale.
      StretchFactor = new PointF(s[0], s[1]);
      AutoFitMode = (BitmapManagedTool_AutoFitModes)info.GetInt32(prefix + "2");
      CenterCrossVisible = info.GetBoolean(prefix + "3");
    }
  }
}
