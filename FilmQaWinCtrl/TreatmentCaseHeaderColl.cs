/*
 * Defines a treatment case header record and a static, process-wide collection of such headers
 * that is loaded from and saved to a flat serialized file. Each header setter stamps the change
 * time and user and raises its own dirty flag, while the collection keeps one shared array that
 * Add, Remove, RemoveRange, RemoveAllWithId and Clear rebuild rather than edit in place. Writes
 * raise Added, Replaced or Removed first and then CollChanged. File errors go through
 * ExceptionRequest, which hands them to ExceptionOccurred subscribers or throws when there are
 * none.
 */
using System;
using System.Collections;
using System.Linq;

using System.ComponentModel;
using System.Data.Linq.Mapping;

using Basics;

namespace FilmQaWinCtrl
{
    #region TreatmentCaseHeader

    #region Event declarations
    /// <summary>
    /// Carries the single header that was added; the collection reuses one static instance for
    /// every raise.
    /// </summary>
    public class TreatmentCaseHeaderEventArgs : EventArgs
    {
        public TreatmentCaseHeader TreatmentCaseHeader;
    }
    public class TreatmentCaseHeaderArrayEventArgs : EventArgs
    {
        /// <summary>
        /// Holds every header taken out by one Remove, RemoveRange or RemoveAllWithId call.
        /// </summary>
        public TreatmentCaseHeader[] TreatmentCaseHeaderArray;
    }
    public class TreatmentCaseHeaderReplaceEventArgs : EventArgs
    {
        public TreatmentCaseHeader TreatmentCaseHeaderExcisting;
        public TreatmentCaseHeader TreatmentCaseHeaderNew;
        /// <summary>
        /// Starts true; a Replacing handler sets it to false to keep the existing header and drop
        /// the new one.
        /// </summary>
        public bool Replace = true;
    }
    #endregion Event declarations
    #region TreatmentCase header

