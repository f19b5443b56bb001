using System;

namespace BasicsWinCtrl
{
  public class BitmapComparerParameterAbsoluteWinCtrl : BaseControl
  {
  }
}
