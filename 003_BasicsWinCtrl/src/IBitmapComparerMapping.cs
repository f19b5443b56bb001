using System;

namespace BasicsWinCtrl
{
  public interface IBitmapComparerMapping
  {
  }
}
