/*
 * Creates rectangular regions on the image by dragging, selects one with a left click and deletes
 * one with a right click, each time writing a new Frames array back to the image. New regions copy
 * a per-type template kept in Templates, so settings made on FrameTemplate for a type carry over
 * to later regions of that type. UpdateData shows statistics for one region, computed from
 * Bitmap64 as fractions of the channel's range and converted into that range and unit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Editor tool that draws regions (frames) on the image by dragging, of the chosen region type,
  /// each made from that type's template (its shape and unit); right click removes the region under
  /// the mouse.
  /// </summary>
  public class BitmapManagedTool_BitmapRegionSelector : BitmapManagedToolBase
  {
    private readonly ComboBox Types = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox Statistics_ = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// Templates are created lazily, one per region type, and kept for the lifetime of the tool.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<BitmapRegionSelector.RegionTypes, BitmapRegionSelector> Templates = new System.Collections.Generic.Dictionary<BitmapRegionSelector.RegionTypes, BitmapRegionSelector>();

    public BitmapManagedTool_BitmapRegionSelector()
    {
      Controls.Add(Statistics_);
      Controls.Add(Types);
      FramesRegionTypesAvailable = new ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes>((BitmapRegionSelector.RegionTypes[])Enum.GetValues(typeof(BitmapRegionSelector.RegionTypes)));
    }

    /// <summary>The template new regions of the type are made from.</summary>
    public BitmapRegionSelector FrameTemplate(BitmapRegionSelector.RegionTypes RegionType)
    {
      BitmapRegionSelector T;
      // A missing template is created with only its region type set and then stored, so later
      // calls return the same object.
      if (!Templates.TryGetValue(RegionType, out T)) Templates[RegionType] = T = new BitmapRegionSelector { RegionType = RegionType };
      return T;
    }

    private ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes> FramesRegionTypesAvailable_;
    public ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes> FramesRegionTypesAvailable
    {
      get { return FramesRegionTypesAvailable_; }
      set
      {
        FramesRegionTypesAvailable_ = value;
        Types.Items.Clear();
        // None is never offered for drawing, and the first remaining type is preselected. A value
        // holding only None leaves nothing selected, and drags are then ignored.
        foreach (BitmapRegionSelector.RegionTypes t in ~value) if (t != BitmapRegionSelector.RegionTypes.None) Types.Items.Add(t);
        if (Types.Items.Count > 0) Types.SelectedIndex = 0;
      }
    }

    /// <summary>The region types existing regions may be changed to.</summary>
    public ArrayReadOnlyScalar<BitmapRegionSelector.RegionTypes> FramesRegionTypesEnableChangeable { get; set; }

    public override bool ImageDrag(PointF From, PointF To)
    {
      if (BitmapManaged == null || Types.SelectedItem == null) return false;
      // Normalizes the drag so it works in any direction: a drag from (50, 40) to (10, 20) gives
      // the rectangle from (10, 20) to (50, 40), which is 40 x 20.
      RectangleF R = RectangleF.FromLTRB(Math.Min(From.X, To.X), Math.Min(From.Y, To.Y), Math.Max(From.X, To.X), Math.Max(From.Y, To.Y));
      // A drag smaller than the default minimum frame size in either direction is reported as
      // unused, so a plain click does not create a tiny region.
      if (R.Width < BitmapRegionSelector.FrameSizeMinDefault.Width || R.Height < BitmapRegionSelector.FrameSizeMinDefault.Height) return false;
      // The region is a copy of the template with a fresh FrameId, so regions made from the same
      // template stay distinguishable.
      BitmapRegionSelector N = new BitmapRegionSelector(FrameTemplate((BitmapRegionSelector.RegionTypes)Types.SelectedItem)) { Frame = R, FrameId = Guid.NewGuid() };
      BitmapManaged.Frames = new ArrayReadOnlyScalar<BitmapRegionSelector>((~BitmapManaged.Frames).Append(new[] { N }));
      return true;
    }

    public override bool ImageClick(PointF ImagePoint, MouseButtons Button)
    {
      if (BitmapManaged == null) return false;
      BitmapRegionSelector[] F = ~BitmapManaged.Frames;
      if (F == null) return false;
      // The last region containing the point is chosen, which among overlapping regions is the one
      // that comes latest in the array.
      int i = Array.FindLastIndex(F, f => f != null && f.InSelector(ImagePoint));
      if (i < 0) return false;
      if (Button == MouseButtons.Left)
      {
        // left click selects the frame under the point (only one frame is selected)
        for (int k = 0; k < F.Length; k++) if (F[k] != null) F[k].Selected = k == i;
        // Wrapping the same array anew and assigning it passes the changed Selected flags to the
        // image.
        BitmapManaged.Frames = new ArrayReadOnlyScalar<BitmapRegionSelector>(F);
        return true;
      }
      if (Button != MouseButtons.Right) return false;
      // A right click deletes that region; other buttons on a region are reported as unused.
      BitmapManaged.Frames = new ArrayReadOnlyScalar<BitmapRegionSelector>(Array.FindAll(F, f => f != F[i]));
      return true;
    }

    /// <summary>
    /// Shows the pixel statistics of the selected region (the last one drawn while none is
    /// selected): mean, SD, min and max of each channel in the image's units.
    /// </summary>
    protected override void UpdateData()
    {
      BitmapManaged B = BitmapManaged;
      BitmapRegionSelector[] F = B.IsNullOrEmpty() ? null : ~B.Frames;
      // Prefers the last selected region and otherwise takes the last non-null one.
      BitmapRegionSelector R = F == null ? null : Array.FindLast(F, f => f != null && f.Selected) ?? Array.FindLast(F, f => f != null);
      if (R == null) { Statistics_.Text = "No region."; return; }
      ImageInfo I = B.ImageContext.ImageInfo;
      // Statistics cover the region's bounding rectangle, filtered by the region's own inside
      // test, so a non-rectangular shape counts only its own pixels. The R channel's value count
      // is reported as the pixel count.
      ArrayOfAnyType<ColorChannel, Numerics.ArrayStatistics> S = B.Bitmap64.Statistics(R.Frame.ToRectangle(), (x, y) => R.InSelector(x, y));
      string s = R.RegionType + " region: " + S[ColorChannel.R].Length + " pixels";
      foreach (ColorChannel c in new[] { ColorChannel.R, ColorChannel.G, ColorChannel.B })
      {
        // Without a range, the channel is taken as 0 to 1.
        IRangeScalar r = (I != null && I.Range.Contains(c) ? I.Range[c] : null) ?? RangeScalar.Zero2One;
        IUnitCast u = I != null && I.UnitId.Contains(c) && I.UnitId[c] != null ? I.UnitId[c].SI : null;
        // Values are converted from SI into the unit when one exists; otherwise they are shown raw
        // with four significant digits.
        Func<double, string> f = v => u != null ? u.FromSI(v).ToString(u.Format) : v.ToString("G4");
        Numerics.ArrayStatistics a = S[c];
        // Mean, min and max are mapped linearly into the range, while SD is only scaled. With a
        // range of 0 to 200, a mean of 0.25 becomes 50 and an SD of 0.1 becomes 20.
        double k = r.Max - r.Min;
        s += "\r\n" + ColorChannelExtensions.DisplayNameOf(c) + ": mean " + f(r.Min + k * a.Ave) + ", SD " + f(k * a.StdDev) + ", min " + f(r.Min + k * a.Min) + ", max " + f(r.Min + k * a.Max) + (u != null ? " " + u.ShortName : string.Empty);
      }
      Statistics_.Text = s;
    }
  }
}
