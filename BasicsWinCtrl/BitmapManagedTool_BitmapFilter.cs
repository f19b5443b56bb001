/*
 * Offers a drop-down of convolutions, first the shared BitmapFilters wrapped as convolutions and
 * then BitmapConvolutions, and applies the chosen one to the current image when Apply is clicked.
 * Filter reads the image's float pixels, convolves them into a clone and assigns the clone back,
 * so the pixels are replaced in one assignment. The tool is disabled while the image is missing,
 * empty or read-only.
 */
using System;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Editor tool that filters the image with one of the offered filters.</summary>
  public class BitmapManagedTool_BitmapFilter : BitmapManagedToolBase
  {
    /// <summary>The linear filters offered: none, means and Gaussians.</summary>
    public static ArrayReadOnlyScalar<BitmapFilter> BitmapFilters { get; set; } = new ArrayReadOnlyScalar<BitmapFilter>(new[]
    { BitmapFilter.Empty, BitmapFilter.Mean(3), BitmapFilter.Mean(5), BitmapFilter.Mean(9), BitmapFilter.Gauss(1), BitmapFilter.Gauss(2), BitmapFilter.Gauss(4) });

    /// <summary>The other filters offered: medians and a bilateral filter.</summary>
    public static ArrayReadOnlyScalar<IBitmapFConvolution> BitmapConvolutions { get; set; } = new ArrayReadOnlyScalar<IBitmapFConvolution>(new IBitmapFConvolution[]
    { new BitmapFConvolution_Median(BitmapFConvolution_Median.MedianModes.MedianPixel3), new BitmapFConvolution_Median(BitmapFConvolution_Median.MedianModes.MedianPixel6), new BitmapFConvolution_BilateralGauss() });

    private readonly ComboBox Filters = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };

    public BitmapManagedTool_BitmapFilter()
    {
      // Empty filters are skipped, so the no-filter entry never appears. The static lists are read
      // only here, so later changes to them affect only tools created afterwards.
      foreach (BitmapFilter f in ~BitmapFilters) if (!f.IsEmpty) Filters.Items.Add(new BitmapFConvolution_BitmapFilter(f));
      foreach (IBitmapFConvolution c in ~BitmapConvolutions) Filters.Items.Add(c);
      if (Filters.Items.Count > 0) Filters.SelectedIndex = 0;
      Button Apply = new Button { Text = "Apply filter", Dock = DockStyle.Top };
      // SelectedItem is null when nothing was offered, and Filter then returns without doing
      // anything.
      Apply.Click += (s, e) => Filter(BitmapManaged, Filters.SelectedItem as IBitmapFConvolution);
      Controls.Add(Apply);
      // Both controls are docked Top, and the one added later is placed topmost, so the list
      // appears above the button.
      Controls.Add(Filters);
    }

    /// <summary>Replaces the image's pixels by the filtered ones.</summary>
    public static void Filter(BitmapManaged BitmapManaged, IBitmapFConvolution Convolution)
    {
      if (BitmapManaged.IsNullOrEmpty() || Convolution == null) return;
      // The clone gives the target the source's size and layout, so the convolution reads S while
      // writing T and never overwrites pixels it still needs.
      IBitmapF S = BitmapManaged.BitmapF, T = (IBitmapF)S.Clone();
      Convolution.Convolve(S, T);
      BitmapManaged.BitmapF = T;
    }

    protected override void UpdateData() { Enabled = BitmapManaged.IsNotNullOrEmpty() && !BitmapManaged.ReadOnly; }
  }
}
