namespace BasicsWinCtrl
{
  /// <summary>Reads an object from a file.</summary>
  public delegate T FileReader<T>(string FileName);
}
