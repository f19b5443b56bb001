/*
 * Draws a bar chart of a Histogram_Bitmap64 under a title, with a button bar docked along the top.
 * The counts are recomputed from the image on every paint, using the chosen number of bins. A
 * context menu, rebuilt on each opening, offers bin counts. The bin count and bar colour are saved
 * and restored through IRecurSerializable.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Bar chart of the histogram of an image's values (Histogram_Bitmap64), in the value unit.</summary>
  public class HistogramWinCtrl : BaseControl, IRecurSerializable
  {
    public ControlArrayWinCtrl ButtonBarWinCtrl { get; } = new ControlArrayWinCtrl(Orientation.Horizontal) { Dock = DockStyle.Top, Height = 24 };

    public HistogramWinCtrl()
    {
      // The window redraws on resize because the bar widths and heights depend on the client size.
      DoubleBuffered = true;
      ResizeRedraw = true;
      BackColor = Color.White;
      Controls.Add(ButtonBarWinCtrl);
      ContextMenuStrip = ContextMenuStripNew((s, e) =>
      {
        ToolStripItemCollection I = (s as ContextMenuStrip).Items;
        // The items are rebuilt on each opening, so the tick follows the current BinCount.
        I.Clear();
        AddMenuItem_OptionsHistogram(I);
      });
    }

    private Histogram_Bitmap64 Histogram_;
    /// <summary>The histogram shown; null clears the chart.</summary>
    public Histogram_Bitmap64 Histogram
    {
      get { return Histogram_; }
      set { Histogram_ = value; Invalidate(); }
    }

    public Color HistogramColor { get; set; } = Color.SteelBlue;
    public string TitleChart { get; set; } = "Histogram";
    /// <summary>Unit of the values (its SI cast converts the axis labels).</summary>
    public IUnitId UnitId { get; set; }
    public int BinCount { get; set; } = 64;

    /// <summary>Adds the chart's options (number of bins) to a menu; returns the number of items added.</summary>
    public int AddMenuItem_OptionsHistogram(ToolStripItemCollection tsic)
    {
      ToolStripMenuItem M = ToolStripMenuItemNew("Number of bins");
      foreach (int n in new[] { 16, 32, 64, 128, 256 })
      {
        int nn = n;
        M.DropDownItems.Add(ToolStripMenuItemNew(n.ToString(), (s, e) => { BinCount = nn; Invalidate(); }, BinCount == n));
      }
      tsic.Add(M);
      // All counts go into one submenu, so one item is added.
      return 1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      // The plot area leaves 40 px on the left for labels, 10 on the right, 20 below the button
      // bar and 20 at the bottom for the range text; in a window too small for it, only the title
      // is drawn.
      Rectangle P = Rectangle.FromLTRB(40, ButtonBarWinCtrl.Bottom + 20, ClientSize.Width - 10, ClientSize.Height - 20);
      using (Brush T = new SolidBrush(ForeColor)) e.Graphics.DrawString(TitleChart, Font, T, 40, ButtonBarWinCtrl.Bottom + 2);
      if (Histogram_ == null || P.Width <= 0 || P.Height <= 0) return;
      IRangeScalar R;
      int[] C = Histogram_.Counts(BinCount, out R);
      // Starting at 1 avoids a division by zero when every bin is empty; all bars then have zero
      // height.
      int max = 1;
      foreach (int c in C) max = Math.Max(max, c);
      // E.g. 640 px and 64 bins give w = 10, so each bar is 9 px wide with a 1 px gap; Math.Max
      // keeps at least 1 px.
      float w = (float)P.Width / C.Length;
      using (Brush B = new SolidBrush(HistogramColor))
        for (int i = 0; i < C.Length; i++)
        {
          // Heights scale to the tallest bin: 50 of a maximum of 200 in a 400 px area gives 100
          // px.
          float h = (float)C[i] / max * P.Height;
          e.Graphics.FillRectangle(B, P.Left + i * w, P.Bottom - h, Math.Max(1, w - 1), h);
        }
      if (R != null)
        using (Brush T = new SolidBrush(ForeColor))
        {
          IUnitCast U = UnitId != null ? UnitId.SI : null;
          e.Graphics.DrawString(BitmapManaged.ToStringConverter_Range(R, U) + (U != null ? " " + U.ShortName : string.Empty), Font, T, P.Left, P.Bottom + 2);
        }
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Keys are prefix + "_" + index; SetObjectData reads keys 1 and 2 in the same form.
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", BinCount);
      info.AddValue(prefix + "2", HistogramColor.ToArgb());
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      BinCount = info.GetInt32(prefix + "1");
      // The colour makes a round trip through ToArgb, alpha included.
      HistogramColor = Color.FromArgb(info.GetInt32(prefix + "2"));
    }
  }
}
