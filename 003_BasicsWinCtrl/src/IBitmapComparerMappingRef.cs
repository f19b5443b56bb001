using System;

namespace BasicsWinCtrl
{
  public interface IBitmapComparerMappingRef
  {
  }
}
