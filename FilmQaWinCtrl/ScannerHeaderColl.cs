using System;
using System.Collections;
using System.IO;
using System.Linq;

using Basics;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// The list of known scanners ("Scanner list"), held in one static array that is replaced as a
  /// whole on every change. A scanner is kept once per manufacturer and product; adding one that
  /// is already listed replaces the listed entry. Newest entries come first.
  /// </summary>
  public static class ScannerHeaderColl
  {
    #region Paths
    /// <summary>Default name of the list file.</summary>
    public const string DataBaseNameDefault = "FilmQAScannerColl";

    private static IPathManager PathManager_ = null;

    /// <summary>
    /// Path manager of the list files: beside the patient list, with the extension ".ScannerColl".
    /// </summary>
    public static IPathManager PathManager
    {
      get
      {
        if (PathManager_ == null)
        {
          PathManager pm_th = TreatmentHeaderColl.PathManager as PathManager;
          string ext = ".ScannerColl";
          PathManager_ = new PathManager(ext, pm_th.Name_EnvironmentVarariable, pm_th.Directory_Shared, pm_th.Directory_Shared);
          PathManager_.Directory = pm_th.Directory;
          (PathManager_ as PathManager).Filter = "Scanner collection (*" + PathManager.Ext + ")|*" + PathManager.Ext + "|All files (*.*)|*.*";
        }
        return PathManager_;
      }
    }

    /// <summary>Path of the file last read or written</summary>
    public static string LastKnownFileName = string.Empty;
    #endregion

    #region DataBase
    private static ScannerHeader[] sh_Coll = new ScannerHeader[0];

    /// <summary>
    /// The default list file is read when the list is first used, because the images and
    /// background objects look their scanner up here without loading a list themselves. A missing
    /// default file leaves the list empty.
    /// </summary>
    static ScannerHeaderColl()
    {
      try
      {
        string FileNameColl = PathManager.Path(DataBaseNameDefault);
        if (File.Exists(FileNameColl))
        {
          RecurSerializable.DeserializeFlatFromFile(FileNameColl, SetObjectData);
          LastKnownFileName = FileNameColl;
        }
      }
      catch
      {
        // An unreadable default file leaves the list empty; opening it from the scanner data
        // dialog reports the error.
        sh_Coll = new ScannerHeader[0];
      }
    }
    #endregion

    #region Serialization
    public static void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // The array is stored under prefix + "_1"; writing counts as saving.
      prefix += "_";
      info.AddValue(prefix + 1, sh_Coll);
      DataChanged = false;
    }

    public static void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      sh_Coll = info.GetValue(prefix + 1, typeof(ScannerHeader[])) as ScannerHeader[] ?? new ScannerHeader[0];
      DataChanged = false;
    }
    #endregion

    #region DataChanged
    private static bool DataChanged_ = false;

    /// <summary>True when the list changed after it was read or saved</summary>
    public static bool DataChanged
    {
      get { return DataChanged_; }
      set
      {
        if (DataChanged_ == value) return;
        DataChanged_ = value;
        if (DataChangedChanged != null) DataChangedChanged(typeof(ScannerHeaderColl), EventArgs.Empty);
      }
    }
    public static event EventHandler DataChangedChanged;
    #endregion

    #region Error request
    /// <summary>Event raised when an exception was detected; if no handler is assigned the
    /// exception is thrown.</summary>
    public static event ExceptionOccurredEventHandler ExceptionOccurred;

    static void ExceptionRequest(string message)
    {
      ExceptionRequest(new Exception(message));
    }
    static void ExceptionRequest(string message, Exception ex)
    {
      ExceptionRequest(new Exception(message, ex));
    }
    static void ExceptionRequest(Exception ex)
    {
      if (ExceptionOccurred != null) ExceptionOccurred(typeof(ScannerHeaderColl), ex);
      else throw ex;
    }
    #endregion

    #region Access actions
    /// <summary>Replaces the list by the one read from the file.</summary>
    public static bool Access(string FileNameColl)
    {
      try
      {
        FileNameColl = PathManager.Path(FileNameColl);
        if (!File.Exists(FileNameColl))
        {
          ExceptionRequest("ScannerHeaderColl.Access: File not found, file name = " + FileNameColl + ".");
          return false;
        }
        RecurSerializable.DeserializeFlatFromFile(FileNameColl, SetObjectData);
        LastKnownFileName = FileNameColl;
        if (CollChanged != null) CollChanged(typeof(ScannerHeaderColl), EventArgs.Empty);
        return true;
      }
      catch (Exception ex)
      {
        ExceptionRequest("ScannerHeaderColl.Access: Exception accessing data base at '" + FileNameColl + "'.", ex);
        return false;
      }
    }

    /// <summary>Writes the list to the file; an existing file is kept as ".bak".</summary>
    public static bool Save(string FileNameColl)
    {
      try
      {
        FileNameColl = PathManager.Path(FileNameColl);
        if (File.Exists(FileNameColl))
        {
          try
          {
            string bak = FileNameColl + ".bak";
            if (File.Exists(bak)) File.Delete(bak);
            if (!File.Exists(bak)) File.Move(FileNameColl, bak);
          }
          catch { }
        }
        RecurSerializable.SerializeFlatToFile(FileNameColl, GetObjectData);
        LastKnownFileName = FileNameColl;
        return true;
      }
      catch (Exception ex)
      {
        ExceptionRequest("ScannerHeaderColl.Save: Exception writing data base to '" + FileNameColl + "'.", ex);
        return false;
      }
    }
    #endregion

    #region Read access
    public static int Length { get { return sh_Coll.Length; } }

    public static ArrayReadOnlyScalar<ScannerHeader> ScannerHeaderAvailable
    {
      get { return new ArrayReadOnlyScalar<ScannerHeader>(sh_Coll); }
    }

    public static ScannerHeader[] Query(Func<ScannerHeader, bool> Selector)
    {
      return sh_Coll.Where(Selector).ToArray();
    }
    #endregion

    #region Write access
    /// <summary>
    /// Adds the scanner at the front; an entry with the same manufacturer and product is replaced.
    /// Null is ignored.
    /// </summary>
    public static void Add(ScannerHeader sh)
    {
      if (sh == null) return;
      ArrayList al = new ArrayList(sh_Coll.Where(shx => !(shx.Manufacturer == sh.Manufacturer && shx.ProductName == sh.ProductName)).ToArray());
      al.Insert(0, sh);
      sh_Coll = al.ToArray(typeof(ScannerHeader)) as ScannerHeader[];
      DataChanged = true;
      if (CollChanged != null) CollChanged(typeof(ScannerHeaderColl), EventArgs.Empty);
    }

    /// <summary>Removes the given entries; entries not in the list are ignored.</summary>
    public static void Remove(params ScannerHeader[] sh)
    {
      ScannerHeader[] kept = sh_Coll.Where(shx => Array.IndexOf(sh, shx) < 0).ToArray();
      if (kept.Length == sh_Coll.Length) return;
      sh_Coll = kept;
      DataChanged = true;
      if (CollChanged != null) CollChanged(typeof(ScannerHeaderColl), EventArgs.Empty);
    }

    /// <summary>Raised after entries were added or removed, or the list was read.</summary>
    public static event EventHandler CollChanged;
    #endregion
  }
}
