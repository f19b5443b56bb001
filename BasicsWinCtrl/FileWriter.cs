namespace BasicsWinCtrl
{
  /// <summary>Writes an object to a file.</summary>
  public delegate void FileWriter<T>(T Obj, string FileName);
}
