namespace BasicsWinCtrl
{
  /// <summary>A control's content as a table of texts (rows of cells), e.g. for a report.</summary>
  public interface ITableContent
  {
    string[][] TableContent { get; }
  }
}
