using System;

namespace BasicsWinCtrl
{
  public class DocumentWriterPdf : DocumentWriter
  {
  }
}
