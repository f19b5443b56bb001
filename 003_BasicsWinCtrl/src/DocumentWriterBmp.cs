using System;

namespace BasicsWinCtrl
{
  public class DocumentWriterBmp : DocumentWriter
  {
  }
}
