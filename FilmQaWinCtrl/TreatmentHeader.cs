/*
 * Holds one patient's identification (first and last name, ID, location, birth date, creation
 * time) and builds it from DICOM tag data, from label/value text, from clipboard data objects or
 * from the library's recursive serialization. DICOM reading goes through an engine type that the
 * static constructor tries to load from an assembly beside this one; the engine instance is
 * created on first use and shared by all calls. Property setters turn null into an empty string,
 * reset Origin and set DataChanged, while GetObjectData clears the flag after writing. ToCSV and
 * FromCSV share the same label constants, and ToDataObject offers both serialized bytes and that
 * text, which FromDataObject reads back, trying the bytes first. Comparison concatenates last
 * name, first name, ID and location, and the Null placeholder is recognized through that
 * comparison.
 */
using System;
using System.IO;
using System.Reflection;
using System.Data.Linq.Mapping;
using System.ComponentModel;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using System.Linq;
using System.Linq.Expressions;

namespace FilmQaWinCtrl
{
  /// <summary>Container class for Patient related data</summary>
  [Table]
  [Description("Patient related data.")]
  public class TreatmentHeader : ObjectBase, IRecurSerializable, IComparable,
    ICloneable, IChangeable
  {
    #region Dicom
    /// <summary>
    /// Resolved once in the static constructor; DicomRead looks up parsed tags by the Name of these
    /// definitions.
    /// </summary>
    static DicomTagDefinition
      TagDef_PatientName, TagDef_PatientID,
      TagDef_PatientBirthDate, TagDef_PatientSex,
      TagDef_PatientComments, TagDef_IssuerOfPatientID;

    static DicomTagDefinition[] DicomTagDataArrayUsed;

    /// <summary>Returns the data converted from a dicom file</summary>
    /// <param name="Stream">Input file name with DICOM slices</param>
    /// <returns></returns>
    public static TreatmentHeader DicomRead(Stream Stream,
      IExceptionRequester ExReq)
    {
      // Uses the shared engine from the Dicom property, which is null when DicomType was never set
      // or the engine assembly could not be loaded, so the overload then reports a null handler
      // and returns null.
      return DicomRead(Stream, Dicom, ExReq);
    }

    /// <summary>Returns the data converted from a dicom file</summary>
    /// <param name="Stream">Input file name with DICOM slices</param>
    /// <returns></returns>
    public static TreatmentHeader DicomRead(Stream Stream, IDicom Dicom,
      IExceptionRequester ExReq)
    {
      // Without a requester, a collector with ThrowException set is used, so the null checks below
      // report through it instead of being silently ignored.
      if (ExReq == null)
        ExReq = new ExceptionCollector() { ThrowException = true };

      if (Stream == null)
      {
        ExReq.ExceptionRequest(typeof(TreatmentHeader).Name + ".DicomRead: Unable to read from Stream = null.");
        return null;
      }

      if (Dicom == null)
      {
        ExReq.ExceptionRequest(typeof(TreatmentHeader).Name + ".DicomRead: Unable to read using Dicom = null handler.");
        return null;
      }

      // The tags that ParseTagsAvailable reports for the stream are then parsed from that same
      // stream, giving the array searched below.
      DicomTagData[] DicomTagDataArray = Dicom.ParseTags(Stream,
        Dicom.ParseTagsAvailable(Stream));

      // Each lookup is checked for null before use; only the patient name is required, while ID,
      // issuer and birth date fall back to defaults.
      DicomTagData PatientName = DicomTagDataArray.Find(TagDef_PatientName.Name);

      // Despite its variable name, this holds the Patient ID tag and becomes Id.
      DicomTagData ReferencedSOPInstanceUID = DicomTagDataArray.Find(TagDef_PatientID.Name);

      DicomTagData PatientBirthDate = DicomTagDataArray.Find(TagDef_PatientBirthDate.Name);

      DicomTagData PatientSex = DicomTagDataArray.Find(TagDef_PatientSex.Name);

      DicomTagData PatientComments = DicomTagDataArray.Find(TagDef_PatientComments.Name);

      DicomTagData IssuerOfPatientID = DicomTagDataArray.Find(TagDef_IssuerOfPatientID.Name);

      // A missing name is reported and gives null, so a caller whose requester does not throw must
      // check the result.
      if (PatientName == null)
      {
        ExReq.ExceptionRequest(DicomTagDefinition.ToStringConverter(PatientName) + " not assigned.");
        return null;
      }
      else
      {
        // Consecutive blanks are collapsed once per call, so a run of three or four spaces still
        // leaves doubles, which split into empty parts between words. The name is trimmed, so the
        // last part is its last word, or empty for a name that is empty or made only of spaces.
        string Name = PatientName.Data.ToString().Trim().Replace("  ", " ");
        // For a one-word name such as "Doe", Names is just {"Doe"}, so the last name is "Doe" and
        // Substring(0, 3 - 3) makes the first name empty.
        string[] Names = Name.Split(new string[] { " " }, StringSplitOptions.None);
        // The last word becomes the last name and everything before it the first name, so "John
        // Paul Smith" gives first name "John Paul" and last name "Smith".
        TreatmentHeader ret = new TreatmentHeader()
        {
          PatientLastName = Names.Last(), // middle name is attached to first name
          PatientFirstName = Name.Substring(0, Name.Length - Names.Last().Length).Trim(),
          Id = ReferencedSOPInstanceUID == null ? TreatmentHeader.NotAvaialable :
          ReferencedSOPInstanceUID.Data.ToString(),
          Location = (IssuerOfPatientID != null) ? IssuerOfPatientID.Data.ToString() : NotAvaialable,
          DoB = (PatientBirthDate != null && !PatientBirthDate.Data.ToString().IsNullOrTrimmedEmpty()) ? DateTime.Parse(PatientBirthDate.Data.ToString()) : DateTime.MinValue
        };

        return ret;
      }
    }

    /// <summary>Subject dicom engine data type</summary>
    public static Type DicomType
    {
      get
      {
        return DicomType_;
      }
      set
      {
        // Only null or types implementing IDicom are accepted; anything else throws, which the
        // static constructor catches.
        if (typeof(IDicom).IsAssignableFrom(value) || value == null) DicomType_ = value;
        else
        {
          string TypeName = (value == null) ? "null" : value.Name;
          throw new Exception(typeof(TreatmentHeader).Name + ".DicomType.set: Type '" + TypeName + "' is not assignable to IDicom.");
        }
      }
    }
    /// <summary>The dicom engine type</summary>
    private static Type DicomType_ = null;

    /// <summary>Reference to the Dicom engine assigned to
    /// <see cref="DicomType"/></summary>
    private static IDicom Dicom
    {
      get
      {
        // The engine is created once from DicomType on first read and cached in Dicom_, so later
        // reads return the same instance.
        if (Dicom_ == null)
        {
          if (DicomType == null) return null;
          // The as cast yields null if the created object is not an IDicom, and the next read then
          // tries again.
          Dicom_ = DicomType.New() as IDicom;
        }

        return Dicom_;
      }
    }
    /// <summary>Reference to the Dicom engine assigned to
    /// <see cref="DicomType"/></summary>
    private static IDicom Dicom_ = null;
    #endregion Dicom

    #region Text
    /// <summary>Default value for location before data are
    /// entered </summary>
    public const string Null_Location = "unknown";

    /// <summary>
    /// These three values and Null_Location match the arguments of the parameterless constructor,
    /// so a default instance compares equal to Null.
    /// </summary>
    public const string Null_PatientLastName = "N/A";

    public const string Null_PatientFirstName = "N/A";

    public const string Null_Id = "N/A";

    /// <summary>Reference to delegate to return a string
    /// representation of this instance</summary>
    private static ToStringConverter<TreatmentHeader> ToStringConverter_ = null;
    #endregion

    #region SerializationVersion
    /// <summary>Version of class used for serialization</summary>
    private const int ClassVersion = 1;
    #endregion SerializationVersion

    /// <summary>
    /// Fallback that DicomRead uses for Id and Location when their tags are absent.
    /// </summary>
    public const string NotAvaialable = "N/A";

    #region ToCSV text
    /// <summary>
    /// Labels written by ToCSV and matched in FromCSV after lower-casing the input, so they must
    /// stay lower case to be found.
    /// </summary>
    const string txt_PatientFirstName = "patient first name";
    const string txt_PatientLastName = "patient last name";
    const string txt_DateOfBirth = "date of birth";
    const string txt_PatientId = "patient id";
    const string txt_PatientLocation = "patient location";
    #endregion ToCSV

    #region DataObject Formats
    /// <summary>
    /// Clipboard format name equal to the class name, under which ToDataObject stores the
    /// serialized bytes.
    /// </summary>
    public readonly static string DataFormat_TreatmentHeader =
      typeof(TreatmentHeader).Name;
    #endregion Data Formats

    #region FromCSV
    /// <summary>Returns an instance from tab separated text lines</summary>
    public static TreatmentHeader FromCSV(string Csv)
    {
      return FromCSV(Csv, "\t");
    }

    /// <summary>Returns an instance from text lines separated by
    /// <paramref name="Hyphen"/></summary>
    public static TreatmentHeader FromCSV(string Csv, string Hyphen)
    {
      // Null, empty or blank text gives null, as does any text that fits neither layout below.
      if (Csv.IsNullOrTrimmedEmpty()) return null;

      // Empty lines are dropped, so the trailing NewLine that ToCSV writes adds no extra row.
      string[] Lines = Csv.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
      string[][] Cells = Lines.Convert<string, string[]>(
        sx => sx.Split(new string[] { Hyphen }, StringSplitOptions.None));

      TreatmentHeader ret = new TreatmentHeader();

      // Layout is picked from LengthMin() of the rows: 1 means one value per line in fixed order,
      // 2 means label/value pairs such as the ToCSV output "patient id<tab>123".
      switch (Cells.LengthMin())
      {
        case 1:
          // The fixed-order layout needs at least five lines: first name, last name, birth date,
          // ID, location.
          if (Cells.Length < 5) return null;
          ret.PatientFirstName = Cells[0][0];
          ret.PatientLastName = Cells[1][0];
          // DateTime.Parse throws on text it cannot read; nothing here catches it.
          ret.DoB = DateTime.Parse(Cells[2][0]);
          ret.Id = Cells[3][0];
          ret.Location = Cells[4][0];
          break;
        case 2:
          // Lines with unknown labels are skipped, and fields whose label never appears keep the
          // parameterless constructor's values.
          for (int k = 0; k < Cells.Length; k++)
          {
            switch (Cells[k][0].ToLower())
            {
              case txt_PatientFirstName:
                ret.PatientFirstName = Cells[k][1];
                break;
              case txt_PatientLastName:
                ret.PatientLastName = Cells[k][1];
                break;
              case txt_DateOfBirth:
                ret.DoB = DateTime.Parse(Cells[k][1]);
                break;
              case txt_PatientId:
                ret.Id = Cells[k][1];
                break;
              case txt_PatientLocation:
                ret.Location = Cells[k][1];
                break;
            }
          }
          break;
        default:
          return null;
      }

      return ret;
    }

    /// <summary>Returns an instance from a data object, either from the
    /// serialized format or from text</summary>
    public static TreatmentHeader FromDataObject(IDataObject dobj)
    {
      if (dobj == null) return null;

      // The serialized format is tried first because it restores all fields, including Origin.
      if (dobj.GetDataAvailable(DataFormat_TreatmentHeader))
      {
        byte[] Data = dobj.GetData(DataFormat_TreatmentHeader) as byte[];
        // A stored object that is not a byte array becomes null through the as cast.
        if (Data.LengthSafe() > 0)
        {
          // If the bytes do not deserialize to a TreatmentHeader, the text format is tried next.
          TreatmentHeader th = RecurSerializable.DeserializeFromMem(Data) as TreatmentHeader;
          if (th != null) return th;
        }
      }

      if (dobj.GetDataAvailable(DataFormats.Text))
      {
        string Text = dobj.GetData(DataFormats.Text) as string;
        if (!Text.IsNullOrTrimmedEmpty())
        {
          // Text is read as tab-separated, the separator ToDataObject writes.
          TreatmentHeader th = FromCSV(Text);
          if (th != null) return th;
        }
      }

      return null;
    }
    #endregion FromCSV

    #region Constructor
    /// <summary>Standard static constructor</summary>
    static TreatmentHeader()
    {
      TagDef_PatientName = DicomTags.Tag("Patient's Name");
      TagDef_PatientID = DicomTags.Tag("Patient ID");

      TagDef_PatientBirthDate = DicomTags.Tag("Patient's Birth Date");

      TagDef_PatientSex = DicomTags.Tag("Patient's Sex");

      TagDef_PatientComments = DicomTags.Tag("Patient Comments");

      TagDef_IssuerOfPatientID = DicomTags.Tag("Issuer of Patient ID");

      DicomTagDataArrayUsed = new DicomTagDefinition[] {                  
        TagDef_PatientName, TagDef_PatientID,
        TagDef_PatientBirthDate,TagDef_PatientSex,
        TagDef_PatientComments, TagDef_IssuerOfPatientID};

      DicomType_ = null;
      ToStringConverter_ = null;

      try
      {
        DicomType_ = null;

        // The engine assembly is expected in the same folder as the executing assembly, found
        // through its CodeBase URI.
        string StdTorteRenDir = Path.Combine(
              Path.GetDirectoryName(
              new Uri(Assembly.GetExecutingAssembly().CodeBase).AbsoluteOrFilePath()),
              "TorteRenOpenDicom.dll");

        // Without the file, DicomType stays null and DicomRead reports a null handler.
        if (File.Exists(StdTorteRenDir))
        {
          Assembly AsmSys = Assembly.LoadFile(StdTorteRenDir);

          // First throws when no exported type has that full name; the empty catch below swallows
          // this and any load error, leaving DicomType null.
          if (AsmSys != null)
            DicomType = AsmSys.GetExportedTypes().First(
              t => t.FullName == "BasicsWinCtrl.DicomOpenDicom");
        }
      }
      catch { }
    }
    #endregion

    #region Construction
    /// <summary>Constructs an instance of this class</summary>
    public TreatmentHeader()
      : this("unknown", "N/A", "N/A", "N/A")
    { }

    #region Local Component Instances
    private string Location_ = string.Empty;

    private string PatientLastName_ = string.Empty;

    private string PatientFirstName_ = string.Empty;

    private string Id_ = string.Empty;

    private DateTime DoB_ = DateTime.MinValue;

    /// <summary>
    /// Stamped at construction; serialized data of version 1 overwrites it through the Created
    /// setter.
    /// </summary>
    private DateTime Created_ = DateTime.Now;
    #endregion

    /// <summary>
    /// Starts true, so a new instance counts as unsaved until GetObjectData or GetObjectDataMem
    /// runs.
    /// </summary>
    private bool DataChanged_ = true;
    #endregion

    #region Constructors
    /// <summary>Constructs an instance of this class</summary>
    public TreatmentHeader(string Location, string PatientLastName,
      string PatientFirstName, string Id)
    {
      // Fields are written directly, so the setters' null-to-empty rule and the Origin reset do
      // not apply here.
      this.Location_ = Location;
      this.PatientLastName_ = PatientLastName;
      this.PatientFirstName_ = PatientFirstName;
      this.Id_ = Id;
    }

    /// <summary>Copy constructs an instance of this class</summary>
    /// <param name="From">Instance to be copied</param>
    public TreatmentHeader(TreatmentHeader From)
      : base(From)
    {
      // DataChanged_ and event subscribers are not copied, so the copy starts with DataChanged
      // true and no handlers.
      this.Location_ = From.Location_;
      this.PatientLastName_ = From.PatientLastName_;
      this.PatientFirstName_ = From.PatientFirstName_;
      this.Id_ = From.Id_;
      this.DoB_ = From.DoB_;
      this.Created_ = From.Created_;
    }
    #endregion

    #region Serialization
    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Keys are the prefix followed by a number, e.g. prefix "P" gives "P", "P1" … "P7"; the
      // version is stored as text so SetObjectData can tell this layout from the Base64 flat form.
      info.AddValue(prefix, ClassVersion.ToString());
      info.AddValue(prefix + 1.ToString(), Origin);
      info.AddValue(prefix + 2.ToString(), this.Location_);
      info.AddValue(prefix + 3.ToString(), this.PatientLastName_);
      info.AddValue(prefix + 4.ToString(), this.PatientFirstName_);
      info.AddValue(prefix + 5.ToString(), this.Id_);
      // Dates are stored as ticks and rebuilt with new DateTime(ticks), which keeps their exact
      // value but not their Kind.
      info.AddValue(prefix + 6.ToString(), this.DoB_.Ticks);
      info.AddValue(prefix + 7.ToString(), this.Created_.Ticks);

      // Writing counts as saving, which clears the change flag and may raise DataChangedChanged.
      DataChanged = false;
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      string VersionStr = info.GetString(prefix);

      int Version = 0;

      // A prefix value that is not an integer is taken as Base64 flat data and read through
      // SetObjectDataMem.
      if (int.TryParse(VersionStr, out Version))
      {
        Origin = info.GetString(prefix + 1.ToString());
        this.Location_ = info.GetString(prefix + 2.ToString());
        this.PatientLastName_ = info.GetString(prefix + 3.ToString());
        this.PatientFirstName_ = info.GetString(prefix + 4.ToString());
        this.Id_ = info.GetString(prefix + 5.ToString());
        this.DoB_ = new DateTime(info.GetInt64(prefix + 6.ToString()));

        // Data of version 0 has no key 7, so Created_ keeps its construction time. The Created
        // setter runs after Origin is read so it can keep that originator's user part.
        if (Version >= 1)
          Created = new DateTime(info.GetInt64(prefix + 7.ToString()));
      }
      else RecurSerializable.DeserializeFlatFromBase64(VersionStr,
        new RecurSerializable.SetObjectData(SetObjectDataMem));
    }

