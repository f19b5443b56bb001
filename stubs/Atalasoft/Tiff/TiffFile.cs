// Stand-in for Atalasoft.Imaging.Codec.Tiff.TiffFile (Atalasoft DotImage): the images of a TIFF file
// with their tags, read and written through LibTiff.NET.
using System;
using System.Collections.Generic;
using System.IO;

namespace Atalasoft.Imaging.Codec.Tiff
{
  public class TiffFile
  {
    public List<TiffDirectory> Images { get; private set; } = new List<TiffDirectory>();

    /// <summary>Problems in the data the reader or writer met and worked around.</summary>
    public event CodecErrorEventHandler CodecError;

    public void Read(Stream Stream)
    {
      byte[] Data;
      using (MemoryStream M = new MemoryStream()) { Stream.CopyTo(M); Data = M.ToArray(); }
      Images = LibTiffCodec.Read(Data, s => CodecError?.Invoke(this, new CodecErrorEventArgs(s)));
    }

    public void Save(string FileName)
    {
      using (FileStream F = File.Create(FileName))
        LibTiffCodec.Write(F, Images.ToArray(), s => CodecError?.Invoke(this, new CodecErrorEventArgs(s)));
    }
  }
}
