/*
 * Lists the managed image's registration points in a list box and removes them with one button.
 * These are the fiducial-type points and the template points named by the two public type sets.
 * The same two sets decide both what is listed and what is removed, so the button clears exactly
 * the kind of points the list shows. The list box displays each point through its ToString.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Editor tool of the registration points: lists the image's fiducials and registration
  /// template points and removes them.
  /// </summary>
  public class BitmapManagedTool_Registration : BitmapManagedToolBase
  {
    /// <summary>The point types that are fiducials of a registration.</summary>
    public static readonly ReadOnlyCollection<BitmapPointSelector.PointTypes> PointTypesFiducials = new ReadOnlyCollection<BitmapPointSelector.PointTypes>(new[]
    { BitmapPointSelector.PointTypes.Fiducial, BitmapPointSelector.PointTypes.Float, BitmapPointSelector.PointTypes.Isocenter, BitmapPointSelector.PointTypes.IsoCenterMachine });

    /// <summary>The point types of registration templates.</summary>
    public static readonly ReadOnlyCollection<BitmapPointSelector.PointTypes> PointTypesTemplates = new ReadOnlyCollection<BitmapPointSelector.PointTypes>(new[]
    { BitmapPointSelector.PointTypes.RegistrationTemplate, BitmapPointSelector.PointTypes.RegistrationTestFiducial, BitmapPointSelector.PointTypes.template_center });

    private readonly ListBox List = new ListBox { Dock = DockStyle.Fill };
    private readonly Button Remove = new Button { Text = "Remove registration points", Dock = DockStyle.Bottom };

    public BitmapManagedTool_Registration()
    {
      Controls.Add(List);
      Controls.Add(Remove);
      Remove.Click += (s, e) =>
      {
        if (BitmapManaged == null) return;
        // Keeps only points whose type is in neither set. Plain Point or CenterCross markers
        // survive, while isocentre and template centre points go. The result replaces the whole
        // fiducial array.
        BitmapManaged.Fiducials = new Basics.ArrayReadOnlyScalar<BitmapPointSelector>(Array.FindAll(~BitmapManaged.Fiducials,
          bpsx => !PointTypesFiducials.Contains(bpsx.PointType) && !PointTypesTemplates.Contains(bpsx.PointType)));
      };
    }

    protected override void UpdateData()
    {
      // The list is cleared before the null check, so it shows nothing when no image is attached
      // instead of stale points.
      List.Items.Clear();
      if (BitmapManaged == null) return;
      // Types are compared by equality, not as flag masks, so a combined value such as Fiducial |
      // Float matches neither set and is not listed.
      foreach (BitmapPointSelector p in ~BitmapManaged.Fiducials)
        if (p != null && (PointTypesFiducials.Contains(p.PointType) || PointTypesTemplates.Contains(p.PointType))) List.Items.Add(p);
    }
  }
}