    /// <summary>
    /// Writes fields 1 to 6 without a version or Created entry; SetObjectDataMem reads the same
    /// keys.
    /// </summary>
    protected virtual void GetObjectDataMem(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      info.AddValue(prefix + 1.ToString(), Origin);
      info.AddValue(prefix + 2.ToString(), this.Location_);
      info.AddValue(prefix + 3.ToString(), this.PatientLastName_);
      info.AddValue(prefix + 4.ToString(), this.PatientFirstName_);
      info.AddValue(prefix + 5.ToString(), this.Id_);
      info.AddValue(prefix + 6.ToString(), this.DoB_.Ticks);

      DataChanged = false;
    }

    /// <summary>
    /// Created is not restored here, so it keeps the time of construction.
    /// </summary>
    protected virtual void SetObjectDataMem(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      Origin = info.GetString(prefix + 1.ToString());
      this.Location_ = info.GetString(prefix + 2.ToString());
      this.PatientLastName_ = info.GetString(prefix + 3.ToString());
      this.PatientFirstName_ = info.GetString(prefix + 4.ToString());
      this.Id_ = info.GetString(prefix + 5.ToString());
      this.DoB_ = new DateTime(info.GetInt64(prefix + 6.ToString()));
    }
    #endregion

    #region IChangeable Members
    /// <summary>Updates properties after a change
    /// </summary>
    /// <remarks>Updates Origin and DataChanged
    /// </remarks>
    private void UpdateChange()
    {
      // An edit of a patient field resets Origin to the default, which replaces the stored
      // originator and time stamp.
      Origin = Origin_Default;

      // The DataChanged setter raises its event only if the flag was false before.
      DataChanged = true;
    }
    #endregion

