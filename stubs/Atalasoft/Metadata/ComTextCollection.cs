// Stand-in for Atalasoft.Imaging.Metadata.ComTextCollection (Atalasoft DotImage): the texts of an image file.
using System.Collections.Generic;

namespace Atalasoft.Imaging.Metadata
{
  public class ComTextCollection
  {
    private readonly List<ComTextTag> Tags = new List<ComTextTag>();
    public int Count => Tags.Count;
    public ComTextTag this[int Index] => Tags[Index];
    public void Add(ComTextTag Tag) { Tags.Add(Tag); }
  }
}
