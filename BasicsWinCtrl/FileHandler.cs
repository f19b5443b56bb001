using System;
using System.IO;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// File handler made of a reader and a writer; the path manager, if any, completes file names
  /// (folder, extension) before they are read or written.
  /// </summary>
  public class FileHandler<T> : IFileHandler<T>
  {
    private readonly IPathManager PathManager;
    private readonly FileReader<T> Reader_;
    private readonly FileWriter<T> Writer_;

    public FileHandler(IPathManager PathManager, FileReader<T> Reader, FileWriter<T> Writer)
    {
      this.PathManager = PathManager;
      Reader_ = Reader;
      Writer_ = Writer;
    }

    public FileHandler(FileReader<T> Reader, FileWriter<T> Writer) : this(null, Reader, Writer) { }

    public bool CanRead  => Reader_ != null;
    public bool CanWrite => Writer_ != null;

    public T Reader(string FileName)
    {
      if (Reader_ == null) throw new NotSupportedException(GetType().Name + ": no reader for '" + FileName + "'.");
      return Reader_(PathManager != null ? PathManager.Path(FileName) : FileName);
    }

    public void Writer(T Obj, string FileName)
    {
      if (Writer_ == null) throw new NotSupportedException(GetType().Name + ": no writer for '" + FileName + "'.");
      Writer_(Obj, PathManager != null ? PathManager.Path(FileName) : FileName);
    }
  }
}
