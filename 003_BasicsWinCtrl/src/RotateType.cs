using System;

namespace BasicsWinCtrl
{
  public enum RotateType
  {
  }
}
