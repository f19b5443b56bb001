using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// The treatment case: the case header (patient and case data) and the treatment objects, whose
    /// dependences point at other objects of the same case. The case is written to and read from a
    /// case file as one flat record.
    /// </summary>
    [Description("Treatment case holding the treatment objects and their dependences.")]
    public class TreatmentCase : ObjectBaseExceptionRequester, ITreatmentCase
    {
        #region Serialization version
        /// <summary>Version of the case file record written by GetObjectData.</summary>
        private const int ClassVersion = 0;
        #endregion

        #region Static members

        /// <summary>
        /// When true, reading a case file stops at the first treatment object that cannot be read
        /// and keeps the objects read before it; when false, such an object fails the whole read.
        /// </summary>
        public static bool SetObjectData_AllowPartialTObj = false;

        /// <summary>Version of the program that runs now.</summary>
        public static Version ExecutingAssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Binds every unassigned, writable dependence to the first of the given objects whose type
        /// is assignable to the dependence's required type. Bound dependences keep their object.
        /// </summary>
        public static void AssignDependence(TreatmentDependence[] Dependence, params ITreatmentObject[] TObj)
        {
            if (Dependence == null || TObj == null) return;
            foreach (TreatmentDependence tdx in Dependence)
            {
                if (tdx == null || tdx.Obj != null || tdx.ReadOnly) continue;
                ITreatmentObject tobj = TObj.FirstOrDefault(tox => tox != null && tdx.TypeRequired.IsAssignableFrom(tox.GetType()));
                if (tobj != null) tdx.Obj = tobj;
            }
        }

        /// <summary>
        /// Creates an object of the default type for every dependence of TreatmentObject that is still
        /// unassigned and names a default type, and assigns it. A created object is first bound to the
        /// given objects and to the objects created before it, and gets its own defaults the same way.
        /// The created objects are returned in the order they can be placed in the case: each one
        /// after the objects it depends on.
        /// </summary>
        public static ITreatmentObject[] AssignedDefaultDependence(ITreatmentObject[] TObjAssigned, ITreatmentObject TreatmentObject)
        {
            List<ITreatmentObject> created = new List<ITreatmentObject>();
            AssignedDefaultDependence(TObjAssigned ?? new ITreatmentObject[0], TreatmentObject, created);
            return created.ToArray();
        }

        private static void AssignedDefaultDependence(ITreatmentObject[] TObjAssigned, ITreatmentObject TreatmentObject, List<ITreatmentObject> Created)
        {
            if (TreatmentObject == null) return;
            foreach (TreatmentDependence tdx in ~TreatmentObject.Dependence)
            {
                if (tdx.Obj != null || tdx.ReadOnly || tdx.TypeDefault == null) continue;
                // An object created for an earlier dependence serves a later one of the same type.
                ITreatmentObject tobj = Created.FirstOrDefault(tox => tdx.TypeRequired.IsAssignableFrom(tox.GetType()));
                if (tobj == null)
                {
                    tobj = RecurType.Instantiate(tdx.TypeDefault) as ITreatmentObject;
                    if (tobj == null) continue;
                    ITreatmentObject[] available = TObjAssigned.Concat(Created).ToArray();
                    tobj.AssignUniqueName(available);
                    AssignDependence(~tobj.Dependence, available);
                    // The defaults of the new object go before it.
                    AssignedDefaultDependence(TObjAssigned, tobj, Created);
                    Created.Add(tobj);
                }
                tdx.Obj = tobj;
            }
        }

        #endregion

        #region Constructors

        /// <summary>Constructs an empty case with an empty header.</summary>
        public TreatmentCase()
        {
            Header_ = new TreatmentCaseHeader();
            DataChanged = false;
        }

        /// <summary>
        /// Constructs a case from a header and objects, as a case template does. Null entries are
        /// left out; the objects are added one by one as TObjAdd adds them, so their dependences
        /// are bound among them and unmet ones get their default objects.
        /// </summary>
        public TreatmentCase(TreatmentCaseHeader Header, ITreatmentObject[] TObj) : this()
        {
            this.Header = Header;
            foreach (ITreatmentObject tox in (TObj ?? new ITreatmentObject[0]).Where(tox => tox != null))
                this.TObjAdd(tox);
            DataChanged = false;
        }

        /// <summary>
        /// Reads a case from a case file. The header's LastKnownFileName becomes the file read, so a
        /// moved file is saved back to where it was found.
        /// </summary>
        public TreatmentCase(string FileName) : this()
        {
            RecurSerializable.DeserializeFlatFromFile(FileName, SetObjectData);
            Header.LastKnownFileName = FileName;
            DataChanged = false;
        }

        /// <summary>
        /// Copy constructor: the header and the objects are cloned, and the dependences of the copies
        /// that pointed at objects of From point at the corresponding copies.
        /// </summary>
        public TreatmentCase(TreatmentCase From) : this()
        {
            Origin = From.Origin;
            Header_ = From.Header_.Clone() as TreatmentCaseHeader;
            ExecutingAssemblyVersionOldestUsed = From.ExecutingAssemblyVersionOldestUsed;
            ITreatmentObject[] tobjFrom = From.TObj_;
            ITreatmentObject[] tobj = tobjFrom.Select(tox => tox.Clone() as ITreatmentObject).ToArray();
            foreach (ITreatmentObject tox in tobj)
                foreach (TreatmentDependence tdx in ~tox.Dependence)
                {
                    int k = Array.IndexOf(tobjFrom, tdx.Obj);
                    if (k >= 0) tdx.Obj = tobj[k];
                }
            TObj = new ArrayReadOnlyScalar<ITreatmentObject>(tobj);
            SelectedIndex_ = From.SelectedIndex_ < TObj_.Length ? From.SelectedIndex_ : -1;
            DataChanged_ = From.DataChanged;
        }

        public object Clone()
        {
            return new TreatmentCase(this);
        }

        #endregion

        #region Header

        private TreatmentCaseHeader Header_;

        /// <summary>Patient and case data; null is replaced by an empty header.</summary>
        public TreatmentCaseHeader Header
        {
            get { return Header_; }
            set
            {
                if (value == null) value = new TreatmentCaseHeader();
                Header_ = value;
                DataChanged = true;
                HeaderChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler HeaderChanged;

        /// <summary>
        /// Oldest program version that wrote this case: the version that created it, or an older one
        /// that saved it later.
        /// </summary>
        public string ExecutingAssemblyVersionOldestUsed { get; private set; } = ExecutingAssemblyVersion.ToString();

        #endregion

        #region Treatment objects

        private ITreatmentObject[] TObj_ = new ITreatmentObject[0];

        /// <summary>
        /// The objects of the case. Assigned objects get this case as ParentCase; objects that leave
        /// the case lose it. Null entries are left out. The selection follows the selected object, or
        /// becomes -1 when it left the case.
        /// </summary>
        public ArrayReadOnlyScalar<ITreatmentObject> TObj
        {
            get { return new ArrayReadOnlyScalar<ITreatmentObject>(TObj_); }
            set
            {
                ITreatmentObject[] tobjOld = TObj_;
                ITreatmentObject[] tobjNew = (value == null) ? new ITreatmentObject[0] : (~value).Where(tox => tox != null).Distinct().ToArray();
                ITreatmentObject selected = SelectedTreatmentObject;
                foreach (ITreatmentObject tox in tobjOld)
                    if (Array.IndexOf(tobjNew, tox) < 0) TObjDisconnect(tox);
                TObj_ = tobjNew;
                foreach (ITreatmentObject tox in tobjNew)
                    if (Array.IndexOf(tobjOld, tox) < 0) TObjConnect(tox);
                // The index is brought up to date before any event, so handlers read the right object.
                int selectedIndexOld = SelectedIndex_;
                SelectedIndex_ = (selected != null) ? Array.IndexOf(TObj_, selected) : -1;
                DataChanged = true;
                TObjChanged?.Invoke(this, EventArgs.Empty);
                if (SelectedIndex_ != selectedIndexOld) SelectedIndexChange?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler TObjChanged;
        public event TreatmentCaseTreatmentObjectEventHandler TObjBitmapManagedArrayChanged;
        public event TreatmentCaseBitmapEventHandler TObjBitmapChanged;
        public event TreatmentCaseDependenceEventHandler TObjDependenceChanged;

        private void TObjConnect(ITreatmentObject TObj)
        {
            TObj.ParentCase = this;
            TObj.BitmapChanged += TObj_BitmapChanged;
            TObj.BitmapManagedArrayChange += TObj_BitmapManagedArrayChange;
            TObj.DependenceChanged += TObj_DependenceChanged;
            TObj.DependenceObjectChanged += TObj_DependenceObjectChanged;
        }

        private void TObjDisconnect(ITreatmentObject TObj)
        {
            TObj.BitmapChanged -= TObj_BitmapChanged;
            TObj.BitmapManagedArrayChange -= TObj_BitmapManagedArrayChange;
            TObj.DependenceChanged -= TObj_DependenceChanged;
            TObj.DependenceObjectChanged -= TObj_DependenceObjectChanged;
            // An object already taken over by another case keeps that case.
            if (TObj.ParentCase == this) TObj.ParentCase = null;
        }

        private void TObj_BitmapChanged(object sender, EventArgsWithIndex args)
        {
            TObjBitmapChanged?.Invoke(this, new TreatmentCaseBitmapEventArgs { IndexTobj = Array.IndexOf(TObj_, sender), IndexTObjBitmap = args.Index });
        }

        private void TObj_BitmapManagedArrayChange(object sender, EventArgs args)
        {
            TObjBitmapManagedArrayChanged?.Invoke(this, new TreatmentCaseTreatmentObjectEventArgs { IndexTobj = Array.IndexOf(TObj_, sender) });
        }

        private void TObj_DependenceChanged(object sender, EventArgs args)
        {
            // -1: the dependence list itself was replaced.
            TObjDependenceChanged?.Invoke(this, new TreatmentCaseDependenceEventArgs { IndexTobj = Array.IndexOf(TObj_, sender), IndexTObjDependence = -1 });
        }

        private void TObj_DependenceObjectChanged(object sender, EventArgsWithIndex args)
        {
            TObjDependenceChanged?.Invoke(this, new TreatmentCaseDependenceEventArgs { IndexTobj = Array.IndexOf(TObj_, sender), IndexTObjDependence = args.Index });
        }

        #endregion

        #region Selection

        private int SelectedIndex_ = -1;

        /// <summary>Index into TObj of the selected object; -1, or any index out of range, selects none.</summary>
        public int SelectedIndex
        {
            get { return SelectedIndex_; }
            set
            {
                if (value < 0 || value >= TObj_.Length) value = -1;
                if (SelectedIndex_ == value) return;
                SelectedIndex_ = value;
                SelectedIndexChange?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler SelectedIndexChange;

        public ITreatmentObject SelectedTreatmentObject => (SelectedIndex_ >= 0 && SelectedIndex_ < TObj_.Length) ? TObj_[SelectedIndex_] : null;

        #endregion

        #region IChangeable

        private bool DataChanged_ = false;

        /// <summary>
        /// True when the case itself, its header or one of its objects changed since the case was
        /// created, read or saved. Setting false clears the header's and the objects' flags too.
        /// </summary>
        public bool DataChanged
        {
            get { return DataChanged_ || (Header_ != null && Header_.DataChanged) || TObj_.Any(tox => tox.DataChanged); }
            set
            {
                bool changedBefore = DataChanged;
                DataChanged_ = value;
                if (!value)
                {
                    if (Header_ != null) Header_.DataChanged = false;
                    foreach (ITreatmentObject tox in TObj_) tox.DataChanged = false;
                }
                if (changedBefore != DataChanged) DataChangedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler DataChangedChanged;

        #endregion

        #region Case file

        /// <summary>Writes the case to a case file; the case counts as unchanged afterwards.</summary>
        public void Serialize(string FileName)
        {
            RecurSerializable.SerializeFlatToFile(FileName, GetObjectData);
            DataChanged = false;
        }

        /// <summary>
        /// Keys are prefix + "_0" .. "_4" and "_7"; object i is stored under "_5_i". A dependence
        /// on another object of the case is written as a reference to that object, so it reads back
        /// as the same instance. Numbers must stay matched with SetObjectData.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // A case last written by an older program keeps that older version.
            if (!Version.TryParse(ExecutingAssemblyVersionOldestUsed, out Version versionOldest) || ExecutingAssemblyVersion < versionOldest)
                ExecutingAssemblyVersionOldestUsed = ExecutingAssemblyVersion.ToString();
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, Origin);
            info.AddValue(prefix + 2, Header_);
            info.AddValue(prefix + 3, ExecutingAssemblyVersionOldestUsed);
            info.AddValue(prefix + 4, TObj_.Length);
            for (int i = 0; i < TObj_.Length; i++)
                info.AddValue(prefix + 5 + "_" + i, TObj_[i]);
            info.AddValue(prefix + 7, SelectedIndex_);
        }

        /// <summary>
        /// Reads what GetObjectData wrote. With SetObjectData_AllowPartialTObj, reading stops at the
        /// first object that cannot be read.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.GetInt32(prefix + 0); // version 0 is the only layout so far
            Origin = info.GetString(prefix + 1);
            Header = info.GetValue(prefix + 2, typeof(TreatmentCaseHeader)) as TreatmentCaseHeader;
            ExecutingAssemblyVersionOldestUsed = info.GetString(prefix + 3);
            int count = info.GetInt32(prefix + 4);
            List<ITreatmentObject> tobj = new List<ITreatmentObject>(count);
            for (int i = 0; i < count; i++)
            {
                try
                {
                    ITreatmentObject tox = info.GetValue(prefix + 5 + "_" + i, typeof(ITreatmentObject)) as ITreatmentObject;
                    if (tox == null) throw new Exception("TreatmentCase.SetObjectData: Treatment object " + (i + 1) + " of " + count + " could not be read.");
                    tobj.Add(tox);
                }
                catch
                {
                    // The objects read so far make the case; the user asked for this by the switch.
                    if (SetObjectData_AllowPartialTObj) break;
                    throw;
                }
            }
            TObj = new ArrayReadOnlyScalar<ITreatmentObject>(tobj.ToArray());
            SelectedIndex = info.GetInt32(prefix + 7);
            DataChanged = false;
        }

        #endregion
    }
}
