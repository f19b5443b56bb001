using System;

namespace BasicsWinCtrl
{
  public abstract class DocumentWriter
  {
  }
}
