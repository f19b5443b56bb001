using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Registers an image to its own centre (isocentre): the image is both reference and
  /// registrant, and the registration places the isocentre, which the user moves onto the
  /// radiation centre.
  /// </summary>
  public class BitmapManagedRegistrationToCenterWinCtrl : BitmapManagedRegistrationWinCtrl
  {
    private PointF IsoCenterReference_;

    /// <summary>The isocentre in the image's pixels: the image centre unless given.</summary>
    public PointF IsoCenterReference
    {
      get { return IsoCenterReference_; }
      set
      {
        IsoCenterReference_ = value;
        ImageAreaWithAxisWinCtrl_Registrant.ClientControl.CenterCrossLocation = value;
        ImageAreaWithAxisWinCtrl_Registrant.ClientControl.CenterCrossVisible = true;
        ImageAreaWithAxisWinCtrl_Registrant.AxisOffset = value;
        ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Invalidate();
      }
    }

    public void Assign(BitmapManaged BitmapManaged)
    { Assign(BitmapManaged, BitmapManaged.IsNotNullOrEmpty() ? new PointF(BitmapManaged.Size.Width / 2f, BitmapManaged.Size.Height / 2f) : PointF.Empty); }

    public void Assign(BitmapManaged BitmapManaged, PointF IsoCenterReference)
    {
      Assign(BitmapManaged, BitmapManaged);
      this.IsoCenterReference = IsoCenterReference;
    }
  }
}
