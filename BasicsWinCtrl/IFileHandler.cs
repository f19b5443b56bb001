namespace BasicsWinCtrl
{
  /// <summary>
  /// Reads and writes objects of type T from and to files of the extensions its type declares
  /// with [FileExtension]; a handler that cannot read (or write) says so by CanRead (CanWrite).
  /// </summary>
  public interface IFileHandler<T>
  {
    bool CanRead  { get; }
    bool CanWrite { get; }
    T    Reader(string FileName);
    void Writer(T Obj, string FileName);
  }
}
