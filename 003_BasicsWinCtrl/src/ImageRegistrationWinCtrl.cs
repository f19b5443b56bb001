using System;

namespace BasicsWinCtrl
{
  public class ImageRegistrationWinCtrl : BaseControl
  {
  }
}
