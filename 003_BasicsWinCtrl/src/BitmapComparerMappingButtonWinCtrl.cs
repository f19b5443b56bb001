using System;

namespace BasicsWinCtrl
{
  public class BitmapComparerMappingButtonWinCtrl : BaseControl
  {
  }
}
