using System;

namespace BasicsWinCtrl
{
  public interface IDocumentGenerator
  {
  }
}
