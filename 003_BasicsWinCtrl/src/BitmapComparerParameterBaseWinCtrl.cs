using System;

namespace BasicsWinCtrl
{
  public class BitmapComparerParameterBaseWinCtrl : BaseControl
  {
  }
}
