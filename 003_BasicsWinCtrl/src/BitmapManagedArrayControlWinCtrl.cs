using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedArrayControlWinCtrl : BaseControl
  {
  }
}
