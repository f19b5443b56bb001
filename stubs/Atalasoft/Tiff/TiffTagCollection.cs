// Stand-in for Atalasoft.Imaging.Codec.Tiff.TiffTagCollection (Atalasoft DotImage): the tags of a TIFF directory.
using System.Collections.Generic;

namespace Atalasoft.Imaging.Codec.Tiff
{
  public class TiffTagCollection
  {
    private readonly List<TiffTag> Tags = new List<TiffTag>();

    public int Count => Tags.Count;
    public TiffTag this[int Index] => Tags[Index];

    public TiffTag LookupTag(int Id) { return Tags.Find(tx => tx.Id == Id); }
    public void Add(TiffTag Tag) { Tags.Add(Tag); }
    public void Remove(TiffTag Tag) { Tags.Remove(Tag); }
  }
}
