namespace BasicsWinCtrl
{
  /// <summary>Lays out a report and hands its pages to a document writer.</summary>
  public interface IDocumentGenerator
  {
    void Create(DocumentWriter DocumentWriter, object Argument);
  }
}