    #region Table(Linq)

    #region PatientLastName
    /// <summary>Gets or sets patients last name</summary>
    [Column]
    [DisplayName("Last name")]
    [Description("Patients last name")]
    public string PatientLastName
    {
      get
      {
        return PatientLastName_;
      }
      set
      {
        // Every assignment resets Origin and sets DataChanged, even when the new value equals the
        // old one.
        if (value == null) value = string.Empty;

        PatientLastName_ = value;

        UpdateChange();
      }
    }
    #endregion

    #region PatientFirstName
    /// <summary>Gets or sets patients first name</summary>
    [Column]
    [DisplayName("First name")]
    [Description("Patients first name")]
    public string PatientFirstName
    {
      get
      {
        return PatientFirstName_;
      }
      set
      {
        if (value == null) value = string.Empty;

        PatientFirstName_ = value;

        UpdateChange();
      }
    }
    #endregion

    #region DoB
    /// <summary>Gets or sets patients date of birth</summary>
    [Column]
    [DisplayName("Date of birth")]
    [Description("Patients date of birth")]
    public DateTime DoB
    {
      get
      {
        return DoB_;
      }
      set
      {
        DoB_ = value;

        UpdateChange();
      }
    }
    #endregion

    #region Id
    /// <summary>Gets or sets patients id assigned by hosptial</summary>
    [Column(IsPrimaryKey=true)]
    [DisplayName("Patients id")]
    [Description("Patient id assigned by the hospital.")]
    public string Id
    {
      get
      {
        return Id_;
      }
      set
      {
        if (value == null) value = string.Empty;

        Id_ = value;

        UpdateChange();
      }
    }
    #endregion