    /// <summary>
    /// Case-level data wrapped around a TreatmentHeader, keyed by Guid, with a DataChanged flag
    /// that every edit sets and serialization clears.
    /// </summary>
    [TableAttribute, Description("Data to identify treatment case including patient data.")]
    public class TreatmentCaseHeader
                       : ObjectBase, IRecurSerializable, IComparable, ICloneable, IChangeable
    {
        #region Data members and their properties

        /// <summary>
        /// These placeholder values are written by Null and tested by IsNullValue, so the two must
        /// stay in step.
        /// </summary>
        public const string Null_Annotation = "N/A";
        public const string Null_LastChangedBy = "unknown";
        public const string Null_Site = "none";
        public const string Null_Physician = "N/A";
        public const string Null_Physicist = "N/A";
        public const string Null_Facility = "N/A";
        public static readonly DateTime Null_LastChange = DateTime.MinValue;

        /// <summary>
        /// Never left null: the public setter and the parameterless constructor substitute
        /// TreatmentHeader.Null.
        /// </summary>
        TreatmentHeader Id_;
        [ColumnAttribute, DisplayNameAttribute("Patient"),
                          Description("Identifies treated patient"), ReadOnly(true)]
        public TreatmentHeader Id
        {
            get { return Id_ as TreatmentHeader; }
            set
            {
                if (value == null) value = TreatmentHeader.Null;
                Id_ = value;
                // Assigning a patient gives the case a fresh Guid, so the collection then treats
                // it as a different case rather than a replacement.
                Guid_ = Guid.NewGuid();
                UpdateChange();
            }
        }
        public override string Origin
        {
            get { return base.Origin; }
            set
            {
                // Routed through UpdateChange so that Created and Originator edits, which write
                // Origin, also stamp the change and set DataChanged.
                base.Origin = value;
                UpdateChange();
            }
        }
        string Site_ = string.Empty;
        [ColumnAttribute, DisplayNameAttribute("Site"),
                          Description("Treated patient site")]

        public string Site
        {
            get { return Site_; }
            set
            {
                // Null is stored as an empty string, which keeps IsEmpty and the string
                // concatenation in CompareTo free of null checks; the other text setters do the
                // same.
                if (value == null) value = string.Empty;
                Site_ = value;
                UpdateChange();
            }
        }
        string Physician_ = string.Empty;
        [ColumnAttribute, DisplayNameAttribute("Physician"),
                          Description("Treating physician.")]

        public string Physician
        {
            get { return Physician_; }
            set
            {
                if (value == null) value = string.Empty;
                Physician_ = value;
                UpdateChange();
            }
        }
        string Physicist_ = string.Empty;
        [ColumnAttribute, DisplayNameAttribute("Physicist"),
                          Description("Treating physicist.")]

        public string Physicist
        {
            get { return Physicist_; }
            set
            {
                if (value == null) value = string.Empty;
                Physicist_ = value;
                UpdateChange();
            }
        }
        string Facility_ = string.Empty;
        [ColumnAttribute, DisplayNameAttribute("Facility"),
                          Description("Facility where the patient treated.")]

        public string Facility
        {
            get { return Facility_; }
            set
            {
                if (value == null) value = string.Empty;
                Facility_ = value;
                UpdateChange();
            }
        }
        /// <summary>
        /// Starts at DateTime.MinValue, and the constructors then overwrite it with the current
        /// time through UpdateChange.
        /// </summary>
        DateTime LastChange_ = Null_LastChange;
        [ColumnAttribute, DisplayNameAttribute("Last change"),
                          Description("Date and time of the last change of the case data."), ReadOnly(true)]

        public DateTime LastChange
        {
            get { return LastChange_; }
            set { UpdateChange(); }
        }
        string LastChangedBy_ = string.Empty;
        [ColumnAttribute, DisplayNameAttribute("Last changed by"),
                          Description("Person who changed the case data last."), ReadOnly(true)]

        public string LastChangedBy
        {
            get { return LastChangedBy_; }
            set { UpdateChange(); }
        }
        string Annotation_ = string.Empty;
        [ColumnAttribute, DisplayNameAttribute("Case annotations"),
                          Description("Any annotion not covered by other properties.")]

        public string Annotation
        {
            get { return Annotation_; }
            set
            {
                if (value == null) value = string.Empty;
                Annotation_ = value;
                UpdateChange();
            }
        }
        /// <summary>
        /// Primary key, and the field that Add and Remove use to decide whether two headers are the
        /// same case.
        /// </summary>
        Guid Guid_ = Guid.NewGuid();
        [ColumnAttribute(IsPrimaryKey = true), DisplayNameAttribute("Case id"),
                          Description("Global unique id (guid). Automatically assigned when the data file is created, is read only."), ReadOnly(true)]

        public Guid Guid
        {
            get { return Guid_; }
            set
            {
                // An empty Guid is never stored; it is replaced by a new one.
                if (value == Guid.Empty) value = Guid.NewGuid();
                Guid_ = value;
            }
        }
        [ColumnAttribute, DisplayNameAttribute("Created"),
          Description("Date and time when the case data file was created."), ReadOnly(true)]

        public DateTime Created
        {
            // Derived from Origin on every read rather than stored, so it changes whenever Origin
            // changes.
            get { return Origin_DateTime(Origin); }
            set
            {
                string user = Origin_User(Origin);
                Origin = user + " " + value.ToShortDateString() + " " + value.ToLongTimeString();
            }
        }
        [ColumnAttribute, DisplayNameAttribute("Originator"),
          Description("Originator (computer name and user name) of the case data when data object was created."), ReadOnly(true)]

        public string Originator
        {
            get { return Origin_User(Origin); }
            set
            {
                // The reverse of Created: keeps the date and time already in Origin and swaps in
                // the new user text.
                DateTime prior = Origin_DateTime(Origin);
                Origin = value + " " + prior.ToShortDateString() + " " + prior.ToLongTimeString();
            }
        }
        #endregion Data members and their properties

        #region Local members and properties
        
        /// <summary>
        /// Starts true, so a header that was just built counts as unsaved until GetObjectData or
        /// SetObjectData clears it.
        /// </summary>
        bool DataChanged_ = true;
        string LastKnownFileName_ = string.Empty;
        string LastKnownFileNamePrev_ = string.Empty;

        [DisplayNameAttribute("Case file path"),
         Description("Location (folder and file name) where the case file was last time saved to."), ReadOnly(true)]

        public string LastKnownFileName
        {
            get { return LastKnownFileName_; }
            set
            {
                if (value == null) value = string.Empty;
                // Setting the same name again returns early, so LastKnownFileNamePrev keeps the
                // name that was in use before the last real change of path.
                if (LastKnownFileName_ == value) return;
                LastKnownFileNamePrev_ = LastKnownFileName_;
                LastKnownFileName_ = value;
            }
        }
        public string LastKnownFileNamePrev { get { return LastKnownFileNamePrev_; } }

        public bool DataChanged
        {
            get { return DataChanged_; }
            set
            {
                // DataChangedChanged fires only on a real transition, not on every edit that sets
                // the flag to true again.
                if (DataChanged_ == value) return;
                DataChanged_ = value;
                if (DataChangedChanged != null) DataChangedChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler DataChangedChanged;

        #endregion Local members and properties

        #region Constructors
        public TreatmentCaseHeader() 
        {
            Id_ = TreatmentHeader.Null;
            // Stamps LastChange and LastChangedBy with the current time and user and marks the new
            // header as changed.
            UpdateChange(); 
        }
        public TreatmentCaseHeader(string Location, string PatientLastName, string PatientFirstName,
                                   string PatientId, string Description)
                                 : this(new TreatmentHeader(Location, PatientLastName, PatientFirstName, PatientId)) { }
        public TreatmentCaseHeader(TreatmentHeader Id)
        {
            Id_ = Id;
            UpdateChange();
        }
        /// <summary>
        /// The copy keeps the source Guid, so it identifies the same case and replaces the original
        /// when passed to the collection's Add; the Id is cloned so that later edits to the copy do
        /// not reach the source.
        /// </summary>
        public TreatmentCaseHeader(TreatmentCaseHeader From) : base(From)
        {
            Id_ = From.Id.Clone() as TreatmentHeader;
            Facility_ = From.Facility_;
            Physician_ = From.Physician_;
            Physicist_ = From.Physicist_;
            Site_ = From.Site_;
            Annotation_ = From.Annotation_;
            LastChange_ = new DateTime(From.LastChange_.Ticks);
            Guid_ = From.Guid_;
        }
        #endregion Constructors

        #region Serializable interface

        /// <summary>
        /// Writes keys made of the prefix plus 1 to 10; for prefix "h", Origin goes under "h1" and
        /// the file name under "h10". SetObjectData must read the same numbers in the same order.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            info.AddValue(prefix + 1.ToString(), Origin);
            info.AddValue(prefix + 2.ToString(), Id_);
            info.AddValue(prefix + 3.ToString(), LastChange_.Ticks);
            info.AddValue(prefix + 4.ToString(), Guid_.ToString());
            info.AddValue(prefix + 5.ToString(), Facility_);
            info.AddValue(prefix + 6.ToString(), Physician_);
            info.AddValue(prefix + 7.ToString(), Physicist_);
            info.AddValue(prefix + 8.ToString(), Site_);
            info.AddValue(prefix + 9.ToString(), Annotation_);
            info.AddValue(prefix + 10.ToString(), LastKnownFileName_);
            // Writing the data counts as saving, so the dirty flag is cleared here.
            DataChanged = false;
        }
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Origin must be restored first: its setter calls UpdateChange, which overwrites
            // LastChange_ with the current time, and the stored LastChange_ read just after
            // replaces that value again.
            Origin = info.GetString(prefix + 1.ToString());
            Id_ = info.GetValue(prefix + 2.ToString(), typeof(TreatmentHeader)) as TreatmentHeader;
            LastChange_ = new DateTime(info.GetInt64(prefix + 3.ToString()));
            Guid_ = new Guid(info.GetString(prefix + 4.ToString()));
            Facility_ = info.GetString(prefix + 5.ToString());
            Physician_ = info.GetString(prefix + 6.ToString());
            Physicist_ = info.GetString(prefix + 7.ToString());
            Site_ = info.GetString(prefix + 8.ToString());
            Annotation_ = info.GetString(prefix + 9.ToString());
            LastKnownFileName_ = info.GetString(prefix + 10.ToString());
            // Freshly loaded data counts as unchanged even though the Origin setter above set the
            // flag.
            DataChanged = false;
        }
        #endregion Serializable interface

        #region Local methods

        void UpdateChange()
        {
            LastChange_ = DateTime.Now;
            LastChangedBy_ = Environment.MachineName + @"\" + Environment.UserName;
            DataChanged = true;
        }
        #endregion Local methods

        #region Standard static plus change
        /// <summary>
        /// Builds a new placeholder instance on every read; the fields are assigned after Origin so
        /// that UpdateChange, which the Origin setter triggers, cannot leave the current time in
        /// LastChange_.
        /// </summary>
        public static TreatmentCaseHeader Null
        {
            get
            {
                TreatmentCaseHeader null_tch = new TreatmentCaseHeader(TreatmentHeader.Null);
                null_tch.Annotation_ = Null_Annotation;
                null_tch.Origin = "unknown origin";
                null_tch.LastChange_ = Null_LastChange;
                null_tch.LastChangedBy_ = Null_LastChangedBy;
                null_tch.Site_ = Null_Site;
                null_tch.Physician_ = Null_Physician;
                null_tch.Physicist_ = Null_Physicist;
                null_tch.Facility_ = Null_Facility;
                return null_tch;
            }
        }
        public static bool IsNull(TreatmentCaseHeader tch)
        {
            // Equality here means the same Id and the same concatenation of change time, editor,
            // annotation, physician, physicist, site and creation time as a freshly built Null.
            return Null.CompareTo(tch) == 0;
        }
        /// <summary>
        /// Tests only the five text placeholders, so a header with real patient or change data
        /// still matches when those texts carry the Null_ values.
        /// </summary>
        public static bool IsNullValue(TreatmentCaseHeader tch)
        {
            return tch.Site_ == Null_Site &&
                   tch.Physicist_ == Null_Physicist && tch.Physician_ == Null_Physician &&
                   tch.Facility_ == Null_Facility && tch.Annotation_ == Null_Annotation;
        }
        /// <summary>
        /// The counterpart of IsNullValue for headers whose text fields were never filled, as after
        /// the default constructor.
        /// </summary>
        public static bool IsEmpty(TreatmentCaseHeader tch)
        {
            return tch.Site_ == string.Empty &&
                   tch.Physicist_ == string.Empty && tch.Physician_ == string.Empty &&
                   tch.Facility_ == string.Empty && tch.Annotation_ == string.Empty;
        }
        #endregion Standard static

        #region Interface IComparable

        public int CompareTo(object obj)
        {
            TreatmentCaseHeader th = obj as TreatmentCaseHeader;
            int compare;
            // Orders by patient header first and compares the remaining fields only when the Ids
            // tie.
            if ((compare = Id.CompareTo(th.Id)) != 0) return compare;
            string id = LastChange_.ToString() + LastChangedBy_ + Annotation_ + Physician_ + Physicist_ + Site_ + Created;
            // The tie-break is one string comparison over the concatenated fields, so LastChange_
            // text decides first, then the editor, and so on.
            return id.CompareTo(th.LastChange_.ToString() + th.LastChangedBy_ + th.Annotation_ + th.Physician_ + th.Physicist_ + th.Site_ + th.Created);
        }
        #endregion Interface IComparable

        #region Interface ICloneable

        public virtual object Clone()
        {
            return new TreatmentCaseHeader(this);
        }
        #endregion Interface ICloneable

        #region To string convertion and drived tool tip text

        /// <summary>
        /// While this stays null, ToString falls back to the built-in format below.
        /// </summary>
        static ToStringConverter<TreatmentCaseHeader> ToStringConverter_ = null;
        public static ToStringConverter<TreatmentCaseHeader> ToStringConverter { get { return ToStringConverter_; } }

        public override string ToString()
        {
            // Fallback format: patient last name, first name, site and the short date of the last
            // change, for example "Last, First - Pelvis on " followed by the date.
            if (ToStringConverter_ == null) return Id_.PatientLastName + ", " + Id_.PatientFirstName +
                                                   " - " + Site_ + " on " + LastChange_.ToShortDateString();
            return ToStringConverter_(this);
        }

        public string ToolTipText
        {
            get
            {
                // Placeholder or blank headers show only the default two-line text rather than a
                // list of empty fields.
                if (IsNullValue(this) || IsEmpty(this)) return ToolTipTextDefault;
                Type type = typeof(TreatmentCaseHeader);
                // Most labels come from GetPropertyDisplayName for the named properties; Site and
                // File use fixed text, and File shows only the file name without its folder.
                return "Case: "                                    + "\n" +
                       " Site: "          + Site                   + "\n" +
                       " " + type.GetPropertyDisplayName("Physician")      + ": " + Physician      + "\n" +
                       " " + type.GetPropertyDisplayName("Physicist")      + ": " + Physicist      + "\n" +
                       " " + type.GetPropertyDisplayName("LastChange")     + ": " + LastChange.ToShortDateString() + " " + LastChange.ToShortTimeString() + "\n" +
                       " " + type.GetPropertyDisplayName("LastChangedBy")  + ": " + LastChangedBy + "\n" +
                       " " + type.GetPropertyDisplayName("Created")        + ": " + Created.ToString() + "\n" +
                       " " + type.GetPropertyDisplayName("Originator")     + ": " + Originator     + "\n" +
                       " File: " + System.IO.Path.GetFileName(LastKnownFileName) + "\n" +
                       " " + type.GetPropertyDisplayName("Guid")           + ": " + Guid.ToString();
            }
        }
        public static string ToolTipTextDefault { get { return "Case: " + "\n" +
                                                               " No data assigned."; } }

        #endregion To string convertion and drived tool tip text
    }
    #endregion TreatmentCase header
    #endregion TreatmentCaseHeader

