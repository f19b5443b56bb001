/*
 * Lets the user place one isocentre point on the managed image with a left click, and shows its
 * pixel position in a label docked at the top of the tool.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Editor tool that places the image's isocentre by clicking.</summary>
  public class BitmapManagedTool_IsoCenter : BitmapManagedToolBase
  {
    private readonly Label Location_ = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 40 };

    public BitmapManagedTool_IsoCenter() { Controls.Add(Location_); }

    public override bool ImageClick(PointF ImagePoint, MouseButtons Button)
    {
      // With no image or any other mouse button, the click is reported as not handled and the
      // points stay unchanged.
      if (BitmapManaged == null || Button != MouseButtons.Left) return false;
      // Earlier isocentre points are dropped first, so after a click the list holds only the new
      // one. Points of other types keep their order.
      BitmapPointSelector[] P = Array.FindAll(~BitmapManaged.Fiducials, p => p.PointType != BitmapPointSelector.PointTypes.Isocenter);
      BitmapManaged.Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(P.Append(new[] { new BitmapPointSelector
      { Point = ImagePoint, PointType = BitmapPointSelector.PointTypes.Isocenter, PointerStyle = BitmapPointSelector.PointTypes.Isocenter.ToPointerStyle(), Text = "iso-center" } }));
      return true;
    }

    protected override void UpdateData()
    {
      BitmapPointSelector I = BitmapManaged == null ? null : Array.Find(~BitmapManaged.Fiducials, p => p.PointType == BitmapPointSelector.PointTypes.Isocenter);
      // Coordinates are image pixels shown with one decimal. For example, a point at (120.26, 64)
      // reads "Isocentre: 120.3, 64.0 pixel".
      Location_.Text = I == null ? "Isocentre: not set (click the image)" : "Isocentre: " + I.Point.X.ToString("0.0") + ", " + I.Point.Y.ToString("0.0") + " pixel";
    }
  }
}