    #region Location
    /// <summary>Gets or sets the hospital where the patients data
    /// is for</summary>
    [Column]
    [DisplayName("Hospital")]
    [Description("Hospital location")]
    public string Location
    {
      get
      {
        return Location_;
      }
      set
      {
        if (value == null) value = string.Empty;

        Location_ = value;

        UpdateChange();
      }
    }
    #endregion

    public IDataObject ToDataObject()
    {
      IDataObject o = new DataObject();

      // Both formats are offered so FromDataObject can restore the full object, while other
      // programs get plain text.
      o.SetData(DataFormat_TreatmentHeader, RecurSerializable.SerializeToMem(this));
      o.SetData(DataFormats.Text, ToCSV());
      return o;
    }

    public string ToCSV()
    {
      return ToCSV("\t");
    }

    public string ToCSV(string Hyphen)
    {
      // DoB is written in the current culture's default format, which DateTime.Parse in FromCSV
      // reads back under the same culture.
      return
        txt_PatientFirstName + Hyphen + PatientFirstName + Environment.NewLine +
        txt_PatientLastName + Hyphen + PatientLastName + Environment.NewLine +
        txt_DateOfBirth + Hyphen + DoB.ToString() + Environment.NewLine +
        txt_PatientId + Hyphen + Id + Environment.NewLine +
        txt_PatientLocation + Hyphen + Location + Environment.NewLine;
    }

