using System;

namespace BasicsWinCtrl
{
  public interface ITableContent
  {
  }
}
