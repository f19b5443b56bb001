/*
 * Adds a point of the chosen type where the image is clicked and removes the nearest point on a
 * right click; points are stored in the image's Fiducials. Each change builds a new array and
 * assigns it to the image instead of editing the existing one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Editor tool that marks points (fiducials, registration template points) on the image by clicking; right click removes the nearest.</summary>
  public class BitmapManagedTool_BitmapPointSelector : BitmapManagedToolBase
  {
    private readonly ComboBox Types = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };

    public BitmapManagedTool_BitmapPointSelector()
    {
      foreach (BitmapPointSelector.PointTypes t in new[] { BitmapPointSelector.PointTypes.Fiducial, BitmapPointSelector.PointTypes.Isocenter, BitmapPointSelector.PointTypes.Float, BitmapPointSelector.PointTypes.RegistrationTemplate, BitmapPointSelector.PointTypes.RegistrationTestFiducial })
        Types.Items.Add(t);
      // The first listed type, Fiducial, is preselected.
      Types.SelectedIndex = 0;
      Controls.Add(Types);
    }

    public override bool ImageClick(PointF ImagePoint, MouseButtons Button)
    {
      if (BitmapManaged == null) return false;
      BitmapPointSelector[] P = ~BitmapManaged.Fiducials;
      if (Button == MouseButtons.Right)
      {
        // Only a point closer than 10 image units can be removed; if none is that close, the click
        // is reported as unused. Because the comparison is strict less-than, the first of several
        // equally distant points wins.
        int best = -1; double d = 10;
        for (int i = 0; i < P.Length; i++)
        {
          double di = Math.Sqrt(Math.Pow(P[i].Point.X - ImagePoint.X, 2) + Math.Pow(P[i].Point.Y - ImagePoint.Y, 2));
          if (di < d) { d = di; best = i; }
        }
        if (best < 0) return false;
        // Keeps every entry that does not compare equal to the chosen point, so copies of that
        // same entry are removed with it.
        BitmapManaged.Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(Array.FindAll(P, p => p != P[best]));
        return true;
      }
      BitmapPointSelector.PointTypes t = (BitmapPointSelector.PointTypes)Types.SelectedItem;
      // Any button other than right adds a point, with its pointer style derived from its type.
      BitmapManaged.Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(P.Append(new[] { new BitmapPointSelector { Point = ImagePoint, PointType = t, PointerStyle = t.ToPointerStyle() } }));
      return true;
    }

    protected override void UpdateData() { }
  }
}
