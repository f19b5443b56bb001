using System;

namespace BasicsWinCtrl
{
  public class BitmapLineStatistics
  {
  }
}
