// Stand-in for Atalasoft.Imaging.Codec.DecoderCollection (Atalasoft DotImage): the registered decoders.
using System;
using System.Collections.Generic;

namespace Atalasoft.Imaging.Codec
{
  public class DecoderCollection
  {
    private readonly List<ImageDecoder> List = new List<ImageDecoder>();

    /// <summary>Registers a decoder; a second decoder of the same type is refused.</summary>
    public void Add(ImageDecoder Decoder)
    {
      lock (List)
      {
        if (List.Exists(dx => dx.GetType() == Decoder.GetType()))
          throw new ArgumentException("A decoder of type '" + Decoder.GetType().Name + "' is registered already.");
        List.Add(Decoder);
      }
    }

    public ImageDecoder Find(Predicate<ImageDecoder> Match)
    { lock (List) return List.Find(Match); }
  }
}
