using System;

namespace BasicsWinCtrl
{
  public class ColorChannelSelectorWinCtrl : BaseControl
  {
  }
}
