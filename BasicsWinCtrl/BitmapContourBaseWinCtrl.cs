/*
 * Base for contour charts of one colour channel of the managed bitmap. Values() reads the chosen
 * channel from the 64-bit bitmap, maps it through the image info's range, and can flip the rows.
 * PaletteUsed takes the custom palette in Custom mode when one is set; otherwise it makes eight
 * levels spread over the data. OnPaint fits the grid uniformly into the area below the button bar
 * and passes grid and palette to the subclass's DrawChart. While Pause is set, painting is skipped
 * and bitmap changes do not trigger a repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Base of the contour charts of one colour channel of an image (values in the image info's
  /// range): the levels and colours come from the palette (Custom) or are spread over the data
  /// (Auto); FlipVertically shows the image upside down.
  /// </summary>
  public abstract class BitmapContourBaseWinCtrl : BaseControlBitmapManagedRef, IRecurSerializable, IPausable
  {
    /// <summary>
    /// The bar is docked at the top, and the chart is drawn only below its bottom edge.
    /// </summary>
    public ControlArrayWinCtrl ButtonBarWinCtrl { get; } = new ControlArrayWinCtrl(Orientation.Horizontal) { Dock = DockStyle.Top, Height = 24 };
    public ButtonWinCtrl Button_ContourPalette { get; } = new ButtonWinCtrl(Resources.Icons.Get("ContourPalette")) { PushButtonMode = false, Size = new Size(22, 22) };

    protected BitmapContourBaseWinCtrl()
    {
      DoubleBuffered = true;
      ResizeRedraw = true;
      BackColor = Color.White;
      ButtonBarWinCtrl.ClientControls = new Control[] { Button_ContourPalette };
      Controls.Add(ButtonBarWinCtrl);
      Button_ContourPalette.ContextMenuStrip = ContextMenuStripNew((s, e) =>
      {
        ToolStripItemCollection I = (s as ContextMenuStrip).Items;
        I.Clear();
        // This menu only switches to Auto; Custom mode is set through the ContourLevelPaletteMode
        // property.
        I.Add(ToolStripMenuItemNew("Levels from the data", (ss, ee) => ContourLevelPaletteMode = ContourLevelPaletteModes.Auto, ContourLevelPaletteMode_ == ContourLevelPaletteModes.Auto));
      });
      Button_ContourPalette.Click += (s, e) => Button_ContourPalette.ContextMenuStrip.Show(Button_ContourPalette, 0, Button_ContourPalette.Height);
      ContextMenuStrip = ContextMenuStripNew((s, e) =>
      {
        ToolStripItemCollection I = (s as ContextMenuStrip).Items;
        I.Clear();
        I.Add(ToolStripMenuItemNew(ToolStripMenuItemText_Options_Icon.ToBitmap(ToolStripMenuItemIconSize), ToolStripMenuItemText_Options, new ToolStripItem[]
        { ToolStripMenuItemNew("Flip vertically", (ss, ee) => FlipVertically = !FlipVertically, FlipVertically) }));
      });
      // While paused, bitmap changes are ignored here; clearing Pause repaints instead.
      BitmapManagedChanged += (s, e) => { if (!Pause) Invalidate(); };
    }

    private ColorChannel ColorChannel_ = ColorChannel.RGB;
    public ColorChannel ColorChannel { get { return ColorChannel_; } set { ColorChannel_ = value; Invalidate(); } }

    private bool FlipVertically_;
    public bool FlipVertically { get { return FlipVertically_; } set { FlipVertically_ = value; Invalidate(); } }

    private ContourLevelPalette Palette_;
    public ContourLevelPalette Palette
    {
      get { return Palette_; }
      // The palette is stored and announced in any mode, but it is drawn only in Custom mode.
      set { Palette_ = value; Invalidate(); PaletteChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler PaletteChanged;

    private ContourLevelPaletteModes ContourLevelPaletteMode_ = ContourLevelPaletteModes.Auto;
    public ContourLevelPaletteModes ContourLevelPaletteMode { get { return ContourLevelPaletteMode_; } set { ContourLevelPaletteMode_ = value; Invalidate(); } }

    private bool Pause_;
    /// <summary>
    /// Setting the same value returns early and raises no event.
    /// </summary>
    public bool Pause { get { return Pause_; } set { if (Pause_ == value) return; Pause_ = value; if (!value) Invalidate(); PauseChanged?.Invoke(this, EventArgs.Empty); } }
    public event EventHandler PauseChanged;

    /// <summary>The channel's values (in the image info's range) of the image, row by row.</summary>
    protected double[,] Values()
    {
      BitmapManaged B = BitmapManaged;
      if (B.IsNullOrEmpty()) return null;
      IBitmap64 P = B.Bitmap64;
      Func<Color64, double> F = ColorChannel_.ToColor64Filter();
      // A channel that IsRGB does not accept takes the R channel's range.
      ColorChannel rc = ColorChannel_.IsRGB() ? ColorChannel_ : ColorChannel.R;
      IRangeScalar r = B.ImageContext.ImageInfo.Range != null && B.ImageContext.ImageInfo.Range.Contains(rc) ? B.ImageContext.ImageInfo.Range[rc] : null;
      double[,] V = new double[P.Size.Height, P.Size.Width];
      for (int y = 0; y < P.Size.Height; y++)
        for (int x = 0; x < P.Size.Width; x++)
        {
          // When flipped, output row 0 reads the bottom source row, Height − 1.
          double f = F(P[x, FlipVertically_ ? P.Size.Height - 1 - y : y]);
          // With a range [0, 10], a filtered value of 0.3 becomes 3; without a range the raw value
          // is kept.
          V[y, x] = r == null ? f : r.Min + f * (r.Max - r.Min);
        }
      return V;
    }

    /// <summary>The palette used: the given one (Custom) or eight levels over the data's range (Auto).</summary>
    protected ContourLevelPalette PaletteUsed(double[,] V)
    {
      if (ContourLevelPaletteMode_ == ContourLevelPaletteModes.Custom && Palette_ != null) return Palette_;
      double min = double.MaxValue, max = double.MinValue;
      foreach (double v in V) if (!double.IsNaN(v)) { min = Math.Min(min, v); max = Math.Max(max, v); }
      // Constant or all-NaN data gives an empty palette, so nothing is drawn.
      if (!(max > min)) return new ContourLevelPalette(new double[0], new Color[0]);
      Color[] C = ContourLevelPaletteWinCtrl.ColorsPreDefDefault;
      double[] L = new double[8];
      // Levels split the span into nine equal parts and never equal min or max; for min 0 and max
      // 9 they are 1 to 8.
      for (int i = 0; i < L.Length; i++) L[i] = min + (i + 1) * (max - min) / (L.Length + 1);
      // Colours cycle through the predefined colours by the level's index, modulo the number of
      // colours.
      return new ContourLevelPalette(L, Array.ConvertAll(L, l => C[Array.IndexOf(L, l) % C.Length]));
    }

    protected abstract void DrawChart(Graphics G, Rectangle Bounds, double[,] Values, ContourLevelPalette Palette);

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      if (Pause_) return;
      double[,] V = Values();
      if (V == null) return;
      Rectangle R = Rectangle.FromLTRB(0, ButtonBarWinCtrl.Bottom, ClientSize.Width, ClientSize.Height);
      // One scale for both axes keeps the aspect ratio: a 200×100 area and a grid 50 wide by 100
      // high give s = min(4, 1) = 1, so 50×100.
      float s = Math.Min((float)R.Width / V.GetLength(1), (float)R.Height / V.GetLength(0));
      DrawChart(e.Graphics, new Rectangle(R.Left, R.Top, (int)(V.GetLength(1) * s), (int)(V.GetLength(0) * s)), V, PaletteUsed(V));
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", (int)ColorChannel_);
      info.AddValue(prefix + "2", FlipVertically_);
      info.AddValue(prefix + "3", (int)ContourLevelPaletteMode_);
      // The palette is stored as its levels plus its colours as ARGB integers, or null when no
      // palette is set.
      info.AddValue(prefix + "4", Palette_ != null ? Palette_.Levels : null);
      info.AddValue(prefix + "5", Palette_ != null ? Array.ConvertAll(Palette_.Colors, c => c.ToArgb()) : null);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // Restored through the property setters, each of which invalidates the control.
      ColorChannel = (ColorChannel)info.GetInt32(prefix + "1");
      FlipVertically = info.GetBoolean(prefix + "2");
      ContourLevelPaletteMode = (ContourLevelPaletteModes)info.GetInt32(prefix + "3");
      double[] L = info.GetValue(prefix + "4", typeof(double[])) as double[];
      int[] C = info.GetValue(prefix + "5", typeof(int[])) as int[];
      // The palette is restored only when both arrays are present; otherwise the current Palette
      // stays.
      if (L != null && C != null) Palette = new ContourLevelPalette(L, Array.ConvertAll(C, Color.FromArgb));
    }
  }
}
