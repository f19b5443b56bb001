using System;
using System.Collections.Generic;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Registry of the known file handlers; readers and writers are looked up by the object type
  /// they handle and the file extension their type declares with [FileExtension]. Handlers added
  /// first are preferred.
  /// </summary>
  public static class FileHandlerColl
  {
    private static readonly List<object> Known = new List<object>();

    public static void AddToKnown<T>(IFileHandler<T> FileHandler)
    {
      lock (Known)
        if (FileHandler != null && !Known.Exists(hx => hx.GetType() == FileHandler.GetType()))
          Known.Add(FileHandler);
    }

    /// <summary>True if the handler's type declares the extension (with or without the dot, any case).</summary>
    public static bool HandlesExtension(Type HandlerType, string Extension)
    {
      string e = (Extension ?? string.Empty).TrimStart('.');
      foreach (string x in FileExtensionAttribute.GetExtensions(HandlerType) ?? new string[0])
        if (string.Equals(x.TrimStart('.'), e, StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }

    private static IFileHandler<T>[] Get<T>(string Extension, Func<IFileHandler<T>, bool> Can)
    {
      lock (Known)
        return Known.FindAll(hx => hx is IFileHandler<T> && Can((IFileHandler<T>)hx) && HandlesExtension(hx.GetType(), Extension))
                    .ConvertAll(hx => (IFileHandler<T>)hx).ToArray();
    }

    public static IFileHandler<T>[] GetKnownReader<T>(string Extension) { return Get<T>(Extension, hx => hx.CanRead); }
    public static IFileHandler<T>[] GetKnownWriter<T>(string Extension) { return Get<T>(Extension, hx => hx.CanWrite); }
  }
}
