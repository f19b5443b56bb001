/*
 * Maps point types to default pointer styles and filters point arrays, either by a flag mask or by
 * a set of exact types. Every filter skips null entries and returns null for a null input.
 */
using System;

using Basics;

namespace BasicsWinCtrl
{
  public static class BitmapPointSelectorExtensions
  {
    /// <summary>
    /// Only exact single types match a case. A combined value such as Isocenter | Fiducial hits no
    /// case and gets the plain cross.
    /// </summary>
    public static BitmapPointSelector.PointerStyles ToPointerStyle(this BitmapPointSelector.PointTypes PointType)
    {
      switch (PointType)
      {
        // Both isocentre kinds share the circled cross, which the isocentre tool uses when it
        // creates its point.
        case BitmapPointSelector.PointTypes.Isocenter:
        case BitmapPointSelector.PointTypes.IsoCenterMachine: return BitmapPointSelector.PointerStyles.CrossCircle;
        case BitmapPointSelector.PointTypes.Fiducial:         return BitmapPointSelector.PointerStyles.Circle;
        case BitmapPointSelector.PointTypes.RegistrationTemplate:
        case BitmapPointSelector.PointTypes.template_center:  return BitmapPointSelector.PointerStyles.Square;
        case BitmapPointSelector.PointTypes.MidPointBit:      return BitmapPointSelector.PointerStyles.Diamond;
        default:                                              return BitmapPointSelector.PointerStyles.Cross;
      }
    }

    /// <summary>The points whose type is in the mask.</summary>
    public static BitmapPointSelector[] Filter(this ArrayReadOnlyScalar<BitmapPointSelector> Points, BitmapPointSelector.PointTypes Mask)
    { return Points == null ? null : Array.FindAll(~Points, bpsx => bpsx != null && (bpsx.PointType & Mask) != 0); }

    /// <summary>The points whose type is one of the types.</summary>
    public static BitmapPointSelector[] Filter(this BitmapPointSelector[] Points, System.Collections.Generic.ICollection<BitmapPointSelector.PointTypes> Types)
    { return Points == null ? null : Array.FindAll(Points, bpsx => bpsx != null && Types.Contains(bpsx.PointType)); }

    /// <summary>
    /// A point matches when its type shares any bit with the mask. For example, mask Fiducial |
    /// Float (6) keeps Float (2) points but not Isocenter (8).
    /// </summary>
    public static BitmapPointSelector[] Filter(this BitmapPointSelector[] Points, BitmapPointSelector.PointTypes Mask)
    { return Points == null ? null : Array.FindAll(Points, bpsx => bpsx != null && (bpsx.PointType & Mask) != 0); }
  }
}
