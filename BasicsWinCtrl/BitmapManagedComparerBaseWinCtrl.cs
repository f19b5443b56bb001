using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Base of the charts of a comparison of an image (client, e.g. the film dose map) with a
  /// reference (e.g. the plan): Assign gives the images, the registration (reference into client
  /// pixels), the comparison mapping and the region of the reference compared; the chart is
  /// computed from the client projected into the reference's pixels and the comparison map, for
  /// the colour channels in Colors, and drawn in the control (DrawChart) and into report bitmaps
  /// (DrawContentToBitmap).
  /// </summary>
  public abstract class BitmapManagedComparerBaseWinCtrl : BaseControl, IRecurSerializable, IGraphicsContent, IGraphicsContentControl, IPausable
  {
    protected static readonly ColorChannel[] RGB = { ColorChannel.R, ColorChannel.G, ColorChannel.B };
    protected static readonly Color[] ChannelColors = { Color.Red, Color.Green, Color.Blue };

    public ControlArrayWinCtrl ButtonBarWinCtrl { get; } = new ControlArrayWinCtrl(Orientation.Horizontal) { Dock = DockStyle.Top, Height = 24 };
    private readonly ButtonWinCtrl bt_Update = new ButtonWinCtrl(Resources.Icons.Get("Update")) { PushButtonMode = false, Size = new Size(22, 22) };

    protected BitmapManagedComparerBaseWinCtrl()
    {
      DoubleBuffered = true;
      ResizeRedraw = true;
      BackColor = Color.White;
      ButtonBarWinCtrl.ClientControls = new Control[] { bt_Update };
      bt_Update.Click += (s, e) => UpdateDataNow();
      Controls.Add(ButtonBarWinCtrl);
    }

    #region Data

    public BitmapManaged Reference { get; private set; }
    public BitmapManaged Client { get; private set; }
    public CoordinateSystemF CoordinateSystem { get; private set; }
    public IBitmapComparerMapping BitmapComparerMapping { get; private set; }
    /// <summary>The part of the reference compared (e.g. the frame of the registration view); null compares all.</summary>
    public BitmapRegionSelector Region { get; private set; }

    /// <summary>The client projected into the reference's pixels.</summary>
    protected BitmapManaged ClientProjected { get; private set; }
    /// <summary>The comparison of the projected client with the reference.</summary>
    protected BitmapComparerData Comparison { get; private set; }

    private bool DataValid;

    public void Assign(BitmapManaged Reference, BitmapManaged Client, CoordinateSystemF CoordinateSystem, IBitmapComparerMapping BitmapComparerMapping, BitmapRegionSelector Region = null)
    {
      this.Region = Region;
      this.Reference = Reference;
      this.Client = Client;
      this.CoordinateSystem = CoordinateSystem ?? BitmapManagedRegistrationWinCtrl.CoordinateSystemFromBitmap(Reference, Client);
      this.BitmapComparerMapping = BitmapComparerMapping ?? new BitmapComparerMapping_Difference();
      DataValid = false;
      if (!Pause) UpdateDataNow();
    }

    /// <summary>Projects the client and compares it with the reference, then redraws.</summary>
    public void UpdateDataNow()
    {
      ClientProjected = Reference.IsNotNullOrEmpty() && Client.IsNotNullOrEmpty() ? BitmapManagedRegistrationWinCtrl.Project(Reference, Client, CoordinateSystem) : null;
      Comparison = null;
      if (ClientProjected != null)
      {
        ExceptionInvoker_Add(BitmapComparerMapping);
        try
        {
          Comparison = BitmapComparerMapping.Map(Reference.BitmapF, Reference.ImageContext.ImageInfo.Range, ClientProjected.BitmapF, ClientProjected.ImageContext.ImageInfo.Range, Region, null);
        }
        finally { ExceptionInvoker_Remove(BitmapComparerMapping); }
      }
      DataValid = true;
      OnDataUpdated();
      Invalidate();
    }

    /// <summary>Called after new data was computed.</summary>
    protected virtual void OnDataUpdated() { }

    /// <summary>The pixel's value of the channel in the image's quantity (range scaled), NaN if excluded.</summary>
    protected static double Quantity(BitmapManaged B, IBitmap64 P, ColorChannel c, int x, int y)
    {
      Color64 v = P[x, y];
      if (v.A == 0) return double.NaN;
      IRangeScalar r = B.ImageContext.ImageInfo.Range != null && B.ImageContext.ImageInfo.Range.Contains(c) ? B.ImageContext.ImageInfo.Range[c] : null;
      double f = v[c] / (double)Color64.ColorChannelMax;
      return r == null ? f : r.Min + f * (r.Max - r.Min);
    }

    /// <summary>The selected channels (of Colors).</summary>
    protected ColorChannel[] ChannelsShown => Array.FindAll(RGB, c => Colors_.Contains(c));

    /// <summary>The comparison values of the channel that are numbers.</summary>
    protected double[] ComparisonValues(ColorChannel c)
    {
      if (Comparison == null) return new double[0];
      return Array.FindAll(Comparison.Values[c], v => !double.IsNaN(v) && !double.IsInfinity(v));
    }

    /// <summary>Fraction of the values whose magnitude is at most the tolerance.</summary>
    protected static double PassRate(double[] Values, double Tolerance)
    {
      if (Values.Length == 0) return double.NaN;
      int n = 0;
      foreach (double v in Values) if (Math.Abs(v) <= Tolerance) n++;
      return (double)n / Values.Length;
    }

    #endregion

    #region Options

    private ColorsRGB Colors_ = ColorsRGB.RGB;
    /// <summary>The colour channels compared.</summary>
    public ColorsRGB Colors
    {
      get { return Colors_; }
      set { Colors_ = value; Invalidate(); }
    }

    public bool ChartAxisTitleVisible { get; set; } = true;

    private bool Pause_;
    public bool Pause
    {
      get { return Pause_; }
      set
      {
        if (Pause_ == value) return;
        Pause_ = value;
        if (!Pause_ && !DataValid && Reference != null) UpdateDataNow();
        PauseChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler PauseChanged;

    #endregion

    #region Drawing

    /// <summary>Draws the chart into the bounds.</summary>
    protected abstract void DrawChart(Graphics Graphics, Rectangle Bounds);

    /// <summary>Draws a frame, the axis titles (if shown) and the curves scaled into the bounds.</summary>
    protected void DrawCurves(Graphics G, Rectangle Bounds, string TitleX, string TitleY, double[] X, double[][] Y, Color[] Colors)
    {
      Rectangle P = Rectangle.Inflate(Bounds, -30, -20);
      using (Pen F = new Pen(Color.Gray)) G.DrawRectangle(F, P);
      if (ChartAxisTitleVisible)
        using (Brush B = new SolidBrush(ForeColor))
        {
          G.DrawString(TitleX, Font, B, P.Left, P.Bottom + 2);
          G.DrawString(TitleY, Font, B, Bounds.Left, Bounds.Top);
        }
      if (X == null || X.Length < 2) return;
      double xmin = double.MaxValue, xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue;
      foreach (double v in X) if (!double.IsNaN(v)) { xmin = Math.Min(xmin, v); xmax = Math.Max(xmax, v); }
      foreach (double[] yy in Y) if (yy != null) foreach (double v in yy) if (!double.IsNaN(v) && !double.IsInfinity(v)) { ymin = Math.Min(ymin, v); ymax = Math.Max(ymax, v); }
      if (!(xmax > xmin) || !(ymax >= ymin)) return;
      if (ymax == ymin) { ymax += 1; ymin -= 1; }
      for (int k = 0; k < Y.Length; k++)
      {
        if (Y[k] == null) continue;
        using (Pen C = new Pen(Colors[k % Colors.Length]))
          for (int i = 1; i < X.Length && i < Y[k].Length; i++)
          {
            if (double.IsNaN(Y[k][i - 1]) || double.IsNaN(Y[k][i])) continue;
            Func<double, double, PointF> M = (x, y) => new PointF((float)(P.Left + (x - xmin) / (xmax - xmin) * P.Width), (float)(P.Bottom - (y - ymin) / (ymax - ymin) * P.Height));
            G.DrawLine(C, M(X[i - 1], Y[k][i - 1]), M(X[i], Y[k][i]));
          }
      }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      DrawChart(e.Graphics, new Rectangle(0, ButtonBarWinCtrl.Bottom, ClientSize.Width, Math.Max(1, ClientSize.Height - ButtonBarWinCtrl.Bottom)));
    }

    public Size ContentSize => new Size(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height - ButtonBarWinCtrl.Height));

    public Size SizeFromContentSize(Size ContentSize)
    { return new Size(ContentSize.Width, ContentSize.Height + ButtonBarWinCtrl.Height); }

    public void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound)
    {
      using (Graphics G = Graphics.FromImage(Bitmap))
      {
        G.SetClip(BitmapTargetBound);
        using (Brush B = new SolidBrush(BackColor)) G.FillRectangle(B, BitmapTargetBound);
        DrawChart(G, BitmapTargetBound);
      }
    }

    #endregion

    #region Serialization

    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", (int)Colors_);
      info.AddValue(prefix + "2", ChartAxisTitleVisible);
    }

    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      Colors_ = (ColorsRGB)info.GetInt32(prefix + "1");
      ChartAxisTitleVisible = info.GetBoolean(prefix + "2");
    }

    #endregion
  }
}