    #region Created
    /// <summary>date and time patient file was creted</summary>
    [Column]
    [DisplayName("Created")]
    [Description("Date and time when patient file was created")]
    [ReadOnly(true)]
    public DateTime Created
    {
      get
      {
        // this is only of the case that a db was read that was created before Created property was introduced
        if (Created_ == DateTime.MinValue) return Origin_DateTime(Origin);
        else return Created_;
      }
      set
      {
        Created_ = value;

        // Origin keeps its user part and gets the new date and time appended, giving "<user>
        // <short date> <long time>".
        string us = Origin_User(Origin);
        Origin = us + " " + value.ToShortDateString() + " " + value.ToLongTimeString();
        DataChanged = true;
      }
    }

    [Column]
    [DisplayName("Originator")]
    [Description("Originator (computer name and user name) of the patient data when data object was created.")]
    [ReadOnly(true)]
    public string Originator
    {
      get
      {
        return Origin_User(Origin);
      }
      set
      {
        // The time part of Origin is kept and the user part replaced, in the same layout the
        // Created setter writes.
        DateTime dt = Origin_DateTime(Origin);
        Origin = value + " " + dt.ToShortDateString() + " " + dt.ToLongTimeString();
        DataChanged = true;
      }
    }
    #endregion
    #endregion Column       

