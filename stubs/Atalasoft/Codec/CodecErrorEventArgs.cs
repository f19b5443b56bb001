// Stand-in for Atalasoft.Imaging.Codec.CodecErrorEventArgs (Atalasoft DotImage): a codec's report of a problem in the data.
using System;

namespace Atalasoft.Imaging.Codec
{
  public class CodecErrorEventArgs : EventArgs
  {
    public CodecErrorEventArgs(string Description) { this.Description = Description; }
    public string Description { get; private set; }
  }
}
