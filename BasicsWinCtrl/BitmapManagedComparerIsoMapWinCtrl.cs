/*
 * Shows the comparison map as an image, converted once in OnDataUpdated and drawn at the largest
 * size that fits Bounds without distortion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>The comparison map as an image (channels scaled by their ranges), kept to its aspect ratio.</summary>
  public class BitmapManagedComparerIsoMapWinCtrl : BitmapManagedComparerBaseWinCtrl
  {
    public BitmapManaged ComparisonMap { get; private set; }

    protected override void OnDataUpdated()
    { ComparisonMap = Comparison != null ? Comparison.ToBitmapManaged(true, true) : null; }

    protected override void DrawChart(Graphics Graphics, Rectangle Bounds)
    {
      Bitmap B = ComparisonMap != null ? ComparisonMap.Bitmap : null;
      if (B == null) return;
      // The smaller scale factor keeps the aspect ratio; e.g. a 200×100 map in 400×400 gets s = 2
      // and is drawn 400×200.
      float s = Math.Min((float)Bounds.Width / B.Width, (float)Bounds.Height / B.Height);
      Graphics.DrawImage(B, Bounds.Left, Bounds.Top, B.Width * s, B.Height * s);
    }
  }
}