    #region TreatmentHeader collection

    /// <summary>
    /// Holds one shared array of headers for the whole process; every write replaces the array and
    /// then raises its events, so readers that took an earlier array keep their snapshot.
    /// </summary>
    public static class TreatmentCaseHeaderColl
    {
        #region Paths

        public const string DataBaseNameDefault = "FilmQACaseColl";
        /// <summary>
        /// Built lazily on the first read of PathManager and reused after that.
        /// </summary>
        static IPathManager PathManager_ = null;
        public static IPathManager PathManager
        {
            get
            {
                if (PathManager_ == null)
                {
                    PathManager pm_th = TreatmentHeaderColl.PathManager as PathManager;
                    string ext = ".CaseColl";
                    // Takes the environment variable name, the shared directory and the current
                    // directory from TreatmentHeaderColl's path manager, so case collections sit
                    // beside the treatment header data but use the ".CaseColl" extension.
                    PathManager_ = new PathManager(ext, pm_th.Name_EnvironmentVarariable, pm_th.Directory_Shared, pm_th.Directory_Shared);
                    PathManager_.Directory = pm_th.Directory;
                    (PathManager_ as PathManager).Filter = "Treatment case header collection (*" + PathManager.Ext + ")|*" + PathManager.Ext + "|All files (*.*)|*.*";
                }
                return PathManager_;
            }
        }
        #endregion Paths

