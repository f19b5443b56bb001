using System;

namespace BasicsWinCtrl
{
  public class BitmapComparerData
  {
  }
}
