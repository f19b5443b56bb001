// Stand-in for Atalasoft.Imaging.Codec.Tiff.TiffTag (Atalasoft DotImage): one tag of a TIFF directory.
namespace Atalasoft.Imaging.Codec.Tiff
{
  public class TiffTag
  {
    public TiffTag(int Id, object Data, TiffTagDataType Type)
    { this.Id = Id; this.Data = Data; this.Type = Type; }

    public int Id { get; private set; }
    public object Data { get; private set; }
    public TiffTagDataType Type { get; private set; }
  }
}