        #region Serialization

        /// <summary>
        /// Starts as an empty array rather than null, so Length, Query and the write methods work
        /// before any file is loaded.
        /// </summary>
        static TreatmentCaseHeader[] tch_Coll = new TreatmentCaseHeader[0];
        public static void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // The collection appends "_" to the prefix, so for prefix "c" the array is stored
            // under "c_1".
            prefix += "_";
            info.AddValue(prefix + 1.ToString(), tch_Coll);
            DataChanged = false;
        }
        public static void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // Replaces the whole collection with the array read from the file, without raising
            // Added or Removed.
            tch_Coll = info.GetValue(prefix + 1.ToString(), typeof(TreatmentCaseHeader[])) as TreatmentCaseHeader[];
            DataChanged = false;
        }
        #endregion Serialization

        #region Local members, properties and events

        static bool DataChanged_ = false;
        public static bool DataChanged
        {
            get { return DataChanged_; }
            set
            {
                if (DataChanged_ == value) return;
                DataChanged_ = value;
                // The sender is the collection type itself, because the class is static and has no
                // instance to pass.
                if (DataChangedChanged != null) DataChangedChanged(typeof(TreatmentCaseHeaderColl), EventArgs.Empty);
            }
        }
        public static event EventHandler DataChangedChanged;

        #endregion Local members, properties and events

        #region Error request

        public static event ExceptionOccurredEventHandler ExceptionOccurred;

        static void ExceptionRequest(string message)
        {
            ExceptionRequest(new Exception(message));
        }
        static void ExceptionRequest(string message, Exception ex)
        {
            ExceptionRequest(new Exception(message, ex));
        }
        /// <summary>
        /// With no ExceptionOccurred subscriber the exception is thrown, so the false return values
        /// after these calls are reached only when a handler exists.
        /// </summary>
        static void ExceptionRequest(Exception ex)
        {
            if (ExceptionOccurred != null) ExceptionOccurred(typeof(TreatmentCaseHeaderColl), ex);
            else throw ex;
        }
        #endregion Error request

        #region Access actions

        /// <summary>
        /// Single shared argument objects are refilled for each raise, so a handler sees current
        /// values only while it runs.
        /// </summary>
        static TreatmentCaseHeaderEventArgs TreatmentCaseHeaderEventArgs = new TreatmentCaseHeaderEventArgs();
        static TreatmentCaseHeaderArrayEventArgs TreatmentCaseHeaderArrayEventArgs = new TreatmentCaseHeaderArrayEventArgs();
        static TreatmentCaseHeaderReplaceEventArgs TreatmentCaseHeaderReplaceEventArgs = new TreatmentCaseHeaderReplaceEventArgs();

        public static bool Exists() { return Exists(DataBaseNameDefault); }
        public static bool Exists(string FileNameColl)
        {
            try
            {
                // The name passed in is resolved through PathManager before the file check;
                // resolution errors are reported rather than returned.
                FileNameColl = PathManager.Path(FileNameColl);
                return System.IO.File.Exists(FileNameColl);
            }
            catch (Exception ex)
            {
                ExceptionRequest("TreatmentCaseHeaderColl.Exists: Exception verifying data base at '" + FileNameColl + "'.", ex);
                return false;
            }
        }
        public static bool Access() { return Access(DataBaseNameDefault); }
        public static bool Access(string FileNameColl)
        {
            try
            {
                FileNameColl = PathManager.Path(FileNameColl);
                if (System.IO.File.Exists(FileNameColl))
                {
                    // SetObjectData replaces tch_Coll during deserialization, and then the file
                    // name, a cleared dirty flag and CollChanged follow.
                    RecurSerializable.DeserializeFlatFromFile(FileNameColl, SetObjectData);
                    LastKnownFileName = FileNameColl;
                    DataChanged = false;
                    if (CollChanged != null) CollChanged(typeof(TreatmentCaseHeader), EventArgs.Empty);
                }
                else
                {
                    // When no handler is registered, the exception thrown here is caught by the
                    // catch below and reported again, wrapped in the access error.
                    ExceptionRequest("TreatmentCaseHeaderColl.Access: File not found, file name = " + FileNameColl + ".");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ExceptionRequest("TreatmentCaseHeaderColl.Access: Exception accessing data base at '" + FileNameColl + "'.", ex);
                return false;
            }
        }
        public static bool Save() { return Save(DataBaseNameDefault); }
        public static bool Save(string FileNameColl)
        {
            try
            {
                FileNameColl = PathManager.Path(FileNameColl);
                if (System.IO.File.Exists(FileNameColl))
                {
                    try
                    {
                        // An existing file is first moved to the same name plus ".bak", for
                        // example "cases.CaseColl" to "cases.CaseColl.bak", after any older backup
                        // is deleted.
                        string bak = FileNameColl + ".bak";
                        if (System.IO.File.Exists(bak)) System.IO.File.Delete(bak);
                        if (!System.IO.File.Exists(bak)) System.IO.File.Move(FileNameColl, bak);
                    }
                    catch { }
                }
                // GetObjectData runs inside this call and clears DataChanged, so a successful save
                // leaves the collection clean.
                RecurSerializable.SerializeFlatToFile(FileNameColl, GetObjectData);
                LastKnownFileName = FileNameColl;
                return true;
            }
            catch (Exception ex)
            {
                ExceptionRequest("TreatmentCaseHeaderColl.Access: Exception writting data base to '" + FileNameColl + "'.", ex);
                return false;
            }
        }
        public static void Clear()
        {
            // An empty collection returns early, so CollChanged fires only when headers were
            // really dropped.
            if (tch_Coll.Length == 0) return;
            tch_Coll = new TreatmentCaseHeader[0];
            if (CollChanged != null) CollChanged(typeof(TreatmentCaseHeader), EventArgs.Empty);
        }
        #endregion Access actions

        #region Read access

        public static int Length { get { return tch_Coll.Length; } }

        public static ArrayReadOnlyScalar<TreatmentCaseHeader> TreatmentCaseHeaderAvailable
        {
            // Each read wraps the array as it is now, so later writes do not reach a wrapper taken
            // earlier.
            get { return new ArrayReadOnlyScalar<TreatmentCaseHeader>(tch_Coll); }
            set
            {
                if (value == null) value = new ArrayReadOnlyScalar<TreatmentCaseHeader>(new TreatmentCaseHeader[] { }); 
                // Replaces the collection with the array taken from value; a null value becomes an
                // empty collection, and no change events fire.
                tch_Coll = ~value;
            }
        }
        public static TreatmentCaseHeader[] Query(Func<TreatmentCaseHeader, bool> Selector)
        {
            // Runs the selector over the current array and returns a new array, so the results
            // stay unchanged when the collection is edited later.
            return tch_Coll.Where(Selector).ToArray();
        }
        #endregion Read access

        #region Write access

        public static void Add(TreatmentCaseHeader th) { Add(th, false); }
        public static void Add(TreatmentCaseHeader th, bool ReplaceSilently)
        {
            // Headers equal to TreatmentCaseHeader.Null are ignored without any event.
            if (TreatmentCaseHeader.IsNull(th)) return;
            // Matching is by Guid only, so a changed copy of an existing case counts as a
            // duplicate.
            TreatmentCaseHeader[] ar = tch_Coll.Where(thx => thx.Guid == th.Guid).ToArray();
            if (ar.Length != 0 && !ReplaceSilently)
            {
                if (Replacing == null)
                {
                    ExceptionRequest("TreatmentCaseHeaderColl.Add: Header with Guid = " + th.Guid.ToString() + " already exists for '" + ar[0].Physician + "' (physician), '" + ar[0].Physicist + "' (physicist).");
                    return;
                }
                // Replace is reset to true before each raise, because the shared argument object
                // may still hold false from an earlier refusal.
                TreatmentCaseHeaderReplaceEventArgs.Replace = true;
                TreatmentCaseHeaderReplaceEventArgs.TreatmentCaseHeaderExcisting = ar[0];
                TreatmentCaseHeaderReplaceEventArgs.TreatmentCaseHeaderNew = th;
                Replacing(typeof(TreatmentCaseHeaderColl), TreatmentCaseHeaderReplaceEventArgs);
                if (!TreatmentCaseHeaderReplaceEventArgs.Replace) return;
            }
            // Any matches are removed and the new header goes to index 0; for example, [A(g1),
            // B(g2)] plus C(g1) gives [C, B].
            ArrayList al = new ArrayList(tch_Coll);
            for (int i = 0; i < ar.Length; i++) al.Remove(ar[i]);
            al.Insert(0, th);
            tch_Coll = al.ToArray(typeof(TreatmentCaseHeader)) as TreatmentCaseHeader[];
            DataChanged = true; 
            if (Added != null)
            {
                TreatmentCaseHeaderEventArgs.TreatmentCaseHeader = th;
                Added(typeof(TreatmentCaseHeaderColl), TreatmentCaseHeaderEventArgs);
            }
            if (CollChanged != null) CollChanged(typeof(TreatmentCaseHeader), EventArgs.Empty);
        }
        public static event TreatmentCaseHeaderEventHandler Added;
        public static event TreatmentCaseHeaderReplaceEventHandler Replacing;

        public static void Remove(Guid Guid)
        {
            // Collects every header with the Guid, so duplicates that came in through
            // SetObjectData or the TreatmentCaseHeaderAvailable setter are all removed.
            TreatmentCaseHeader[] ar = tch_Coll.Where(th => th.Guid == Guid).ToArray();
            if (ar.Length == 0) return;
            ArrayList al = new ArrayList(tch_Coll);
            for (int i = 0; i < ar.Length; i++) al.Remove(ar[i]);
            tch_Coll = al.ToArray(typeof(TreatmentCaseHeader)) as TreatmentCaseHeader[];
            DataChanged = true;
            if (Removed != null)
            {
                TreatmentCaseHeaderArrayEventArgs.TreatmentCaseHeaderArray = ar;
                Removed(typeof(TreatmentCaseHeaderColl), TreatmentCaseHeaderArrayEventArgs);
            }
            if (CollChanged != null) CollChanged(typeof(TreatmentCaseHeader), EventArgs.Empty);
        }
        public static void RemoveRange(params Guid[] Guid)
        {
            ArrayList al = new ArrayList();
            for (int i = 0; i < Guid.Length; i++)
            {
                // Duplicate Guids in the arguments are dropped first; RemoveRange(a, a, b)
                // searches for a and b once each, since the ArrayList compares Guids by value.
                if (al.IndexOf(Guid[i]) < 0) al.Add(Guid[i]);
            }
            // Guids that match no header are skipped, and the call returns without events when
            // none match.
            TreatmentCaseHeader[] ar = tch_Coll.Where(th => al.IndexOf(th.Guid) >= 0).ToArray();
            if (ar.Length == 0) return;
            al = new ArrayList(tch_Coll);
            for (int i = 0; i < ar.Length; i++) al.Remove(ar[i]);
            tch_Coll = al.ToArray(typeof(TreatmentCaseHeader)) as TreatmentCaseHeader[];
            DataChanged = true;
            if (Removed != null)
            {
                TreatmentCaseHeaderArrayEventArgs.TreatmentCaseHeaderArray = ar;
                Removed(typeof(TreatmentCaseHeaderColl), TreatmentCaseHeaderArrayEventArgs);
            }
            if (CollChanged != null) CollChanged(typeof(TreatmentCaseHeader), EventArgs.Empty);
        }
        public static event TreatmentCaseHeaderArrayEventHandler Removed;

        public static event EventHandler CollChanged;
        public static void RemoveAllWithId(string Id)
        {
            // Compares against the Id text of each header's patient header, so it removes every
            // case of one patient at once.
            TreatmentCaseHeader[] ar = tch_Coll.Where(th => th.Id.Id == Id).ToArray();
            if (ar.Length == 0) return;
            ArrayList al = new ArrayList(tch_Coll);
            for (int i = 0; i < ar.Length; i++) al.Remove(ar[i]);
            tch_Coll = al.ToArray(typeof(TreatmentCaseHeader)) as TreatmentCaseHeader[];
            DataChanged = true;
            if (Removed != null)
            {
                TreatmentCaseHeaderArrayEventArgs.TreatmentCaseHeaderArray = ar;
                Removed(typeof(TreatmentCaseHeaderColl), TreatmentCaseHeaderArrayEventArgs);
            }
            if (CollChanged != null) CollChanged(typeof(TreatmentCaseHeader), EventArgs.Empty);
        }
        #endregion Write access
        /// <summary>
        /// Set by Access and by Save to the resolved path of the last file read or written.
        /// </summary>
        public static string LastKnownFileName = string.Empty;
    }
    #endregion TreatmentHeader collection
}
