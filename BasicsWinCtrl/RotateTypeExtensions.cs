using System.Drawing;

namespace BasicsWinCtrl
{
  public static class RotateTypeExtensions
  {
    /// <summary>
    /// The System.Drawing type that rotates clockwise by Rotate and then mirrors as Flip says
    /// (a vertical flip after a rotation is the horizontal flip after the rotation by 180° more).
    /// </summary>
    public static RotateFlipType ToRotateFlipType(this RotateType Rotate, FlipType Flip)
    {
      int r = ((int)Rotate / 90) & 3;
      switch (Flip)
      {
        case FlipType.Horizontal: return (RotateFlipType)(4 + r);
        case FlipType.Vertical:   return (RotateFlipType)(4 + ((r + 2) & 3));
        default:                  return (RotateFlipType)r;
      }
    }
  }
}