    #region Cache Changes
    public bool DataChanged
    {
      get
      {
        return DataChanged_;
      }
      set
      {
        // The event fires only when the flag actually flips, so repeated sets of the same value
        // stay silent.
        if (DataChanged_ == value) return;

        DataChanged_ = value;
        if (DataChangedChanged != null)
          DataChangedChanged.Invoke(this, EventArgs.Empty);
      }
    }
    /// <summary>Event triggered when value of data changed property changed</summary>
    public event EventHandler DataChangedChanged;
    #endregion

    /// <summary>
    /// obj must be a non-null TreatmentHeader, as ph is used without a check. Birth date and
    /// Created take no part in the comparison.
    /// </summary>
    public int CompareTo(object obj)
    {
      TreatmentHeader ph = obj as TreatmentHeader;

      string s0 = PatientLastName_ + PatientFirstName_ + Id_ + Location_;
      string t0 = ph.PatientLastName_ + ph.PatientFirstName_ + ph.Id_ + ph.Location_;

      return s0.CompareTo(t0);
    }

    public virtual object Clone()
    {
      return new TreatmentHeader(this);
    }

    #region Null Element
    public static TreatmentHeader Null
    {
      get
      {
        // A new instance is built on each read, so callers can change it without affecting other
        // users.
        return new TreatmentHeader(Null_Location, Null_PatientLastName, Null_PatientFirstName, Null_Id);
      }
    }

