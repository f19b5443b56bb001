using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Basics;
using System.Linq;

namespace FilmQaWinCtrl
{
  /// <summary>Represents a collection of <see cref="TreatmentHeader"/> in a static context.</summary>
  /// <remarks>Use static context for easy access of all instances in one program and to associate
  /// the current Plan with a file. All serialization can be done through static members.
  /// </remarks>
  public static class TreatmentHeaderColl
  {
    #region PathManager
    /// <summary>Path manager used by methods with implicite set path to file name</summary>
    public static IPathManager PathManager
    {
      get
      {
        if (PathManager_ == null)
        {
          // The directory settings are copied from the treatment case path manager. The cast
          // assumes that object is a concrete PathManager, otherwise b is null and this throws.
          PathManager b = FileDialogsFilmQa.PathManagerTreatmentCase as PathManager;

          string Ext_ = ".PatCol";

          PathManager_ = new PathManager(
            Ext_, b.Name_EnvironmentVarariable,
            b.Directory_Shared, b.Directory_Shared)
          { Directory = b.Directory };

          (PathManager_ as PathManager).Filter = "Patient data collection (*" + PathManager.Ext +
            ")|*" + PathManager.Ext + "|All files (*.*)|*.*";
        }

        return PathManager_;
      }
    }
    /// <summary>Local Path manager used by methods with implicitely set path to file name</summary>
    private static IPathManager PathManager_ = null;
    #endregion

    #region DataBase
    /// <summary>Default name of the database for serialization.</summary>
    public const string DataBaseNameDefault = "FilmQAPatientColl";

    private static TreatmentHeader[] th_Coll = new TreatmentHeader[0];

    private static bool DataChanged_ = false;

    /// <summary>Path of the file last read or written</summary>
    public static string LastKnownFileName = string.Empty;
    #endregion

    #region Serialization
    /// <summary>Serializes this instance</summary>
    /// <param name="prefix">Prefix used to identify data objects in 
    /// <paramref name="info"/></param>
    /// <param name="info">Container of information to be used in serialization</param>
    /// <param name="context">Context of this object being serialized</param>
    public static void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // The whole array goes under a single key. Saving marks the collection as unchanged.
      info.AddValue(prefix + 1, th_Coll);

      DataChanged = false;
    }

    /// <summary>Deserializes this instance</summary>
    /// <param name="prefix">Prefix used to identify data objects in 
    /// <paramref name="info"/></param>
    /// <param name="info">Container of information to be used in serialization</param>
    /// <param name="context">Context of this object being serialized</param>
    public static void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // If the stored value is not a TreatmentHeader array, the collection becomes null and later
      // calls throw.
      th_Coll = info.GetValue(prefix + 1,
        typeof(TreatmentHeader[])) as TreatmentHeader[];

