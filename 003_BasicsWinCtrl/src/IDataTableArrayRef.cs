using System;

namespace BasicsWinCtrl
{
  public interface IDataTableArrayRef
  {
  }
}
