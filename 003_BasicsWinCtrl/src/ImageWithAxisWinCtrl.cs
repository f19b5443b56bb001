using System;

namespace BasicsWinCtrl
{
  public class ImageWithAxisWinCtrl : BaseControl
  {
  }
}