      DataChanged = false;
    }
    #endregion

    #region Events
    #region DataChanged
    /// <summary>Gets or sets flag indicating that a property has 
    /// changed after save/ load</summary>
    public static bool DataChanged
    {
      get
      {
        return DataChanged_;
      }
      set
      {
        if (DataChanged_ == value) return;

        DataChanged_ = value;
        if (DataChangedChanged != null)
          DataChangedChanged.Invoke(typeof(TreatmentHeaderColl), EventArgs.Empty);
      }
    }
    /// <summary>Event triggered when value of data changed property changed</summary>
    public static event EventHandler DataChangedChanged;
    #endregion

    #region ExceptionOccurred
    /// <summary>Event to raise when an exception was detected; if no handler
    /// is assigned the exception is thrown.</summary>
    public static event ExceptionOccurredEventHandler ExceptionOccurred;

    private static void ExceptionRequest(string message)
    {
      ExceptionRequest(new Exception(message));
    }

    private static void ExceptionRequest(string message, Exception ex)
    {
      ExceptionRequest(new Exception(message, ex));
    }

    private static void ExceptionRequest(Exception ex)
    {
      // With no handler subscribed, errors are thrown; with a handler, callers get false or null
      // back instead.
      if (ExceptionOccurred != null)
        ExceptionOccurred.Invoke(typeof(TreatmentHeaderColl), ex);
      else throw ex;
    }
    #endregion

    #endregion Events     

    /// <summary>Returns flag indicating that path to <see cref="DataBaseNameDefault"/>
    /// results in an existing file.</summary>
    /// <returns>Flag indicating that file exists</returns>
    public static bool Exists()
    {
      return Exists(DataBaseNameDefault);
    }

    /// <summary>Returns flag indicating that path to file name results in an
    /// existing file.</summary>
    /// <param name="FileNameColl">File/ path to read</param>
    /// <returns>Flag indicating that file exists</returns>
    public static bool Exists(string FileNameColl)
    {
      try
      {
        FileNameColl = PathManager.Path(FileNameColl);

        return File.Exists(FileNameColl);
      }
      catch (Exception ex)
      {
        ExceptionRequest(nameof(TreatmentHeaderColl)
          + ".Exists: Exception verifying data base at '" + FileNameColl + "'.", ex);
        return false;
      }
    }

    /// <summary>Reads <see cref="TreatmentHeader"/> from serialized
    /// lines from file to static instance.</summary>
    /// <remarks>Uses <see cref="PathManager"/> and
    /// <see cref="DataBaseNameDefault"/> during read.</remarks>
    public static bool Access()
    {
      return Access(DataBaseNameDefault);
    }

    /// <summary>Reads <see cref="TreatmentHeader"/> from serialized
    /// lines from file to static instance.</summary>
    /// <param name="FileNameColl">File/ path to read</param>
    public static bool Access(string FileNameColl)
    {
      try
      {
        FileNameColl = PathManager.Path(FileNameColl);

        if (File.Exists(FileNameColl))
        {
          RecurSerializable.DeserializeFlatFromFile(FileNameColl,
            new RecurSerializable.SetObjectData(TreatmentHeaderColl.SetObjectData));

          LastKnownFileName = FileNameColl;
        }
        else
        {
          ExceptionRequest(nameof(TreatmentHeaderColl) + ".Access: File not found, file name = "
            + FileNameColl + ".");
          return false;
        }

        if (CollChanged != null)
          CollChanged.Invoke(typeof(TreatmentHeaderColl), EventArgs.Empty);

        return true;
      }
      catch (Exception ex)
      {
        ExceptionRequest(nameof(TreatmentHeaderColl) +
          ".Access: Exception accessing data base at '" + FileNameColl + "'.", ex);
        return false;
      }
    }

    /// <summary>Writes serialized lines of static instance to
    /// file.</summary>
    /// <remarks>Uses <see cref="PathManager"/> and
    /// <see cref="DataBaseNameDefault"/> to determine path to save file</remarks>
    public static bool Save()
    {
      return Save(DataBaseNameDefault);
    }

    /// <summary>Writes serialized lines of static instance to
    /// file.</summary>
    /// <param name="FileNameColl">File/ path to write</param>
    public static bool Save(string FileNameColl)
    {
      try
      {
        FileNameColl = PathManager.Path(FileNameColl);

        if (File.Exists(FileNameColl))
        {
          try
          {
            // Keeps a single previous version as a .bak file. Backup failures are swallowed so
            // that the save still goes ahead.
            string BackupFileNameColl = FileNameColl + ".bak";

            if (File.Exists(BackupFileNameColl))
              File.Delete(BackupFileNameColl);

            if (!File.Exists(BackupFileNameColl))
              File.Move(FileNameColl, BackupFileNameColl);
          }
          catch { }
        }

        // If serialization fails after the move, the main file is missing and only the .bak
        // remains.
        RecurSerializable.SerializeFlatToFile(FileNameColl,
          new RecurSerializable.GetObjectData(TreatmentHeaderColl.GetObjectData));

        LastKnownFileName = FileNameColl;
        return true;
      }
      catch (Exception ex)
      {
        ExceptionRequest(nameof(TreatmentHeaderColl) +
          ".Access: Exception writting data base to '" + FileNameColl + "'.", ex);
        return false;
      }
    }

    public static void Clear()
    {
      if (th_Coll.Length == 0) return;

      th_Coll = new TreatmentHeader[0];
      // Clearing counts as a clean state, so no save is requested afterwards.
      DataChanged = false;

      if (CollChanged != null)
        CollChanged.Invoke(typeof(TreatmentHeaderColl), EventArgs.Empty);
    }

    /// <summary>Returns the length of the collection</summary>
    /// <returns>Length of collection</returns>
    public static int Length
    {
      get
      {
        return th_Coll.Length;
      }
    }

    /// <summary>Gets or sets an array with all <see cref="TreatmentHeader"/>s in
    /// the collection</summary>
    /// <returns>All <see cref="TreatmentHeader"/> of this collection</returns>
    public static ArrayReadOnlyScalar<TreatmentHeader> TreatmentHeaderAvailable
    {
      get
      {
        return new ArrayReadOnlyScalar<TreatmentHeader>(th_Coll);
      }
      set
      {
        if (value == null) value = new ArrayReadOnlyScalar<TreatmentHeader>(new TreatmentHeader[0]);
        // The setter replaces the contents without raising DataChanged or CollChanged.
        th_Coll = ~value;
      }
    }

    public static TreatmentHeader[] Query(Func<TreatmentHeader, Boolean> Selector)
    {
      return th_Coll.Where(Selector).ToArray();
    }

    /// <summary>Adds the <see cref="TreatmentHeader"/></summary>
    /// <param name="th"><see cref="TreatmentHeader"/> to 
    /// add</param>
    public static void Add(TreatmentHeader th)
    {
      // The placeholder header is never stored. A null argument throws in IsNull.
      if (TreatmentHeader.IsNull(th)) return;

      TreatmentHeader[] ToBeRemoved = th_Coll.Where(thx => thx.Id.CompareTo(th.Id) == 0).ToArray();

      if (ToBeRemoved.Length != 0)
      {
        // A duplicate Id with no Replacing subscriber is reported as an error and the existing
        // entry is kept.
        if (Replacing == null)
        {
          ExceptionRequest(nameof(TreatmentHeaderColl) +
            ".Add: Header with Id = " + th.Id +
            " already exists for '" + ToBeRemoved[0].PatientLastName + ", " + ToBeRemoved[0].PatientFirstName + "'.");
          return;
        }

        // The event args are a single shared instance that is reset before each call. Handlers
        // should not keep a reference to them after returning.
        TreatmentHeaderReplaceEventArgs.Replace = true;
        TreatmentHeaderReplaceEventArgs.TreatmentHeaderExcisting = ToBeRemoved[0];
        TreatmentHeaderReplaceEventArgs.TreatmentHeaderNew = th;

        Replacing(typeof(TreatmentHeaderColl), TreatmentHeaderReplaceEventArgs);

        if (!TreatmentHeaderReplaceEventArgs.Replace) return;
      }

      ArrayList ToBeKept = new ArrayList(th_Coll);
      for (int j = 0; j < ToBeRemoved.Length; j++)
        ToBeKept.Remove(ToBeRemoved[j]);

      // New or replacing entries go to the front, so the newest entries come first.
      ToBeKept.Insert(0, th);
      th_Coll = ToBeKept.ToArray(typeof(TreatmentHeader)) as TreatmentHeader[];

      DataChanged = true;

      if (Added != null)
      {
        TreatmentHeaderEventArgs.TreatmentHeader = th;
        Added.Invoke(typeof(TreatmentHeaderColl), TreatmentHeaderEventArgs);
      }

      if (CollChanged != null)
        CollChanged.Invoke(typeof(TreatmentHeaderColl), EventArgs.Empty);
    }
    #region Event Add
    /// <summary>Event triggered after <see cref="TreatmentHeader"/> is added to the
    /// collection of active <see cref="TreatmentHeader"/></summary>
    public static event TreatmentHeaderEventHandler Added;
    /// <summary>Event triggered before a new <see cref="TreatmentHeader"/> is 
    /// added which nneds replacing another instance</summary>
    /// <remarks>If no reply occurred exading entry are not overwritten</remarks>
    public static event TreatmentHeaderReplaceEventHandler Replacing;

    private static TreatmentHeaderEventArgs TreatmentHeaderEventArgs = new TreatmentHeaderEventArgs();

    private static TreatmentHeaderArrayEventArgs TreatmentHeaderArrayEventArgs = new TreatmentHeaderArrayEventArgs();

    private static TreatmentHeaderReplaceEventArgs TreatmentHeaderReplaceEventArgs = new TreatmentHeaderReplaceEventArgs();
    #endregion

    /// <summary>Removes the <see cref="TreatmentHeader"/> with the given ID</summary>
    /// <param name="Id"><see cref="TreatmentHeader"/> to 
    /// remove specified by Id</param>
    public static void Remove(string Id)
    {
      // Matching is exact and case-sensitive on Id. Add uses the same ordinal-free CompareTo, so
      // its matching can differ for culture-sensitive strings.
      TreatmentHeader[] ToBeRemoved = th_Coll.Where(th => th.Id == Id).ToArray();

      if (ToBeRemoved.Length == 0) return;

      ArrayList ToBeKept = new ArrayList(th_Coll);
      for (int j = 0; j < ToBeRemoved.Length; j++)
        ToBeKept.Remove(ToBeRemoved[j]);

      th_Coll = ToBeKept.ToArray(typeof(TreatmentHeader)) as TreatmentHeader[];
      DataChanged = true;

      if (Removed != null)
      {
        TreatmentHeaderArrayEventArgs.TreatmentHeaderArray = ToBeRemoved;
        Removed.Invoke(typeof(TreatmentHeaderColl), TreatmentHeaderArrayEventArgs);
      }

      if (CollChanged != null)
        CollChanged.Invoke(typeof(TreatmentHeaderColl), EventArgs.Empty);
    }

    /// <summary>Removes the <see cref="TreatmentHeader"/> with the given ID</summary>
    /// <param name="Id"><see cref="TreatmentHeader"/> to 
    /// remove specified by Id</param>
    public static void RemoveRange(params string[] Id)
    {
      // Duplicate Ids are dropped first. A null array throws.
      ArrayList RemoveIds = new ArrayList();
      for (int j = 0; j < Id.Length; j++)
      {
        if (RemoveIds.IndexOf(Id[j]) < 0)
          RemoveIds.Add(Id[j]);
      }

      TreatmentHeader[] ToBeRemoved = th_Coll.Where(th => RemoveIds.IndexOf(th.Id) >= 0).ToArray();

      if (ToBeRemoved.Length == 0) return;

      // The Id list is reused here to hold the headers that are kept.
      RemoveIds = new ArrayList(th_Coll);

      for (int j = 0; j < ToBeRemoved.Length; j++)
        RemoveIds.Remove(ToBeRemoved[j]);

      th_Coll = RemoveIds.ToArray(typeof(TreatmentHeader)) as TreatmentHeader[];
      DataChanged = true;

      if (Removed != null)
      {
        TreatmentHeaderArrayEventArgs.TreatmentHeaderArray = ToBeRemoved;
        Removed.Invoke(typeof(TreatmentHeaderColl), TreatmentHeaderArrayEventArgs);
      }

      if (CollChanged != null)
        CollChanged.Invoke(typeof(TreatmentHeaderColl), EventArgs.Empty);
    }

    /// <summary>Event triggered after <see cref="TreatmentHeader"/> is removed from the
    /// collection of active <see cref="TreatmentHeader"/></summary>
    public static event TreatmentHeaderArrayEventHandler Removed;

    /// <summary>Event triggered after <see cref="TreatmentHeader"/> collection has changed contents,
    /// adding or removeal.</summary>
    public static event EventHandler CollChanged;
  }

  #region Events
  public class TreatmentHeaderEventArgs : EventArgs
  {
    public TreatmentHeader TreatmentHeader;
  }

  public class TreatmentHeaderArrayEventArgs : EventArgs
  {
    public TreatmentHeader[] TreatmentHeaderArray;
  }

  public class TreatmentHeaderReplaceEventArgs : EventArgs
  {
    public TreatmentHeader TreatmentHeaderExcisting;
    public TreatmentHeader TreatmentHeaderNew;
    public bool Replace = true;
  }
  #endregion
}
