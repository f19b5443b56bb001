// Stand-in for Atalasoft.Imaging.Metadata.ComTextTag (Atalasoft DotImage): a keyed text of an image file.
namespace Atalasoft.Imaging.Metadata
{
  public class ComTextTag
  {
    public ComTextTag(string Text, string Key) { this.Text = Text; this.Key = Key; }
    public string Text { get; private set; }
    public string Key { get; private set; }
  }
}
