using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Registers an image (registrant) to a reference image: the reference is shown with the
  /// registrant over it, the registration (coordinate system from reference into registrant
  /// pixels) is edited in the ImageRegistrationWinCtrl, and the registrant projected into the
  /// reference's pixels is computed when the registration changes (automatically, after
  /// ValidationPeriod_ms, or on request, as BitmapManagedRegistrantProjectedUpdateMode says).
  /// </summary>
  public class BitmapManagedRegistrationWinCtrl : BaseControl, IPausable, IRecurSerializable
  {
    public enum ColorMatrixModes { Matrix = 0, MatrixWithMask = 1, Complex2x2Rot = 2 }

    private readonly SplitContainer Split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
    private readonly Timer ValidationTimer = new Timer();

    public ImageRegistrationWinCtrl ImageRegistrationWinCtrl { get; } = new ImageRegistrationWinCtrl { Dock = DockStyle.Fill };
    public ImageAreaWithAxisWinCtrl ImageAreaWithAxisWinCtrl_Registrant => ImageRegistrationWinCtrl.ImageAreaWithAxisWinCtrl_Registrant;
    public ImageAreaWithAxisWinCtrl ImageAreaWithAxisWinCtrl_Reference { get; } = new ImageAreaWithAxisWinCtrl { Dock = DockStyle.Fill };
    public BaseControlLabelled BaseControlLabelled_Registrant => ImageRegistrationWinCtrl.BaseControlLabelled_Registrant;

    public BitmapManagedRegistrationWinCtrl()
    {
      Split.Panel1.Controls.Add(ImageAreaWithAxisWinCtrl_Reference);
      Split.Panel2.Controls.Add(ImageRegistrationWinCtrl);
      Controls.Add(Split);
      ImageAreaWithAxisWinCtrl_Registrant.ClientControl.ContextMenuStrip = ContextMenuStripNew((s, e) =>
      {
        ToolStripItemCollection I = (s as ContextMenuStrip).Items;
        I.Clear();
        I.Add(ToolStripMenuItemNew("Update registered image", (ss, ee) => UpdateBitmapManagedRegistrantProjectedNow()));
        ContextMenuStrip_Registrant_Opening?.Invoke(s, e);
      });
      ImageRegistrationWinCtrl.CoordinateSystemDataChanged += (s, e) => InvalidateBitmapManagedRegistrantProjected();
      ValidationTimer.Tick += (s, e) => { ValidationTimer.Stop(); UpdateBitmapManagedRegistrantProjectedNow(); };
      BitmapManagedReferenceSelectionFrame = new BitmapRegionSelector { RegionType = BitmapRegionSelector.RegionTypes.Frame };
      // the path (e.g. the profile line) is drawn with the left mouse button on the reference
      ImageAreaControl A = ImageAreaWithAxisWinCtrl_Reference.ClientControl;
      PointF PathFrom = PointF.Empty;
      A.MouseDown += (s, e) => PathFrom = A.ClientToImage(e.Location);
      A.MouseUp += (s, e) =>
      {
        PointF p = A.ClientToImage(e.Location);
        if (ShowBitmapPathSelector && e.Button == MouseButtons.Left && (Math.Abs(p.X - PathFrom.X) > 2 || Math.Abs(p.Y - PathFrom.Y) > 2))
          BitmapPathSelector = new BitmapPathSelector { Path = new Numerics.PolygonF(new[] { PathFrom, p }) { Closed = false } };
      };
    }

    #region Images

    public BitmapManaged BitmapManagedReference { get; private set; }
    public BitmapManaged BitmapManagedRegistrant { get; private set; }
    public event EventHandler BitmapManagedChanged;

    /// <summary>The images and the registration they gave that the registration shown stems from; null (after loading) keeps it for the next images.</summary>
    private object RegistrationSource = new object();

    /// <summary>Shows the images and, for other images or fiducials, starts from the registration they give.</summary>
    public void Assign(BitmapManaged Reference, BitmapManaged Registrant)
    {
      BitmapManagedReference = Reference;
      BitmapManagedRegistrant = Registrant;
      ImageAreaWithAxisWinCtrl_Reference.Image = Reference.IsNotNullOrEmpty() ? Reference.Bitmap : null;
      ImageAreaWithAxisWinCtrl_Registrant.Image = Reference.IsNotNullOrEmpty() ? Reference.Bitmap : null;
      ImageAreaWithAxisWinCtrl_Registrant.ImageOverlay = Registrant.IsNotNullOrEmpty() ? Registrant.Bitmap : null;
      if (Reference.IsNotNullOrEmpty())
      {
        ImageAreaWithAxisWinCtrl_Reference.ResolutionDpi = ImageAreaWithAxisWinCtrl_Registrant.ResolutionDpi = Reference.Resolution;
        // a reference without a frame yet gets the default one
        if (BitmapManagedReferenceSelectionFrame == null || BitmapManagedReferenceSelectionFrame.IsEmpty) RequestFrameDefault();
        ShowReferenceFrame();
      }
      if (Reference.IsNotNullOrEmpty() && Registrant.IsNotNullOrEmpty())
      {
        CoordinateSystemF cs = CoordinateSystemFromBitmap(Reference, Registrant);
        object Source = Tuple.Create(Reference, Registrant, string.Join(" ", cs.Matrix.Elements));
        if (RegistrationSource != null && !Source.Equals(RegistrationSource)) ImageRegistrationWinCtrl.CoordinateSystemRegistration = cs;
        RegistrationSource = Source;
      }
      BitmapManagedChanged?.Invoke(this, EventArgs.Empty);
      InvalidateBitmapManagedRegistrantProjected();
    }

    /// <summary>
    /// The registration of an image with another: the similarity transform (scale, rotation,
    /// shift) that takes the reference's fiducials onto the registrant's (least squares, matched in
    /// order); with fewer than two fiducials each the scaling of their resolutions about the origin.
    /// </summary>
    public static CoordinateSystemF CoordinateSystemFromBitmap(BitmapManaged Reference, BitmapManaged Registrant)
    {
      if (Reference == null || Registrant == null) return new CoordinateSystemF();
      PointF r0 = Reference.Resolution, r1 = Registrant.Resolution;
      float sx = r0.X > 0 && r1.X > 0 ? r1.X / r0.X : 1, sy = r0.Y > 0 && r1.Y > 0 ? r1.Y / r0.Y : 1;
      BitmapPointSelector[] A = Array.FindAll(~Reference.Fiducials, bpsx => bpsx != null && bpsx.PointType != BitmapPointSelector.PointTypes.Isocenter);
      BitmapPointSelector[] B = Array.FindAll(~Registrant.Fiducials, bpsx => bpsx != null && bpsx.PointType != BitmapPointSelector.PointTypes.Isocenter);
      int n = Math.Min(A.Length, B.Length);
      if (n < 2) return new CoordinateSystemF(new System.Drawing.Drawing2D.Matrix(sx, 0, 0, sy, 0, 0));
      // least squares similarity: b = s·R·a + t, solved in complex form b = c·a + t
      double ax = 0, ay = 0, bx = 0, by = 0;
      for (int i = 0; i < n; i++) { ax += A[i].Point.X; ay += A[i].Point.Y; bx += B[i].Point.X; by += B[i].Point.Y; }
      ax /= n; ay /= n; bx /= n; by /= n;
      double sre = 0, sim = 0, saa = 0;
      for (int i = 0; i < n; i++)
      {
        double px = A[i].Point.X - ax, py = A[i].Point.Y - ay, qx = B[i].Point.X - bx, qy = B[i].Point.Y - by;
        sre += px * qx + py * qy; sim += px * qy - py * qx; saa += px * px + py * py;
      }
      double cr = saa > 0 ? sre / saa : 1, ci = saa > 0 ? sim / saa : 0;
      double tx = bx - (cr * ax - ci * ay), ty = by - (ci * ax + cr * ay);
      return new CoordinateSystemF(new System.Drawing.Drawing2D.Matrix((float)cr, (float)ci, (float)-ci, (float)cr, (float)tx, (float)ty));
    }

    /// <summary>The registration as shown: reference pixels into registrant pixels.</summary>
    public CoordinateSystemF CoordinateSystemRegistrationDisplayed => ImageRegistrationWinCtrl.CoordinateSystemRegistration;

    #endregion

    #region Projected registrant

    private BitmapManaged BitmapManagedRegistrantProjected_;
    private bool ProjectedValid;

    /// <summary>The registrant resampled into the reference's pixels through the registration.</summary>
    public BitmapManaged BitmapManagedRegistrantProjected
    {
      get { if (!ProjectedValid) UpdateBitmapManagedRegistrantProjectedNow(); return BitmapManagedRegistrantProjected_; }
    }
    public event EventHandler BitmapManagedRegistrantProjectedChanged;
    /// <summary>Raised after the projected registrant was computed.</summary>
    public event EventHandler BitmapManagedRegistrantProjectedEventInvoked;
    /// <summary>Raised when the data the projection depends on changed.</summary>
    public event EventHandler BitmapManagedRegistrantProjectionDataChanged;

    private EventDoubleSynchronizerValidationModes BitmapManagedRegistrantProjectedUpdateMode_ = EventDoubleSynchronizerValidationModes.Automatic;
    public EventDoubleSynchronizerValidationModes BitmapManagedRegistrantProjectedUpdateMode
    {
      get { return BitmapManagedRegistrantProjectedUpdateMode_; }
      set { if (BitmapManagedRegistrantProjectedUpdateMode_ == value) return; BitmapManagedRegistrantProjectedUpdateMode_ = value; BitmapManagedRegistrantProjectedUpdateModeChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler BitmapManagedRegistrantProjectedUpdateModeChanged;

    /// <summary>Delay (ms) after the last change before an automatic update.</summary>
    public int ValidationPeriod_ms { get; set; } = 500;

    /// <summary>While false, changes do not start updates of the projected registrant.</summary>
    public bool BitmapManagedRegistrantProjected_UpdateActive { get; set; } = true;

    /// <summary>Marks the projected registrant out of date; automatic modes update it after ValidationPeriod_ms.</summary>
    public void InvalidateBitmapManagedRegistrantProjected()
    {
      ProjectedValid = false;
      BitmapManagedRegistrantProjectionDataChanged?.Invoke(this, EventArgs.Empty);
      if (Pause_ || !BitmapManagedRegistrantProjected_UpdateActive || BitmapManagedRegistrantProjectedUpdateMode_ == EventDoubleSynchronizerValidationModes.Manual) return;
      ValidationTimer.Stop();
      ValidationTimer.Interval = Math.Max(1, ValidationPeriod_ms);
      ValidationTimer.Start();
    }

    /// <summary>Drops a pending invalidation: the projected registrant stays as it is.</summary>
    public void VoidInvalidationBitmapManagedRegistrantProjected()
    {
      ValidationTimer.Stop();
      ProjectedValid = BitmapManagedRegistrantProjected_ != null;
    }

    public void UpdateBitmapManagedRegistrantProjectedNow()
    {
      ValidationTimer.Stop();
      BitmapManagedRegistrantProjected_ = Project(BitmapManagedReference, BitmapManagedRegistrant, ImageRegistrationWinCtrl.CoordinateSystemRegistration);
      ProjectedValid = true;
      BitmapManagedRegistrantProjectedChanged?.Invoke(this, EventArgs.Empty);
      BitmapManagedRegistrantProjectedEventInvoked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The registrant sampled (bilinearly) at the registrant pixels of the reference's pixels.</summary>
    public static BitmapManaged Project(BitmapManaged Reference, BitmapManaged Registrant, CoordinateSystemF Registration)
    {
      if (Reference.IsNullOrEmpty() || Registrant.IsNullOrEmpty()) return null;
      IBitmap64 S = Registrant.Bitmap64;
      Size D = Reference.Size;
      Bitmap64 P = new Bitmap64(D, Reference.Resolution, true);
      for (int y = 0; y < D.Height; y++)
        for (int x = 0; x < D.Width; x++)
        {
          PointF q = Registration.FromOrg(new PointF(x, y));
          if (q.X < 0 || q.Y < 0 || q.X > S.Size.Width - 1 || q.Y > S.Size.Height - 1) { P[x, y] = new Color64(); continue; }
          int x0 = (int)q.X, y0 = (int)q.Y, x1 = Math.Min(x0 + 1, S.Size.Width - 1), y1 = Math.Min(y0 + 1, S.Size.Height - 1);
          double fx = q.X - x0, fy = q.Y - y0;
          Color64 c00 = S[x0, y0], c10 = S[x1, y0], c01 = S[x0, y1], c11 = S[x1, y1];
          Func<ushort, ushort, ushort, ushort, ushort> L = (a, b, c, d) => Color64.Clip((a * (1 - fx) + b * fx) * (1 - fy) + (c * (1 - fx) + d * fx) * fy);
          P[x, y] = new Color64 { A = L(c00.A, c10.A, c01.A, c11.A), R = L(c00.R, c10.R, c01.R, c11.R), G = L(c00.G, c10.G, c01.G, c11.G), B = L(c00.B, c10.B, c01.B, c11.B) };
        }
      BitmapManaged R = new BitmapManaged(Registrant.Name + " (registered)");
      R.Bitmap64 = P;
      ImageContext C = (ImageContext)Registrant.ImageContext.Clone();
      C.ImageInfo.Resolution = Reference.Resolution;
      C.ImageInfo.Frame = new Rectangle(Point.Empty, D);
      R.ImageContext = C;
      R.Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(Array.ConvertAll(~Reference.Fiducials, bpsx => new BitmapPointSelector(bpsx)));
      return R;
    }

    #endregion

    #region Reference frame

    private BitmapRegionSelector BitmapManagedReferenceSelectionFrame_;
    /// <summary>The frame selected on the reference (e.g. the analysed area).</summary>
    public BitmapRegionSelector BitmapManagedReferenceSelectionFrame
    {
      get { return BitmapManagedReferenceSelectionFrame_; }
      set
      {
        if (BitmapManagedReferenceSelectionFrame_ != null) BitmapManagedReferenceSelectionFrame_.FrameChanged -= Frame_FrameChanged;
        BitmapManagedReferenceSelectionFrame_ = value;
        if (BitmapManagedReferenceSelectionFrame_ != null) BitmapManagedReferenceSelectionFrame_.FrameChanged += Frame_FrameChanged;
        if (BitmapManagedReference.IsNotNullOrEmpty()) ShowReferenceFrame();
        BitmapManagedReferenceSelectionFrameChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler BitmapManagedReferenceSelectionFrameChanged;

    private void ShowReferenceFrame()
    {
      ImageAreaWithAxisWinCtrl_Reference.ClientControl.Frames = ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Frames
        = ShowBitmapManagedReferenceFrame && BitmapManagedReferenceSelectionFrame_ != null ? new[] { BitmapManagedReferenceSelectionFrame_ } : new BitmapRegionSelector[0];
    }

    private void Frame_FrameChanged(object sender, EventArgs e)
    {
      ImageAreaWithAxisWinCtrl_Reference.ClientControl.Invalidate();
      ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Invalidate();
      BitmapManagedReferenceSelectionFrameFrameChanged?.Invoke(this, EventArgs.Empty);
    }

    public RectangleF BitmapManagedReferenceSelectionFrameFrame => BitmapManagedReferenceSelectionFrame_ != null ? BitmapManagedReferenceSelectionFrame_.Frame : RectangleF.Empty;
    public event EventHandler BitmapManagedReferenceSelectionFrameFrameChanged;
    /// <summary>
    /// Raised with a new default frame before it becomes the reference frame; the owner may
    /// change it (e.g. its shape) or replace args.Data.
    /// </summary>
    public event EventHandler<EventArgsWithObj<BitmapRegionSelector>> FrameDefaultRequested;

    /// <summary>
    /// Makes the reference frame the default one: a frame centred on the reference with half its
    /// width and height, as the FrameDefaultRequested handlers leave it.
    /// </summary>
    public void RequestFrameDefault()
    {
      Size S = BitmapManagedReference.IsNotNullOrEmpty() ? BitmapManagedReference.Size : Size.Empty;
      EventArgsWithObj<BitmapRegionSelector> args = new EventArgsWithObj<BitmapRegionSelector>(new BitmapRegionSelector
      {
        RegionType = BitmapRegionSelector.RegionTypes.Frame,
        Frame = new RectangleF(S.Width / 4f, S.Height / 4f, S.Width / 2f, S.Height / 2f)
      });
      FrameDefaultRequested?.Invoke(this, args);
      BitmapManagedReferenceSelectionFrame = args.Data;
    }

    private BitmapPathSelector BitmapPathSelector_;
    /// <summary>The path drawn on the reference (e.g. the profile line), in reference pixels; shown on both images.</summary>
    public BitmapPathSelector BitmapPathSelector
    {
      get { return BitmapPathSelector_; }
      set
      {
        BitmapPathSelector_ = value;
        ImageAreaWithAxisWinCtrl_Reference.ClientControl.Paths = ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Paths = value != null ? new[] { value } : new BitmapPathSelector[0];
        ImageAreaWithAxisWinCtrl_Reference.ClientControl.Invalidate();
        ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Invalidate();
        BitmapPathSelectorChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler BitmapPathSelectorChanged;

    #endregion

    #region Display options

    private ColorMatrixModes ColorMatrixMode_ = ColorMatrixModes.Matrix;
    /// <summary>How the overlay is coloured: as it is, or masked (only the green channel, to see both images).</summary>
    public ColorMatrixModes ColorMatrixMode
    {
      get { return ColorMatrixMode_; }
      set
      {
        ColorMatrixMode_ = value;
        ImageAreaWithAxisWinCtrl_Registrant.ColorMatrixBase = value == ColorMatrixModes.Matrix ? null
          : new ColorMatrix(new[] { new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 1, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 1, 0 }, new float[] { 0, 0, 0, 0, 1 } });
      }
    }

    public bool ShowBitmapManagedReferenceFrame { get; set; } = true;
    public bool ShowBitmapPathSelector { get; set; } = true;
    /// <summary>The same display range for the three channels of the reference.</summary>
    public bool ShowRefRangeSameRGB { get; set; }
    public bool ToolShowRefRangeUserChangeable { get; set; } = true;
    public bool ToolStripItemBitmapInterpolationModeUserChangeable { get; set; } = true;

    /// <summary>Shows the reference pane, the tool strip, the common display range and the grid.</summary>
    public void ShowTools(bool Reference, bool ToolStrip, bool RefRangeSameRGB, bool Grid)
    {
      Split.Panel1Collapsed = !Reference;
      ImageRegistrationWinCtrl.ToolStripRegistrant.Visible = ToolStrip;
      ShowRefRangeSameRGB = RefRangeSameRGB;
      ImageAreaWithAxisWinCtrl_Registrant.ShowHorizontalGrid = ImageAreaWithAxisWinCtrl_Registrant.ShowVerticalGrid = Grid;
    }

    /// <summary>Shows the move (left/right, up/down) and rotate buttons and the scale and opacity tools.</summary>
    public void ShowToolButtons(bool MoveHorizontal, bool MoveVertical, bool Rotate, bool StretchFactor, bool Opacity)
    {
      ImageAreaWithAxisWinCtrl A = ImageAreaWithAxisWinCtrl_Registrant;
      A.ButtonMoveLeft.Visible = A.ButtonMoveRight.Visible = MoveHorizontal;
      A.ButtonMoveUp.Visible = A.ButtonMoveDown.Visible = MoveVertical;
      A.ButtonRotateLeft.Visible = A.ButtonRotateRight.Visible = Rotate;
      ImageRegistrationWinCtrl.ToolShowStretchFactorImageUserChangeable = StretchFactor;
      A.ImageOverlayOpacity = Opacity ? A.ImageOverlayOpacity : 1f;
    }

    public event CancelEventHandler ContextMenuStrip_Registrant_Opening;

    #endregion

    #region IPausable

    private bool Pause_;
    public bool Pause
    {
      get { return Pause_; }
      set
      {
        if (Pause_ == value) return;
        Pause_ = value;
        if (!Pause_ && !ProjectedValid) InvalidateBitmapManagedRegistrantProjected();
        PauseChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler PauseChanged;

    #endregion

    #region Serialization

    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", ImageRegistrationWinCtrl.CoordinateSystemRegistration);
      info.AddValue(prefix + "2", (int)ColorMatrixMode_);
      info.AddValue(prefix + "3", (int)BitmapManagedRegistrantProjectedUpdateMode_);
      info.AddValue(prefix + "4", BitmapManagedReferenceSelectionFrame_);
      info.AddValue(prefix + "5", new[] { ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay.X, ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay.Y });
      info.AddValue(prefix + "6", (int)ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode);
    }

    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      CoordinateSystemF cs = info.GetValue(prefix + "1", typeof(CoordinateSystemF)) as CoordinateSystemF;
      if (cs != null) { ImageRegistrationWinCtrl.CoordinateSystemRegistration = cs; RegistrationSource = null; }
      ColorMatrixMode = (ColorMatrixModes)info.GetInt32(prefix + "2");
      BitmapManagedRegistrantProjectedUpdateMode = (EventDoubleSynchronizerValidationModes)info.GetInt32(prefix + "3");
      BitmapRegionSelector f = info.GetValue(prefix + "4", typeof(BitmapRegionSelector)) as BitmapRegionSelector;
      if (f != null) BitmapManagedReferenceSelectionFrame = f;
      float[] sf = (float[])info.GetValue(prefix + "5", typeof(float[]));
      ImageAreaWithAxisWinCtrl_Registrant.StretchFactorOverlay = new PointF(sf[0], sf[1]);
      ImageAreaWithAxisWinCtrl_Registrant.AxisUnitMode = (AxisUnitModes)info.GetInt32(prefix + "6");
    }

    #endregion
  }
}
