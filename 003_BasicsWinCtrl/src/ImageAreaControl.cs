using System;

namespace BasicsWinCtrl
{
  public class ImageAreaControl : BaseControl
  {
  }
}
