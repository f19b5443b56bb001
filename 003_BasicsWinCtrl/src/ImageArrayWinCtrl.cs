using System;

namespace BasicsWinCtrl
{
  public class ImageArrayWinCtrl : BaseControl
  {
  }
}