    public static bool IsNull(TreatmentHeader th)
    {
      // Relies on CompareTo, so a default-constructed instance is Null because its four text
      // fields equal the Null constants.
      return Null.CompareTo(th) == 0;
    }

    public static bool IsNullValue(TreatmentHeader th)
    {
      // Unlike IsNull, this compares each field directly instead of through concatenation.
      return
        th.PatientLastName_ == Null_PatientLastName &&
        th.PatientFirstName_ == Null_PatientFirstName &&
        th.Location_ == Null_Location &&
        th.Id == Null_Id;
    }

    public static bool IsEmpty(TreatmentHeader th)
    {
      // True when all four text fields are empty, for example after each was set to null through
      // its setter.
      return
        th.PatientLastName_ == string.Empty &&
        th.PatientFirstName_ == string.Empty &&
        th.Location_ == string.Empty &&
        th.Id == string.Empty;
    }
    #endregion

    #region Internal Properties
    /// <summary>Delegate to return a string representation
    /// of this instance</summary>
    public static ToStringConverter<TreatmentHeader> ToStringConverter
    {
      get
      {
        return ToStringConverter_;
      }
    }
    #endregion

    #region Override
    public override string ToString()
    {
      // A custom converter takes precedence; otherwise a Null instance prints "N/A" and any other
      // prints as "Doe, Jane (123) @ Ward".
      if (ToStringConverter_ != null)
        return ToStringConverter(this);
      else if (IsNull(this))
        return Null_Id;
      else return
        PatientLastName_ + ", " + PatientFirstName_ + " (" + Id + ") @ " + Location_;
    }
    #endregion

    #region InternalDataStructuresTableItems
    public string ToolTipText
    {
      get
      {
        // Null-valued or empty headers show the default text instead of a list of placeholders.
        if (TreatmentHeader.IsNullValue(this) || TreatmentHeader.IsEmpty(this))
          return ToolTipTextDefault;
        else
        {
          Type t = typeof(TreatmentHeader);

          // Labels come from GetPropertyDisplayName on the named properties, except for the fixed
          // "Name" label.
          return "Patient: \n" +
          " " + "Name" + ": " + PatientLastName + ", " + PatientFirstName + "\n" +
          " " + t.GetPropertyDisplayName("DoB") + ": " + DoB.ToShortDateString() + "\n" +
          " " + t.GetPropertyDisplayName("Id") + ": " + Id + "\n" +
          " " + t.GetPropertyDisplayName("Location") + ": " + Location + "\n" +
          " " + t.GetPropertyDisplayName("Created") + ": " + Created.ToString() + "\n" +
          " " + t.GetPropertyDisplayName("Originator") + ": " + Originator;
        }
      }
    }

    public static string ToolTipTextDefault
    {
      get
      {
        return "Patient: \n No data assigned.";
      }
    }
    #endregion       
  }
}
