using System;

namespace BasicsWinCtrl
{
  public class ImageWinCtrl : BaseControl
  {
  }
}
